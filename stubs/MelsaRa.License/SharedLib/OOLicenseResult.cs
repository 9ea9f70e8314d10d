// Stand-in for the maker's MelsaRa.License (not available): licence data; this stand-in never holds a valid licence.
using System;
using System.Text.RegularExpressions;

namespace MelsaRa.License.SharedLib
{
    /// <summary>A decrypted licence. The stand-in has no key to decrypt one, so none is ever produced.</summary>
    public class OOLicenseResult
    {
        public enum LicenseValidityEnum { NoLicense, TrialActivated, TrialExpired, RegValid, RegExpired }

        public enum LicenseTypeEnum { None, Trial, Full }

        public Guid ProductID { get; set; }
        public string SerialNo { get; set; }
        public LicenseTypeEnum LicenseType { get; set; }
        public DateTime LicenseEndTimeUtc { get; set; }
        public LicenseValidityEnum LicenseValidity { get; set; }
        public bool IsTrial => LicenseType == LicenseTypeEnum.Trial;
        public bool IsLicenseValid => LicenseValidity is LicenseValidityEnum.RegValid or LicenseValidityEnum.TrialActivated;
    }

    /// <summary>Compares the program version a recovery environment was built with to the running one.</summary>
    public static class IntegrationVersion
    {
        /// <summary>Reads "1.2.3.4" or the Version=… part of an assembly name.</summary>
        public static bool TryGetVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            Match m = Regex.Match(text, @"Version=([0-9.]+)");
            return Version.TryParse(m.Success ? m.Groups[1].Value : text.Trim(), out version);
        }

        /// <summary>True when the running version differs from the captured one in major, minor or build, or the captured one is unreadable.</summary>
        public static bool IsRebuildRecommended(string capturedVersion, string runningVersion)
        {
            if (!TryGetVersion(runningVersion, out Version running))
                return false;
            if (!TryGetVersion(capturedVersion, out Version captured))
                return true;
            return running.Major != captured.Major || running.Minor != captured.Minor || Math.Max(0, running.Build) != Math.Max(0, captured.Build);
        }
    }
}

namespace MelsaRa.License.SharedLib.Crypto
{
    using MelsaRa.License.SharedLib;

    public class CryptoBase
    {
        /// <summary>The public key a licence is checked against.</summary>
        public static string PK { get; set; }

        /// <summary>Null: the stand-in holds no key and accepts no licence.</summary>
        public virtual OOLicenseResult DecryptLicense(string encryptedLicense) => null;
    }
}

namespace MelsaRa.License.SharedLib.Data
{
    /// <summary>Result of the last update check, kept in the settings. The stand-in's live update finds no update.</summary>
    public class UpdateCheck
    {
        public bool IsUpdateAvailable { get; set; }
        public bool IsProductCurrent { get; set; } = true;
        public string NewVersionAvailable { get; set; }
    }
}

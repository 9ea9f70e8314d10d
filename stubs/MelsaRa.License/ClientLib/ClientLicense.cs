// Stand-in for the maker's MelsaRa.License (not available): the client's licence; it finds no valid licence and activates nothing.
using System;
using MelsaRa.License.SharedLib;
using MelsaRa.License.SharedLib.Crypto;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.License.ClientLib.Crypto
{
    public class CryptoClient : CryptoBase
    {
    }
}

namespace MelsaRa.License.ClientLib
{
    using MelsaRa.License.ClientLib.Crypto;

    /// <summary>Loads the stored licence and validates it. No licence is ever accepted: there is no trial and no registration.</summary>
    public abstract class ClientLicense
    {
        protected ClientLicense(Guid productId, bool isFortressMode, bool isBlueCon)
        {
        }

        public bool LicenseExists { get; private set; }
        public bool HasLicense { get; private set; }
        public bool IsLicenseValid { get; private set; }
        public bool IsTrial { get; private set; }
        /// <summary>Null before validation; 0 without a stored licence; 1 when the stored licence was rejected.</summary>
        public int? LicenseResult { get; private set; }

        protected abstract string LoadEncryptedLicense();

        protected abstract void SaveEncryptedLicense(string license);

        public OOLicenseResult DecryptLicense(string encryptedLicense) => new CryptoClient().DecryptLicense(encryptedLicense);

        public void ValidateLicense()
        {
            string stored = LoadEncryptedLicense();
            LicenseExists = !string.IsNullOrEmpty(stored);
            OOLicenseResult result = LicenseExists ? DecryptLicense(stored) : null;
            HasLicense = result != null;
            IsLicenseValid = result?.IsLicenseValid == true;
            IsTrial = result?.IsTrial == true;
            LicenseResult = LicenseExists ? 1 : 0;
            Internals.Log?.Info($"License: stored={LicenseExists}, accepted={HasLicense}");
        }

        public OOLicenseResult.LicenseValidityEnum GetLicenseValidity() => OOLicenseResult.LicenseValidityEnum.NoLicense;

        public DateTime? GetLicenseEndTimeUtc() => null;

        public string GetSerialNoWithDashes() => string.Empty;

        /// <summary>No trial was activated, so none is left.</summary>
        public int GetTrialDaysLeft() => 0;

        /// <summary>Removes the stored licence.</summary>
        public void RevokeLicense()
        {
            SaveEncryptedLicense(string.Empty);
            LicenseExists = HasLicense = IsLicenseValid = IsTrial = false;
            LicenseResult = 0;
        }

        /// <summary>Activation needs the maker's licence server; the stand-in refuses every serial number.</summary>
        public bool ActivateLicense(string serialNo)
        {
            Internals.Log?.Info("License: activation refused");
            return false;
        }
    }
}

/*
 * Stores and loads the encrypted license text for the client license base, using one of two
 * settings slots depending on Fortress mode: License2 in Fortress mode and License otherwise.
 * Saving writes the chosen slot and persists the settings. Outside Fortress mode it then records
 * any settings save error in LicenseSaveError, which stays set until ForgetLicenseSaveError clears
 * it. Loading in Fortress mode prefers License2, but returns the primary License when License2
 * decrypts as a trial and License decrypts as a valid full license. When License2 is empty,
 * loading falls back to the primary slot.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.License.ClientLib;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.Base.Logging;


namespace MelsaRa.DiskImage.Shared.Licensing;

public class AppClientLicense : ClientLicense
{
    public AppClientLicense()
       : base(SharedGlobals.ProductID, SharedConfig.IsFortressMode, SharedConfig.IsBlueCon)
    {
    }
    /// <summary>
    /// True only when no license exists, none is held, and LicenseResult is null or zero.
    /// </summary>
    public bool IsTrialNotActivatedOffline => !LicenseExists && !HasLicense && (LicenseResult == null || LicenseResult == 0);

    protected override void SaveEncryptedLicense(string license)
    {
        if (SharedConfig.IsFortressMode)
        {
            Logging.Internals.Log?.Debug("FortressMode: saving license to FortressMode-specific storage (License2)");
            SharedConfig.GlobalSettings.License2 = license;
        }
        else
        {
            Logging.Internals.Log?.Debug("Saving license to primary storage");
            SharedConfig.GlobalSettings.License = license;
        }

        // The slot written above is persisted here in both modes; the save error is read only
        // after this call.
        SharedConfig.GlobalSettings.Save(false);

        // In Fortress mode LicenseSaveError is left as it was.
        if (!SharedConfig.IsFortressMode)
        {
            // A null result clears an earlier error, so the property reflects only the latest
            // save.
            LicenseSaveError = SharedConfig.GlobalSettings.GetLastSaveError();
            if (LicenseSaveError != null)
            {
                Logging.Internals.Log?.Error("The license could not be stored in " + SharedConfig.GlobalSettings.GetConfigFilename()
                    + ": " + LicenseSaveError.Message);
            }
        }
    }

    // Set after SaveEncryptedLicense when the signed license could not be persisted.
    public System.Exception LicenseSaveError { get; private set; }

    public void ForgetLicenseSaveError() => LicenseSaveError = null;

    protected override string LoadEncryptedLicense()
    {
        // The checks run in this order: a full primary license over a trial License2, then any
        // non-empty License2, then any non-empty License, else null.
        if (SharedConfig.IsFortressMode)
        {
            var rawFortressLicense = SharedConfig.GlobalSettings.License2;
            var rawMainLicense = SharedConfig.GlobalSettings.License;

            // If the FortressMode license in settings is a trial overlay but the user has since
            // applied a full license to the regular storage, honour the newer full license.
            if (!string.IsNullOrEmpty(rawFortressLicense) &&
                !string.IsNullOrEmpty(rawMainLicense) &&
                IsFullLicenseOverTrial(rawMainLicense, rawFortressLicense))
            {
                Logging.Internals.Log?.Debug("FortressMode: FortressMode-specific license is a trial, loading the full license from primary storage");
                return rawMainLicense;
            }

            if (!string.IsNullOrEmpty(rawFortressLicense))
            {
                Logging.Internals.Log?.Debug("FortressMode: loading license from FortressMode-specific storage (License2)");
                return rawFortressLicense;
            }

            // FortressMode-specific storage is empty; fall back to the main license.
            if (!string.IsNullOrEmpty(rawMainLicense))
            {
                Logging.Internals.Log?.Debug("FortressMode: no FortressMode-specific license found, falling back to primary license");
                return rawMainLicense;
            }

            Logging.Internals.Log?.Warning("FortressMode: no license found in settings");
            return null;
        }

        // Outside Fortress mode License2 is never read, and a null or empty value is returned as
        // is.
        var rawLicense = SharedConfig.GlobalSettings.License;
        Logging.Internals.Log?.Debug(string.IsNullOrEmpty(rawLicense)
            ? "No license found in primary storage"
            : "Loading license from primary storage");
        return rawLicense;
    }

    /// <summary>
    /// Decrypts both strings. Returns true only when the second decrypts as a trial and the first
    /// decrypts as valid and not a trial. Any exception yields false, so an unreadable string keeps
    /// License2 in use.
    /// </summary>
    private bool IsFullLicenseOverTrial(string fullCandidate, string trialCandidate)
    {
        try
        {
            var fullResult = DecryptLicense(fullCandidate);
            var trialResult = DecryptLicense(trialCandidate);
            return trialResult?.IsTrial == true
                && fullResult != null
                && fullResult.IsLicenseValid
                && !fullResult.IsTrial;
        }
        catch
        {
            return false;
        }
    }
}

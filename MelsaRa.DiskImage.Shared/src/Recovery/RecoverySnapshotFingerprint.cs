using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.License.SharedLib;
using MelsaRa.License.SharedLib.Crypto;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.DiskImage.Shared.Recovery
{
    /// <summary>
    /// The license fingerprint a recovery snapshot is stamped with, so the snapshot can be
    /// compared against the license the application currently uses.
    /// </summary>
    public static class RecoverySnapshotFingerprint
    {
        /// <summary>
        /// Prefix marking the fingerprint format.
        /// </summary>
        internal const string FormatPrefix = "v2:";

        /// <summary>
        /// The last decrypted blob and its result, so the same license isn't decrypted again and again.
        /// </summary>
        private static readonly object _decryptLock = new();
        private static (string blob, MelsaRa.License.SharedLib.OOLicenseResult result)? _lastDecrypted;

        /// <summary>
        /// Fingerprint of <paramref name="license"/> together with <paramref name="license2"/>, or
        /// null when neither is given. Each blob contributes its decrypted identity (product id,
        /// serial number, license type and license end) rather than its ciphertext, and the whole
        /// is hashed with SHA-256.
        /// <paramref name="decrypt"/> overrides the decryption (tests).
        /// </summary>
        public static string ForLicense(
            string license,
            string license2,
            Func<string, OOLicenseResult> decrypt = null)
        {
            if (string.IsNullOrEmpty(license) && string.IsNullOrEmpty(license2))
                return null;

            decrypt ??= Decrypt;
            // The newline keeps the two parts apart, so license A with none differs from none with
            // A.
            var input = IdentityOf(license, decrypt) + "\n" + IdentityOf(license2, decrypt);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            // The prefix lets IsStale ignore fingerprints recorded in another format.
            return FormatPrefix + Convert.ToHexString(hash);
        }

        /// <summary>
        /// The identity a blob's fingerprint is computed from: its decrypted identity
        /// (product id, serial number, license type, license end). A blob that doesn't decrypt
        /// to a license identity falls back to its raw form.
        /// </summary>
        private static string IdentityOf(string blob, Func<string, OOLicenseResult> decrypt)
        {
            if (string.IsNullOrEmpty(blob))
                return string.Empty;

            OOLicenseResult license = null;
            try { license = decrypt(blob); }
            catch { }
            // A blob with neither a serial number nor a product id is hashed from its raw text, so
            // the fingerprint still changes when the blob does.
            if (license is null || (string.IsNullOrEmpty(license.SerialNo) && license.ProductID == System.Guid.Empty))
                return "raw|" + blob;

            // The end time uses the round-trip format and invariant culture, so the same license
            // gives the same fingerprint under any culture.
            return license.ProductID.ToString("D") + "|" + license.SerialNo + "|" + license.LicenseType + "|" +
                   license.LicenseEndTimeUtc.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decrypts the license the way the application does. The last result is memoized.
        /// </summary>
        private static OOLicenseResult Decrypt(string blob)
        {
            // Decryption runs outside the lock, so two threads may decrypt the same blob at once;
            // only the last result is kept.
            lock (_decryptLock)
                if (_lastDecrypted is { } cached && string.Equals(cached.blob, blob, StringComparison.Ordinal))
                    return cached.result;
            var result = (new CryptoClient() as CryptoBase).DecryptLicense(blob);
            lock (_decryptLock)
                _lastDecrypted = (blob, result);
            return result;
        }

        /// <summary>
        /// Whether a recorded fingerprint of the current format differs from
        /// <paramref name="current"/>. An empty recording is never stale.
        /// </summary>
        public static bool IsStale(string recorded, string current) =>
            !string.IsNullOrEmpty(recorded) && recorded.StartsWith(FormatPrefix, StringComparison.Ordinal) &&
            !string.Equals(recorded, current, StringComparison.Ordinal);
    }
}

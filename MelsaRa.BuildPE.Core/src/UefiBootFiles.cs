/*
 * Chooses between two sets of UEFI boot files for a built medium and copies the chosen ones onto
 * it. Select looks for the CA 2023 boot manager under the host Windows folder and, when given, a
 * mounted image's Windows folder. It checks that file's embedded signer, then keeps the legacy
 * files unless the override or the firmware's Secure Boot DB allows CA 2023. Apply takes the
 * resulting Selection, copies boot managers and fonts, and stages an ISO boot image, which
 * GetStagedIsoBootImage later reports. ReadSecureBootState reads db and dbx with the system
 * environment privilege and parses them as EFI signature lists, falling back to a servicing
 * registry value when db cannot be read.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MelsaRa.BuildPE.Core
{
    // Building on a Windows 10 machine means using that machine's own bootmgfw.efi - signed by Microsoft
    // Windows Production PCA 2011. When Microsoft revokes that CA, every medium such a machine produces
    // fails to boot under UEFI Secure Boot no matter what its Windows/Boot/EFI holds. The Windows 11 media
    // carry boot files signed by Windows UEFI CA 2023, shipped together with their fonts and the ISO's
    // boot image efisys_EX.bin.
    // A CA 2023 boot manager only boots where the DB trusts that CA, so the switch follows the Secure Boot
    // state of this machine. OO_BUILDPE_UEFI_BOOTFILES= pins the choice.
    public static class UefiBootFiles
    {
        /// <summary>
        /// Matched against certificate names: as a substring of the boot manager's issuer in
        /// Select, and as an exact, case-insensitive name in ContainsCertificate.
        /// </summary>
        public const string WindowsUefiCa2023 = "Windows UEFI CA 2023";
        public const string WindowsProductionPca2011 = "Microsoft Windows Production PCA 2011";

        /// <summary>
        /// Trimmed and compared exactly. Any other value, or none, leaves the choice to the checks.
        /// "2023" skips only the DB check; the boot manager must still be signed under CA 2023.
        /// </summary>
        public const string OverrideVariable = "OO_BUILDPE_UEFI_BOOTFILES"; // 2011 = keep today's files, 2023 = use CA 2023 even when the DB can provably not hold its key
        /// <summary>
        /// One name serves both the search under Boot\DVD_EX\EFI and the staged copy, so Apply and
        /// GetStagedIsoBootImage agree on it.
        /// </summary>
        public const string StagedIsoBootImageName = "efisys_EX.bin";

        /// <summary>
        /// Vendor GUID under which the db and dbx variables are read, passed as a braced string to
        /// the Win32 call.
        /// </summary>
        private const string EfiImageSecurityDatabaseGuid = "{D719B2CB-3D3A-4596-A3BC-DAD00E67656F}";
        /// <summary>
        /// SignatureType of lists whose entries carry certificates; lists of any other type are
        /// skipped.
        /// </summary>
        private static readonly Guid EfiCertX509Guid = new Guid("A5C059A1-94E4-4AA7-87B5-AB155C2BF072");

        /// <summary>
        /// Returns the number of bytes written, or 0 on failure; SetLastError keeps the reason for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFirmwareEnvironmentVariableExW(string lpName, string lpGuid, nint pBuffer, uint nSize, out uint pdwAttributes);

        // mountDir: when building onto a mounted install image its Windows directory is searched as well
        public static Selection Select(string windowsDirectory, string? mountDir)
        {
            // Decision order: the 2011 override wins first. A missing bootmgfw_EX.efi, or one not
            // signed under CA 2023, falls back next. Then the 2023 override, or a DB that trusts
            // CA 2023, selects the new set. Legacy files come from windowsDirectory only.
            var legacyBootManager = Path.Combine(windowsDirectory, @"Boot\EFI\bootmgfw.efi");
            var legacyRootBootManager = Path.Combine(windowsDirectory, @"Boot\EFI\bootmgr.efi");

            // The legacy bootmgr.efi is optional; when it is absent, RootBootManager is null and
            // Apply leaves the medium's copy alone.
            Selection Legacy(string reason) => new Selection
            {
                UseCa2023 = false,
                BootManager = legacyBootManager,
                RootBootManager = File.Exists(legacyRootBootManager) ? legacyRootBootManager : null,
                Reason = reason
            };

            var roots = new List<string> { windowsDirectory };
            if (!string.IsNullOrEmpty(mountDir))
            {
                roots.Add(Path.Combine(mountDir, "Windows"));
            }

            // The first existing candidate wins, so the host's file is preferred over the image's.
            var bootManager = FirstExisting(roots.Select(r => Path.Combine(r, @"Boot\EFI_EX\bootmgfw_EX.efi")));
            var overrideValue = (Environment.GetEnvironmentVariable(OverrideVariable) ?? "").Trim();
            bool forced2011 = overrideValue == "2011";
            bool forced2023 = overrideValue == "2023";
            if (forced2011)
            {
                return Legacy("OO_BUILDPE_UEFI_BOOTFILES=2011");
            }

            if (bootManager == null)
            {
                return Legacy("no Boot\\EFI_EX\\bootmgfw_EX.efi on this system or in the image");
            }

            var issuer = GetEmbeddedSignerIssuer(bootManager);
            // A substring test, not equality. A file without an embedded signature gives a null
            // issuer and falls back.
            if (issuer == null || !issuer.Contains(WindowsUefiCa2023, StringComparison.OrdinalIgnoreCase))
            {
                return Legacy($"{bootManager} is not signed under {WindowsUefiCa2023} (issuer: {issuer ?? "none"})");
            }

            // only the DB decides; the DBX reading is reported but does not veto
            string reason;
            if (forced2023)
            {
                reason = "OO_BUILDPE_UEFI_BOOTFILES=2023";
            }
            else
            {
                var state = ReadSecureBootState();
                // Both false and null, meaning unknown, fall back; only true continues.
                if (state.DbTrustsCa2023 != true)
                {
                    return Legacy(state.Description);
                }

                reason = state.Description;
            }

            // Fonts and the ISO image are optional, and each may come from a different root than
            // the boot manager.
            var fonts = roots
                .Select(r => Path.Combine(r, @"Boot\Fonts_EX")).FirstOrDefault(Directory.Exists);

            // Searches every subfolder of each DVD_EX\EFI folder and takes the first match in
            // enumeration order.
            var isoBootImage = roots
                .Select(r => Path.Combine(r, @"Boot\DVD_EX\EFI"))
                .Where(Directory.Exists)
                .SelectMany(d => Directory
                    .GetFiles(d, StagedIsoBootImageName, SearchOption.AllDirectories))
                .FirstOrDefault();

            return new Selection
            {
                UseCa2023 = true,
                BootManager = bootManager,
                RootBootManager = FirstExisting(roots.Select(r => Path.Combine(r, @"Boot\EFI_EX\bootmgr_EX.efi")))
                                  ?? (File.Exists(legacyRootBootManager) ? legacyRootBootManager : null),
                FontsDirectory = fonts,
                IsoBootImage = isoBootImage,
                Reason = reason
            };
        }

        /// <summary>
        /// Files are overwritten. mediaPath must already hold efi\boot, since File.Copy creates no
        /// folders. A legacy selection copies only the boot managers and removes any staged image,
        /// so GetStagedIsoBootImage then returns null.
        /// </summary>
        public static void Apply(Selection selection, string mediaPath, string stagingDirectory)
        {
            LogClass.WriteToLog($"UEFI boot files: {(selection.UseCa2023 ? WindowsUefiCa2023 : WindowsProductionPca2011)} set ({selection.Reason}).");

            // a boot image staged by an earlier selection is removed first
            var stagedIsoBootImage = Path.Combine(stagingDirectory, StagedIsoBootImageName);
            // Without this, a 2023 build followed by a legacy one would leave the old image for
            // the ISO step.
            if (File.Exists(stagedIsoBootImage))
            {
                File.Delete(stagedIsoBootImage);
            }

            // The legacy boot manager path is never checked in Select, so a missing file leaves
            // the medium's bootx64.efi untouched.
            if (File.Exists(selection.BootManager))
            {
                File.Copy(selection.BootManager, Path.Combine(mediaPath, @"efi\boot\bootx64.efi"), true);
                LogFile(@"efi\boot\bootx64.efi", selection.BootManager);
            }

            if (selection.RootBootManager != null)
            {
                File.Copy(selection.RootBootManager, Path.Combine(mediaPath, "bootmgr.efi"), true);
                LogFile("bootmgr.efi", selection.RootBootManager);
            }

            if (!selection.UseCa2023)
            {
                return;
            }

            if (selection.FontsDirectory != null)
            {
                var target = Path.Combine(mediaPath, @"efi\microsoft\boot\fonts");
                Directory.CreateDirectory(target);
                // Only *.ttf files at the top level of the fonts folder are copied.
                foreach (var font in Directory.GetFiles(selection.FontsDirectory, "*.ttf"))
                {
                    // Strips the _EX suffix so the names match the regular font names: abc_EX.ttf
                    // becomes abc.ttf.
                    var name = Path.GetFileName(font).Replace("_EX.ttf", ".ttf", StringComparison.OrdinalIgnoreCase);
                    File.Copy(font, Path.Combine(target, name), true);
                }

                LogClass.WriteToLog("UEFI boot files: fonts from " + selection.FontsDirectory);
            }
            else
            {
                LogClass.WriteToLog("UEFI boot files: no Boot\\Fonts_EX found, the medium keeps Boot\\Fonts.", LogEventType.Warn);
            }

            if (selection.IsoBootImage != null)
            {
                // The staging folder is created only on this path.
                Directory.CreateDirectory(stagingDirectory);
                File.Copy(selection.IsoBootImage, stagedIsoBootImage, true);
                LogClass.WriteToLog("UEFI boot files: ISO boot image " + selection.IsoBootImage);
            }
            else
            {
                LogClass.WriteToLog("UEFI boot files: no efisys_EX.bin found - an ISO would boot UEFI from the PCA 2011 image (a USB stick written from it is not affected).", LogEventType.Warn);
            }
        }

        // The boot image staged by a 2023 selection. Null = the final ISO keeps the PCA-2011 boot image
        // Microsoft ships.
        public static string? GetStagedIsoBootImage(string stagingDirectory)
        {
            // The file's presence alone is the signal, which relies on Apply having removed any
            // stale copy.
            var candidate = Path.Combine(stagingDirectory, StagedIsoBootImageName);
            return File.Exists(candidate) ? candidate : null;
        }

        private static void LogFile(string target, string source)
        {
            // The signature is read again for the log line; an unsigned or unreadable file shows
            // as unknown.
            LogClass.WriteToLog($"UEFI boot files: {target} <- {source} (signed by {GetEmbeddedSignerIssuer(source) ?? "unknown"})");
        }

        private static string? FirstExisting(IEnumerable<string> paths)
        {
            return paths.FirstOrDefault(File.Exists);
        }

        // CreateFromSignedFile reads the embedded Authenticode signature only - never a catalog signature
        public static string? GetEmbeddedSignerIssuer(string file)
        {
            try
            {
                // Any failure, such as an unsigned or missing file, yields null instead of
                // throwing.
                using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                // forIssuer true returns the issuer's simple name, not the subject's.
                return signer.GetNameInfo(X509NameType.SimpleName, true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null flags mean unknown. The privilege is reverted in finally even when a read throws.
        /// Any exception, including a failure to enable the privilege, becomes readError and leaves
        /// the unread values null.
        /// </summary>
        public static SecureBootState ReadSecureBootState()
        {
            string Show(bool? b) => b == null ? "unknown" : (b.Value ? "yes" : "no");

            byte[]? db = null;
            byte[]? dbx = null;
            string? readError = null;
            try
            {
                var privilege = new PrivilegeClass.Privilege("SeSystemEnvironmentPrivilege");
                privilege.Enable();
                try
                {
                    db = ReadFirmwareVariable("db", EfiImageSecurityDatabaseGuid, out readError);
                    // Only db's error is kept for the description; a dbx failure just leaves
                    // revocation unknown.
                    dbx = ReadFirmwareVariable("dbx", EfiImageSecurityDatabaseGuid, out _);
                }
                finally
                {
                    privilege.Revert();
                }
            }
            catch (Exception ex)
            {
                readError = ex.Message;
            }

            // Names are compared exactly here, unlike the substring check in Select.
            bool? trustsCa2023 = db == null ? null : ContainsCertificate(db, WindowsUefiCa2023);
            bool? revokesPca2011 = dbx == null ? null : ContainsCertificate(dbx, WindowsProductionPca2011);

            string description;
            if (db != null)
            {
                description = $"DB trusts {WindowsUefiCa2023}: {Show(trustsCa2023)}, DBX revokes {WindowsProductionPca2011}: {Show(revokesPca2011)}";
            }
            else
            {
                // the DB of this machine is unreadable - the servicing value WindowsUEFICA2023Capable
                // stands in for it (1 or more counts as trusted)
                var servicing = ReadServicingCapable();
                // Without a registry value, trustsCa2023 stays null, which Select treats as not
                // trusted. A value of 0 gives false.
                if (servicing.HasValue)
                {
                    trustsCa2023 = servicing.Value >= 1;
                }

                description = $"Secure Boot DB not readable ({readError ?? "unknown error"}), " +
                              $"WindowsUEFICA2023Capable: {servicing?.ToString() ?? "absent"}";
            }

            return new SecureBootState { DbTrustsCa2023 = trustsCa2023, DbxRevokesPca2011 = revokesPca2011, Description = description };
        }

        // true = the signature list holds a certificate with that common name
        public static bool ContainsCertificate(byte[] signatureDatabase, string commonName)
        {
            // A list that cannot be parsed, or has no certificate entries, gives false rather than
            // null.
            return ReadCertificateSubjects(signatureDatabase).Any(s => string.Equals(s, commonName, StringComparison.OrdinalIgnoreCase));
        }

        // EFI_SIGNATURE_LIST walk; only the X.509 entries (SignatureType A5C059A1-...) carry a
        // certificate inside - foreign signature types are skipped without being parsed
        public static IEnumerable<string> ReadCertificateSubjects(byte[] data)
        {
            // Each list starts with a 28-byte header: a 16-byte type GUID, then the list size,
            // header size and entry size as uint32 at offsets 16, 20 and 24. A bad header stops
            // the walk and returns the subject names gathered so far.
            var subjects = new List<string>();
            int pos = 0;
            while (pos + 28 <= data.Length)
            {
                var type = new Guid(data.AsSpan(pos, 16));
                uint listSize = BitConverter.ToUInt32(data, pos + 16);
                uint headerSize = BitConverter.ToUInt32(data, pos + 20);
                uint sigSize = BitConverter.ToUInt32(data, pos + 24);
                // A list shorter than its header, one running past the data, or entries no larger
                // than the 16-byte owner GUID end the walk, because the next offset would be
                // meaningless.
                if (listSize < 28 || pos + listSize > data.Length || sigSize <= 16)
                {
                    break;
                }

                if (type == EfiCertX509Guid)
                {
                    // Entries follow the fixed header plus headerSize bytes. For example, pos 0,
                    // headerSize 0, sigSize 1000 and listSize 2028 give entries at 28 and 1028.
                    long offset = pos + 28 + headerSize;
                    long end = pos + listSize;
                    for (; offset + sigSize <= end; offset += sigSize)
                    {
                        try
                        {
                            // Each entry is a 16-byte owner GUID followed by the certificate, so
                            // the certificate is sigSize − 16 bytes.
                            var cert = new byte[sigSize - 16];
                            Array.Copy(data, offset + 16, cert, 0, cert.Length);
                            using var x509 = X509CertificateLoader.LoadCertificate(cert);
                            subjects.Add(x509.GetNameInfo(X509NameType.SimpleName, false));
                        }
                        catch (Exception)
                        {
                            // one unreadable entry does not make the whole list unreadable
                        }
                    }
                }

                // listSize is at least 28 here, so the walk always advances.
                pos += (int)listSize;
            }

            return subjects;
        }

        private static int? ReadServicingCapable()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\Servicing");
                // A missing key, a missing value, a non-DWORD value or any failure all give null.
                return key?.GetValue("WindowsUEFICA2023Capable") is int b ? b : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[]? ReadFirmwareVariable(string name, string guid, out string? error)
        {
            error = null;
            // Starts at 64 KiB and retries only on ERROR_INSUFFICIENT_BUFFER, with four times the
            // size: 64 KiB, 256 KiB, 1 MiB, then 4 MiB. Any other error returns null, with the
            // message and code in error.
            int size = 64 * 1024;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    uint read = GetFirmwareEnvironmentVariableExW(name, guid, buffer, (uint)size, out _);
                    if (read > 0)
                    {
                        var data = new byte[read];
                        Marshal.Copy(buffer, data, 0, (int)read);
                        return data;
                    }

                    int code = Marshal.GetLastWin32Error();
                    if (code != 122) // ERROR_INSUFFICIENT_BUFFER
                    {
                        error = $"{name}: {new Win32Exception(code).Message} ({code})";
                        return null;
                    }
                }
                finally
                {
                    // The unmanaged buffer is freed on every path, including the successful
                    // return.
                    Marshal.FreeHGlobal(buffer);
                }

                size *= 4;
            }

            error = name + ": variable too large";
            return null;
        }

        /// <summary>
        /// Immutable result of Select. UseCa2023 decides whether Apply copies fonts and stages the
        /// ISO image.
        /// </summary>
        public sealed class Selection
        {
            public bool UseCa2023 { get; init; }
            public string BootManager { get; init; } = "";
            public string? RootBootManager { get; init; }
            public string? FontsDirectory { get; init; }
            public string? IsoBootImage { get; init; }
            public string Reason { get; init; } = "";
        }

        /// <summary>
        /// Description becomes Select's Reason, whether the DB was read or the servicing value was
        /// used instead.
        /// </summary>
        public sealed class SecureBootState
        {
            public bool? DbTrustsCa2023 { get; init; }
            public bool? DbxRevokesPca2011 { get; init; }
            public string Description { get; init; } = "";
        }
    }
}

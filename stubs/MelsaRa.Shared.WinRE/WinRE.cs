// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): the host's Windows RE, boot entries and
// image settings, through reagentc.exe, bcdedit.exe, dism.exe, the registry and kernel32.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace MelsaRa.Shared.WinRE
{
    public static class WinRE
    {
        private const string RecoveryFolder = "Recovery";
        private const string WinReFileName = "winre.wim";
        private static readonly Regex GuidPattern = new(@"\{?([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\}?");
        private static readonly Regex GlobalRootPath = new(@"\\\\\?\\GLOBALROOT\\\S+", RegexOptions.IgnoreCase);

        /// <summary>The letter of the drive Windows runs from.</summary>
        public static char SystemDrive =>
            char.ToUpperInvariant((Environment.GetEnvironmentVariable("SystemDrive") ?? Path.GetPathRoot(Environment.SystemDirectory) ?? "C")[0]);

        /// <summary>Where a product's boot image and its boot.sdi are kept: \Recovery\&lt;product&gt; on the system drive.</summary>
        public static string GetProductPayloadDirectory(string productShort) =>
            Path.Combine(SystemDrive + @":\", RecoveryFolder, productShort);

        /// <summary>
        /// Creates a ramdisk boot entry for &lt;payload&gt;\&lt;product&gt;.wim and its device options; an existing
        /// entry named by <paramref name="previousIdentifier"/> is replaced. Returns the new entry's GUID.
        /// </summary>
        public static Guid RegisterBootEnvironment(string productShort, string previousIdentifier, string description = null)
        {
            if (TryParseGuid(previousIdentifier, out Guid previous) && BootObjectExists(previous.ToString()))
            {
                DeleteBootObjects(previous);
            }

            string payload = GetProductPayloadDirectory(productShort);
            string relative = @"\" + RecoveryFolder + @"\" + productShort;
            File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Boot\DVD\PCAT\boot.sdi"),
                Path.Combine(payload, "boot.sdi"), true);

            Guid loader = Guid.NewGuid();
            Guid options = RamdiskOptionsOf(loader);
            string name = "\"" + (description ?? productShort).Replace("\"", "") + "\"";
            string ramdisk = $"ramdisk=[{SystemDrive}:]{relative}\\{productShort}.wim,{{{options}}}";
            try
            {
                BcdEditChecked($"/create {{{options}}} /d {name} /device");
                BcdEditChecked($"/set {{{options}}} ramdisksdidevice partition={SystemDrive}:");
                BcdEditChecked($"/set {{{options}}} ramdisksdipath {relative}\\boot.sdi");
                BcdEditChecked($"/create {{{loader}}} /d {name} /application osloader");
                BcdEditChecked($"/set {{{loader}}} device {ramdisk}");
                BcdEditChecked($"/set {{{loader}}} osdevice {ramdisk}");
                BcdEditChecked($"/set {{{loader}}} path \\windows\\system32\\{(IsWindowsUEFI() ? "winload.efi" : "winload.exe")}");
                BcdEditChecked($"/set {{{loader}}} systemroot \\windows");
                BcdEditChecked($"/set {{{loader}}} winpe yes");
                BcdEditChecked($"/set {{{loader}}} detecthal yes");
            }
            catch
            {
                DeleteBootObjects(loader);
                throw;
            }
            return loader;
        }

        public static bool TryAddToDisplayOrder(Guid bootEntry) =>
            BcdEdit($"/displayorder {{{bootEntry}}} /addlast", out _) == 0;

        /// <summary>Removes the boot entry (when there is one) and the product's payload folder; true when the entry was removed.</summary>
        public static bool RemoveBootEnvironment(string identifier, string productShort)
        {
            bool removed = TryParseGuid(identifier, out Guid id) && BootObjectExists(id.ToString()) && DeleteBootObjects(id);
            string payload = GetProductPayloadDirectory(productShort);
            try
            {
                if (Directory.Exists(payload))
                {
                    Directory.Delete(payload, true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Trace.WriteLine("RemoveBootEnvironment: " + payload + ": " + exception.Message);
            }
            return removed;
        }

        /// <summary>Removes every boot loader whose settings name the folder <paramref name="reference"/>; returns how many.</summary>
        public static int RemoveBootEnvironmentsReferencing(string reference)
        {
            if (BcdEdit("/enum osloader /v", out string output) != 0)
            {
                return 0;
            }
            int removed = 0;
            foreach (string block in Regex.Split(output, @"\r?\n\s*\r?\n"))
            {
                Match id = GuidPattern.Match(block);
                if (id.Success && block.Contains(@"\" + reference + @"\", StringComparison.OrdinalIgnoreCase) &&
                    DeleteBootObjects(Guid.Parse(id.Groups[1].Value)))
                {
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>Why the boot entry cannot start the product's environment, or null when it can.</summary>
        public static string DescribeUnbootableLoader(string identifier, string productShort)
        {
            if (!TryParseGuid(identifier, out Guid id))
            {
                return "no boot entry is recorded";
            }
            if (!BootObjectExists(id.ToString()))
            {
                return $"the boot entry {{{id}}} does not exist";
            }
            string image = Path.Combine(GetProductPayloadDirectory(productShort), productShort + ".wim");
            return File.Exists(image) ? null : $"the boot image {image} of entry {{{id}}} is missing";
        }

        public static bool BootObjectExists(string identifier) =>
            TryParseGuid(identifier, out Guid id) && BcdEdit($"/enum {{{id}}}", out _) == 0;

        public static bool TryGetDefaultLoaderGuid(ref Guid loader)
        {
            if (BcdEdit("/enum {default} /v", out string output) != 0)
            {
                return false;
            }
            Match id = GuidPattern.Match(output);
            if (!id.Success)
            {
                return false;
            }
            loader = Guid.Parse(id.Groups[1].Value);
            return true;
        }

        /// <summary>The Windows RE configuration as reagentc reports it; returns whether Windows RE is enabled.</summary>
        public static bool GetReParameter(out bool enabled, out string bcdIdentifier, out string recoveryImageLocation, out string winReLocation)
        {
            string output = Run(Path.Combine(Environment.SystemDirectory, "reagentc.exe"), "/info", out int exitCode);
            MatchCollection locations = GlobalRootPath.Matches(output);
            Match id = GuidPattern.Match(output);
            winReLocation = locations.Count > 0 ? locations[0].Value : null;
            recoveryImageLocation = locations.Count > 1 ? locations[1].Value : null;
            bcdIdentifier = id.Success && Guid.Parse(id.Groups[1].Value) != Guid.Empty ? id.Groups[1].Value : null;
            enabled = exitCode == 0 && winReLocation != null && bcdIdentifier != null;
            return enabled;
        }

        /// <summary>
        /// The folders that may hold winre.wim: the active Windows RE location, System32\Recovery and
        /// \Recovery\WindowsRE. With <paramref name="onlyCorrect"/> only those that hold it.
        /// </summary>
        public static IEnumerable<string> GetRecoveryImagePath(bool onlyCorrect = false)
        {
            var candidates = new List<string>();
            try
            {
                if (GetReParameter(out _, out _, out _, out string location))
                {
                    candidates.Add(location.TrimEnd('\\'));
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("GetRecoveryImagePath: " + exception.Message);
            }
            candidates.Add(Path.Combine(Environment.SystemDirectory, RecoveryFolder));
            candidates.Add(Path.Combine(SystemDrive + @":\", RecoveryFolder, "WindowsRE"));
            return candidates.Where(c => !onlyCorrect || File.Exists(Path.Combine(c, WinReFileName))).ToList();
        }

        /// <summary>Whether the winre.wim in <paramref name="winrePath"/> is of the running Windows build.</summary>
        public static bool CheckWinREVersion(string winrePath)
        {
            try
            {
                return ReadWimBuild(Path.Combine(winrePath, WinReFileName)) is int build && build == GetWindowsVersion()?.Build;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException)
            {
                Trace.WriteLine("CheckWinREVersion: " + exception.Message);
                return false;
            }
        }

        /// <summary>The build of the first image in a WIM, read from the WIM's XML data.</summary>
        internal static int? ReadWimBuild(string wimFile)
        {
            using var stream = new FileStream(wimFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new BinaryReader(stream);
            if (Encoding.ASCII.GetString(reader.ReadBytes(5)) != "MSWIM")
            {
                return null;
            }
            // The XML data resource header sits at 72: a 7-byte size, a flags byte, then the offset.
            stream.Position = 72;
            long size = (long)(reader.ReadUInt64() & 0x00FFFFFFFFFFFFFF);
            long offset = reader.ReadInt64();
            stream.Position = offset;
            string xml = Encoding.Unicode.GetString(reader.ReadBytes((int)size)).TrimStart('\uFEFF');
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(xml);
            return int.TryParse(document.SelectSingleNode("/WIM/IMAGE/WINDOWS/VERSION/BUILD")?.InnerText, out int build) ? build : null;
        }

        /// <summary>Major, minor, build and update revision of the running Windows.</summary>
        public static Version GetWindowsVersion()
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key?.GetValue("CurrentMajorVersionNumber") is int major && key.GetValue("CurrentMinorVersionNumber") is int minor &&
                int.TryParse(key.GetValue("CurrentBuildNumber") as string, out int build))
            {
                return new Version(major, minor, build, key.GetValue("UBR") is int ubr ? ubr : 0);
            }
            return Environment.OSVersion.Version;
        }

        /// <summary>Sets input locale, user locale and time zone of a mounted image with dism.</summary>
        public static bool SetInternationalization(string wimMountDir, string cultureCode, string timezone)
        {
            try
            {
                Run(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                    $"/Image:\"{wimMountDir}\" /Set-InputLocale:{cultureCode} /Set-UserLocale:{cultureCode} /Set-TimeZone:\"{timezone}\"",
                    out int exitCode);
                return exitCode == 0;
            }
            catch (Exception exception)
            {
                Trace.WriteLine("SetInternationalization: " + exception.Message);
                return false;
            }
        }

        /// <summary>The firmware type (1 BIOS, 2 UEFI, 0 unknown).</summary>
        public static uint GetFirmwareType() => GetFirmwareType(out uint type) ? type : 0;

        public static bool IsWindowsUEFI() => GetFirmwareType() == 2;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetFirmwareType(out uint firmwareType);

        /// <summary>The device options object that belongs to a loader created here.</summary>
        private static Guid RamdiskOptionsOf(Guid loader)
        {
            byte[] bytes = loader.ToByteArray();
            bytes[15] ^= 0xFF;
            return new Guid(bytes);
        }

        private static bool DeleteBootObjects(Guid loader)
        {
            bool removed = BcdEdit($"/delete {{{loader}}} /cleanup", out _) == 0;
            BcdEdit($"/delete {{{RamdiskOptionsOf(loader)}}}", out _);
            return removed;
        }

        private static bool TryParseGuid(string identifier, out Guid id) =>
            Guid.TryParse(identifier?.Trim().Trim('{', '}'), out id) && id != Guid.Empty;

        private static void BcdEditChecked(string arguments)
        {
            if (BcdEdit(arguments, out string output) != 0)
            {
                throw new InvalidOperationException("bcdedit " + arguments + " failed: " + output.Trim());
            }
        }

        private static int BcdEdit(string arguments, out string output)
        {
            output = Run(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), arguments, out int exitCode);
            return exitCode;
        }

        private static string Run(string fileName, string arguments, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using Process process = Process.Start(startInfo);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }
    }
}

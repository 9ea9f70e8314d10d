// Stand-in for the maker's MelsaRa.Shared.Lib (not available): installer packages, signatures and shortcuts.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib
{
    public static class Install
    {
        /// <summary>Authenticode check of files that come from the maker.</summary>
        public static class OOSignature
        {
            public const string Publisher = "Fabrikam Tools Inc.";

            private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WinTrustFileInfo
            {
                public int StructSize;
                public string FilePath;
                public IntPtr File;
                public IntPtr KnownSubject;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WinTrustData
            {
                public int StructSize;
                public IntPtr PolicyCallbackData;
                public IntPtr SIPClientData;
                public int UIChoice;
                public int RevocationChecks;
                public int UnionChoice;
                public IntPtr FileInfo;
                public int StateAction;
                public IntPtr StateData;
                public string URLReference;
                public int ProvFlags;
                public int UIContext;
                public IntPtr SignatureSettings;
            }

            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

            /// <summary>The file carries a valid Authenticode signature whose signer is the maker.</summary>
            public static bool IsOurFile(string path)
            {
                try
                {
                    if (!IsTrusted(path))
                        return false;
#pragma warning disable SYSLIB0057
                    using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
                    return certificate.GetNameInfo(X509NameType.SimpleName, false) == Publisher
                        || certificate.Subject.Contains("O=" + Publisher, StringComparison.Ordinal)
                        || certificate.Subject.Contains("O=\"" + Publisher + "\"", StringComparison.Ordinal);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Warning("Signature of " + path + " could not be checked: " + ex.Message);
                    return false;
                }
            }

            private static bool IsTrusted(string path)
            {
                var file = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
                IntPtr filePointer = Marshal.AllocHGlobal(file.StructSize);
                try
                {
                    Marshal.StructureToPtr(file, filePointer, false);
                    var data = new WinTrustData
                    {
                        StructSize = Marshal.SizeOf<WinTrustData>(),
                        UIChoice = 2,
                        UnionChoice = 1,
                        FileInfo = filePointer
                    };
                    return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data) == 0;
                }
                finally
                {
                    Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
                    Marshal.FreeHGlobal(filePointer);
                }
            }
        }
    }

    public static class MsiPackage
    {
        private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        /// <summary>A Windows Installer package: an .msi name on an OLE compound file.</summary>
        public static bool IsMsi(string path)
        {
            try
            {
                if (!string.Equals(Path.GetExtension(path), ".msi", StringComparison.OrdinalIgnoreCase))
                    return false;
                byte[] header = new byte[CompoundFileSignature.Length];
                using var stream = File.OpenRead(path);
                return stream.Read(header, 0, header.Length) == header.Length && header.AsSpan().SequenceEqual(CompoundFileSignature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Unpacks the package with an administrative install (msiexec /a) into the folder.</summary>
        public static bool ExtractAdministrativeImage(string msiPath, string targetFolder)
        {
            try
            {
                var info = new ProcessStartInfo("msiexec.exe") { UseShellExecute = false, CreateNoWindow = true };
                info.ArgumentList.Add("/a");
                info.ArgumentList.Add(msiPath);
                info.ArgumentList.Add("/qn");
                info.ArgumentList.Add("TARGETDIR=" + Path.GetFullPath(targetFolder));
                using Process process = Process.Start(info);
                process.WaitForExit();
                if (process.ExitCode != 0)
                    Internals.Log?.Error($"msiexec /a {msiPath} ended with {process.ExitCode}");
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("msiexec /a " + msiPath + " could not be run", ex);
                return false;
            }
        }
    }

    /// <summary>A Windows shortcut (.lnk), written through the shell's IShellLink.</summary>
    public class ShellLink
    {
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconPath { get; set; }
        public int IconIndex { get; set; }

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class CShellLink { }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, int flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathLength, out int iconIndex);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        public void Save(string linkPath)
        {
            var link = (IShellLinkW)new CShellLink();
            try
            {
                link.SetPath(TargetPath ?? string.Empty);
                link.SetArguments(Arguments ?? string.Empty);
                link.SetWorkingDirectory(WorkingDirectory ?? string.Empty);
                link.SetDescription(Description ?? string.Empty);
                if (!string.IsNullOrEmpty(IconPath))
                    link.SetIconLocation(IconPath, IconIndex);
                ((IPersistFile)link).Save(linkPath, true);
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }
    }
}

// Stand-in for the maker's MelsaRa.Shared.Lib (not available): product facts read from the entry assembly.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config
{
    public static class Product
    {
        private static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        private static Version Version => EntryAssembly.GetName().Version ?? new Version(1, 0, 0, 0);

        public static string Name
            => EntryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? EntryAssembly.GetName().Name;

        public static string MajorString => Version.Major.ToString();

        public static string VersionString => $"{Version.Major}.{Version.Minor}";

        public static string VersionWithoutRevision => $"{Version.Major}.{Version.Minor}.{Math.Max(Version.Build, 0)}";

        public static string VersionStringComplete => $"{VersionWithoutRevision}.{Math.Max(Version.Revision, 0)}";

        public static string Copyright
            => EntryAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

        /// <summary>Full path of the running program's executable.</summary>
        public static string ExecutablePath
            => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;

        public static string ExecutableFile => Path.GetFileName(ExecutablePath);

        public static string ExecutableFolder => Path.GetDirectoryName(ExecutablePath);
    }
}

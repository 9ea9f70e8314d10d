using System.Reflection;
using System.Runtime.Versioning;

namespace MelsaRa.DiskImage.Shared.Logic.Util
{
    public static class DotNetFrameworkChecker
    {
        /// <summary>
        /// A warning when the .NET runtime the program runs on is older than the one it was built
        /// for (a roll-forward onto an older runtime); null when the runtime is recent enough.
        /// </summary>
        public static string GetLatestVersionWarningMessage()
        {
            Version required = GetTargetedVersion(Assembly.GetEntryAssembly() ?? typeof(DotNetFrameworkChecker).Assembly);
            Version running = Environment.Version;
            if (required == null || new Version(running.Major, running.Minor) >= required)
                return null;

            return $".NET {required} or later is required; this computer runs .NET {running.Major}.{running.Minor}.{running.Build}. Please install the current .NET Desktop Runtime.";
        }

        /// <summary>The runtime version in the assembly's target framework (".NETCoreApp,Version=v10.0"), or null.</summary>
        internal static Version GetTargetedVersion(Assembly assembly)
        {
            string name = assembly?.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName;
            int index = name?.IndexOf("Version=v", StringComparison.Ordinal) ?? -1;
            return index >= 0 && Version.TryParse(name.Substring(index + "Version=v".Length), out var version) ? version : null;
        }
    }
}

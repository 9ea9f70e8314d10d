using System.Reflection;
using System.Runtime.CompilerServices;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.DiskImage.Resources;

// Installs the CustomResourceManager for embedded .resources lookups performed
// directly against this assembly.
internal static class CustomResourceManagerInstaller
{
    /// <summary>
    /// Runs once when the module loads, before any type in this assembly is used, so lookups are
    /// covered from the first access.
    /// </summary>
    [ModuleInitializer]
    internal static void Install()
    {
        CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
    }
}

/*
 * Registers this assembly and a factory for Properties.CustomResourceManager with the shared
 * localization CustomResourceManager, automatically when the module loads.
 */
namespace MelsaRa.BuildPE.WinApp
{
    using System.Runtime.CompilerServices;

    internal static class CustomResourceManagerInstaller
    {
        /// <summary>
        /// The runtime runs this before any other code in this module, so the registration comes
        /// first without an explicit call.
        /// </summary>
        [ModuleInitializer]
        internal static void Install()
        {
            MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager.Install<Properties.CustomResourceManager>(
                typeof(CustomResourceManagerInstaller).Assembly,
                (baseName, assembly) => new Properties.CustomResourceManager(baseName, assembly));
        }
    }
}

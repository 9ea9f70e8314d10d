/*
 * Registers this assembly with the shared custom resource manager automatically when the module
 * loads.
 */
namespace MelsaRa.ShellConfig.WinApp
{
    internal static class CustomResourceManagerInstaller
    {
        /// <summary>
        /// The runtime calls this once, before any other code in this module runs.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
        }
    }
}

using System;
using MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Win32;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.Checksum;

/// <summary>
/// Looks up products installed through Windows Installer.
/// </summary>
internal static class MSInstaller
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// The product code of the installed product with this name, or null when none is installed.
    /// </summary>
    public static Guid? GetProductCode(string productName)
    {
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey uninstall = root.OpenSubKey(UninstallKey);
                if (uninstall == null)
                    continue;

                foreach (string name in uninstall.GetSubKeyNames())
                {
                    // Windows Installer products are registered under their product code.
                    if (!Guid.TryParse(name, out Guid productCode))
                        continue;

                    using RegistryKey product = uninstall.OpenSubKey(name);
                    if (string.Equals(product?.GetValue("DisplayName") as string, productName, StringComparison.OrdinalIgnoreCase))
                        return productCode;
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"MSInstaller: the installed products could not be read: {ex.Message}");
            }
        }

        return null;
    }
}

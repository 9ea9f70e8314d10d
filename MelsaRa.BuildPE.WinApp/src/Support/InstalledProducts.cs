/*
 * Checks whether a product shows up among installed programs. It scans the uninstall entries under
 * HKEY_LOCAL_MACHINE in both the native and the WOW6432Node views, and IsSyspectrInstalled applies
 * that search to the name in Globals.
 */
using Microsoft.Win32;
using System;

using MelsaRa.BuildPE.WinApp.Configuration;

namespace MelsaRa.BuildPE.WinApp.Support;
internal class InstalledProducts
{
    internal static bool IsSyspectrInstalled {
        get {
            return SearchForProduct(Globals.SyspectrName);
        }
    }

    /// <summary>
    /// A match is a case-insensitive substring of DisplayName, so "Foo" also matches "Foo Agent".
    /// The search returns at the first hit, and root keys or subkeys that cannot be opened are
    /// skipped. An empty productName matches any entry with a non-empty DisplayName.
    /// </summary>
    internal static bool SearchForProduct(string productName) {
        foreach (string productRoot in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" }) {
            using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productRoot)) {
                if (root is null){continue;}

                foreach (var subKeyName in root.GetSubKeyNames()) {
                    using (var subKey = root.OpenSubKey(subKeyName)) {
                        var displayName = subKey?.GetValue("DisplayName") as string;

                        if (!string.IsNullOrEmpty(displayName) && displayName.IndexOf(productName, StringComparison.OrdinalIgnoreCase) >= 0) {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

}

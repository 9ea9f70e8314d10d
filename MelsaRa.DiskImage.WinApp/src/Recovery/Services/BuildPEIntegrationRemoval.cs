/*
 * Undoes the boot integration during uninstall by removing boot entries and payload folders under
 * both the current name and a legacy name. It then clears the boot-manager timeout, but only if at
 * least one entry was removed and the timeout still equals BuildPEBootMenuTimeoutSeconds. Each
 * payload delete and the timeout step catch their own exceptions, so one failure there does not
 * stop the other steps. An exception from removing boot entries skips everything after it, and the
 * outer catch logs it at Debug level.
 */
using System;
using System.IO;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.Services
{
    /// <summary>
    /// Boot-environment and payload teardown for the installer's uninstall path.
    /// </summary>
    public static class BuildPEIntegrationRemoval
    {
        // Legacy payload/boot-environment name, kept only to clean up previous installs.
        private const string LegacyPayloadFolderName = "ExclusiveMode";
        /// <summary>
        /// Compared with the timeout read from the boot store; any other value there is left
        /// unchanged.
        /// </summary>
        private const int BuildPEBootMenuTimeoutSeconds = 5;

        public static void RemoveForUninstall()
        {
            try
            {
                // Sums the entries removed under both names. For example, 1 under the current name
                // and 0 under the legacy name gives 1.
                int removed = WinRE.RemoveBootEnvironmentsReferencing("OODIPE")
                              + WinRE.RemoveBootEnvironmentsReferencing(LegacyPayloadFolderName);

                // Each delete handles its own error, so a failure on the first folder still lets
                // the second be tried.
                DeletePayloadDirectory(WinRE.GetProductPayloadDirectory("OODIPE"));
                DeletePayloadDirectory(WinRE.GetProductPayloadDirectory(LegacyPayloadFolderName));

                // Only restore the boot-menu timeout when the boot entries were removed
                // ok, and only while it still has the value the integration wrote.
                if (removed > 0)
                    RestoreBootMenuTimeoutIfOurs();

                // Chooses the singular only for exactly 1, so 0 and 2 both log "entries".
                Logging.Internals.Log?.Info($"BuildPEIntegrationRemoval: {removed} boot entr{(removed == 1 ? "y" : "ies")} removed.");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"BuildPEIntegrationRemoval.RemoveForUninstall: {ex.Message}");
            }
        }

        private static void DeletePayloadDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Logging.Internals.Log?.Info("BuildPEIntegrationRemoval: deleting payload " + directory);
                    // Recursive delete: the folder and everything in it.
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("BuildPEIntegrationRemoval: payload " + directory + " not removed — " + ex.Message);
            }
        }

        private static void RestoreBootMenuTimeoutIfOurs()
        {
            try
            {
                const int bootMgrTimeoutElementType = 0x25000004;
                var bootMgrStore = new MelsaRa.Shared.WinRE.BCD.BcdStoreAccessor(new Guid("9dea862c-5cdd-4e70-acc1-f32b344d4795"));
                // A missing timeout element (the read returns false) or any value other than
                // BuildPEBootMenuTimeoutSeconds ends the method without change.
                if (bootMgrStore.GetIntegerElement(bootMgrTimeoutElementType, out ulong timeout) == false || timeout != BuildPEBootMenuTimeoutSeconds)
                    return; // Set without the integration, or changed in the meantime: leave it alone

                Logging.Internals.Log?.Info("BuildPEIntegrationRemoval: removing the boot-menu timeout written at integration.");
                // The value is deleted by running bcdedit with no window, not through the store
                // accessor. WaitForExit blocks until bcdedit finishes, and p? covers Process.Start
                // returning null.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "bcdedit.exe",
                    Arguments = "/deletevalue {bootmgr} timeout",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                p?.WaitForExit();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"BuildPEIntegrationRemoval: timeout restore skipped — {ex.Message}");
            }
        }
    }
}

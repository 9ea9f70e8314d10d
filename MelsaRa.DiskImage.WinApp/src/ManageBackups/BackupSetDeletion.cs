using MelsaRa.DiskImage.Shared;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups
{
    /// <summary>
    /// Deletes a backup set, a plan or any of their backups.
    /// <para>
    /// A removal always invalidates the read-only restore view of its backup files
    /// and then does the removal itself.
    /// </para>
    /// </summary>
    internal static class BackupSetDeletion
    {
        /// <param name="request">What exactly is removed and which locations do the work.</param>
        /// <param name="backupSet">The plan that owns the deleted backups.</param>
        /// <param name="progress">Reports how far the removal is.</param>
        /// <param name="token">Stops the removal.</param>
        public static BackupMaintenanceResult Delete(
            BackupSet.DeletionRequest request,
            BackupSet backupSet,
            IProgress<BackupMaintenanceProgress>? progress = null,
            CancellationToken token = default)
        {
            // Invalidate the read-only restore view of its backup files before
            // removing anything, so nothing can still read them.
            if (request.DeleteBackups && backupSet.BackupFiles != null)
            {
                // Only when the backups themselves go. Removing just the plan leaves the restore
                // view of its files alone.
                foreach (var file in backupSet.BackupFiles)
                    DiskImageRestoreFileSource.Invalidate(file);
            }

            // The finally block runs even when Delete throws or is cancelled. Settings are then
            // saved and the credential check still happens.
            try
            {
                return SharedConfig.GlobalSettings.BackupSets.Delete(
                    request, backupSet, progress, token);
            }
            finally
            {
                try
                {
                    // A save failure is logged and swallowed so it cannot replace Delete's result
                    // or its exception.
                    SharedConfig.GlobalSettings.Save(false);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Error(
                        "BackupSetDeletion: saving the configuration after the deletion failed", ex);
                }

                // Runs after Delete and the save, so the lookup gets the plan list as the deletion
                // left it.
                ReleaseCloudCredential(backupSet);
            }
        }

        /// <summary>
        /// Asks the service to drop the cloud credential that the deleted plan no longer needs.
        /// </summary>
        /// <remarks>
        /// Started without waiting for it, so the removal does not depend on the service.
        /// </remarks>
        private static void ReleaseCloudCredential(BackupSet backupSet)
        {
            var key = SecondCopyCloudTarget.CredentialToReleaseAfterDeletion(
                backupSet, SharedConfig.GlobalSettings.BackupSets);
            // Null means no credential is to be released.
            if (key is null) return;

            // Not awaited. Every exception is caught inside the task, so none goes unobserved and
            // none reaches the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await App.Engine.DeleteRemoteCredentialAsync(key).ConfigureAwait(false);
                    Logging.Internals.Log?.Info(
                        $"BackupSetDeletion: the service no longer keeps the cloud credential '{key}'");
                }
                catch (Exception ex)
                {
                    // Logged as Info because a failure only leaves the credential with the
                    // service; the deletion has already happened.
                    Logging.Internals.Log?.Info(
                        $"BackupSetDeletion: the service kept the cloud credential '{key}': {ex.Message}");
                }
            });
        }
    }
}

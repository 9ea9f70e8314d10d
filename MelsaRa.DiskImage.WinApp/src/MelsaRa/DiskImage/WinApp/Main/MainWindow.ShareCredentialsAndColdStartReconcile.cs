/*
 * Pushes network credentials stored on this machine to the backup service, corrects a finished
 * backup file's record when the service made a full backup instead, and reconciles the service's
 * existing jobs at start-up. The credential methods look up credentials locally through
 * NetworkCredentialManager and pass them to App.Engine. They log and swallow every failure, so a
 * missing credential never stops the caller. ColdStartReconcileAsync fetches the job list once and
 * handles backups, restores and clones in that order. For each kind it settles finished jobs and
 * reattaches the newest running one, but only while _currentSession is null, then checks for a
 * service-initiated run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.Base;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.WinApp.Main
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Syncs the second copy's credential by one of two routes: a remote destination is looked
        /// up by its credential key, and a folder target by its UNC share root.
        /// </summary>
        private static async Task StoreSecondCopyShareCredentialAsync(BackupSet backupSet)
        {
            if (!backupSet.SecondCopy.IsConfigured)
            {
                return;
            }

            // Whenever Remote is set, the method ends inside this branch and never reaches the
            // share-root path below.
            RemoteDestinationDto remote = backupSet.SecondCopy.Remote;
            if (remote != null)
            {
                // An empty key gives nothing to look up, so the service gets no credential for the
                // upload.
                if (remote.CredentialKey.Length == 0)
                {
                    return;
                }

                try
                {
                    EngineRemoteCredential eng = NetworkCredentialManager.GetRemoteCredential(remote.CredentialKey);
                    // A null result is logged as informational, not as a failure, and nothing is
                    // sent to the service.
                    if (eng == null)
                    {
                        Logging.Internals.Log?.Info("Service backup: no stored credential for the second copy's '" + remote.CredentialKey + "'; the upload will fail until it is entered again.");
                        return;
                    }
                    await App.Engine.StoreRemoteCredentialAsync(eng).ConfigureAwait(continueOnCapturedContext: true);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning("Service backup: could not hand the credential for '" + remote.CredentialKey + "' to the service: " + ex.Message);
                }
                // Returns even after a caught exception, so a remote destination never falls
                // through to the folder-based lookup.
                return;
            }

            string targetFolder = backupSet.SecondCopy.TargetFolder;
            // Uses the UNC path when the resolver returns one and otherwise keeps the folder as
            // entered, so an unmapped or local path still reaches the share-root check.
            string unc = NetworkDrivePathResolver.ResolveMappedDriveToUnc(targetFolder) ?? targetFolder;
            try
            {
                string uncShareRoot = NetworkCredentialManager.GetUncShareRoot(unc);
                // A null share root ends the method with nothing synced and nothing logged.
                if (uncShareRoot == null)
                {
                    return;
                }
                string username;
                string password;
                // A credential without a username counts as missing. A null password is sent as an
                // empty string.
                if (!NetworkCredentialManager.TryGetCredential(uncShareRoot, out username, out password) || string.IsNullOrEmpty(username))
                {
                    Logging.Internals.Log?.Info("Service backup: no stored credential for second destination '" + uncShareRoot + "'; the copy will fail there until credentials are stored.");
                    return;
                }
                EngineNetworkCredential eng2 = new EngineNetworkCredential
                {
                    UncShareRoot = uncShareRoot,
                    Username = username,
                    Password = password ?? string.Empty
                };
                await App.Engine.StoreNetworkCredentialAsync(eng2).ConfigureAwait(continueOnCapturedContext: true);
            }
            catch (Exception ex)
            {
                // Logs the resolved path rather than the share root, because the share root is not
                // in scope here and may not have been computed when the exception happened.
                Logging.Internals.Log?.Warning("Service backup: could not sync credential for second destination '" + unc + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one credential per source share root. Each root has its own try/catch, so one
        /// missing or failing root is logged and the loop moves on to the next.
        /// </summary>
        private static async Task StoreSourceShareCredentialsAsync(BackupSet backupSet)
        {
            foreach (string root in SourceFileSelectionResolver.BuildSourceShareRoots(backupSet))
            {
                try
                {
                    if (!NetworkCredentialManager.TryGetCredential(root, out string username, out string password) || string.IsNullOrEmpty(username))
                    {
                        Logging.Internals.Log?.Info("Service backup: no stored credential for source share '" + root + "'; the service may not be able to read from it.");
                        continue;
                    }
                    EngineNetworkCredential eng = new EngineNetworkCredential
                    {
                        UncShareRoot = root,
                        Username = username,
                        Password = password ?? string.Empty
                    };
                    await App.Engine.StoreNetworkCredentialAsync(eng).ConfigureAwait(continueOnCapturedContext: true);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning("Service backup: could not sync credential for source share '" + root + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs after a service backup finishes. It corrects the file record only when the service
        /// reports that an intended change backup became a full backup because the base no longer
        /// matches this computer.
        /// </summary>
        private async Task BackfillSourceFilesAsync(BackupFile newBackupFile, string jobId)
        {
            // A file that is already full needs no correction, so the service is not queried.
            if (!newBackupFile.IsIncremental)
            {
                return;
            }

            EngineJob job;
            try
            {
                job = await App.Engine.GetJobAsync(jobId).ConfigureAwait(continueOnCapturedContext: true);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning("Could not ask the service whether job " + jobId + " made a full backup instead: " + ex.Message);
                return;
            }

            // A null job ends the method, and so does any other reason. A null reason is compared
            // as the enum's default value.
            if (job == null || job.FullBackupReason.GetValueOrDefault() != FullBackupReason.BaseNotMatchingThisComputer)
            {
                return;
            }

            Logging.Internals.Log?.Warning("The service made a full backup instead of a change backup on " + newBackupFile.BaseFilename + ": that version no longer matches the disks of this computer. " + newBackupFile.Filename);
            string reason = Report.FullBackupReason_BaseNotMatchingThisComputer;
            // Marks the record as full and clears its base link, so the file no longer depends on
            // the mismatched base version.
            newBackupFile.IsIncremental = false;
            newBackupFile.BaseFilename = null;
            newBackupFile.IncrementalFallbackReason = reason;
            // Reports the fallback to the progress control, if one is shown, as result -1 with the
            // same localized reason text stored on the file.
            CurrentProgressControl?.ApplyIncrementalFallbackToFull(new TaskResult
            {
                Result = -1,
                ErrorInformation = reason
            });
        }

        /// <summary>
        /// The three job kinds follow the same pattern. Finished, unacknowledged jobs are settled
        /// first, then the newest running job is reattached. Extra running jobs are only logged, so
        /// one session is attached at most per kind.
        /// </summary>
        private async Task ColdStartReconcileAsync()
        {
            if (App.Engine.IsDirectMode)
            {
                return;
            }

            IReadOnlyList<EngineJob> jobs;
            try
            {
                // If the job list cannot be fetched, the whole reconcile is skipped, including the
                // service-initiated-run check at the end.
                jobs = await App.Engine.GetJobsAsync().ConfigureAwait(continueOnCapturedContext: true);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning("Cold-start reattach: GetJobs failed: " + ex.Message);
                return;
            }

            // Only backup jobs that carry this app's context are considered.
            List<EngineJob> ours = jobs.Where(j => j.Type == EngineJobType.Backup && HasAppContext(j)).ToList();
            // Snapshots the finished, unacknowledged jobs that are no longer copying before
            // awaiting. A finished job that is still copying is treated as running below instead.
            foreach (EngineJob terminal in ours.Where(j => IsTerminalState(j.State) && !j.Acknowledged && !IsCopying(j)).ToList())
            {
                await ReconcileTerminalJobAsync(terminal).ConfigureAwait(continueOnCapturedContext: true);
            }

            // Sorts newest first. For example, with jobs A created before B, B is reattached and A
            // is logged as ignored.
            List<EngineJob> running = ours
                .Where(j => !IsTerminalState(j.State) || (!j.Acknowledged && IsCopying(j)))
                .OrderByDescending(j => j.CreatedAtUtc)
                .ToList();
            // Reattaches only when no session is already active.
            if (running.Count > 0 && _currentSession == null)
            {
                ReattachRunningJob(running[0]);
                for (int i = 1; i < running.Count; i++)
                {
                    Logging.Internals.Log?.Warning("Cold-start reattach: extra running job " + running[i].Id + " ignored (single-flight).");
                }
            }

            List<EngineJob> ourRestores = jobs.Where(j => j.Type == EngineJobType.Restore && HasAppContext(j)).ToList();
            // Finished restores are only acknowledged, with no reconcile step. A failed
            // acknowledge is logged and the loop continues with the next job.
            foreach (EngineJob terminal in ourRestores.Where(j => IsTerminalState(j.State) && !j.Acknowledged).ToList())
            {
                Logging.Internals.Log?.Info($"Cold-start: acknowledging terminal restore job {terminal.Id} (state {terminal.State}); no registration needed.");
                try
                {
                    await App.Engine.AcknowledgeJobAsync(terminal.Id).ConfigureAwait(continueOnCapturedContext: true);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning("Cold-start reconcile: acknowledge restore failed: " + ex.Message);
                }
            }

            List<EngineJob> runningRestores = ourRestores
                .Where(j => !IsTerminalState(j.State))
                .OrderByDescending(j => j.CreatedAtUtc)
                .ToList();
            // Tests _currentSession again, so a session present at this point also blocks restore
            // reattachment.
            if (runningRestores.Count > 0 && _currentSession == null)
            {
                ReattachRunningRestoreJob(runningRestores[0]);
                for (int i = 1; i < runningRestores.Count; i++)
                {
                    Logging.Internals.Log?.Warning("Cold-start reattach: extra running restore job " + runningRestores[i].Id + " ignored (single-flight).");
                }
            }

            List<EngineJob> ourClones = jobs.Where(j => j.Type == EngineJobType.Clone && HasAppContext(j)).ToList();
            // Finished clones are handled like restores: acknowledged one by one, with each
            // failure logged.
            foreach (EngineJob terminal in ourClones.Where(j => IsTerminalState(j.State) && !j.Acknowledged).ToList())
            {
                Logging.Internals.Log?.Info($"Cold-start: acknowledging terminal clone job {terminal.Id} (state {terminal.State}); no registration needed.");
                try
                {
                    await App.Engine.AcknowledgeJobAsync(terminal.Id).ConfigureAwait(continueOnCapturedContext: true);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Warning("Cold-start reconcile: acknowledge clone failed: " + ex.Message);
                }
            }

            List<EngineJob> runningClones = ourClones
                .Where(j => !IsTerminalState(j.State))
                .OrderByDescending(j => j.CreatedAtUtc)
                .ToList();
            // The same single-session rule applies to clones: only the newest running clone is
            // reattached, and only when no session exists yet.
            if (runningClones.Count > 0 && _currentSession == null)
            {
                ReattachRunningCloneJob(runningClones[0]);
                for (int i = 1; i < runningClones.Count; i++)
                {
                    Logging.Internals.Log?.Warning("Cold-start reattach: extra running clone job " + runningClones[i].Id + " ignored (single-flight).");
                }
            }

            // The service-initiated-run check gets the full job list fetched above, and runs only
            // if no session exists after all three kinds.
            if (_currentSession == null)
            {
                await TryObserveServiceInitiatedRunAsync(jobs, false).ConfigureAwait(continueOnCapturedContext: true);
            }
        }
    }
}

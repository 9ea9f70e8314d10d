using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Linq;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.Main
{
    public partial class MainWindow
    {
        #region Service-based backup / restore (GUI execution path)

        /// <summary>
        /// Decides whether a non-direct start must be held back by a job that holds the imaging
        /// interlock. Returns false when nothing blocks the start (direct mode, no blocking job, or
        /// the service could not be asked). Returns true when such a job exists; the user is told
        /// about it and may cancel it, and the start is held back in either case.
        /// </summary>
        async System.Threading.Tasks.Task<bool> BlockIfServiceImagingElsewhereAsync()
        {
            // Direct mode: no service job can hold a start back.
            if (MelsaRa.DiskImage.WinApp.App.Engine.IsDirectMode)
                return false;

            System.Collections.Generic.IReadOnlyList<EngineJob> jobs;
            try
            {
                jobs = await MelsaRa.DiskImage.WinApp.App.Engine.GetActiveJobsAsync();
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(
                    $"Looking for a running service operation failed: {ex.Message}");
                // A failed lookup does not hold the start back; the start goes ahead as if no job
                // were running.
                return false;
            }

            var owner = ServiceJobOwnership.FindBlockingImagingJob(jobs);
            if (owner == null)
                return false;

            // The plan the owner is running, when its id names one we know.
            var ownerSetId = ServiceJobOwnership.BackupSetOf(owner);
            // A plan id that matches no known plan leaves ownerSet null, and the message falls
            // back to the generic wording.
            var ownerSet = ownerSetId is { } id
                ? SharedConfig.GlobalSettings.BackupSets.FirstOrDefault(s => s.ID == id)
                : null;

            // A job that has not started yet has no start time, so its creation time is shown
            // instead.
            var ownerStart = owner.StartedAtUtc ?? owner.CreatedAtUtc;
            var ownerStartedLocal = ownerStart.ToLocalTime()
                .ToString("g", System.Globalization.CultureInfo.CurrentCulture);

            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                $"Start held back: service job {owner.Id} ({owner.Type}, {owner.State}, " +
                $"definition {owner.DefinitionId ?? "none"}, " +
                $"plan {(ownerSet is null ? "unknown" : $"'{ownerSet.Description}'")}, " +
                $"since {ownerStartedLocal}) holds the imaging interlock.");

            // Only a backup can say which plan runs; phrase the message to match.
            string message;
            // A backup whose plan has no description also gets the generic message.
            if (owner.Type == EngineJobType.Backup && !string.IsNullOrWhiteSpace(ownerSet?.Description))
            {
                message = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    DiskImage.Resources.Properties.Resources.ServiceBusy_BackupOfPlanRunning_Message,
                    ownerSet.Description,
                    ownerStartedLocal);
            }
            else
            {
                message = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    DiskImage.Resources.Properties.Resources.ServiceBusy_OperationRunning_Message,
                    ownerStartedLocal);
            }

            var answer = MessageBoxEx.Show(message, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, holds the start back without
            // cancelling anything.
            if (answer != MessageBoxResult.Yes)
                return true;

            try
            {
                // Cancelling only asks the service to stop the job; the start is still held back,
                // so the user starts again once the job has ended.
                await MelsaRa.DiskImage.WinApp.App.Engine.CancelJobAsync(owner.Id);
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                    $"Service job {owner.Id} cancelled at the user's request, to start another operation.");
            }
            catch (Exception ex)
            {
                // A failed cancel is logged but not shown; the result is the same held-back start.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(
                    $"Cancelling service job {owner.Id} failed", ex);
            }

            // Reached whether or not the cancel succeeded.
            return true;
        }

        /// <summary>
        /// Completion of a service-driven restore: clears the session, runs the restore
        /// completion with the outcome, acknowledges the engine job unless the service was
        /// unreachable, and frees the progress control that showed the run.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteServiceRestoreAsync(OperationSession session, BackupFile backupFileToRestore, OperationOutcome outcome)
        {
            // The field is read before anything else runs, so the control released in finally is
            // the one that showed this run, even if the field changes while the acknowledge is
            // awaited.
            var progressControl = _progressControl;
            try
            {
                // The session is cleared before the completion runs, so the completion and
                // anything it starts no longer see this run as current.
                _currentSession = null;
                _currentSessionCts?.Dispose();
                _currentSessionCts = null;
                CompleteServiceRestore(ToTaskResult(outcome, backupFileToRestore.Filename));
                // An unreachable service cannot take an acknowledge; the call is skipped rather
                // than left to fail.
                if (!outcome.ServiceUnreachable)
                {
                    try
                    {
                        await App.Engine.AcknowledgeJobAsync(session.JobId);
                    }
                    catch (Exception ex)
                    {
                        // A failed acknowledge is only logged; the result has already been
                        // reported and the panel is still released.
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("AcknowledgeJob (restore) failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("Service restore completion tail failed", ex);
            }
            finally
            {
                // Runs on every path, including when the completion or the acknowledge throws, so
                // the progress panel is never left held.
                ReleaseProgressControl(progressControl);
            }
        }

        /// <summary>
        /// Completion of a service-driven clone: clears the session, runs the clone
        /// completion with the outcome, acknowledges the engine job unless the service was
        /// unreachable, and frees the progress control that showed the run.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteServiceCloneAsync(OperationSession session, OperationOutcome outcome)
        {
            // Captured before the session is cleared so the same control is released in finally on
            // every path.
            var progressControl = _progressControl;
            try
            {
                _currentSession = null;
                _currentSessionCts?.Dispose();
                _currentSessionCts = null;
                // A clone has no backup file, so an empty name is passed to the result.
                CompleteServiceClone(ToTaskResult(outcome, string.Empty));
                if (!outcome.ServiceUnreachable)
                {
                    try
                    {
                        await App.Engine.AcknowledgeJobAsync(session.JobId);
                    }
                    catch (Exception ex)
                    {
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("AcknowledgeJob (clone) failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("Service clone completion tail failed", ex);
            }
            finally
            {
                ReleaseProgressControl(progressControl);
            }
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using AppResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.WinApp.Main;

public partial class MainWindow : Window
{
    #region Backup

    /// <summary>The "Second copy" display name of a set: the share of a
    /// destination this process is allowed to name.</summary>
    private static string SecondCopyDisplayName(BackupSet backupSet, string servicePath) =>
        (backupSet.SecondCopy.IsCloud ? backupSet.SecondCopy.RemoteName : null) ??
        (backupSet.SecondCopy.TargetFolder ?? servicePath);

    /// <summary>
    /// Records a service-mode backup file in the set's history.
    /// </summary>
    private async Task<bool> RegisterCompletedBackupAsync(
        BackupSet backupSet,
        BackupFile newBackupFile,
        TaskResult taskResult,
        bool registerBackupFile)
    {
        try
        {
            newBackupFile.TaskResult = taskResult;

            // Only a file with no deletion reason yet is marked; a reason set earlier is kept. A
            // cancelled run reads as Cancelled, any other failure as Error.
            if (!taskResult.Success && newBackupFile.DeletionReason == BackupFile.DeletionReasonType.None)
            {
                // A failure outcome always means the backup is not
                // usable — never list a failure as a version.
                Logging.Internals.Log?.Warning(
                    "Service backup failed but its file is still there; it is not kept as a version: " +
                    newBackupFile.Filename);
                newBackupFile.DeletionReason = taskResult.Cancelled
                    ? BackupFile.DeletionReasonType.Cancelled
                    : BackupFile.DeletionReasonType.Error;
            }

            if (registerBackupFile)
            {
                // The history write, retention and schedule resync run off the UI thread;
                // ConfigureAwait(true) brings the method back to the UI context afterwards.
                await Task.Run(() =>
                {
                    backupSet.AddBackupFile(newBackupFile);

                    // A cancelled run may have torn down its newly
                    // written full backup; never let retention delete
                    // pre-existing history because of that.
                    if (!taskResult.Cancelled)
                    {
                        ApplyRetentionPolicy(taskResult, backupSet);
                    }

                    // A run that ended outside the app's own backup path
                    // (the service's own run) must still resync the
                    // set's schedule. Off the UI thread: the resync may
                    // read from disk.
                    backupSet.Schedule?.ResyncAfterAppRun(backupSet);
                }).ConfigureAwait(true);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Returning false instead of rethrowing leaves the caller to keep the job
            // unacknowledged.
            Logging.Internals.Log?.Error(
                "Error finalizing service backup registration; " +
                "the job stays unacknowledged so the next start retries it",
                ex);
            return false;
        }
    }

    /// <summary>
    /// Connects the share a backup or clone is about to use with its stored
    /// credentials, so a mapping that died in the background is reconnected
    /// by this foreground process. A non-UNC destination is left alone; a
    /// share without stored credentials gets a plain connect attempt.
    /// </summary>
    private static async Task EnsureServiceNetworkCredentialsAsync(string destination)
    {
        if (!NetworkCredentialManager.IsUncPath(destination)) return;

        string shareRoot = NetworkCredentialManager.GetUncShareRoot(destination);
        // Credentials are stored only when a username is present. A missing password is sent as an
        // empty string so the engine never receives null.
        if (shareRoot != null &&
            NetworkCredentialManager.TryGetCredential(shareRoot, out string username, out string password) &&
            !string.IsNullOrEmpty(username))
        {
            await App.Engine.StoreNetworkCredentialAsync(
                new EngineNetworkCredential
                {
                    UncShareRoot = shareRoot,
                    Username = username,
                    Password = password ?? string.Empty,
                }).ConfigureAwait(true);
        }

        // Reconnect the share with the credentials just stored; a share
        // that cannot be reached fails the operation here.
        if (!await App.Engine.ConnectNetworkShareAsync(destination).ConfigureAwait(true))
        {
            throw new InvalidOperationException(
                AppResources.ServiceBackup_NetworkDestinationUnreachable_Error);
        }
    }

    /// <summary>
    /// Maps the outcome of a service-mode backup job into the TaskResult the
    /// shared progress hand-off understands.
    /// </summary>
    private static TaskResult ToTaskResult(OperationStatus status, string filename) => new()
    {
        Result = status.State == EngineJobState.Completed ? 0 : -1,
        Cancelled = status.State == EngineJobState.Cancelled,
        Filename = filename,
        ErrorInformation = ServiceRunReportSynchronizer.LocalizeServiceError(status.ErrorMessage),
    };

    /// <summary>
    /// The session's bounded-wait outcome (an unreachable service is not
    /// the operation's terminal Failed and must read as its own outcome)
    /// followed by the status mapping above.
    /// </summary>
    private static TaskResult ToTaskResult(OperationOutcome outcome, string filename)
    {
        TaskResult taskResult = ToTaskResult(outcome.FinalStatus, filename);
        // An unreachable service replaces the mapped error text with its own message, so it is not
        // read as the job's own failure.
        if (outcome.ServiceUnreachable)
        {
            taskResult.ErrorInformation = AppResources.ActiveOperation_ServiceUnreachable;
        }
        return taskResult;
    }

    /// <summary>Translates the app's mapping model into the engine's request.</summary>
    private static EngineBackupRequest BuildEngineBackupRequest(
        BackupSet backupSet,
        BackupFile newBackupFile,
        SourceVolumeSelectionResolver.ResolvedSources sources)
    {
        var request = new EngineBackupRequest
        {
            // A files / folders set images no volume — SourceFilePaths
            // carries the selection instead.
            SourceVolumes = backupSet.IsBackupScopeFiles
                ? new List<string>()
                : (sources?.Tokens ?? SourceVolumeSelectionResolver.BuildTokens(backupSet, newBackupFile.Filename)),
            SourceDisksLeftOut = sources?.SourceDisksLeftOut,
            SourceFilePaths = backupSet.IsBackupScopeFiles
                ? SourceFileSelectionResolver.BuildSourcePaths(backupSet)
                : new List<string>(),
            ExcludedPaths = SourceFileSelectionResolver.BuildExcludedPaths(backupSet),
            DestinationPath = newBackupFile.Filename,
            CompressionLevel = MapCompression(newBackupFile.Compression),

            // The compression method travels next to the level.
            CompressionMethod = BackupSet.ToCompressionMethod(newBackupFile.Compression),

            ImageType = MapImageType(backupSet.BackupSettings.ImageType),
            Incremental = newBackupFile.IsIncremental,
            BaseImagePath = NetworkDrivePathResolver.ResolveMappedDriveToUnc(newBackupFile.BaseFilename)
                            ?? newBackupFile.BaseFilename,
            Description = backupSet.Comments,
            VerifyAfterBackup = backupSet.BackupSettings.ValidateBackups,
            Password = backupSet.IsEncrypted
                ? SecureStringEx.ConvertToString(backupSet.SecurePassword)
                : null,

            ContextMetadata = new Dictionary<string, string>
            {
                ["BackupSetId"] = backupSet.ID.ToString(),
                ["BackupSetName"] = backupSet.Description ?? string.Empty,
                ["OperationKind"] = "Backup",
                ["Destination"] = newBackupFile.Filename,
            },
        };

        // The set's second copy travels with the backup job.
        request.TransferAfterBackup = BuildSecondCopy(backupSet);

        return request;
    }

    /// <summary>
    /// The second copy a backup job asks the engine to transfer. A network
    /// destination is handed over by UNC — a mapped drive letter is a
    /// per-user-session mapping the service cannot see. A destination the
    /// service cannot reach at all yields no second copy rather than a job
    /// the engine would refuse.
    /// </summary>
    private static EngineTransferAfterBackup BuildSecondCopy(BackupSet backupSet)
    {
        bool serviceUploads = App.ServiceUploadsToCloud;
        var resolved = backupSet.SecondCopy.ForService(
            serviceUploads,
            NetworkDrivePathResolver.ResolveMappedDriveToUnc);
        // Null means the service cannot make this second copy. A warning is logged only for a
        // configured cloud copy the service is not allowed to upload; every other null case is
        // silent.
        if (resolved == null)
        {
            if (backupSet.SecondCopy.IsConfigured && backupSet.SecondCopy.IsCloud && !serviceUploads)
            {
                Logging.Internals.Log?.Warning(
                    "Service backup: the background service cannot upload to '" +
                    backupSet.SecondCopy.TargetFolder +
                    "'; this run makes no second copy.");
            }
            return null;
        }

        return new EngineTransferAfterBackup
        {
            DestinationPath = resolved.Value.Item1,
            Remote = resolved.Value.Item2,
            VerifyAfterTransfer = backupSet.SecondCopy.Verify,
        };
    }

    /// <summary>The enum map for the Engine request; adds no engine field.</summary>
    private static EngineImageType MapImageType(DiskImageEAL.ImageTypes imageType) => imageType switch
    {
        DiskImageEAL.ImageTypes.Forensic or DiskImageEAL.ImageTypes.DirectForensic => EngineImageType.CompleteDrive,
        DiskImageEAL.ImageTypes.UsedSectors => EngineImageType.LogicalDrive,
        DiskImageEAL.ImageTypes.NoImage => EngineImageType.Filelist,
        _ => EngineImageType.CompleteDrive,
    };

    // MapCompression is the shared enum map; the request also forwards the
    // method itself.
    private static EngineCompressionLevel MapCompression(DiskImageEAL.CompressionTypes compression) => compression switch
    {
        DiskImageEAL.CompressionTypes.NonCompression => EngineCompressionLevel.None,
        DiskImageEAL.CompressionTypes.LZNT1Standard => EngineCompressionLevel.Fast,
        DiskImageEAL.CompressionTypes.LZNT1Maximum or DiskImageEAL.CompressionTypes.ZIPDeflateCompression => EngineCompressionLevel.Optimal,
        DiskImageEAL.CompressionTypes.BZIP2BlockSize1K or DiskImageEAL.CompressionTypes.BZIP2BlockSize4K
            or DiskImageEAL.CompressionTypes.BZIP2BlockSize9K => EngineCompressionLevel.Maximum,
        _ => EngineCompressionLevel.Fast,
    };
    #endregion

    #region Clone

    private async Task StartCloneViaServiceAsync(
        List<EngineCloneMapping> mappings,
        ulong sizeOfSourceDisks,
        int confirmedPairCount)
    {
        try
        {
            // The service must never receive sources that differ from what
            // the user confirmed.
            if (mappings.Count == 0)
                throw new InvalidOperationException(AppResources.ServiceClone_NoMappings_Error);

            // A count differing from the confirmed pairs means the mapping changed since
            // confirmation; the clone is refused rather than cloning disks the user did not
            // confirm. For example, 2 mappings against 3 confirmed pairs fails.
            if (mappings.Count != confirmedPairCount)
                throw new InvalidOperationException(string.Format(
                    AppResources.ServiceClone_TargetsMismatch_Error, mappings.Count, confirmedPairCount));

            // A clone is refused if the service is imaging for another process. This is only asked
            // while nothing runs here; a local run is caught by the next check instead.
            if (!IsOperationRunning && await BlockIfServiceImagingElsewhereAsync().ConfigureAwait(true))
                return;

            if (BlockIfOperationRunning())
                return;

            // The cancel flag is armed once every double-operation check
            // has passed.
            _serviceStartCancel.BeginStart();
            ShowServiceCloneProgressWindow(sizeOfSourceDisks);
            CreateCloneFinished(false);
            HookExternalAbort();

            var request = BuildEngineCloneRequest(mappings);

            // A cancel accepted while the start request was being prepared
            // finalizes as "cancelled before start".
            if (IsServiceStartCancelled("clone"))
            {
                CompleteServiceClone(CancelledBeforeStartResult(string.Empty));
                return;
            }

            EngineJob job = await App.Engine.StartCloneAsync(request).ConfigureAwait(true);

            // Set before the cancel is forwarded, so an abort from now on reaches this job.
            _serviceBackupJobId = job.Id;

            Logging.Internals.Log?.Info(
                $"Service clone started: jobId={job.Id}, mappings={mappings.Count}");

            // A cancel that arrived during the submit is forwarded to the
            // job before its session attaches.
            ForwardCancelRequestedDuringStart(job.Id);
            StartCloneOperationSession(job.Id);
        }
        catch (Exception ex)
        {
            // EndStart reports whether a cancel was accepted during the start. A start that failed
            // after a cancel is then shown as cancelled before start, not as an error.
            if (_serviceStartCancel.EndStart())
            {
                Logging.Internals.Log?.Warning(
                    "Service clone was cancelled while starting; the start failed: " + ex.Message);
                CompleteServiceClone(CancelledBeforeStartResult(string.Empty));
                return;
            }

            Logging.Internals.Log?.Error("Failed to start or monitor service clone", ex);
            CompleteServiceClone(new TaskResult
            {
                Result = -1,
                Cancelled = false,
                Filename = string.Empty,
                ErrorInformation = ex.Message,
            });
        }
    }

    /// <summary>
    /// Shows the shared progress window set up for a clone. The start and
    /// the cold-start reattach build the identical window through this one
    /// method; the reattach passes <c>bringToForeground: false</c>, since
    /// nobody asked the window to appear.
    /// </summary>
    private void ShowServiceCloneProgressWindow(
        ulong sizeOfSourceDisks,
        bool bringToForeground = true)
    {
        // A finished run's window from a previous operation may still be
        // on top — close it before building the new window.
        CloseFinishedProgress();

        var progress = new OperationProgressView();
        string title = AppResources.SelectDrivesForCloningControl_Title;
        progress.InitClone(sizeOfSourceDisks);
        _progress = progress;
        _progressControl = progress.ProgressControl;

        // Attached BEFORE the window is opened, so its own first snapshot
        // reaches the operation band too.
        _progressControl.StatusUpdated +=
            (_, status) => UpdateOperationBand(status);

        OpenProgress(progress, bringToForeground);
        ShowOperationBand(title);
    }

    /// <summary>
    /// Starts the service-mode monitoring session for a clone job.
    /// </summary>
    private void StartCloneOperationSession(string jobId)
    {
        // Cancelling the previous token first stops a still-running session from reporting into
        // this one; the _currentSession checks in the handlers below drop any event it still
        // raises.
        _currentSessionCts?.Cancel();
        _currentSessionCts?.Dispose();
        var cts = new CancellationTokenSource();

        var session = new OperationSession(App.Engine, jobId, OperationKind.Clone);
        session.StatusChanged += (_, status) =>
        {
            // Only the current session may touch the window. A session replaced by a newer start
            // or reattach falls out here, so its late events never overwrite the newer run's band.
            if (_currentSession != session) return;
            UpdateProgressControl(status);
        };
        session.Completed += async (_, outcome) =>
        {
            if (_currentSession != session) return;
            _serviceBackupJobId = null;
            // The completion clears the session, reports the outcome and acknowledges the job.
            await await Dispatcher.InvokeAsync(() => CompleteServiceCloneAsync(session, outcome));
        };
        // The session is stored before RunAsync starts, so the identity checks in the handlers
        // already match on the first event.
        _currentSession = session;
        _currentSessionCts = cts;
        // RunAsync is not awaited; its outcome arrives only through Completed.
        session.RunAsync(cts.Token);
    }

    /// <summary>
    /// Single completion path for a service clone that produced no
    /// BackupFile. The outcome is acknowledged in place — the user sees
    /// what happened and closes the window, like a backup.
    /// </summary>
    private void CompleteServiceClone(TaskResult taskResult) =>
        FinishProcess(taskResult);

    #endregion

    #region Background service support

    /// <summary>
    /// Reattaches the cold-started process to a clone the service is
    /// already running.
    /// </summary>
    private void ReattachRunningCloneJob(EngineJob job)
    {
        Logging.Internals.Log?.Info($"Cold-start: reattaching running clone job {job.Id}.");

        // The window is built with size 0 and is not brought to the front, since the user did not
        // start this clone.
        ShowServiceCloneProgressWindow(0, bringToForeground: false);

        _serviceBackupJobId = job.Id;
        StartCloneOperationSession(job.Id);
    }

    /// <summary>
    /// Builds the engine clone request from the host's mapping. The image
    /// type comes from the user's settings instead of an unconditional
    /// CompleteDrive.
    /// </summary>
    private static EngineCloneRequest BuildEngineCloneRequest(List<EngineCloneMapping> mappings) =>
        new()
        {
            Mappings = mappings,
            ImageType = MapImageType(SharedConfig.UserSettings.BackupSettings.ImageType),
            Description = AppResources.Nav_Clone,
            ContextMetadata = new Dictionary<string, string> { ["OperationKind"] = "Clone" },
        };

    /// <summary>True while this process is viewing a service-initiated run.</summary>
    private bool IsObservingServiceRun => _observedServiceRunJobId != null;

    /// <summary>
    /// Looks for a run the background service started on its own and, when
    /// one belongs to a known backup set, shows it in the progress window.
    /// Returns whether a service run is being shown.
    /// </summary>
    private async Task<bool> TryObserveServiceInitiatedRunAsync(
        IReadOnlyList<EngineJob> knownJobs = null,
        bool userInitiated = false)
    {
        // In direct mode or a background run there is no separate service run to show.
        if (App.Engine.IsDirectMode || App.RunInBackground)
        {
            return false;
        }

        // A blocked display still reports an existing observation, so a caller does not start a
        // second one.
        if (!MayShowServiceRunNow(userInitiated))
        {
            return IsObservingServiceRun;
        }

        IReadOnlyList<EngineJob> jobs;
        if (knownJobs != null)
        {
            jobs = knownJobs;
        }
        else
        {
            try
            {
                jobs = await App.Engine.GetActiveJobsAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("Looking for a running service backup failed: " + ex.Message);
                return false;
            }

            // The query took time; the window may be busy by now.
            if (!MayShowServiceRunNow(userInitiated))
            {
                return IsObservingServiceRun;
            }
        }

        // Newest first, so the latest run that has a known set is shown. Runs whose set is unknown
        // here are skipped, not shown.
        foreach (EngineJob job in jobs
                     .Where(ServiceJobOwnership.IsServiceInitiatedRunInProgress)
                     .OrderByDescending(j => j.CreatedAtUtc))
        {
            BackupSet backupSet = FindSetOfServiceRun(job);
            if (backupSet is null)
            {
                Logging.Internals.Log?.Info(
                    $"Service run {job.Id} belongs to definition {job.DefinitionId}, which is no backup plan here; not shown.");
                continue;
            }

            ObserveServiceRun(backupSet, job);
            return true;
        }

        return false;
    }

    private bool MayShowServiceRunNow(bool userInitiated) =>
        ServiceRunDisplayGate.MayShowNow(IsOperationRunning, IsFinishedResultUnacknowledged, userInitiated);

    private void ShowServiceRunWhenIdle()
    {
        // Nothing is shown while an operation runs; the async show is fire-and-forget.
        if (IsOperationRunning) return;
        _ = ShowServiceRunWhenIdleAsync();
    }

    /// <summary>The backup set a service run belongs to, or null.</summary>
    private static BackupSet FindSetOfServiceRun(EngineJob job)
    {
        Guid? setId = ServiceJobOwnership.BackupSetIdOf(job);
        // A job with no set id belongs to no set.
        if (!setId.HasValue) return null;

        return SharedConfig.GlobalSettings.BackupSets.FirstOrDefault(s => s.ID == setId.Value);
    }

    /// <summary>
    /// Opens the progress window for a run the service started on its own
    /// and starts watching it.
    /// </summary>
    private void ObserveServiceRun(BackupSet backupSet, EngineJob job)
    {
        Logging.Internals.Log?.Info(
            $"Showing the service's own run of '{backupSet.Description}' (job {job.Id}, state {job.State}).");

        // An empty job destination falls back to the set's target folder, then its last backup
        // folder, then an empty string.
        string target = string.IsNullOrEmpty(job.DestinationPath)
            ? backupSet.TargetFolder ?? backupSet.LastBackupFolder ?? string.Empty
            : job.DestinationPath;

        ShowServiceProgressWindow(backupSet, new BackupFile { Filename = target }, false);
        // The run belongs to the service, so the shutdown option is not offered for it.
        CurrentProgressControl?.SuppressShutdownOption();

        SecondCopyOutcomeDto secondCopy = job.SecondCopy;
        // A second copy reported by the job decides the announcement. Without one, it is announced
        // only when the set would build a second copy for the service.
        if (secondCopy != null
                ? !string.IsNullOrEmpty(secondCopy.DestinationPath)
                : BuildSecondCopy(backupSet) != null)
        {
            CurrentProgressControl?.AnnounceSecondCopy(
                SecondCopyDisplayName(backupSet, job.SecondCopy?.DestinationPath ?? string.Empty));
        }

        _serviceBackupJobId = job.Id;
        _observedServiceRunJobId = job.Id;
        HookExternalAbort();
        StartObservedRunSession(backupSet, target, job.Id);
    }

    /// <summary>
    /// Starts the monitoring session for an observed service run.
    /// </summary>
    private void StartObservedRunSession(BackupSet backupSet, string target, string jobId)
    {
        _currentSessionCts?.Cancel();
        _currentSessionCts?.Dispose();
        var cts = new CancellationTokenSource();

        var session = new OperationSession(App.Engine, jobId, OperationKind.Backup);
        session.StatusChanged += (_, status) =>
        {
            if (_currentSession != session) return;
            _progress?.ApplyServiceProgress(status);
        };
        session.Completed += (_, outcome) =>
        {
            if (_currentSession != session) return;
            _serviceBackupJobId = null;
            _ = Dispatcher.InvokeAsync(() =>
            {
                var control = _progressControl;
                // The set id is recorded before finishing, so the reconcile that follows knows
                // which plan's result is still being brought into the history.
                _reconcilingPlanId = backupSet.ID;
                try
                {
                    _currentSession = null;
                    _currentSessionCts?.Dispose();
                    _currentSessionCts = null;
                    _observedServiceRunJobId = null;
                    FinishObservedRun(backupSet, target, outcome);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Error("Finishing the view of a service run failed", ex);
                }
                finally
                {
                    ReleaseProgressControl(control);
                }

                // These run after the finally, so the schedule refresh and reconcile happen even
                // when showing the outcome failed.
                App.ScheduleStatusCache?.RefreshNow();
                _ = ReconcileObservedRunAsync(backupSet.ID);
            });
        };
        _currentSession = session;
        _currentSessionCts = cts;
        session.RunAsync(cts.Token);
    }

    /// <summary>
    /// Shows the outcome of an observed service run in its progress window.
    /// </summary>
    private void FinishObservedRun(BackupSet backupSet, string target, OperationOutcome outcome)
    {
        TaskResult result = ToTaskResult(outcome, null);
        _userCancelledRun = false;
        var control = CurrentProgressControl;
        // The second-copy result is reported before the run is finished, so it is already shown
        // when the final state appears.
        ShowSecondCopyOutcome(backupSet, target, outcome, control);

        var progress = _progress;
        if (progress is { IsTerminal: false })
        {
            progress.FinishRun(result);
        }
        else
        {
            _progressControl?.FinishRun(result);
        }

        ShowCompletedOperationBand(result);
        Logging.Internals.Log?.Info(
            $"Service run {outcome.FinalStatus.JobId} ended: {outcome.FinalStatus.State}{(outcome.Confirmed ? string.Empty : " (unconfirmed)")}.");
    }

    /// <summary>
    /// Reports the second copy of an observed run: still uploading in the
    /// background, or its final result.
    /// </summary>
    private static void ShowSecondCopyOutcome(
        BackupSet backupSet,
        string target,
        OperationOutcome outcome,
        BackupAndRestoreProgressControl control)
    {
        if (control == null) return;

        SecondCopyOutcomeDto secondCopy = outcome.FinalStatus.SecondCopy;
        if (secondCopy == null) return;

        // An upload still running is reported as in progress with its job id; no final result
        // exists yet.
        if (secondCopy.IsUploadingInBackground)
        {
            control.ReportSecondCopyUploading(
                SecondCopyDisplayName(backupSet, secondCopy.DestinationPath),
                SecondCopyUpload.From(secondCopy),
                outcome.FinalStatus.JobId);
            return;
        }

        SecondCopyResult result = SecondCopyResult.FromOutcome(secondCopy, target, outcome.FinalStatus.JobId);
        // FromOutcome may give no result, and then nothing is reported.
        if (result != null)
        {
            control.ReportSecondCopy(result, backupSet.SecondCopy.TargetFolder ?? secondCopy.DestinationPath);
        }
    }

    #endregion
}

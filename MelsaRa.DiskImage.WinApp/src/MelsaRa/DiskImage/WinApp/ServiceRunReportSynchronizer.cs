namespace MelsaRa.DiskImage.WinApp;

using System.IO;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// Writes the reports of backups that ran as a scheduled task through the service. The report is
/// written here, in the user's session, from the service's run record and log.
/// </summary>
internal sealed class ServiceRunReportSynchronizer
{
    /// <summary>
    /// On a set's first reconcile, service runs that completed longer ago than this are marked as handled
    /// without a report. The backup itself is unaffected.
    /// </summary>
    private static readonly TimeSpan MaxBackfill = TimeSpan.FromDays(30);
    private readonly IDiskImageServiceClient _client;
    private int _running;

    private readonly HashSet<Guid> _unknownPlansLogged = new();

    public ServiceRunReportSynchronizer()
        : this(new DiskImageServiceClient(new NamedPipeTransport()))
    {
    }

    public ServiceRunReportSynchronizer(IDiskImageServiceClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Applies a plan's retention after the service has run it.
    /// </summary>
    public Action<BackupSet, TaskResult>? ApplyRetention { get; init; }

    /// <summary>
    /// One pass over what happened since the last one: writes a report for every service-run backup that
    /// has no report yet and whose plan is in this app's BackupSetCenter. Runs already marked as reported
    /// on the set are not written twice. Re-entrant calls return at once, returning false.
    /// </summary>
    public async Task<bool> SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        // The exchange both tests and sets the flag, so a second caller that arrives during a pass
        // sees 1 and leaves without touching the set or the service; the flag is cleared in the
        // finally block, so a failed pass never blocks later ones.
        if (Interlocked.Exchange(ref _running, 1) != 0)
        {
            return false;
        }

        try
        {
            return await RunPassAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error("Writing reports for service-run backups failed", ex);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task<bool> RunPassAsync(CancellationToken cancellationToken)
    {
        GlobalSettings? globalSettings = SharedConfig.GlobalSettings;
        if (globalSettings is null || globalSettings.BackupSets is null)
        {
            return false;
        }

        BackupSetCollection backupSets = globalSettings.BackupSets;

        JobListDto jobs;
        try
        {
            jobs = await _client.GetJobsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"ServiceRunReportSynchronizer: GetJobs failed: {ex.Message}");
            return false;
        }

        // The second copy outcomes are recorded first (and saved if anything changed).
        bool needsSave = RecordSecondCopyOutcomes(jobs.Jobs, backupSets);

        // Oldest first.
        List<JobDto> completedProtectionJobs = jobs.Jobs
            .Where(j => j.Type == JobType.Backup && !string.IsNullOrEmpty(j.DefinitionId) && IsTerminal(j.State))
            .OrderBy(CompletionTimeUtc)
            .ToList();

        if (completedProtectionJobs.Count == 0)
        {
            // A second-copy outcome may have changed the settings even though there are no runs to
            // report, so it is saved here.
            if (needsSave)
            {
                globalSettings.Save(false);
            }

            return false;
        }

        bool wroteAny = false;

        // Plans whose run still waits for its second copy: later runs of the same plan wait as well.
        HashSet<Guid> waitingForCopy = new();

        int skippedAsTooOld = 0;

        DateTime backfillCutoffUtc = DateTime.UtcNow - MaxBackfill;

        // Per plan: true when the set had no record of service runs at the start of this pass.
        Dictionary<Guid, bool> wasFirstPass = [];

        // Jobs whose run file was taken in during this pass.
        HashSet<string> handledJobIds = new(StringComparer.Ordinal);

        // Plans whose service runs this pass reconciled against the disk.
        Dictionary<Guid, BackupSet> handledSets = [];

        // Completed runs whose plan is not in this app's BackupSetCenter: they are counted, and the count
        // is logged once per plan.
        Dictionary<Guid, (int Runs, JobDto Newest)> unknownPlanRuns = [];

        foreach (JobDto job in completedProtectionJobs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!Guid.TryParse(job.DefinitionId, out Guid backupSetId))
            {
                continue;
            }

            BackupSet? backupSet = backupSets.FindByID(backupSetId);
            if (backupSet is null)
            {
                // The tuple is overwritten by each later job, so Newest is the most recently
                // completed run, because the list is sorted oldest first.
                var (runs, newest) = unknownPlanRuns.GetValueOrDefault(backupSetId);
                unknownPlanRuns[backupSetId] = (runs + 1, job);
                continue;
            }

            if (backupSet.TaskDeleted || waitingForCopy.Contains(backupSetId))
            {
                continue;
            }

            // A run whose second copy still holds it open waits for the next pass.
            SecondCopyOutcomeDto? jobSecondCopy = job.SecondCopy;
            if (jobSecondCopy is not null
                && jobSecondCopy.HoldsRunOpen
                && !backupSet.HasReportedServiceRun(job.Id, CompletionTimeUtc(job)))
            {
                // Once a plan waits, every later run of it is skipped in this pass; the jobs are
                // sorted oldest first, so runs are never handled out of order behind an open one.
                waitingForCopy.Add(backupSetId);
                continue;
            }

            bool firstPass;
            if (!wasFirstPass.TryGetValue(backupSetId, out firstPass))
            {
                // The first-pass flag is read only once per plan, before any run is marked, so
                // marking the first run in this pass does not turn the remaining older runs into
                // non-first-pass runs that would then get reports.
                firstPass = !backupSet.LastServiceRunReportedUtc.HasValue;
                wasFirstPass[backupSetId] = firstPass;
            }

            DateTime completedUtc = CompletionTimeUtc(job);
            if (backupSet.HasReportedServiceRun(job.Id, completedUtc))
            {
                continue;
            }

            // The cutoff applies only on a set's first reconcile. Once a set has a service-run
            // record, every later unreported run gets handled however old it is. For example, a
            // run that finished 45 days ago on a new set is marked and counted, but it is not
            // ingested.
            if (firstPass && completedUtc < backfillCutoffUtc)
            {
                // Too old for a report, but remembered as handled.
                needsSave |= backupSet.MarkServiceRunReported(job.Id, completedUtc);
                skippedAsTooOld++;
                continue;
            }

            // The predicate is built from the full job list, not only the completed jobs, so files
            // of runs that are still going on are recognized as being written.
            Func<string, bool> stillBeingWritten = ServiceRunFiles.StillBeingWritten(backupSetId, jobs.Jobs);

            // The run's backup file is taken into the plan's files.
            needsSave |= IngestRunFile(backupSet, job, stillBeingWritten);
            // Only jobs whose file was taken in count toward retention; runs that are skipped,
            // waiting or too old are left out of handledJobIds and handledSets.
            handledJobIds.Add(job.Id);
            handledSets[backupSetId] = backupSet;

            // With reports turned off, the run's file is still taken in and the run is still
            // marked, so that retention and the next pass treat it as handled.
            if (backupSet.BackupSettings?.ReportEnabled != true)
            {
                needsSave |= backupSet.MarkServiceRunReported(job.Id, completedUtc);
                continue;
            }

            // A log that fails to load comes back empty, and the report is then built from the job
            // record alone.
            IReadOnlyList<JobLogEntryDto> logEntries = await LoadLogAsync(job.Id, cancellationToken).ConfigureAwait(false);
            if (TryWriteReport(
                    backupSet,
                    job,
                    logEntries,
                    backupSet.IsHotplug ? InitiationSource.ScheduledExternal : InitiationSource.ScheduledWindowsTask,
                    stillBeingWritten))
            {
                wroteAny = true;
            }

            // The run is handled either way — without a report the next passes must not retry it.
            needsSave |= backupSet.MarkServiceRunReported(job.Id, completedUtc);
        }

        LogRunsOfUnknownPlans(unknownPlanRuns);

        if (skippedAsTooOld > 0)
        {
            Internals.Log?.Info(
                $"Skipped writing reports for {skippedAsTooOld} service-run backup(s) older than {MaxBackfill.TotalDays:0} days on first reconcile; their backups are unaffected.");
        }

        if (needsSave)
        {
            globalSettings.Save(false);
        }

        // After the run rows are saved: the retention of each handled set.
        ApplyRetentionAfterRuns(handledSets, jobs.Jobs, handledJobIds);

        return wroteAny;
    }

    /// <summary>
    /// One line per plan per app run for service runs whose plan this app does not know.
    /// </summary>
    private void LogRunsOfUnknownPlans(Dictionary<Guid, (int Runs, JobDto Newest)> unknownPlanRuns)
    {
        foreach (var (backupSetId, (runs, newest)) in unknownPlanRuns)
        {
            // Add returns false for a plan that was already logged, which limits the warning to
            // once per plan for the life of this instance, not once per pass.
            if (!_unknownPlansLogged.Add(backupSetId))
            {
                continue;
            }

            Internals.Log?.Warning(
                $"ServiceRunReportSynchronizer: {runs} service run(s) of plan {backupSetId} get no report: this app has no such plan in {BackupSet.RootFolder}. "
                + $"Newest: job {newest.Id}, {newest.State}, {CompletionTimeUtc(newest):u}, {newest.DestinationPath}.");
        }
    }

    /// <summary>
    /// Takes one service run's outcome in: a failed run's file is recorded as failed, a finished backup's
    /// file that is not yet in the plan is discovered into the set's files.
    /// </summary>
    private static bool IngestRunFile(
        BackupSet backupSet,
        JobDto job,
        Func<string, bool> stillBeingWritten)
    {
        if (string.IsNullOrEmpty(job.DestinationPath))
        {
            return false;
        }

        try
        {
            if (!ServiceRunFiles.Succeeded(job.State))
            {
                return backupSet.RecordFailedRunFile(job.DestinationPath, ToTaskResult(job), stillBeingWritten);
            }

            bool fileInPlan = IsInPlan(backupSet, job.DestinationPath);
            // A file that is not in the plan and not on disk is left alone; discovery is only
            // worth running when there is a real file to find.
            if (!fileInPlan && File.Exists(job.DestinationPath))
            {
                // Discovery scans the whole set, not only this job's file, so its count can
                // include other service-created files.
                return backupSet.DiscoverServiceCreatedBackups(stillBeingWritten) > 0;
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning(
                $"ServiceRunReportSynchronizer: could not take in the file of job {job.Id}: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// After the service's runs of a plan have been reconciled against the disk and the run rows are saved,
    /// applies the retention for each plan for which the service run files name a trigger run; a plan
    /// without one is left alone.
    /// </summary>
    private void ApplyRetentionAfterRuns(
        Dictionary<Guid, BackupSet> handledSets,
        IReadOnlyList<JobDto> jobs,
        HashSet<string> handledJobIds)
    {
        // Without a retention callback, handled sets are reconciled but nothing is pruned.
        if (ApplyRetention is null)
        {
            return;
        }

        foreach ((Guid backupSetId, BackupSet backupSet) in handledSets)
        {
            try
            {
                JobDto? trigger = ServiceRunFiles.RetentionTrigger(
                    backupSetId,
                    jobs,
                    handledJobIds,
                    path => IsInPlan(backupSet, path));
                if (trigger is null)
                {
                    Internals.Log?.Info(
                        $"Retention for set {backupSetId} not applied after this reconcile: its newest service run is still going on, did not succeed, or its file is not in the plan.");
                    continue;
                }

                Internals.Log?.Info(
                    $"Applying the retention of set {backupSetId} after service run {trigger.Id} ({trigger.State}).");
                ApplyRetention(backupSet, ToTaskResult(trigger));
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"Retention after the service runs of set {backupSetId} failed", ex);
            }
        }
    }

    private static bool IsInPlan(BackupSet backupSet, string path)
        => backupSet.BackupFiles?.FindFile(path) is not null
           || backupSet.BackupFiles?.FindFileNameOnly(Path.GetFileName(path)) is not null;

    /// <summary>
    /// Copies scheduled service runs' settled second copy outcomes into their plans. Plans unknown to this
    /// app or deleted are skipped; saving is the caller's job.
    /// </summary>
    private static bool RecordSecondCopyOutcomes(
        IEnumerable<JobDto> jobs,
        BackupSetCollection backupSets)
    {
        bool changed = false;

        foreach (JobDto job in jobs.Where(j => j.Type == JobType.Backup && j.SecondCopy?.IsSettled == true))
        {
            // Without a definition id the backup-set id is taken from the job's metadata.
            string? definitionId = string.IsNullOrEmpty(job.DefinitionId)
                ? job.ContextMetadata?.GetValueOrDefault("BackupSetId")
                : job.DefinitionId;
            if (!Guid.TryParse(definitionId, out Guid backupSetId))
            {
                continue;
            }

            BackupSet? backupSet = backupSets.FindByID(backupSetId);
            if (backupSet is null || backupSet.TaskDeleted)
            {
                continue;
            }

            SecondCopyResult result = SecondCopyResult.FromOutcome(job.SecondCopy!, job.DestinationPath, job.Id);
            // The set is changed inside BackupModelSync.Run, like the report list in
            // TryWriteReport.
            BackupModelSync.Run(() => changed |= backupSet.RecordSecondCopyResult(result));
        }

        return changed;
    }

    private async Task<IReadOnlyList<JobLogEntryDto>> LoadLogAsync(string jobId, CancellationToken cancellationToken)
    {
        try
        {
            JobLogsDto logs = await _client.GetJobLogsAsync(jobId, cancellationToken).ConfigureAwait(false);
            return logs.Entries ?? [];
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"ServiceRunReportSynchronizer: GetJobLogs failed for job {jobId}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// The warning lines of a service run's log.
    /// </summary>
    public async Task<IReadOnlyList<string>> LoadWarningsAsync(string jobId, CancellationToken cancellationToken = default)
        => WarningLines(await LoadLogAsync(jobId, cancellationToken).ConfigureAwait(false));

    internal static IReadOnlyList<string> WarningLines(IEnumerable<JobLogEntryDto> entries)
    {
        return entries
            .Where(entry => entry.Level == JobLogLevel.Warning)
            .Select(DescribeEntry)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
    }

    /// <summary>
    /// Writes the report for a job the app handed to the service, from the service's job record and log.
    /// </summary>
    public async Task<bool> TryWriteReportForAppJobAsync(
        BackupSet backupSet,
        string jobId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (backupSet.BackupSettings?.ReportEnabled != true)
            {
                return false;
            }

            JobDto job = await _client.GetJobAsync(jobId, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<JobLogEntryDto> logEntries = await LoadLogAsync(jobId, cancellationToken).ConfigureAwait(false);
            return TryWriteReport(backupSet, job, logEntries, InitiationSource.ExternalCommandLine, null);
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning(
                $"ServiceRunReportSynchronizer: could not write the report for app job {jobId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Builds and saves the report of one service run from its job record and log, records the run's file
    /// in the set and adds the report to the set.
    /// </summary>
    private static bool TryWriteReport(
        BackupSet backupSet,
        JobDto job,
        IReadOnlyList<JobLogEntryDto> logEntries,
        InitiationSource initiationSource,
        Func<string, bool>? stillBeingWritten = null)
    {
        try
        {
            // The operation follows the set's backup scope.
            Operation operation = new(backupSet.IsBackupScopeFiles
                ? Operation.OperationEnum.FileBackup
                : Operation.OperationEnum.ImageBackup);

            TaskResult backupResult = ToTaskResult(job);

            // These steps repeat the ingest done in RunPassAsync, so they also cover app-handed
            // jobs from TryWriteReportForAppJobAsync, which skip that ingest.
            if (!backupResult.Success)
            {
                backupSet.RecordFailedRunFile(job.DestinationPath, backupResult, stillBeingWritten);
            }
            else if (!string.IsNullOrEmpty(job.DestinationPath)
                && backupSet.BackupFiles?.FindFile(job.DestinationPath) is null
                && File.Exists(job.DestinationPath))
            {
                // A file this plan's run created that is not yet in the set's files.
                backupSet.DiscoverServiceCreatedBackups(stillBeingWritten);
            }

            ReportCreator creator = new(backupSet.ID) { InitiationSource = initiationSource };

            // One ReportCreator per run, replaying the whole log in one go.
            creator.FullBackupReason = job.FullBackupReason;

            foreach (JobLogEntryDto entry in logEntries)
            {
                creator.ImportedEntry(MapLevel(entry.Level), entry.TimestampUtc, DescribeEntry(entry));
            }

            creator.FinishRecordedRun(operation, backupResult, MeasureDuration(job), MapResultPhase(job.State));

            // A run with no destination path still gets a report; with an empty path, no backup
            // file is linked to the report.
            string reportPath = job.DestinationPath ?? string.Empty;
            // The report time falls back from completion to start to creation, which matches
            // CompletionTimeUtc except for the start step.
            if (!creator.SaveReport(operation, reportPath, (job.CompletedAtUtc ?? job.StartedAtUtc ?? job.CreatedAtUtc).ToLocalTime()))
            {
                Internals.Log?.Warning(
                    $"Could not write the report for service backup job {job.Id} (set {backupSet.ID}).");
                return false;
            }

            ReportFile reportFile = new(creator.Filename, creator.InitiationSource)
            {
                OperationKind = operation.OperationKind
            };

            // Backdated to the run's own finish time instead of the moment the app notices it.
            StampCreationTime(creator.Filename, job);

            BackupModelSync.Run(() =>
            {
                backupSet.Reports.Add(reportFile);
                BackupFile? backupFile = string.IsNullOrEmpty(reportPath)
                    ? null
                    : backupSet.BackupFiles?.FindFile(reportPath);
                // An existing report link on the backup file is kept; the new report is only
                // linked to a file that has none.
                if (backupFile is not null && backupFile.Report is null)
                {
                    backupFile.Report = reportFile;
                }
            });

            Internals.Log?.Info(
                $"Wrote the report for service backup job {job.Id} (set {backupSet.ID}, state {job.State}): {creator.Filename}");

            return true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"Building the report for service backup job {job.Id} failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Sets the report file's creation time to the service run's completion: the report belongs to
    /// when the run finished, not to when this app got around to writing the page.
    /// </summary>
    private static void StampCreationTime(string reportPath, JobDto job)
    {
        if (string.IsNullOrEmpty(reportPath))
        {
            return;
        }

        DateTime? time = job.CompletedAtUtc ?? job.StartedAtUtc;
        if (time is null)
        {
            return;
        }

        try
        {
            File.SetCreationTimeUtc(reportPath, time.Value);
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Could not backdate the report {reportPath}: {ex.Message}");
        }
    }

    private static string DescribeEntry(JobLogEntryDto entry)
    {
        string message = entry.Message ?? string.Empty;
        return string.IsNullOrWhiteSpace(entry.Details) ? message : $"{message} — {entry.Details}";
    }

    private static ReportItem.ReportItemType MapLevel(JobLogLevel level)
    {
        return level switch
        {
            JobLogLevel.Warning => ReportItem.ReportItemType.Warning,
            JobLogLevel.Error => ReportItem.ReportItemType.Error,
            _ => ReportItem.ReportItemType.Info
        };
    }

    private static TimeSpan MeasureDuration(JobDto job)
    {
        DateTime start = job.StartedAtUtc ?? job.CreatedAtUtc;
        DateTime? end = job.CompletedAtUtc;
        // A run with no end time, or with clock skew that puts the end at or before the start, is
        // given a zero duration rather than a negative one.
        if (end is null || end.Value <= start)
        {
            return TimeSpan.Zero;
        }

        return end.Value - start;
    }

    private static PhaseEnum MapResultPhase(JobState state)
    {
        return state switch
        {
            JobState.Completed or JobState.CompletedWithWarnings => PhaseEnum.Completed,
            JobState.Cancelled => PhaseEnum.Cancelled,
            _ => PhaseEnum.Failed
        };
    }

    private static TaskResult ToTaskResult(JobDto job)
    {
        return new TaskResult
        {
            Result = job.State is JobState.Completed or JobState.CompletedWithWarnings ? 0 : -1,
            Cancelled = job.State == JobState.Cancelled,
            Filename = job.DestinationPath,
            ErrorInformation = LocalizeServiceError(job.ErrorMessage)
        };
    }

    /// <summary>
    /// Localizes the service's error text: the imaging interlock and the watchdog messages get their
    /// own texts; any other message is localized the usual way.
    /// </summary>
    internal static string? LocalizeServiceError(string? message)
    {
        return message switch
        {
            "Another imaging operation is already in progress on this machine."
                => Resources.Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY,
            "The backup was stopped automatically because it reported no progress for a long time and appeared to hang."
                => Resources.Properties.Errors.ENGINE_ERROR_STOPPED_BY_WATCHDOG,
            _ => TaskResult.DescribeBaseNotMatchingThisComputer(message)
                ?? WrittenBackupError.LocalizeServiceMessage(message)
                ?? message
        };
    }

    private static DateTime CompletionTimeUtc(JobDto job)
        => job.CompletedAtUtc ?? job.CreatedAtUtc;

    /// <summary>
    /// Only these four states are final; a job in any other state is ignored until a later pass.
    /// </summary>
    private static bool IsTerminal(JobState state)
        => state is JobState.Completed or JobState.CompletedWithWarnings or JobState.Failed or JobState.Cancelled;
}

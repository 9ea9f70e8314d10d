using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Configuration;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.WinApp
{
    /// <summary>
    /// The named-pipe based implementation of <see cref="IScheduleServiceRouter"/>:
    /// builds a <see cref="CreateScheduleRequestDto"/> from a <see cref="BackupSet"/>'s <see cref="Schedule"/>,
    /// maps the backup settings, and pushes it to the background service.
    /// </summary>
    internal sealed class ServiceScheduleRouter : IScheduleServiceRouter
    {
        private readonly IDiskImageServiceClient _client;

        // The outcome of the last TrySync on the calling thread.
        [ThreadStatic]
        private static ScheduleSyncFailure t_lastSyncFailure;

        /// <summary>
        /// Thread-static like t_lastSyncFailure: each thread sees only the outcome of its own last
        /// TrySync, so the values must be read on the thread that called it, before that thread
        /// syncs again.
        /// </summary>
        [ThreadStatic]
        private static string t_lastSyncError;

        /// <summary>
        /// Uses the default named-pipe transport with all three arguments null.
        /// </summary>
        public ServiceScheduleRouter() : this(new DiskImageServiceClient(new NamedPipeTransport(null, null, null))) { }

        public ServiceScheduleRouter(IDiskImageServiceClient client) => _client = client;

        public ScheduleSyncFailure LastSyncFailure => t_lastSyncFailure;

        public string LastSyncError => t_lastSyncError;

        public bool TrySync(BackupSet backupSet)
        {
            // Reset first: a router call must report the outcome of its own last attempt.
            t_lastSyncFailure = ScheduleSyncFailure.None;
            t_lastSyncError = null;

            Schedule schedule = backupSet.Schedule;
            if (schedule == null)
            {
                // Caller error rather than a service outcome: there is nothing to sync at all.
                return Fail(ScheduleSyncFailure.Other, "The backup plan has no schedule.");
            }

            // A backup set without a task (deleted plan, imported backup) cannot be pushed.
            if (!backupSet.HasBackupPlan)
            {
                Logging.Internals.Log?.Warning(
                    $"ServiceScheduleRouter: backup set {backupSet.ID} has no backup plan (task deleted or imported); not syncing it to the service.");
                return Fail(ScheduleSyncFailure.Other, "The backup plan has no task (it was deleted or imported).");
            }

            // An older backup service may support neither schedule boundaries nor continuing after
            // completion; the mapper is told which of them this one supports.
            bool supportsScheduleBoundaries = App.ServiceCompatibility?.IsFeatureSupported("schedule-boundaries") == true;
            bool supportsContinuousAfterCompletion = App.ServiceCompatibility?.IsFeatureSupported("continuous-after-completion") == true;
            ScheduleDto dto = ScheduleDtoMapper.ToScheduleDto(schedule, supportsScheduleBoundaries, supportsContinuousAfterCompletion);
            if (dto == null)
            {
                // The mapper has nothing the service can run for this schedule.
                return Fail(ScheduleSyncFailure.Other, $"The schedule ({schedule.Recurrence}) has nothing the service runs.");
            }
            // The schedule is still synced; without boundary support the end time of an hourly
            // schedule cannot be sent, so it only gets a warning.
            if (!supportsScheduleBoundaries && schedule.Recurrence == Schedule.RecurrencePattern.Hourly && schedule.EndBoundary.HasValue)
            {
                Logging.Log log =  Logging.Internals.Log;
                if (log != null)
                {
                    log.Warning($"ServiceScheduleRouter: this backup service cannot end an hourly schedule; backup set {backupSet.ID} " +
                    $"keeps running after {schedule.EndBoundary.Value:g}. Update the backup service.");
                }
            }

            // An encrypted set whose password cannot be read under this account must not travel as an
            // unencrypted backup: a service that understands RequiresEncryption gets the set marked so,
            // an older one gets nothing.
            bool needsPasswordReentry = backupSet.NeedsPasswordReentry;
            // Fails closed unless the service reports "encryption-required"; a missing
            // compatibility object counts as unsupported.
            if (needsPasswordReentry && App.ServiceCompatibility?.IsFeatureSupported("encryption-required") != true)
            {
                // Fail closed: an older service cannot be told that encryption is required.
                Logging.Internals.Log?.Error(
                    $"ServiceScheduleRouter: backup set {backupSet.ID} has encrypted versions but no usable password under this account; " +
                    "not syncing it to the service. Enter the password on the backup's task page (Encryption: Enter password).");
                return Fail(ScheduleSyncFailure.Other, "The backup has encrypted versions but no usable password. Enter the password on the backup's page.");
            }

            if (needsPasswordReentry)
            {
                // A current service receives RequiresEncryption and never runs the set unencrypted.
                Logging.Internals.Log?.Warning(
                    $"ServiceScheduleRouter: backup set {backupSet.ID} has encrypted versions but no usable password under this account; " +
                    "syncing it as 'encryption required' so the service never runs it unencrypted. Enter the password on the backup's task page (Encryption: Enter password).");
            }

            // VHD/VHDX backups need a service that supports them; an older one is refused here with a
            // clear error rather than failing at run time.
            if (backupSet.IsVirtualDiskImage
                && App.ServiceCompatibility?.IsFeatureSupported("virtual-disk-backup") != true)
            {
                Logging.Internals.Log?.Error(
                    $"ServiceScheduleRouter: backup set {backupSet.ID} writes VHD/VHDX, which this backup service cannot do; " +
                    "not syncing it to the service. Update the backup service.");
                return Fail(ScheduleSyncFailure.Other, "This background service cannot write VHD/VHDX backups. Update the background service.");
            }

            // Volume sources come from SourceVolumeSelectionResolver; a file-scope set addresses files and
            // folders instead of partitions.
            bool isFileScope = backupSet.IsBackupScopeFiles;
            SourceVolumeSelectionResolver.ResolvedSources sources = isFileScope
                ? null
                : SourceVolumeSelectionResolver.Resolve(backupSet);
            // File scope has no volume result, so an empty list stands in for the tokens and the
            // DTO never receives null.
            List<string> sourceTokens = sources?.Tokens ?? new List<string>();
            List<string> sourcePaths = isFileScope
                ? SourceFileSelectionResolver.BuildSourcePaths(backupSet)
                : new List<string>();

            // Sending an empty source list would create a schedule that backs up nothing, so the
            // sync stops here.
            if (sourceTokens.Count == 0 && sourcePaths.Count == 0)
            {
                Logging.Internals.Log?.Warning(
                    $"ServiceScheduleRouter: no {(isFileScope ? "source files/folders" : "source volumes")} resolved " +
                    $"for backup set {backupSet.ID} (disks may not be enumerated yet); skipping sync to avoid " +
                    $"sending an empty schedule.");
                // File scope never reaches NoLocalSource: missing files and folders always count
                // as Other.
                if (!isFileScope
                    && SharedGlobals.DiskImageControl.DiskImagePartitionList.Any(p => p.IsDrive))
                    return Fail(ScheduleSyncFailure.NoLocalSource, null);
                return Fail(
                    ScheduleSyncFailure.Other,
                    isFileScope
                        ? "None of the selected files and folders was found."
                        : "No drives to back up were found; the list of drives may not have been read yet.");
            }

            // A mapped drive path (H:\...) is only visible in the user's login session — under SYSTEM it does
            // not exist, so the UNC location is pushed instead.
            string destinationPath = NetworkDrivePathResolver.ResolveMappedDriveToUnc(backupSet.TargetFolder) ?? backupSet.TargetFolder ?? string.Empty;

            // The optional second copy travels with the request. Mapped drive paths resolve to UNC like the
            // main target; a cloud target only goes to a service that uploads itself.
            (string Path, RemoteDestinationDto Remote)? scheduledSecondCopy = backupSet.SecondCopy.ForService(
                App.ServiceUploadsToCloud,
                NetworkDrivePathResolver.ResolveMappedDriveToUnc);
            if (scheduledSecondCopy == null && backupSet.SecondCopy.IsConfigured)
                Logging.Internals.Log?.Warning(
                    $"ServiceScheduleRouter: the background service cannot upload to '{backupSet.SecondCopy.TargetFolder}'; " +
                    $"scheduled runs of backup set {backupSet.ID} make no second copy.");
            // Only a local or share second copy needs a share credential; a remote one carries its
            // own credential key and is synced separately below.
            string secondCopyPath = scheduledSecondCopy is { Remote: null } localSecondCopy ? localSecondCopy.Path : null;

            // Item1 is the full-backup cadence and Item2 the every-N count; either may be null.
            ValueTuple<FullBackupCadence?, int?> fullBackupPolicy = ScheduleStrategyMapper.BuildFullBackupPolicy(backupSet.BackupSettings);
            CreateScheduleRequestDto request;
            // Building the request reads settings and decrypts the password; any failure here
            // means nothing was sent, so it is reported as Other.
            try
            {
                request = new CreateScheduleRequestDto
                {
                    Id = backupSet.ID.ToString(),
                    Name = backupSet.ServiceScheduleName,
                    SourceVolumes = sourceTokens,
                    SourceFilePaths = sourcePaths,
                    ExcludedPaths = SourceFileSelectionResolver.BuildExcludedPaths(backupSet),
                    SourceDisksLeftOut = sources?.SourceDisksLeftOut,
                    DestinationPath = destinationPath,
                    CompressionLevel = MapCompression(backupSet.EffectiveCompression),
                    // The engine's own compression method, next to the coarser level.
                    CompressionMethod = BackupSet.ToCompressionMethod(backupSet.EffectiveCompression),
                    Incremental = backupSet.BackupSettings.BackupStrategy != MelsaRa.DiskImage.Shared.Logic.Backup.BackupStrategy.Full,
                    Strategy = MapStrategy(backupSet.BackupSettings.BackupStrategy),
                    WeekdayStrategies = ScheduleStrategyMapper.BuildWeekdayStrategies(backupSet, schedule),
                    FullEveryN = fullBackupPolicy.Item2,
                    FullCadence = fullBackupPolicy.Item1,
                    ChainStartUtc = ToUtc(backupSet.SourcesChangedUtc),
                    // The set's chain files at the resolved and at the configured destination.
                    ChainFileNames = backupSet.GetChainFileNamesForService(destinationPath, backupSet.TargetFolder),
                    // The effective file-name template, rendered by the service at run time in the user's culture.
                    FileNameTemplate = backupSet.ServiceFileNameTemplate,
                    FileNameTemplateCulture = System.Globalization.CultureInfo.CurrentCulture.Name,
                    HistoryRetention = ScheduleStrategyMapper.BuildHistoryRetention(backupSet),
                    ImageType = MapImageType(backupSet.BackupSettings.ImageType),
                    // A VHD/VHDX backup travels as its disk format; every other backup as Raw.
                    ImageFormat = MapImageFormat(backupSet),
                    VerifyAfterBackup = backupSet.BackupSettings.ValidateBackups,
                    Schedule = dto,
                    Password = backupSet.IsEncrypted ? SecureStringEx.ConvertToString(backupSet.SecurePassword) : null,
                    // A non-encrypted set clears any password the service still holds.
                    ClearPassword = !backupSet.IsEncrypted && !needsPasswordReentry,
                    // True for an encrypted set, also when its password cannot be read under this account.
                    RequiresEncryption = backupSet.IsEncrypted || needsPasswordReentry,
                    RunIfMissed = schedule.RunIfMissed,
                    RunOnBattery = schedule.RunOnBattery,
                    WakeToRun = schedule.WakeToRun,
                    PostBackupAction = schedule.PostBackupAction,
                    EmailNotification = schedule.EmailNotification,
                    // Null when no second copy the service can make is configured.
                    TransferAfterBackup = scheduledSecondCopy == null
                        ? null
                        : new TransferAfterBackupDto
                        {
                            DestinationPath = scheduledSecondCopy.Value.Path,
                            Remote = scheduledSecondCopy.Value.Remote,
                            VerifyAfterTransfer = backupSet.SecondCopy.Verify
                        }
                };
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error(
                    $"ServiceScheduleRouter: the schedule request for backup set {backupSet.ID} could not be built; nothing was sent to the service", ex);
                return Fail(ScheduleSyncFailure.Other, ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                // Blocks the calling thread until the service answers; the catches below tell a
                // refusal apart from a request that never arrived.
                _client.CreateScheduleAsync(request).GetAwaiter().GetResult();
            }
            catch (DiskImageServiceException svcEx)
            {
                // The service received the request and refused it.
                Logging.Internals.Log?.Error(
                    $"ServiceScheduleRouter: the service refused the schedule for backup set {backupSet.ID} ({svcEx.ErrorCode}): {svcEx.Message}");
                return Fail(ScheduleSyncFailure.ServiceRejected, svcEx.Message);
            }
            catch (Exception ex) when (IsServiceUnreachable(ex))
            {
                // The request never reached the service.
                Logging.Internals.Log?.Error(
                    $"ServiceScheduleRouter: failed to sync schedule for backup set {backupSet.ID}; the service could not be reached, it will not run until the service is available", ex);
                return Fail(ScheduleSyncFailure.ServiceUnreachable, ex.Message);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"ServiceScheduleRouter: failed to sync schedule for backup set {backupSet.ID}", ex);
                // An exception that is neither a refusal nor unreachability is recorded with
                // ScheduleSyncFailure.None, so a caller sees false with no failure kind but with
                // the exception text in LastSyncError.
                return Fail(ScheduleSyncFailure.None, ex.GetType().Name + ": " + ex.Message);
            }

            Logging.Internals.Log?.Info(
                $"ServiceScheduleRouter: synced schedule for backup set {backupSet.ID} to the service");
            // Credentials are pushed only after the schedule was accepted; a failed credential
            // push never turns the sync into a failure.
            TrySyncShareCredential(destinationPath);
            // A null path is passed on as it is; a path that yields no UNC share root is skipped
            // inside TrySyncShareCredential.
            TrySyncShareCredential(secondCopyPath);
            if (scheduledSecondCopy?.Remote is { } remote)
                TrySyncRemoteCredential(remote);

            // File scope: the service reads the source side too, and the folders can live on a share.
            if (isFileScope)
            {
                // The source share roots are read only after a successful sync; failing to
                // determine them is logged as a warning and does not change the result.
                try
                {
                    foreach (string shareRoot in SourceFileSelectionResolver.BuildSourceShareRoots(backupSet))
                        TrySyncShareCredential(shareRoot);
                }
                catch (Exception sourceEx)
                {
                    Logging.Internals.Log?.Warning(
                        $"ServiceScheduleRouter: the source shares of backup set {backupSet.ID} could not be determined for " +
                        $"the credential sync: {sourceEx.Message}");
                }
            }
            return true;
        }

        /// <summary>
        /// Records the outcome of the current TrySync (thread-static, read by the caller right after the
        /// call returns — see LastSyncFailure) and returns the result value.
        /// </summary>
        private static bool Fail(ScheduleSyncFailure failure, string error)
        {
            t_lastSyncFailure = failure;
            // Blank messages are stored as null and others trimmed, so LastSyncError is either
            // null or non-blank text.
            t_lastSyncError = string.IsNullOrWhiteSpace(error) ? null : error.Trim();
            return false;
        }

        /// <summary>
        /// Whether an exception means the request never reached the service: the pipe is missing,
        /// unavailable, not accessible or did not answer in time.
        /// </summary>
        private static bool IsServiceUnreachable(Exception ex)
            => ex is TimeoutException
                or IOException
                or UnauthorizedAccessException
                or OperationCanceledException;

        /// <summary>
        /// Makes a remote second-copy credential available to the service. Best effort.
        /// </summary>
        private void TrySyncRemoteCredential(RemoteDestinationDto remote)
        {
            // Assumes a non-null CredentialKey; an empty key means the remote needs no stored
            // credential.
            if (remote.CredentialKey.Length == 0)
                return; // no credential key, nothing to sync
            try
            {
                var credential = NetworkCredentialManager.GetRemoteCredential(remote.CredentialKey);
                // A missing credential is not an error: the schedule stays synced, but the second
                // copy fails there until the credential is entered again.
                if (credential == null)
                {
                    Logging.Internals.Log?.Info($"ServiceScheduleRouter: no stored credential for '{remote.CredentialKey}'; " +
                                                "the scheduled second copy will fail there until it is entered again.");
                    return;
                }
                _client.SyncCredentialsAsync(new SyncCredentialsRequestDto
                {
                    RemoteCredentials = new()
                    {
                        new RemoteCredentialDto
                        {
                            Key = credential.Key,
                            Username = credential.Username,
                            Secret = credential.Secret
                        }
                    }
                }).GetAwaiter().GetResult();
                Logging.Internals.Log?.Info($"ServiceScheduleRouter: synced the credential for '{remote.CredentialKey}' to the service");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"ServiceScheduleRouter: credential sync failed for '{remote.CredentialKey}': {ex.Message}");
            }
        }

        /// <summary>
        /// When the share behind a UNC path has saved credentials, pushes them to the service after a
        /// schedule sync: the service cannot see credentials the user stored for that share. Best effort.
        /// </summary>
        private void TrySyncShareCredential(string path)
        {
            try
            {
                string shareRoot = NetworkCredentialManager.GetUncShareRoot(path);
                if (shareRoot == null)
                    return;
                // A stored entry without a username is treated as no credential; a null password
                // is sent as an empty string.
                if (!NetworkCredentialManager.TryGetCredential(shareRoot, out string username, out string password)
                    || string.IsNullOrEmpty(username))
                {
                    Logging.Internals.Log?.Info($"ServiceScheduleRouter: no stored credential for '{shareRoot}'; the scheduled backup will fail there until credentials are stored.");
                    return;
                }
                _client.SyncCredentialsAsync(new SyncCredentialsRequestDto
                    {
                        Credentials = new()
                        {
                            new NetworkCredentialDto
                            {
                                UncShareRoot = shareRoot,
                                Username = username,
                                Password = password ?? string.Empty
                            }
                        }
                    })
                    .GetAwaiter().GetResult();
                Logging.Internals.Log?.Info($"ServiceScheduleRouter: synced share credential for '{shareRoot}' to the service");
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, since the schedule itself is already on
                // the service.
                Logging.Internals.Log?.Debug($"ServiceScheduleRouter: share credential sync failed for '{path}': {ex.Message}");
            }
        }

        /// <summary>
        /// The single-argument overload leaves running backups alone.
        /// </summary>
        public bool TryRemove(Guid scheduleId)
            => TryRemove(scheduleId, false);

        public bool TryRemove(Guid scheduleId, bool stopRunningBackups)
        {
            try
            {
                // When stopRunningBackups is true, the service is asked to stop backups of this
                // schedule that are already running as it deletes it.
                _client.DeleteScheduleAsync(scheduleId.ToString(), stopRunningBackups).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                // Best effort: the schedule may not exist on the service.
                Logging.Internals.Log?.Debug($"ServiceScheduleRouter: DeleteSchedule {scheduleId} failed (may not exist): {ex.Message}");
                // Any failure, including a schedule the service never had, gives false without
                // telling the cases apart.
                return false;
            }
        }

        public bool TrySetEnabled(Guid scheduleId, bool enabled)
        {
            try
            {
                if (enabled)
                    _client.EnableScheduleAsync(scheduleId.ToString()).GetAwaiter().GetResult();
                else
                    _client.DisableScheduleAsync(scheduleId.ToString()).GetAwaiter().GetResult();

                if (Logging.Internals.Log is { } log)
                    log.Info($"ServiceScheduleRouter: schedule {scheduleId} {(enabled ? "resumed" : "paused")}");
                return true;
            }
            catch (Exception ex)
            {
                if (Logging.Internals.Log is { } log)
                    log.Error($"ServiceScheduleRouter: {(enabled ? "enabling" : "disabling")} schedule {scheduleId} failed", ex);
                return false;
            }
        }

        // The shared ScheduleStrategyMapper holds the one strategy mapping.
        private static BackupStrategyKind MapStrategy(MelsaRa.DiskImage.Shared.Logic.Backup.BackupStrategy strategy)
            => ScheduleStrategyMapper.ToKind(strategy);

        /// <summary>
        /// A VHD/VHDX backup travels with its virtual disk format; every other backup as Omg.
        /// </summary>
        private static MelsaRa.DiskImage.Contracts.DTOs.BackupImageFormat MapImageFormat(BackupSet backupSet)
        {
            // A VHDX plan goes as VHDX; every other virtual disk format goes as VHD.
            if (backupSet.IsVirtualDiskImage)
                return backupSet.BackupSettings.ImageFormat == DiskImageEAL.ImageFormat.VHDXImage
                    ? MelsaRa.DiskImage.Contracts.DTOs.BackupImageFormat.Vhdx
                    : MelsaRa.DiskImage.Contracts.DTOs.BackupImageFormat.Vhd;
            return MelsaRa.DiskImage.Contracts.DTOs.BackupImageFormat.Omg;
        }

        private static BackupImageType MapImageType(DiskImageEAL.ImageTypes imageType)
            => imageType switch
            {
                DiskImageEAL.ImageTypes.UsedSectors => BackupImageType.UsedSectors,
                // Every other image type travels as Sector.
                _ => BackupImageType.Sector,
            };

        /// <summary>Sends a time as UTC; a time of unspecified kind is taken as UTC already.</summary>
        private static DateTime? ToUtc(DateTime? value)
            => !value.HasValue ? null
                : value.Value.Kind == DateTimeKind.Local ? value.Value.ToUniversalTime()
                : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);

        /// <summary>
        /// Compression methods are grouped into the service's coarse levels; an unlisted method
        /// falls back to Fast.
        /// </summary>
        private static CompressionLevel MapCompression(DiskImageEAL.CompressionTypes compression)
            => compression switch
            {
                DiskImageEAL.CompressionTypes.NonCompression => CompressionLevel.None,
                DiskImageEAL.CompressionTypes.ZIPDeflateCompression => CompressionLevel.Fast,
                DiskImageEAL.CompressionTypes.BZIP2BlockSize1K or
                DiskImageEAL.CompressionTypes.BZIP2BlockSize4K or
                DiskImageEAL.CompressionTypes.BZIP2BlockSize9K => CompressionLevel.Maximum,
                DiskImageEAL.CompressionTypes.LZNT1Maximum => CompressionLevel.High,
                _ => CompressionLevel.Fast,
            };
    }
}

/*
 * Runs backup, clone and restore jobs for the UI and reports on them through the callbacks in
 * DiskImageControlParameters. Each public entry point checks its inputs on the calling thread and
 * then starts one WorkerThread. That thread keeps the machine awake, takes the machine-wide
 * imaging interlock where the method asks for it, does the work, and ends with FinishProcess.
 * Cancel sets the shared Cancelled flag, aborts the engine, and cancels the token source that only
 * the VHD/VHDX create, validate and restore steps put in _virtualDiskCancellation. Drive images
 * and file backups try an incremental run first, fall back to a full run when it fails, and then
 * validate and apply retention. Static helpers at the end work out which drive letters are free
 * from DriveInfo, WNetGetConnection and the per-user Network registry key.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.Support;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

#nullable enable

namespace MelsaRa.DiskImage.Shared.Logic
{
    /// <summary>
    /// Holds the state of the most recent run. The restore entry points refuse to start, or only
    /// abort, while WorkerThread is alive. The backup and clone entry points replace WorkerThread
    /// without checking it, so callers should test IsRunning before they start a new job.
    /// </summary>
    public class DiskImageControl
    {
        /// <summary>
        /// CreateDriveImage refills these three lists on every run from the selected partitions.
        /// The worker reads them only when the engine writes a non-VHD full image; the VHD/VHDX
        /// path works from a physical disk path instead.
        /// </summary>
        private DriveList DriveListToImage;
        private VolumeList VolumeListToImage;
        private RegionList RegionListToImage;
        /// <summary>
        /// Thread of the latest started run. IsRunning, Cancel and the restore guards look only at
        /// whether it is alive, so a finished thread from an earlier run is treated the same as no
        /// thread.
        /// </summary>
        private Thread? WorkerThread;

        // Set for the lifetime of an in-place VHD/VHDX operation so Cancel() can request cooperative termination.
        private volatile CancellationTokenSource? _virtualDiskCancellation;

        #region Network Connection Check

        // Win32 error codes
        private const int NO_ERROR = 0;
        private const int ERROR_NOT_CONNECTED = 2250;

        /// <summary>
        /// Win32 call that writes the remote name of a local device such as "Z:" into the buffer.
        /// IsNetworkMapped uses only the return code and ignores the remote name.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetGetConnection(
            string localName,
            System.Text.StringBuilder remoteName,
            ref int length);

        #endregion

        // UI -> EAL

        private static ulong _totalNumberOfBackupEntries = ulong.MaxValue;
        /// <summary>
        /// Static, so it is shared by all instances. RestoreBackup sets it to the number of entries
        /// being restored for progress reporting and sets it back to ulong.MaxValue when a
        /// whole-archive restore ends.
        /// </summary>
        public static ulong TotalNumberOfBackupEntries { get => _totalNumberOfBackupEntries; set => _totalNumberOfBackupEntries = value; }
        /// <summary>
        /// Both ends of the range are rejected: 0 means an empty count, and ulong.MaxValue is the
        /// "no restore counting" value that RestoreBackup writes back. For example, 250 is valid
        /// and 0 is not.
        /// </summary>
        public static bool IsTotalNumberOfBackupEntriesValid => TotalNumberOfBackupEntries != 0 && TotalNumberOfBackupEntries != ulong.MaxValue;

        /// <summary>
        /// Gets a value indicating whether no backup has been created yet.
        /// </summary>
        public bool NoBackupYet => !SharedConfig.GlobalSettings.AtLeastOneBackup;

        /// <summary>
        /// Gets a value indicating whether the last backup is overdue by more than 7 days.
        /// </summary>
        public bool BackupTooLongAgo
        {
            get
            {
                // Uses local time, which matches how the last backup date is compared here. A date
                // stored as UTC would shift the result by the time-zone offset.
                DateTime today = DateTime.Now;

                // A last backup date in the future gives a negative span, which never exceeds 7
                // days, so it reads as not overdue.
                TimeSpan? elapsedTimeSinceLastBackup = SharedConfig.GlobalSettings.LastBackupDate is DateTime lastBackupDate ? today - lastBackupDate : null;

                // With no recorded backup date there is nothing to be overdue against, so the
                // property stays false. Reporting that case is left to NoBackupYet.
                if (elapsedTimeSinceLastBackup == null)
                    return false;

                // The comparison is strictly greater than 7 days. A backup exactly 7.0 days old
                // gives false, and one 7 days and 1 hour old (about 7.04) gives true.
                bool backupTooLongAgo = elapsedTimeSinceLastBackup.Value.TotalDays > 7;

                return backupTooLongAgo;
            }
        }
        /// <summary>
        /// Reset to false by each entry point just before its worker is created, and set to true
        /// only by Cancel. Workers poll it between steps, and the VHD/VHDX helpers use it to
        /// pre-cancel their token.
        /// </summary>
        public bool Cancelled { get; private set; }
        public bool IsRunning => WorkerThread?.IsAlive ?? false;

        /// <summary>
        /// Returns false and changes nothing when no worker is alive, so a late Cancel after a run
        /// has finished does not leave Cancelled set for the next run.
        /// </summary>
        public bool Cancel()
        {
            if (WorkerThread?.IsAlive ?? false)
            {
                // The flag is set before the engine abort so that when the engine call returns
                // early, the worker already sees Cancelled and classifies the result as a
                // cancellation.
                Cancelled = true;
                DiskImageEAL.AbortCurrentProcessing();
                // The volatile field is read once. It is null outside the VHD/VHDX steps, so for
                // engine runs only the abort above has any effect.
                try { _virtualDiskCancellation?.Cancel(); }
                catch (ObjectDisposedException) { /* token source already completed and disposed */ }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called on the UI side. It registers the set and then chooses a method by scope; the
        /// chosen method may still refuse the run and report that through FinishProcess.
        /// </summary>
        public void StartBackup(DiskImageControlParameters diskImageControlParameters, BackupSet backupSet, BackupFile newBackupFile, bool isScheduled)
        {
            #region Start data bridge logging

            Log? log = Internals.Log;

            log?.Info($"StartBackup: ID = {backupSet.ID}");

            #endregion // Start data bridge logging

            #region Add new backup set to SharedConfig

            // The set is added to the global settings before anything is checked, so it stays
            // registered even when the chosen method returns early because the engine is null or
            // the run is refused.
            SharedConfig.GlobalSettings.AddBackupSet(backupSet);

            #endregion // Add new backup set to SharedConfig

            #region Start Image or File backup

            switch (backupSet.BackupScope)
            {
                // Whole-computer and drive scopes take the same imaging path; the partitions
                // selected in the set decide what is imaged.
                case BackupScope.Computer:
                    log?.Debug("CreatePCImage");
                    CreateDriveImage(diskImageControlParameters, backupSet, newBackupFile, isScheduled);
                    break;

                case BackupScope.Drives:
                    log?.Debug("CreateDriveImage");
                    CreateDriveImage(diskImageControlParameters, backupSet, newBackupFile, isScheduled);
                    break;

                case BackupScope.Files:
                    log?.Debug("CreateFileBackup");
                    CreateFileBackup(diskImageControlParameters, backupSet, newBackupFile, isScheduled);
                    break;

                // Any other scope starts nothing and sends no callback, so the UI gets no
                // FinishProcess for it.
                default:
                    break;
            }

            #endregion // Start Image or File backup
        }

        /// <summary>
        /// Builds the engine's criteria list from the selected paths on the calling thread, then
        /// runs incremental-or-full, validation, retention and FinishProcess on the worker.
        /// </summary>
        private void CreateFileBackup(DiskImageControlParameters diskImageControlParameters, BackupSet backupSet, BackupFile newBackupFile, bool isScheduled)
        {
            #region Logging

            Log? log = Internals.Log;


            // Returns before any callback, so no Prepare or Finish is sent for a missing engine or
            // an empty selection.
            if (diskImageControlParameters.DiskImageEAL == null)
            {
                log?.Error("DiskImageControl.CreateFileBackup: App.DiskImageEAL == null");
                return;
            }

            if (backupSet.SelectedFoldersAndFiles == null)
            {
                log?.Error("DiskImageControl.CreateFileBackup: backupSet.FoldersAndFiles == null");
                return;
            }

            log?.Info("DiskImageControl.CreateFileBackup");

            log?.Debug($"CreateFileBackup: BackupFile='{newBackupFile.Filename}', " +
                          $"Compression={backupSet.BackupSettings.Compression}, " +
                          $"IsEncrypted={backupSet.IsEncrypted}, " +
                          $"IsScheduled={isScheduled}, " +
                          $"SelectedFilesCount={backupSet.SelectedFoldersAndFiles.Count}, " +
                          $"Comments='{newBackupFile.Comments}'");

            #endregion Logging

            #region Get file and folder objects to backup from EAL

            // The criteria are collected at start time. Paths that appear or disappear after this
            // point do not change what is backed up.
            MelsaRa.DiskImage.EAL.Lib.BackupSet ealBackupSet = MelsaRa.DiskImage.EAL.Lib.BackupSet.CreateBackupSet("BackupSet");
            foreach (SelectedFileObject selectedFileObject in backupSet.SelectedFoldersAndFiles)
            {
                string pathToSelectedFileObject = selectedFileObject.SourcePath;

                // A folder is turned into a wildcard under itself, for example "D:\Docs" becomes
                // "D:\Docs\*", so its contents are matched rather than the folder entry alone.
                if (Directory.Exists(pathToSelectedFileObject))
                {
                    pathToSelectedFileObject = Path.Combine(pathToSelectedFileObject, "*");
                    log?.Info($"DiskImageControl.AddBackupSetCriteria: Folder={pathToSelectedFileObject}");
                    ealBackupSet.AddBackupSetCriteria(pathToSelectedFileObject);
                }
                else if (File.Exists(pathToSelectedFileObject))
                {
                    log?.Info($"DiskImageControl.AddBackupSetCriteria: File={pathToSelectedFileObject}");
                    ealBackupSet.AddBackupSetCriteria(pathToSelectedFileObject);
                }
            }

            #endregion Get file and folder objects to backup from EAL

            #region Start task

            // Reset before the worker exists, so a Cancel from an earlier run cannot stop this
            // one. A Cancel that arrives after this line is seen by the !Cancelled checks below.
            Cancelled = false;
            WorkerThread = new Thread(() =>
            {
                // Set to true immediately before the final FinishProcess call, so the catch block
                // never reports a second time when the exception comes from that callback or from
                // something after it.
                bool controlSurfaceInformed = false;
                try
                {
                    using PowerManagementHelper powerManagement = new();
                    // A long file-system backup must not be interrupted by the system.
                    powerManagement.PreventSleep();

                    #region Notify UI: Set full backup file path and file header

                    // IsIncremental and BaseFilename are read after this call, so it has to run
                    // before the incremental branch below.
                    newBackupFile.SetBaseFilename(backupSet, isScheduled);

                    #endregion

                    // Update status
                    diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.CreateBackup);

                    // The UI is prepared with the backup file as it stands before the run. A later
                    // fallback to a full backup is reported separately through
                    // IncrementalFallbackToFull.
                    diskImageControlParameters.PrepareBackupProcess?.Invoke(backupSet, newBackupFile);

                    // Stays -1 when a cancel arrives before either branch runs, which gives a
                    // failed, cancelled TaskResult below.
                    int result = -1;

                    if (newBackupFile.IsIncremental && !Cancelled)
                    {
                        log?.Info($"Create incremental backup: base: {newBackupFile.BaseFilename}, new: {newBackupFile.Filename}, comments: {newBackupFile.Comments}");
                        // A null base filename is passed as an empty string rather than null. The
                        // outcome for that case is left to the engine.
                        result = diskImageControlParameters.DiskImageEAL.CreateIncrementalBackup(newBackupFile.BaseFilename ?? string.Empty, newBackupFile.Filename, newBackupFile.Comments, newBackupFile.Compression, backupSet.Encryption, backupSet.SecurePassword, SharedConfig.IsFortressMode);

                        // A failure that comes with a cancel request is not retried as a full
                        // backup; the incremental result code is kept and reported as cancelled.
                        if (result != NO_ERROR && !Cancelled)
                        {
                            TaskResult failureToReport = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, newBackupFile.Filename);
                            log?.Info($"Incremental backup creation failed: {failureToReport}");

                            // Fallback to create full backup
                            newBackupFile.IsIncremental = false;
                            // Clearing IsIncremental here makes the next if-block run a full
                            // backup in the same pass. The order is: incremental fails, the flags
                            // are flipped, the full backup runs.
                            newBackupFile.BaseFilename = null;
                            log?.Info($"--> switching to full backup");
                            // The reason is stored on the file before the callback, so a handler
                            // that reads newBackupFile already sees it.
                            newBackupFile.IncrementalFallbackReason = failureToReport.DescribeFailure();
                            diskImageControlParameters.IncrementalFallbackToFull?.Invoke(newBackupFile, failureToReport);
                        }
                    }
                    // Runs both for a run planned as full and for one that just fell back from
                    // incremental.
                    if (!newBackupFile.IsIncremental && !Cancelled)
                    {
                        log?.Info("Create full backup: " + newBackupFile.Filename + ", comments: " + newBackupFile.Comments);

                        // Exclusions are added only to full backups; the incremental call above
                        // does not receive the exclusion list.
                        AddBackupExclusionList(ealBackupSet, backupSet.BackupSettings);

                        result = diskImageControlParameters.DiskImageEAL.CreateBackup(ealBackupSet, newBackupFile.Filename, newBackupFile.Comments, newBackupFile.Compression, backupSet.Encryption, backupSet.SecurePassword, SharedConfig.IsFortressMode);
                    }

                    // Built from whichever of the two calls ran last, or from -1 when neither ran.
                    TaskResult taskResult = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, newBackupFile.Filename);

                    log?.Info($"Task result: {taskResult}");
                    log?.Info($"Add backup file: {newBackupFile.Filename}, " +
                                  $"IsIncremental: {newBackupFile.IsIncremental}, " +
                                  $"Success: {taskResult.Success}, Cancelled: {Cancelled}");

                    // The file is recorded in the set whatever the outcome, so failed and
                    // cancelled attempts are also kept in the set's history.
                    backupSet.AddBackupFile(newBackupFile);

                    #region Validate backup

                    // Validation is skipped for failed or cancelled runs and when the setting is
                    // off; in those cases taskResult from creation is reported unchanged.
                    if (!Cancelled && taskResult.Success && backupSet.BackupSettings.ValidateBackups)
                    {
                        log?.Info("Validate backup file: " + newBackupFile.Filename);

                        diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.ValidateBackup);

                        diskImageControlParameters.StartOperation?.Invoke(new Operation(Operation.OperationEnum.ValidateBackup));
                        // Reuses result. A successful validation leaves taskResult as it was after
                        // creation, and only a failure or cancel replaces it.
                        result = diskImageControlParameters.DiskImageEAL.ValidateBackup(newBackupFile.Filename, backupSet.SecurePassword);

                        if (Cancelled || result != NO_ERROR)
                        {
                            log?.Info("Validation failed: " + newBackupFile.Filename);
                            taskResult = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, newBackupFile.Filename);
                        }
                        else
                            log?.Info("Validation succeeded: " + newBackupFile.Filename);

                        // Pairs with the StartOperation above, so every validation that starts
                        // also ends with an operation result, whether it passed or failed.
                        diskImageControlParameters.FinishOperation?.Invoke(new OperationTaskResult(new Operation(Operation.OperationEnum.ValidateBackup), taskResult));
                    }

                    #endregion Validate backup

                    log?.Info("ApplyRetentionPolicy");
                    Stopwatch retentionStopwatch = Stopwatch.StartNew();
                    // Retention runs even after a failed or cancelled run; the result is passed
                    // along so the callback can decide what to keep.
                    diskImageControlParameters.ApplyRetentionPolicy?.Invoke(taskResult, backupSet);
                    log?.Info($"ApplyRetentionPolicy completed in {retentionStopwatch.ElapsedMilliseconds}ms");

                    log?.Info($"Process finished: {newBackupFile.Filename}, Cancelled: {Cancelled}");
                    // The same stopwatch is restarted to time the FinishProcess callback for the
                    // log line below.
                    retentionStopwatch.Restart();
                    // Set before the call: if FinishProcess throws, the catch block must not call
                    // it a second time.
                    controlSurfaceInformed = true;
                    diskImageControlParameters.FinishProcess?.Invoke(taskResult);
                    log?.Info($"FinishProcess completed in {retentionStopwatch.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    log?.Error("CreateFileBackup worker failed", ex);
                    if (!controlSurfaceInformed)
                    {
                        try
                        {
                            // A bare failure result carrying the exception message. The engine is
                            // not asked for details here because the failure may not have come
                            // from the engine.
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = newBackupFile.Filename, ErrorInformation = ex.Message });
                        }
                        catch (Exception tailEx) { log?.Error("CreateFileBackup: error tail failed too", tailEx); }
                    }
                }
            });

            log?.Info("Start worker thread");
            // Returns at once; everything after this line runs on the worker and reports back only
            // through the callbacks.
            WorkerThread.Start();

            #endregion // Start task
        }
        
        /// <summary>
        /// Feeds the engine's file backup set with the user's exclusions, in their
        /// trailing-backslash form, and with the paths of this program's own VHD/VHDX backups.
        /// Entries without a trailing-backslash form are skipped.
        /// </summary>
        private void AddBackupExclusionList(MelsaRa.DiskImage.EAL.Lib.BackupSet ealBackupSet, BackupSettings backupSettings)
        {
            Log? log = Internals.Log;
            log?.Debug("AddBackupExclusionList");

            // User excluded files and folders
            foreach (FileFolderObject excludedFolderObject in backupSettings.ExcludedFileObjects)
            {
                if (excludedFolderObject.PathWithTrailingBackslash != null)
                {
                    log?.Debug("Add excluded path: " + excludedFolderObject.Path + " -> " + excludedFolderObject.PathWithTrailingBackslash);
                    ealBackupSet.AddExcludedObject(excludedFolderObject.PathWithTrailingBackslash);
                }
            }

            // Own VHD/VHDX backups are never packed into a backup.
            foreach (string ownBackupPath in OwnBackupExclusions.VirtualDiskBackupPaths())
            {
                log?.Debug("Add excluded own backup: " + ownBackupPath);
                ealBackupSet.AddExcludedObject(ownBackupPath);
            }
        }

        /// <summary>
        /// A null linkage list starts nothing and sends no callback.
        /// </summary>
        public void StartClone(DiskImageControlParameters diskImageControlParameters, TargetSourceLinkageList targetSourceLinkageList, ulong sizeOfSourceDisks)
        {
            if (targetSourceLinkageList != null)
            {
                CreateClone(diskImageControlParameters, targetSourceLinkageList, sizeOfSourceDisks);
            }
        }
        /// <summary>
        /// Clones the source disks described by the linkage list onto their targets on a worker,
        /// under the imaging interlock. The size is passed only to PrepareCloneProcess.
        /// </summary>
        private void CreateClone(DiskImageControlParameters diskImageControlParameters, TargetSourceLinkageList targetSourceLinkageList, ulong sizeOfSourceDisks)
        {
            #region Logging

            Log? log = Internals.Log;


            if (diskImageControlParameters.DiskImageEAL == null)
            {
                log?.Error("DiskImageControl.CreateClone: App.DiskImageEAL == null");
                return;
            }

            if (targetSourceLinkageList == null)
            {
                log?.Error("DiskImageControl.CreateClone: targetSourceLinkageList == null");
                return;
            }

            log?.Debug($"DiskImageControl.CreateClone: LinkageCount={targetSourceLinkageList.Count}, " +
                          $"SourceDiskSize={sizeOfSourceDisks} bytes, " +
                          $"ImageType={SharedConfig.UserSettings.BackupSettings.ImageType}, " +
                          $"FortressMode={SharedConfig.IsFortressMode}");

            #endregion Logging

            #region Start task

            // Reset on the calling thread so a cancel from an earlier run does not cancel this
            // clone before it starts.
            Cancelled = false;
            WorkerThread = new Thread(() =>
            {
                bool controlSurfaceInformed = false;
                try
                {
                    using PowerManagementHelper powerManagement = new();
                    // Sleep is blocked before the interlock is taken. The using declaration keeps
                    // it blocked until the lambda returns, including on the refusal path.
                    powerManagement.PreventSleep();

                    using MachineImagingInterlock? imagingInterlock = MachineImagingInterlock.TryAcquire(TimeSpan.FromSeconds(2));
                    // TryAcquire waits up to 2 seconds and returns null when another imaging
                    // operation still holds the interlock. The refusal is reported as a failure
                    // with no file name, and the using declaration releases a held interlock when
                    // the lambda ends.
                    if (imagingInterlock == null)
                    {
                        log?.Error("Imaging interlock busy: another imaging operation is already running on this machine (clone refused)");
                        controlSurfaceInformed = true;
                        diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = null, ErrorInformation = Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY });
                        return;
                    }

                    // Update status
                    diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.Clone);

                    // Only clone sizes reach the UI here; the linkage itself goes straight to the
                    // engine.
                    diskImageControlParameters.PrepareCloneProcess?.Invoke(sizeOfSourceDisks);

                    // Do the job
                    int result = Cancelled ? -1 : diskImageControlParameters.DiskImageEAL.CloneDrive(
                        FortressMode.MapImageType(SharedConfig.UserSettings.BackupSettings.ImageType),
                        targetSourceLinkageList);

                    // A cancel before the clone started gives result -1 with Cancelled true, so
                    // the UI reports a cancellation rather than an engine failure.
                    TaskResult taskResult = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, null);

                    controlSurfaceInformed = true;
                    diskImageControlParameters.FinishProcess?.Invoke(taskResult);
                }
                catch (Exception ex)
                {
                    log?.Error("CreateClone worker failed", ex);
                    if (!controlSurfaceInformed)
                    {
                        try
                        {
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = null, ErrorInformation = ex.Message });
                        }
                        catch (Exception tailEx) { log?.Error("CreateClone: error tail failed too", tailEx); }
                    }
                }
            });
            WorkerThread.Start();

            #endregion // Start task
        }

        /// <summary>
        /// Checks and sorts the selection on the calling thread, and may refuse there because of
        /// the VHD/VHDX policy or a BitLocker-locked volume. It then runs incremental-or-full, the
        /// written-file check, validation, retention and FinishProcess on a worker.
        /// </summary>
        private void CreateDriveImage(DiskImageControlParameters diskImageControlParameters, BackupSet backupSet, BackupFile newBackupFile, bool isScheduled)
        {
            #region Logging

            Log? log = Internals.Log;

            // Returns with no callback at all. Unlike the refusals further down, the UI is not
            // prepared or finished here.
            if (diskImageControlParameters.DiskImageEAL == null)
            {
                log?.Error("DiskImageControl.CreateDriveImage: App.DiskImageEAL == null");
                return;
            }

            log?.Info("CreateDriveImage");

            log?.Debug($"CreateDriveImage: BackupFile='{newBackupFile.Filename}', " +
                          $"Format={backupSet.BackupSettings.ImageFormat}, " +
                          $"Compression={backupSet.BackupSettings.Compression}, " +
                          $"IsEncrypted={backupSet.IsEncrypted}, " +
                          $"IsScheduled={isScheduled}, " +
                          $"SelectedDrivesCount={backupSet.SelectedDrivesAndPartitions?.Count ?? 0}");

            #endregion // Logging

            #region ToImage objects (volumes, drives) from EAL

            // New lists for every run, so partitions selected for an earlier run never carry over
            // into this one.
            DriveListToImage = new DriveList();
            VolumeListToImage = new VolumeList();
            RegionListToImage = new RegionList();

            log?.Info("Selected DiskImagePartitions");

            #region Add selected drives and volumes to image, excluding mounted drives, optical drives

            // The file name is passed along with the set so that it can choose this run's
            // partitions. The out list names the source disks left out of the run.
            DiskImagePartitionCollection? diskImagePartitionCollection = backupSet.GetSourcePartitionsForRun(newBackupFile.Filename, out List<string> leftOutSourceDisks);

            // Record on the backup file which source disks were left out of this run.
            newBackupFile.SourceDisksLeftOut = leftOutSourceDisks;

            // Becomes true only when at least one drive, volume or region is added. If it stays
            // false the full image below is skipped, and result keeps -1 or the failed incremental
            // code.
            bool validSelectedPartitions = false;

            if (diskImagePartitionCollection != null)
            {
                foreach (DiskImagePartition diskImagePartition in diskImagePartitionCollection)
                {
                    log?.Info("DiskImagePartition: " + diskImagePartition.ToString());

                    // Optical drives and RAM disks are dropped without a log entry; mounted
                    // backups are dropped with a warning.
                    if (!(diskImagePartition.IsOptical ||
                         diskImagePartition.IsRAMDISK))
                    {
                        // The mounted check comes first, so a mounted backup is never added even
                        // when it has a drive or volume object.
                        if (diskImagePartition.IsMounted)
                        {
                            log?.Warning("Skipping mounted backup as source: " + diskImagePartition.ToString());
                        }
                        else if (diskImagePartition.IsDrive && diskImagePartition.StorageObjectDrive != null)
                        {
                            // The branches are tried in order: drive, then volume, then region. A
                            // partition goes into exactly one list, and an entry with none of the
                            // three objects is ignored.
                            DriveListToImage.Add(diskImagePartition.StorageObjectDrive);
                            validSelectedPartitions = true;
                        }
                        else if (diskImagePartition.StorageObjectVolume != null)
                        {
                            VolumeListToImage.AddVolume(diskImagePartition.StorageObjectVolume);
                            validSelectedPartitions = true;
                        }
                        else if (diskImagePartition.StorageObjectRegion != null)
                        {
                            RegionListToImage.Add(diskImagePartition.StorageObjectRegion);
                            validSelectedPartitions = true;
                        }
                    }
                }
            }

            log?.Debug("ValidSelectedPartitions: " + validSelectedPartitions);
            #endregion Add selected drives and volumes to image, excluding mounted drives, optical drives

            #endregion // ToImage objects (volumes, drives) from EAL

            // Decides once for the whole run whether the virtual disk creator or the engine writes
            // the full image, and whether validation goes through the VHD validator or the engine.
            bool isVHDorVHDX = backupSet.BackupSettings.ImageFormat is DiskImageEAL.ImageFormat.VHDImage or DiskImageEAL.ImageFormat.VHDXImage;

            // Validate the whole VHD/VHDX selection before starting the run.
            string? virtualDiskSourcePath = null;
            if (isVHDorVHDX)
            {
                // Besides the verdict, Evaluate returns the physical source path that
                // CreateVirtualDiskImage reads from later. That path is relied on only when the
                // verdict is Proceed.
                VirtualDiskBackupVerdict verdict = VirtualDiskBackupPolicy.Evaluate(diskImagePartitionCollection, out virtualDiskSourcePath);
                if (verdict != VirtualDiskBackupVerdict.Proceed)
                {
                    // A null collection is logged as an empty selection so the log line can always
                    // be written.
                    log?.Error($"VHD/VHDX backup rejected ({verdict}): selection={string.Join(", ", (diskImagePartitionCollection ?? new DiskImagePartitionCollection()).Select(p => $"{p} '{p.Path}'"))}");

                    // Keep the UI state consistent: prepare the run, then report its refusal as a failure.
                    void informRefusal(TaskResult refusal)
                    {
                        // Prepare is sent before Finish so the UI goes through a normal start and
                        // end, even though no worker thread is started.
                        diskImageControlParameters.PrepareBackupProcess?.Invoke(backupSet, newBackupFile);
                        diskImageControlParameters.FinishProcess?.Invoke(refusal);
                    }

                    // Refused on the calling thread, before Cancelled is reset and before any
                    // worker exists, so IsRunning stays false.
                    informRefusal(new TaskResult { Result = -1, Cancelled = false, Filename = null, ErrorInformation = VirtualDiskBackupPolicy.MessageFor(verdict) });
                    return;
                }
            }

            #region BitLocker check — abort before launching the engine if any source volume is locked

            // A BitLocker-locked volume cannot be read by the engine, so the run is aborted before it starts.
            // Unlocked encrypted volumes are included and only logged.
            if (diskImagePartitionCollection != null)
            {
                foreach (DiskImagePartition partition in diskImagePartitionCollection)
                {
                    // Only partitions that have a drive letter can be queried. Entries without a
                    // letter, or with an empty name, are not checked.
                    if (!partition.HasVolumeLetter || string.IsNullOrEmpty(partition.Name))
                        continue;

                    // The first character of the name is taken as the drive letter, for example
                    // "C:" gives 'C'.
                    char driveLetter = partition.Name[0];

                    // The first locked volume found ends the check and the run; volumes later in
                    // the collection are not looked at.
                    if (DiskStat.IsBitlockerLocked(driveLetter))
                    {
                        log?.Error($"BitLocker-locked volume detected: {partition.Name} — backup cannot proceed");

                        TaskResult lockedResult = new TaskResult { Result = -1, Cancelled = false, Filename = null, ErrorInformation = Properties.Errors.ENGINE_ERROR_BITLOCKER_LOCKED };
                        // Uses the same prepare-then-finish order as the VHD/VHDX refusal above,
                        // again without starting a worker.
                        diskImageControlParameters.PrepareBackupProcess?.Invoke(backupSet, newBackupFile);
                        diskImageControlParameters.FinishProcess?.Invoke(lockedResult);
                        return;
                    }
                    else if (DiskStat.IsBitlockerEncrypted(driveLetter))
                    {
                        log?.Info($"BitLocker-encrypted volume included in backup: {partition.Name} (unlocked)");
                    }
                }
            }

            #endregion // BitLocker check

            #region Start task

            // From here on the run is committed. Every path inside the worker ends in exactly one
            // FinishProcess call.
            Cancelled = false;
            WorkerThread = new Thread(() =>
            {
                bool controlSurfaceInformed = false;
                try
                {
                    using PowerManagementHelper powerManagement = new();
                    // Prevent the system from sleeping while an imaging task is in progress.
                    powerManagement.PreventSleep();

                    using MachineImagingInterlock? imagingInterlock = MachineImagingInterlock.TryAcquire(TimeSpan.FromSeconds(2));
                    // Held for the whole lambda, across validation and retention, and released by
                    // the using declaration when the lambda returns.
                    if (imagingInterlock == null)
                    {
                        log?.Error("Imaging interlock busy: another imaging operation is already running on this machine");
                        controlSurfaceInformed = true;
                        diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = null, ErrorInformation = Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY });
                        return;
                    }

                    #region Notify UI: Set full backup file path and file header

                    newBackupFile.SetBaseFilename(backupSet, isScheduled);    // The FullBackupFilename is needed to ascertain if it is full or incremental
                    // These calls update the file's name, type and extension, so they must come
                    // before the VHD/VHDX override and before Prepare hands the file to the UI.
                    newBackupFile.SetType(backupSet);
                    newBackupFile.MatchVirtualDiskExtension(backupSet);

                    // VHD/VHDX are full-only images: the incremental strategy does not apply.
                    if (isVHDorVHDX && newBackupFile.IsIncremental)
                    {
                        // For VHD/VHDX both flags are cleared together, so the incremental branch
                        // below is skipped and the full branch runs with an empty base.
                        log?.Info($"VHD/VHDX backup: incremental strategy ignored, creating a full image: {newBackupFile.Filename}");
                        newBackupFile.IsIncremental = false;
                        newBackupFile.BaseFilename = null;
                    }

                    #endregion

                    // Update status
                    diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.CreateImage);

                    // Runs after the file is finalized, so the UI sees the file type and name used
                    // for this run.
                    diskImageControlParameters.PrepareBackupProcess?.Invoke(backupSet, newBackupFile);

                    int result = -1;
                    // Non-null only on the VHD/VHDX path, where the creator's own TaskResult
                    // replaces the one normally built from the engine's result code.
                    TaskResult? overriddenTaskResult = null;
                    // Holds the line from a failed cleanup of a partial image. It is appended to
                    // the error text only when the run fails overall.
                    string? temporaryFailure = null;

                    if (newBackupFile.IsIncremental && !Cancelled)
                    {
                        log?.Info($"Create incremental image: base: {newBackupFile.BaseFilename}, new: {newBackupFile.Filename}, comments: {newBackupFile.Comments}");
                        // The set's comments are used here, while the file-backup path passes the
                        // file's comments; the engine receives no exclusion list for incremental
                        // images.
                        result = diskImageControlParameters.DiskImageEAL.CreateIncrementalImage(newBackupFile.BaseFilename ?? string.Empty, newBackupFile.Filename, newBackupFile.Compression, backupSet.Encryption, backupSet.Comments, backupSet.SecurePassword);
                        // Called for every result, including success; RemoveIncompleteImage
                        // decides whether anything was left behind to remove.
                        temporaryFailure = RemoveIncompleteImage(result, newBackupFile.Filename);

                        // Same fallback rule as for file backups: a cancel during the incremental
                        // run suppresses the retry as a full image.
                        if (result != NO_ERROR && !Cancelled)
                        {
                            TaskResult failureToReport = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, newBackupFile.Filename);
                            log?.Error($"Incremental image creation failed: {failureToReport}");

                            // Fallback to create full backup
                            newBackupFile.IsIncremental = false;
                            newBackupFile.BaseFilename = null;    // Will result in setting full backup name later
                            log?.Info($"--> switching to full image");
                            newBackupFile.IncrementalFallbackReason = failureToReport.DescribeFailure();
                            diskImageControlParameters.IncrementalFallbackToFull?.Invoke(newBackupFile, failureToReport);
                        }
                    }
                    // Besides the full/cancel checks, it needs at least one usable partition. An
                    // empty selection therefore never reaches the engine or the virtual disk
                    // creator.
                    if (!newBackupFile.IsIncremental && !Cancelled && validSelectedPartitions)
                    {
                        log?.Info("Create full image: " + newBackupFile.Filename + ", comments: " + newBackupFile.Comments);
                        if (isVHDorVHDX)
                        {
                            // VHD/VHDX images are written by the virtual disk creator, whose result decides the outcome.
                            overriddenTaskResult = CreateVirtualDiskImage(newBackupFile, virtualDiskSourcePath!, backupSet);
                            // The creator's result code is copied so the variable matches the
                            // override. TaskResult itself comes from overriddenTaskResult at the
                            // assignment below.
                            result = overriddenTaskResult.Result;
                        }
                        else
                        {
                            // The engine's ignore list is rebuilt before each full engine image,
                            // so exclusions from earlier runs do not carry over.
                            AddImageExclusionList(diskImageControlParameters.DiskImageEAL, backupSet.BackupSettings);

                            result = diskImageControlParameters.DiskImageEAL.CreateImage(DriveListToImage, VolumeListToImage, RegionListToImage, newBackupFile.Filename, newBackupFile.Compression, FortressMode.MapImageType(backupSet.BackupSettings.ImageType), backupSet.BackupSettings.ImageFormat, backupSet.Encryption, backupSet.Comments, backupSet.SecurePassword);
                            // The ?? keeps a cleanup failure from the incremental attempt when the
                            // full run's cleanup has nothing to report. For example, incremental
                            // cleanup "X" and full cleanup null give "X", while a full cleanup "Y"
                            // replaces it.
                            temporaryFailure = RemoveIncompleteImage(result, newBackupFile.Filename) ?? temporaryFailure;
                        }

                    }

                    // The VHD/VHDX creator's result is used as it is. Otherwise the result is
                    // built from the engine and whichever code ran last.
                    newBackupFile.TaskResult = overriddenTaskResult ?? new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, newBackupFile.Filename);

                    // A clean result is only accepted when the backup file actually exists at its destination.
                    if (newBackupFile.TaskResult.Success && !newBackupFile.TaskResult.Cancelled)
                    {
                        // The engine's last silent error text is passed only for engine images, as
                        // the likely cause. VHD/VHDX images are written without the engine, so
                        // null is passed.
                        TaskResult? notWritten = ConfirmBackupWritten(newBackupFile.Filename, isVHDorVHDX ? null : DiskImageEAL.LastSilentEngineError?.ErrorText);
                        if (notWritten != null)
                            newBackupFile.TaskResult = notWritten;
                    }

                    // The cleanup line is appended with a single space. For example, error text
                    // "E" and cleanup line "C" give "E C", and an empty error text gives just "C".
                    if (temporaryFailure != null && !newBackupFile.TaskResult.Success)
                        newBackupFile.TaskResult.ErrorInformation = string.IsNullOrEmpty(newBackupFile.TaskResult.ErrorInformation) ? temporaryFailure : newBackupFile.TaskResult.ErrorInformation + " " + temporaryFailure;

                    log?.Info($"Task result: {newBackupFile.TaskResult}");
                    log?.Info($"Add backup file: {newBackupFile.Filename}, " +
                                  $"IsIncremental: {newBackupFile.IsIncremental}, " +
                                  $"Success: {newBackupFile.TaskResult.Success}, " +
                                  $"Cancelled: {newBackupFile.TaskResult.Cancelled}");

                    // Added whatever the outcome, after the written-file check, so the recorded
                    // TaskResult already reflects a missing file.
                    backupSet.AddBackupFile(newBackupFile);

                    #region Validate backup

                    // Only runs that succeeded and were not cancelled, and only when the setting
                    // is on.
                    if (!newBackupFile.TaskResult.Cancelled && (newBackupFile.TaskResult.Success && backupSet.BackupSettings.ValidateBackups))
                    {
                        log?.Info("Validate backup file: " + newBackupFile.Filename);

                        diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.ValidateImage);
                        diskImageControlParameters.StartOperation?.Invoke(new Operation(Operation.OperationEnum.ValidateImage));

                        // Set only when a VHD/VHDX validation is cancelled. FinishOperation then
                        // reports the cancel, while the backup's own TaskResult keeps its success
                        // for retention and FinishProcess.
                        TaskResult? validationOutcome = null;
                        if (isVHDorVHDX)
                        {
                            TaskResult vhdValidation = ValidateVirtualDiskImage(newBackupFile);
                            // result is kept in step with the validation, but only the TaskResult
                            // objects decide what is reported.
                            result = vhdValidation.Result;

                            if (vhdValidation.Cancelled)
                            {
                                // The image on disk is complete; only its validation was aborted, so the backup is not marked as failed.
                                log?.Warning($"Validation cancelled: the VHD/VHDX backup is complete but was not validated: {newBackupFile.Filename}");
                                validationOutcome = vhdValidation;
                            }
                            else if (!vhdValidation.Success)
                            {
                                log?.Info("Validation failed: " + newBackupFile.Filename);
                                // A failed validation replaces the backup's result, so retention
                                // and FinishProcess treat the backup as failed.
                                newBackupFile.TaskResult = vhdValidation;
                            }
                        }
                        else
                        {
                            // The engine validates with the set's password. Any non-zero code, or
                            // a cancel, turns the backup's result into a failure.
                            result = diskImageControlParameters.DiskImageEAL.ValidateImage(newBackupFile.Filename, backupSet.SecurePassword);

                            if (Cancelled || result != NO_ERROR)
                            {
                                log?.Info("Validation failed: " + newBackupFile.Filename);
                                newBackupFile.TaskResult = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, newBackupFile.Filename);
                            }
                        }

                        // After a cancelled VHD/VHDX validation the backup's result is still a
                        // success, but validationOutcome is set, so the success line is not
                        // logged.
                        if (newBackupFile.TaskResult.Success && validationOutcome == null)
                            log?.Info("Validation succeeded: " + newBackupFile.Filename);

                        // Reports the cancelled validation when there was one, otherwise the
                        // backup's current result.
                        diskImageControlParameters.FinishOperation?.Invoke(new OperationTaskResult(new Operation(Operation.OperationEnum.ValidateImage), validationOutcome ?? newBackupFile.TaskResult));
                    }

                    #endregion Validate backup

                    log?.Info("ApplyRetentionPolicy");
                    Stopwatch retentionStopwatch = Stopwatch.StartNew();
                    // Receives the final result after validation, so a backup that failed
                    // validation counts as failed for retention.
                    diskImageControlParameters.ApplyRetentionPolicy?.Invoke(newBackupFile.TaskResult, backupSet);
                    log?.Info($"ApplyRetentionPolicy completed in {retentionStopwatch.ElapsedMilliseconds}ms");

                    log?.Info($"Process finished: {newBackupFile.Filename}, Cancelled: {Cancelled}");
                    retentionStopwatch.Restart();
                    controlSurfaceInformed = true;
                    // The final report; by now TaskResult includes creation, the written-file
                    // check, the cleanup note and validation.
                    diskImageControlParameters.FinishProcess?.Invoke(newBackupFile.TaskResult);
                    log?.Info($"FinishProcess completed in {retentionStopwatch.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    log?.Error("CreateDriveImage worker failed", ex);
                    if (!controlSurfaceInformed)
                    {
                        try
                        {
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = newBackupFile.Filename, ErrorInformation = ex.Message });
                        }
                        catch (Exception tailEx) { log?.Error("CreateDriveImage: error tail failed too", tailEx); }
                    }
                }
            });

            log?.Info("Start worker thread");
            WorkerThread.Start();

            #endregion // Start task
        }

        /// <summary>
        /// Removes an image file the engine left behind after a failed run, so the next run cannot pick it up
        /// as a base for an incremental image.
        /// Returns null when nothing relevant was removed, otherwise a line to record.
        /// </summary>
        private static string? RemoveIncompleteImage(int result, string? filename)
        {
            // The engine's last silent error is read from static state, so this must run right
            // after the engine call it belongs to.
            IncompleteImageCleanup.Result cleanup = IncompleteImageCleanup.RemoveIfLeftBehind(result, DiskImageEAL.LastSilentEngineError, filename);

            // A null description means there was nothing relevant to record, so nothing is logged
            // and nothing is returned.
            string? logLine = cleanup.Describe();
            if (logLine == null)
                return null;

            // Only a failed removal is returned for the user-facing error; any other outcome that
            // has a description is logged as a warning and returns null.
            if (cleanup.Outcome == IncompleteImageCleanup.Outcome.Failed)
            {
                Internals.Log?.Error(logLine);
                return logLine;
            }

            Internals.Log?.Warning(logLine);
            return null;
        }

        /// <summary>
        /// Confirms after a clean engine result that the backup file is actually at its destination.
        /// Returns null when the file is there, otherwise a failure result describing what went wrong.
        /// </summary>
        private static TaskResult? ConfirmBackupWritten(string? filename, string? engineError)
        {
            // Returns null whenever the file is found. The engine error is used only to explain a
            // missing file.
            WrittenBackupCheck.Result check = WrittenBackupCheck.Check(filename);
            if (check.IsWritten)
                return null;

            string? evidence = check.Describe(engineError);
            // Falls back to a generic line with the file name when the check gives no description.
            Internals.Log?.Error(evidence ?? "The backup file is not at its destination: " + filename);

            // The user-facing text is localized from the problem found, the path involved and a
            // cause built from the engine error.
            return new TaskResult
            {
                Result = -1,
                Cancelled = false,
                Filename = filename,
                ErrorInformation = WrittenBackupError.Localize(check.Problem, check.Path, check.CauseWith(engineError))
            };
        }

        /// <summary>
        /// Copies the physical source disk into a VHD or VHDX file through the virtual disk
        /// creator. Cancellation, failures and the progress bridge are turned into a TaskResult
        /// instead of being thrown.
        /// </summary>
        private TaskResult CreateVirtualDiskImage(BackupFile newBackupFile, string sourcePhysicalPath, BackupSet backupSet)
        {
            // Only called for VHD or VHDX formats, so any format other than VHDImage gives VHDX.
            VirtualDiskFormat virtualDiskFormat = backupSet.BackupSettings.ImageFormat == DiskImageEAL.ImageFormat.VHDImage
                ? VirtualDiskFormat.VHD
                : VirtualDiskFormat.VHDX;

            // The run continues without encryption; only a warning records that the setting was
            // ignored.
            if (backupSet.IsEncrypted)
                Internals.Log?.Warning("VHD/VHDX backup: encryption is not available for this format and is ignored: " + newBackupFile.Filename);

            ulong totalBytes;
            try
            {
                // The length is used only in the log line below. An unreadable source fails the
                // run before the creator is called.
                totalBytes = PhysicalDiskGeometryReader.Query(sourcePhysicalPath).Length;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"VHD/VHDX backup: cannot read the geometry of '{sourcePhysicalPath}': {ex.Message}");
                return new TaskResult { Result = -1, Cancelled = false, Filename = newBackupFile.Filename, ErrorInformation = UserFacingError.Describe(ex) };
            }

            Internals.Log?.Info($"VHD/VHDX backup via Win32: '{sourcePhysicalPath}' ({totalBytes} bytes) -> '{newBackupFile.Filename}' ({virtualDiskFormat})");

            using CancellationTokenSource cancellation = new();
            // Publishing the token source lets Cancel reach the creator. A cancel that arrived
            // before this point was recorded only in Cancelled, so the token is cancelled at once
            // below.
            _virtualDiskCancellation = cancellation;
            if (Cancelled)
                cancellation.Cancel();

            // Only the forensic image type asks for a fixed-size destination; other image types
            // pass false.
            bool fixedSizeDestination = backupSet.BackupSettings.ImageType == DiskImageEAL.ImageTypes.Forensic;
            ulong copiedBytes = 0;

            // Both progress handlers share copiedBytes through their closures. The bytes handler
            // stores the latest count, and the phase handler reports it next to the percent.
            InlineProgress<ulong> bytesProgress = new(bytes => copiedBytes = bytes);
            InlineProgress<(int Percent, bool? Fading)> phaseProgress = new(state => VirtualDiskProgressBridge.ReportBackup(state.Percent, copiedBytes, sourcePhysicalPath));

            // BeginOperation here is matched by EndOperation in the finally block, so the bridge
            // is closed on success, cancel and failure alike.
            VirtualDiskProgressBridge.BeginOperation();
            try
            {
                VirtualDiskCreator.CreateFromPhysicalDisk(sourcePhysicalPath, newBackupFile.Filename, virtualDiskFormat, phaseProgress, cancellation.Token, copiedBytes: bytesProgress, fixedSizeDestination: fixedSizeDestination);

                // A cancel request observed here came after the image had been written; the image is complete.
                if (Cancelled)
                    Internals.Log?.Info("VHD/VHDX backup: the cancel request came after the image had been written; reporting the completed image: " + newBackupFile.Filename);

                // Cancelled is false even when the flag is set, because the image is complete at
                // this point.
                return new TaskResult { Result = NO_ERROR, Cancelled = false, Filename = newBackupFile.Filename };
            }
            catch (OperationCanceledException)
            {
                Internals.Log?.Info("VHD/VHDX backup cancelled: " + newBackupFile.Filename);
                // A cancel seen by the creator gives a cancelled result with no error text, so the
                // UI shows a cancellation rather than a failure.
                return new TaskResult { Result = -1, Cancelled = true, Filename = newBackupFile.Filename };
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("VHD/VHDX backup failed: " + newBackupFile.Filename + ": " + ex.Message);
                // Cancelled copies the flag, so a failure that follows a cancel request is
                // reported as cancelled.
                return new TaskResult { Result = -1, Cancelled = Cancelled, Filename = newBackupFile.Filename, ErrorInformation = UserFacingError.Describe(ex) };
            }
            finally
            {
                // Cleared before the using declaration disposes the token source at the end of the
                // method. A Cancel call that already read the field is covered by its
                // ObjectDisposedException catch.
                _virtualDiskCancellation = null;
                VirtualDiskProgressBridge.EndOperation();
            }
        }

        /// <summary>
        /// Validates a written VHD/VHDX file under its own token source. A failed check becomes a
        /// failed result and a cancel becomes a cancelled one; any other exception reaches the
        /// worker's catch block.
        /// </summary>
        private TaskResult ValidateVirtualDiskImage(BackupFile newBackupFile)
        {
            using CancellationTokenSource cancellation = new();
            _virtualDiskCancellation = cancellation;
            // Same pre-cancel as in the creator: a cancel that arrived before the field was set
            // still stops the validation at once.
            if (Cancelled)
                cancellation.Cancel();

            try
            {
                // A cancelled validation is reported as cancelled, not as a failure.
                VirtualDiskValidationResult validation = VirtualDiskValidator.Validate(
                    newBackupFile.Filename,
                    new InlineProgress<int>(VirtualDiskProgressBridge.ReportValidation),
                    cancellation.Token);

                if (validation.IsValid)
                    return new TaskResult { Result = NO_ERROR, Cancelled = false, Filename = newBackupFile.Filename };

                Internals.Log?.Error("VHD/VHDX validation failed: " + newBackupFile.Filename + ": " + validation.FailureReason);
                // The validator's failure reason goes only to the log; the user gets a fixed
                // localized message.
                return new TaskResult { Result = -1, Cancelled = false, Filename = newBackupFile.Filename, ErrorInformation = Properties.Errors.ENGINE_ERROR_VHD_VALIDATE_FAILED };
            }
            catch (OperationCanceledException)
            {
                Internals.Log?.Info("VHD/VHDX validation cancelled: " + newBackupFile.Filename);
                return new TaskResult { Result = -1, Cancelled = true, Filename = newBackupFile.Filename };
            }
            finally
            {
                // Cleared so that a later Cancel outside this step does not touch a disposed token
                // source.
                _virtualDiskCancellation = null;
            }
        }

        /// <summary>
        /// Rebuilds the engine's list of ignored paths for an image run. A null engine leaves it
        /// unchanged.
        /// </summary>
        private void AddImageExclusionList(DiskImageEAL diskImageEAL, BackupSettings backupSettings)
        {
            Log? log = Internals.Log;
            log?.Debug("AddImageExclusionList");

            if (diskImageEAL != null)
            {
                // The list is cleared first, so entries from an earlier run are never applied to
                // this one.
                diskImageEAL.ClearIgnoredFiles();

                // User excluded files and folders
                foreach (FileFolderObject excludedFolderObject in backupSettings.ExcludedFileObjects)
                {
                    if (excludedFolderObject.PathWithTrailingBackslash != null)
                    {
                        log?.Debug("Add excluded path: " + excludedFolderObject.Path + " -> " + excludedFolderObject.PathWithTrailingBackslash);
                        diskImageEAL.SetIgnoredFile(excludedFolderObject.PathWithTrailingBackslash);
                    }
                }

                // Own VHD/VHDX backups are never packed into an image.
                foreach (string ownBackupPath in OwnBackupExclusions.VirtualDiskBackupPaths())
                {
                    log?.Debug("Add excluded own backup: " + ownBackupPath);
                    diskImageEAL.SetIgnoredFile(ownBackupPath);
                }
            }
        }

        /// <summary>
        /// Gets a list of unused drive letters (A-Z) available on the system.
        /// </summary>
        /// <param name="excludeAandB">If true, excludes drive letters A and B from the result.</param>
        /// <returns>A list of UnusedVolume objects representing unused drive letters.</returns>
        public static List<DiskImageControl.UnusedVolume> GetUnusedDriveLetters(bool excludeAandB = false)
        {
            // A letter counts as used if any of the three sources reports it; a failing source
            // adds nothing.
            HashSet<char> usedDriveLetters = GetUsedDriveLetters();

            List<DiskImageControl.UnusedVolume> unusedDriveLetters = new List<UnusedVolume>();

            // Goes through the 26 letters in order. For example, with C and D in use and
            // excludeAandB true, the result is E through Z, which is 22 entries.
            for (char driveLetter = 'A'; driveLetter <= 'Z'; driveLetter++)
            {
                if (excludeAandB && (driveLetter == 'A' || driveLetter == 'B'))
                    continue;

                if (!usedDriveLetters.Contains(driveLetter))
                {
                    // Built with the letter constructor, so IsDrive is false and ToString gives
                    // "E:"-style text.
                    unusedDriveLetters.Add(new UnusedVolume(driveLetter));
                }
            }

            return unusedDriveLetters;
        }
        /// <summary>
        /// Gets a HashSet of drive letters currently in use by checking DriveInfo, NetWork drives and checking the registry for network-mapped drives.
        /// </summary>
        private static HashSet<char> GetUsedDriveLetters()
        {
            // Collected from three sources in turn; each can fail on its own and the others still
            // run.
            HashSet<char> usedDriveLetters = new HashSet<char>();

            // Get drives from DriveInfo
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (!string.IsNullOrEmpty(drive.Name))
                    {
                        // DriveInfo names look like "C:\", and only the first character is kept,
                        // upper-cased.
                        char driveLetter = char.ToUpperInvariant(drive.Name[0]);
                        usedDriveLetters.Add(driveLetter);
                    }
                }
                Log? log = Internals.Log;
                log?.Debug($"GetUsedDriveLetters: Found {usedDriveLetters.Count} drives from DriveInfo");
            }
            catch (Exception ex)
            {
                Log? log = Internals.Log;
                log?.Warning("GetUsedDriveLetters: Failed to enumerate DriveInfo: " + ex.Message);
            }

            // Check network connections for each drive letter
            int networkDriveCount = 0;
            // Each letter is checked through the network API, including letters DriveInfo already
            // reported. The set removes duplicates, but networkDriveCount can count them twice.
            for (char c = 'A'; c <= 'Z'; c++)
            {
                string driveName = c + ":";
                if (IsNetworkMapped(driveName))
                {
                    usedDriveLetters.Add(c);
                    networkDriveCount++;
                }
            }
            if (networkDriveCount > 0)
            {
                Log? log = Internals.Log;
                log?.Debug($"GetUsedDriveLetters: Found {networkDriveCount} network-mapped drives");
            }

            // Check registry for network-mapped drives
            try
            {
                // The per-user Network key lists persistent drive mappings as one subkey per
                // letter. These can be reserved even while they are not connected.
                using (Microsoft.Win32.RegistryKey? networkKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network"))
                {
                    if (networkKey != null)
                    {
                        int registryDriveCount = 0;
                        foreach (string subKeyName in networkKey.GetSubKeyNames())
                        {
                            // Only one-character subkey names are taken, and only A through Z
                            // after upper-casing.
                            if (!string.IsNullOrEmpty(subKeyName) && subKeyName.Length == 1)
                            {
                                char driveLetter = char.ToUpperInvariant(subKeyName[0]);
                                if (driveLetter >= 'A' && driveLetter <= 'Z')
                                {
                                    usedDriveLetters.Add(driveLetter);
                                    registryDriveCount++;
                                }
                            }
                        }
                        if (registryDriveCount > 0)
                        {
                            Log? log = Internals.Log;
                            log?.Debug($"GetUsedDriveLetters: Found {registryDriveCount} registry-mapped drives");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log? log = Internals.Log;
                log?.Warning("Registry access failed when checking drive letters: " + ex.Message);
            }

            Log? logFinal = Internals.Log;
            logFinal?.Debug($"GetUsedDriveLetters: Total used drive letters: {usedDriveLetters.Count}");
            return usedDriveLetters;
        }

        /// <summary>
        /// Returns true only when the call returns NO_ERROR; any other code counts as not mapped.
        /// </summary>
        private static bool IsNetworkMapped(string localDrive)
        {
            // The size is in characters. length is passed by reference and the API may overwrite
            // it.
            const int bufferSize = 512;
            System.Text.StringBuilder remoteNameBuffer = new System.Text.StringBuilder(bufferSize);

            int length = bufferSize;

            int result = WNetGetConnection(localDrive, remoteNameBuffer, ref length);

            if (result == NO_ERROR)
                return true;
            else return false;
        }

        /// <summary>
        /// A choice offered to the user: a free drive letter, or a non-letter entry marked with
        /// IsDrive and shown with the resource text.
        /// </summary>
        public class UnusedVolume
        {
            public char DriveLetter { get; set; }
            /// <summary>
            /// A letter entry gives text such as "E:"; an IsDrive entry gives the localized drive
            /// label, whatever its letter.
            /// </summary>
            public override string ToString()
            {
                string result;
                if (!IsDrive)
                    result = $"{DriveLetter}:";
                else
                    result = Properties.Resources.UnusedVolume_Drive;
                return result;
            }
            /// <summary>
            /// Derived from ToString, so all IsDrive entries, and entries with the same letter,
            /// pass the same text to GetUniqueIdentifier.
            /// </summary>
            public UniqueID UniqueID => UniqueID.GetUniqueIdentifier(ToString());
            public bool IsDrive { get; set; }
            /// <summary>
            /// True only for letter entries A and B. An entry built with the bool constructor has
            /// the default letter, so it never qualifies.
            /// </summary>
            public bool IsFloppyDrive => IsDrive == false && (DriveLetter == 'A' || DriveLetter == 'B');
            public UnusedVolume(char driveLetter)
            {
                DriveLetter = driveLetter;
            }
            public UnusedVolume(bool isDrive)
            {
                IsDrive = isDrive;
            }
        }

        public DiskImagePartitionCollection DiskImagePartitionList { get; } = new DiskImagePartitionCollection();

        public DiskImageFileObjectCollection DiskImageFileObjectList { get; } = new DiskImageFileObjectCollection();

        /// <summary>
        /// Calls Refresh on the registry on every read, so each access does the registry lookup
        /// again.
        /// </summary>
        public bool AnyDriveMounted => DiskImagePartitionList.Any(p => p.IsMounted) || MountedVirtualDiskRegistry.Default.Refresh().Count > 0;

        /// <summary>
        /// Restores (image) volumes and drives.
        /// </summary>
        public void RestoreImage(DiskImageControlParameters diskImageControlParameters, BackupSet backupSet, BackupFile backupFileToRestore, TargetSourceLinkageList linkage)
        {
            #region Logging

            // Returns without any callback when the engine is missing.
            if (diskImageControlParameters.DiskImageEAL == null)
            {
                Internals.Log?.Error("DiskImageControl.RestoreImage: App.DiskImageEAL == null");
                return;
            }

            Internals.Log?.Debug($"DiskImageControl.RestoreImage: BackupFile='{backupFileToRestore.Filename}', " +
                          $"LinkageCount={linkage?.Count ?? 0}, " +
                          $"FileType={backupFileToRestore.FileType}, " +
                          $"HasPassword={backupSet.RestoreSecurePassword != null}");

            #endregion // Logging

            #region VHD/VHDX images are not restored through the engine

            // VHD/VHDX images are restored by RestoreVirtualDiskToPhysicalDisk; the engine refuses them here.
            if (backupFileToRestore.IsVirtualDisk)
            {
                Internals.Log?.Error($"RestoreImage: VHD/VHDX restore through the engine refused: '{backupFileToRestore.Filename}'");
                // The refusal is reported through FinishProcess alone, without a preceding Prepare
                // callback.
                diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = Properties.Errors.ENGINE_ERROR_VHD_VOLUME_RESTORE_UNSUPPORTED });
                return;
            }

            #endregion // VHD/VHDX images are not restored through the engine

            #region Start task

            // Do not overlap restore runs: the worker thread must terminate before these UI members are touched again.
            if (WorkerThread?.IsAlive ?? false)
            {
                DiskImageEAL.AbortCurrentProcessing();    // Start cancellation.
                // While a worker is alive, a second call only asks the engine to stop; it does not
                // queue a restore and sends no callback.
                return;
            }

            // Reset only after the guard above, so a call rejected because a worker is running
            // leaves the running job's Cancelled flag alone.
            Cancelled = false;
            WorkerThread = new Thread(() =>
            {
                bool controlSurfaceInformed = false;
                try
                {
                    using PowerManagementHelper powerManagement = new();
                    powerManagement.PreventSleep();

                    using MachineImagingInterlock? imagingInterlock = MachineImagingInterlock.TryAcquire(TimeSpan.FromSeconds(2));
                    if (imagingInterlock == null)
                    {
                        Internals.Log?.Error("Imaging interlock busy: another imaging operation is already running on this machine (restore refused)");
                        controlSurfaceInformed = true;
                        diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY });
                        return;
                    }

                    // A missing backup file makes Length throw below; the catch block then reports
                    // the exception message through FinishProcess.
                    FileInfo fileInfo = new FileInfo(backupFileToRestore.Filename);

                    // Update status
                    diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.RestoreImage);

                    // The file size on disk is passed to the UI as the restore size; the target is
                    // passed as null.
                    diskImageControlParameters.PrepareRestoreProcess?.Invoke(backupSet, backupFileToRestore, (ulong)fileInfo.Length, null);

                    // Do the job
                    int result = linkage != null && !Cancelled ? diskImageControlParameters.DiskImageEAL.RestoreImage(linkage, backupFileToRestore.Filename, backupSet.RestoreSecurePassword) : -1;

                    // A null linkage or a cancel before the engine call leaves result at -1,
                    // reported with the current Cancelled flag.
                    TaskResult taskResult = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, backupFileToRestore.Filename);

                    controlSurfaceInformed = true;
                    diskImageControlParameters.FinishProcess?.Invoke(taskResult);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("RestoreImage worker failed", ex);
                    if (!controlSurfaceInformed)
                    {
                        try
                        {
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = ex.Message });
                        }
                        catch (Exception tailEx) { Internals.Log?.Error("RestoreImage: error tail failed too", tailEx); }
                    }
                }
            });
            WorkerThread.Start();

            #endregion // Start task
        }

        /// <summary>
        /// Restores a VHD/VHDX backup onto an existing physical disk.
        /// When a confirmed target snapshot is given, the restore is refused if the disk changed since the confirmation.
        /// </summary>
        public void RestoreVirtualDiskToPhysicalDisk(DiskImageControlParameters diskImageControlParameters, BackupSet backupSet, BackupFile backupFileToRestore, string targetPhysicalPath, PhysicalDiskSnapshot? confirmedTarget = null)
        {
            // Writes a VHD/VHDX backup over an existing physical disk on a worker. When
            // confirmedTarget is given, the disk must still match it before anything is written.
            Internals.Log?.Debug($"DiskImageControl.RestoreVirtualDiskToPhysicalDisk: BackupFile='{backupFileToRestore.Filename}', Target='{targetPhysicalPath}'");

            // Returns without any callback for a file that is not a virtual disk.
            if (!backupFileToRestore.IsVirtualDisk)
            {
                Internals.Log?.Error($"RestoreVirtualDiskToPhysicalDisk: '{backupFileToRestore.Filename}' is not a VHD/VHDX");
                return;
            }

            #region Start task

            // Unlike RestoreImage, a running operation is not aborted here; the request is only
            // logged and dropped.
            if (WorkerThread?.IsAlive ?? false)
            {
                Internals.Log?.Warning("RestoreVirtualDiskToPhysicalDisk: an operation is still running; request ignored");
                return;
            }

            Cancelled = false;
            WorkerThread = new Thread(() =>
            {
                bool controlSurfaceInformed = false;
                try
                {
                    using PowerManagementHelper powerManagement = new();
                    powerManagement.PreventSleep();

                    // Only one imaging operation may run on this machine at a time.
                    using MachineImagingInterlock? imagingInterlock = MachineImagingInterlock.TryAcquire(TimeSpan.FromSeconds(2));
                    if (imagingInterlock == null)
                    {
                        Internals.Log?.Error("Imaging interlock busy: another imaging operation is already running on this machine (VHD/VHDX restore refused)");
                        controlSurfaceInformed = true;
                        diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = Properties.Errors.ENGINE_ERROR_IMAGING_INTERLOCK_BUSY });
                        return;
                    }

                    // Re-check that the target is still the confirmed disk; a changed or vanished disk stops the restore
                    // before anything is written.
                    if (confirmedTarget != null)
                    {
                        // Read may return null when the disk is gone. Compare then reports a state
                        // other than Unchanged, and the restore is refused.
                        PhysicalDiskSnapshot? currentTarget = PhysicalDiskTarget.Read(targetPhysicalPath);
                        PhysicalDiskTargetState targetState = PhysicalDiskTarget.Compare(confirmedTarget, currentTarget);
                        // Any state other than Unchanged stops the restore before the target is
                        // opened for writing.
                        if (targetState != PhysicalDiskTargetState.Unchanged)
                        {
                            Internals.Log?.Error($"VHD/VHDX restore refused: target '{targetPhysicalPath}' {targetState} since the confirmation; confirmed: {confirmedTarget}, now: {currentTarget?.ToString() ?? "no disk"}.");
                            controlSurfaceInformed = true;
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = Properties.Resources.RestoreListControl_TargetsChanged_Msg });
                            return;
                        }
                    }

                    // As in RestoreImage, the file's size on disk is passed to the UI, and a
                    // missing file throws into the catch block.
                    FileInfo fileInfo = new(backupFileToRestore.Filename);

                    diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.RestoreImage);

                    diskImageControlParameters.PrepareRestoreProcess?.Invoke(backupSet, backupFileToRestore, (ulong)fileInfo.Length, null);

                    // Runs on this worker and returns its outcome as a TaskResult instead of
                    // throwing.
                    TaskResult taskResult = RunVirtualDiskRestore(backupFileToRestore, targetPhysicalPath);

                    controlSurfaceInformed = true;
                    diskImageControlParameters.FinishProcess?.Invoke(taskResult);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("RestoreVirtualDiskToPhysicalDisk worker failed", ex);
                    if (!controlSurfaceInformed)
                    {
                        try
                        {
                            // Unlike the engine restore, the exception is turned into user-facing
                            // text rather than passing on the raw message.
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = UserFacingError.Describe(ex) });
                        }
                        catch (Exception tailEx) { Internals.Log?.Error("RestoreVirtualDiskToPhysicalDisk: error tail failed too", tailEx); }
                    }
                }
            });
            WorkerThread.Start();

            #endregion
        }

        /// <summary>
        /// Restores the virtual disk onto the target under a published token source, with progress
        /// sent through the bridge. Like the creator, it returns a TaskResult for success, cancel
        /// and failure.
        /// </summary>
        private TaskResult RunVirtualDiskRestore(BackupFile backupFileToRestore, string targetPhysicalPath)
        {
            // The virtual disk size is only used for progress reporting; a failure to read it is not fatal.
            ulong totalBytes = 0;
            try
            {
                Logic.VirtualDisk.VirtualDiskInfo info = new Win32VirtualDiskProvider().GetInfo(backupFileToRestore.Filename);
                // The virtual size feeds only the byte figures in progress reports; with an
                // unreadable size totalBytes stays 0.
                totalBytes = info.VirtualSize;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("VHD/VHDX restore: cannot read the virtual size of '" + backupFileToRestore.Filename + "' for progress: " + ex.Message);
            }

            using CancellationTokenSource cancellation = new();
            _virtualDiskCancellation = cancellation;
            // Pre-cancels the token when Cancel came before the token source was published, so the
            // restorer stops without writing.
            if (Cancelled)
                cancellation.Cancel();

            // The restorer reports only a percent; the byte figure is worked out from that percent
            // and the virtual size read above.
            InlineProgress<(int Percent, bool? Fading)> progress = new(state => VirtualDiskProgressBridge.ReportRestore(
                                                       state.Percent,
                                                       VirtualDiskProgressBridge.BytesFromPercent(state.Percent, totalBytes),
                                                       targetPhysicalPath));
            VirtualDiskProgressBridge.BeginOperation();
            // Begin and the start report are sent before the try; the finally block closes the
            // bridge for every outcome of the restore call itself.
            VirtualDiskProgressBridge.ReportRestoreStart(targetPhysicalPath);
            try
            {
                Internals.Log?.Info($"VHD/VHDX restore via Win32: '{backupFileToRestore.Filename}' ({totalBytes} bytes) -> '{targetPhysicalPath}'");

                VirtualDiskRestoreResult result = VirtualDiskRestorer.RestoreToPhysicalDisk(
                    backupFileToRestore.Filename,
                    targetPhysicalPath,
                    false,
                    progress,
                    cancellation.Token);
                // A negative number means no other disk shares the restored disk's identifier;
                // zero or more names the colliding PhysicalDrive.
                if (result.CollidingDriveNumber >= 0)
                    Internals.Log?.Warning($"VHD/VHDX restore: the restored disk shares its identifier with PhysicalDrive{result.CollidingDriveNumber}; Windows will resolve the collision.");

                // A cancel request observed here came after the restore had completed; the restore is reported as completed.
                if (Cancelled)
                    Internals.Log?.Info("VHD/VHDX restore: the cancel request came after the restore had completed; reporting the completed restore: " + backupFileToRestore.Filename);

                Internals.Log?.Info($"VHD/VHDX restore succeeded: '{backupFileToRestore.Filename}' -> '{targetPhysicalPath}'");
                // Cancelled is false even if the flag was set, because the restore has already
                // completed.
                return new TaskResult { Result = NO_ERROR, Cancelled = false, Filename = backupFileToRestore.Filename };
            }
            catch (OperationCanceledException)
            {
                Internals.Log?.Info("VHD/VHDX restore cancelled: " + backupFileToRestore.Filename);
                return new TaskResult { Result = -1, Cancelled = true, Filename = backupFileToRestore.Filename };
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"VHD/VHDX restore failed: '{backupFileToRestore.Filename}' -> '{targetPhysicalPath}': {ex.Message}");
                // Cancelled copies the flag, so an error that follows a cancel request is reported
                // as a cancellation.
                return new TaskResult { Result = -1, Cancelled = Cancelled, Filename = backupFileToRestore.Filename, ErrorInformation = UserFacingError.Describe(ex) };
            }
            finally
            {
                // Cleared while the token source is still alive; it is disposed when the method
                // returns.
                _virtualDiskCancellation = null;
                VirtualDiskProgressBridge.EndOperation();
            }
        }

        /// <summary>
        /// Restores from a backup in one of two ways: the whole file backup in one engine call, or
        /// selected entries one at a time through their volume's file system, with each file
        /// checked afterwards.
        /// </summary>
        public void RestoreBackup(DiskImageControlParameters diskImageControlParameters, BackupSet backupSet, BackupFile backupFileToRestore, BackupFileObject rootObject, string target, bool restoreAllFiles)
        {
            #region Logging

            // Returns with no callback when the engine is missing.
            if (diskImageControlParameters.DiskImageEAL == null)
            {
                Internals.Log?.Error("DiskImageControl.RestoreBackup: App.DiskImageEAL == null");
                return;
            }

            Internals.Log?.Debug($"DiskImageControl.RestoreBackup: BackupFile='{backupFileToRestore.Filename}', " +
                          $"Target='{target}', " +
                          $"RestoreAllFiles={restoreAllFiles}, " +
                          $"RootObjectType={rootObject.GetType().Name}, " +
                          $"HasPassword={backupSet.RestoreSecurePassword != null}");

            #endregion // Logging

            #region Start task

            // Do not overlap restore runs: the worker thread must terminate before these UI members are touched again.
            if (WorkerThread?.IsAlive ?? false)
            {
                DiskImageEAL.AbortCurrentProcessing();    // Start cancellation.
                // While a worker is alive, the call only starts the engine abort and returns
                // without queuing a restore.
                return;
            }

            // Update status
            diskImageControlParameters.UpdateStats?.Invoke(ProgressEnum.RestoreBackup);

            // Reset after the status update. A cancel before this line is dropped, because no
            // worker is alive to receive it.
            Cancelled = false;
            WorkerThread = new Thread(() =>
            {
                bool controlSurfaceInformed = false;
                try
                {
                    using PowerManagementHelper powerManagement = new();
                    powerManagement.PreventSleep();

                    // Outcome state shared by both paths. The result selection after the paths
                    // reads all four variables.
                    int result = -1;
                    bool emptySelection = false;
                    string? restoreFailure = null;
                    List<string> failedFiles = new();

                    // The selected lengths are summed as long and cast to ulong for the UI.
                    long restoreSizeOfAllFiles = rootObject.AllSelectedChildren.Sum(p => p.Length);

                    // Notify UI: Preparation to restore backup
                    diskImageControlParameters.PrepareRestoreProcess?.Invoke(backupSet, backupFileToRestore, (ulong)restoreSizeOfAllFiles, target);

                    // Only file backups restored in full take the single-call path. Image backups,
                    // or partial selections, go entry by entry.
                    if (restoreAllFiles && backupFileToRestore.IsFileBackup)
                    {
                        Internals.Log?.Debug("DiskImageControl.RestoreBackup: AreAllChildrenSelected");

                        // Total number of entries in the backup, used for progress reporting.
                        TotalNumberOfBackupEntries = (ulong)rootObject.ChildrenCount;

                        // Starts as the user's target and may become the target joined with the
                        // first volume's path, or null when that join is refused.
                        string? restorePath = target;

                        // If we have a single volume, create restore path from user path and volume path,
                        // but if we have multiple volumes (e.g., a full computer backup) we cannot create a path for each volume,
                        // instead we will create the common root directory if it does not exist, and pass
                        // it as the restore path to the EAL. This way the EAL can create the volume directories as needed.
                        if (rootObject.GetFirstVolumeInChildren is BackupFileObject volumeObject)
                        {
                            // The volume path comes from the backup's metadata; a path resolving outside the target is refused.
                            if (RestoreTargetPath.TryCombine(restorePath, volumeObject.FullPath, out string volumeRestorePath))
                            {
                                // With a volume in the backup, files go under target plus volume
                                // path. For example, "E:\Restore" and volume path "C" could give
                                // "E:\Restore\C", as worked out by TryCombine.
                                restorePath = volumeRestorePath;
                            }
                            else
                            {
                                Internals.Log?.Error($"DiskImageControl.RestoreBackup: volume path '{volumeObject.FullPath}' resolves outside the target '{restorePath}'; restore refused");
                                // A null path skips the engine call below, so result stays -1 and
                                // the restore is reported as failed.
                                restorePath = null;
                            }
                        }

                        if (restorePath != null)
                        {
                            // If root does not exist, create it
                            if (!FileOps.DirectoryExists(restorePath))
                            {
                                FileOps.CreateDirectory(restorePath);
                                Internals.Log?.Debug("DiskImageControl.RestoreBackup: " + restorePath + " created");
                            }

                            // EAL.Restore requires a trailing backslash
                            string? restorePathWithTrailingBackslash = FileOps.AddMissingDirectorySeparator(restorePath);
                            // The separator helper may return null, in which case nothing is
                            // restored and result stays -1.
                            if (restorePathWithTrailingBackslash != null && !Cancelled)
                            {
                                // The engine restores the whole backup into the prepared directory
                                // with the restore password.
                                result = diskImageControlParameters.DiskImageEAL.RestoreBackup(backupFileToRestore.Filename, restorePathWithTrailingBackslash, backupSet.RestoreSecurePassword);
                            }
                        }

                        // Sets the shared count back to its sentinel so that
                        // IsTotalNumberOfBackupEntriesValid is false once this restore ends.
                        TotalNumberOfBackupEntries = ulong.MaxValue;
                    }
                    else
                    {
                        Internals.Log?.Debug($"DiskImageControl.RestoreBackup: AreAllChildrenSelected: {restoreAllFiles}");
                        // restoreAllFiles here means an image backup restored in full, so every
                        // child is taken; otherwise only the selected children are.
                        List<AbstractObject?> allFiles = restoreAllFiles ? rootObject.AllChildrenAbstractObjects : rootObject.AllSelectedChildrenAbstractObjects;
                        // An empty list is not an error yet; it is turned into its own failure
                        // when the result is chosen below.
                        emptySelection = allFiles.Count == 0;

                        if (emptySelection)
                        {
                            // Nothing to restore: reported below as its own failure.
                            Internals.Log?.Warning($"DiskImageControl.RestoreBackup: the selection contains no files (RestoreAllFiles={restoreAllFiles})");
                        }

                        // Signal the start of processing to the EAL listeners.
                        DiskImageEAL.OnStartEALGlobalProcessing?.Invoke(new DiskImageEALStatus());

                        // Skipped for an empty list, so result stays -1 but the empty-selection
                        // branch decides the report.
                        if (allFiles.Count > 0)
                        {
                            // The count includes directories and null entries, while
                            // status_Processing_File counts only files.
                            TotalNumberOfBackupEntries = (ulong)allFiles.Count;

                            // Raised once per file before extraction, so the first file is
                            // reported as 1.
                            ulong status_Processing_File = 0;

                            foreach (AbstractObject? selectedObject in allFiles)
                            {
                                if (selectedObject != null)
                                {
                                    // Directory for the entry inside the target, taken from the
                                    // archive's own paths.
                                    string entryPath = RestoreTargetPath.EntryDirectory(selectedObject);

                                    // The entry path comes from the archive; every per-file path must resolve under the target.
                                    if (!RestoreTargetPath.TryCombine(target, entryPath, out string combinedPath))
                                    {
                                        Internals.Log?.Error($"DiskImageControl.RestoreBackup: entry '{selectedObject.FullPath}' resolves outside the target '{target}'; restore stopped");
                                        result = -1;
                                        // A single entry that resolves outside the target stops
                                        // the whole loop and fails the restore.
                                        break;
                                    }
                                    entryPath = combinedPath;

                                    // Directory entries only get their folder created; only file
                                    // entries reach the extraction below.
                                    if (entryPath != null && !FileOps.DirectoryExists(entryPath))
                                    {
                                        FileOps.CreateDirectory(entryPath);
                                        Internals.Log?.Debug("DiskImageControl.RestoreBackup: " + entryPath + " created");
                                    }

                                    if (entryPath != null && selectedObject != null && selectedObject.IsFile)
                                    {
                                        // Non-file objects, and a null size, give 0 bytes in the
                                        // status report.
                                        ulong selectedObjectSizeInBytes = (ulong)((selectedObject as AbstractFile)?.Size ?? 0);
                                        string selectedObjectName = (selectedObject as AbstractFile)?.FullPath ?? string.Empty;

                                        status_Processing_File++;
                                        // Sent before extraction with waitForFileCreation true,
                                        // and again with false once the file has been handled.
                                        diskImageControlParameters.UpdateStatusControlRestore?.Invoke(selectedObjectName, selectedObjectSizeInBytes, status_Processing_File, waitForFileCreation: true);

                                        DiskImageFileSystem? currentFileSystem = selectedObject?.RootVolume?.VolumeFilesystem;

                                        // Files that did not exist before the extraction get their archived timestamps afterwards.
                                        bool fileWasAbsent = currentFileSystem is ImageFileSystem
                                                             && (selectedObject as AbstractFile) is { } absentFile
                                                             && (currentFileSystem is VhdImageFileSystem
                                                                 || !File.Exists(Path.Combine(entryPath, absentFile.Name)));

                                        // The result is cast to int; a missing file system gives
                                        // 1, which counts as a failure and stops the loop.
                                        result = (int)(currentFileSystem?.ExtractFile(selectedObject!.ObjectID, entryPath) ?? 1);

                                        // Any failed extraction stops the loop. Only VHD file
                                        // systems record their own error text; other failures are
                                        // explained through the engine-based TaskResult.
                                        if (result != NO_ERROR)
                                        {
                                            if (currentFileSystem is VhdImageFileSystem vhdFileSystem)
                                            {
                                                restoreFailure = vhdFileSystem.LastError ?? $"Error {result}";
                                                Internals.Log?.Error($"DiskImageControl.RestoreBackup: '{selectedObjectName}' not restored from the VHD to '{entryPath}': {restoreFailure}");
                                            }
                                            break;
                                        }

                                        // Verify the restored file's content.
                                        string? verifyError = !Cancelled && selectedObject as AbstractFile is { } restoredFile
                                            ? RestoredFileCheck.Verify(entryPath, restoredFile.Name, restoredFile.Size, null)
                                            : null;
                                        // A verification failure does not stop the loop; the file
                                        // is listed and the remaining files are still restored.
                                        if (verifyError is not null)
                                        {
                                            Internals.Log?.Error($"DiskImageControl.RestoreBackup: {verifyError}");
                                            failedFiles.Add(selectedObjectName);
                                        }
                                        else if (fileWasAbsent && !Cancelled)
                                        {
                                            // Timestamps are restored only for files that did not
                                            // exist before extraction and passed verification, so
                                            // an existing file keeps its own dates.
                                            AbstractFile? preservedMeta = selectedObject as AbstractFile;
                                            if (preservedMeta != null)
                                            {
                                                // A failure to set the timestamps is only a warning
                                                // and does not fail the restore.
                                                string? preserveError = RestoredFileTimes.Apply(Path.Combine(entryPath, preservedMeta.Name), preservedMeta.CreationTime, preservedMeta.LastWriteTime);
                                                if (preserveError != null)
                                                    Internals.Log?.Warning($"DiskImageControl.RestoreBackup: {preserveError}");
                                            }
                                        }

                                        diskImageControlParameters.UpdateStatusControlRestore?.Invoke(selectedObjectName, selectedObjectSizeInBytes, status_Processing_File, waitForFileCreation: false);
                                    }
                                }

                                // Stop when cancelled by the caller/user.
                                if (Cancelled)
                                {
                                    // Checked after every entry, so a cancel ends the loop between
                                    // files and never in the middle of one.
                                    break;
                                }
                            }
                        }
                    }

                    // The result is chosen in a fixed order: empty selection, then a VHD
                    // extraction error, then files that failed verification, and otherwise the
                    // engine-based result.
                    TaskResult taskResult;
                    if (emptySelection)
                    {
                        // An empty selection is reported as a failure with its own message, even
                        // though nothing was attempted.
                        taskResult = new TaskResult
                        {
                            Result = -1,
                            Cancelled = false,
                            Filename = backupFileToRestore.Filename,
                            ErrorInformation = Properties.Errors.RESTORE_FILES_NOTHING_TO_RESTORE
                        };
                    }
                    else if (restoreFailure != null && !Cancelled)
                    {
                        // A cancel suppresses this branch, so an error after a cancel request is
                        // reported as a cancellation instead.
                        taskResult = new TaskResult
                        {
                            Result = -1,
                            Cancelled = false,
                            Filename = backupFileToRestore.Filename,
                            ErrorInformation = restoreFailure
                        };
                    }
                    else if (failedFiles.Count > 0 && result == NO_ERROR && !Cancelled)
                    {
                        // Needs a clean last result. For example, 3 files failing verification
                        // while result is 0 produce the incomplete message with a count of 3 and
                        // their list.
                        taskResult = new TaskResult
                        {
                            Result = -1,
                            Cancelled = false,
                            Filename = backupFileToRestore.Filename,
                            ErrorInformation = string.Format(Properties.Errors.RESTORE_FILES_INCOMPLETE, failedFiles.Count, RestoredFileCheck.DescribeList(failedFiles))
                        };
                    }
                    else
                    {
                        // Covers success, cancels, refused paths and non-VHD extraction failures,
                        // all classified from the engine and the last result code.
                        taskResult = new TaskResult(diskImageControlParameters.DiskImageEAL, result, Cancelled, backupFileToRestore.Filename);
                    }

                    // Sent before FinishProcess, so EAL listeners see the end of processing before
                    // the UI gets the final result.
                    DiskImageEAL.OnEndEALGlobalProcessing?.Invoke(new DiskImageEALStatus());

                    controlSurfaceInformed = true;
                    diskImageControlParameters.FinishProcess?.Invoke(taskResult);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("RestoreBackup worker failed", ex);
                    if (!controlSurfaceInformed)
                    {
                        try
                        {
                            // Also sent on the exception path, so listeners are not left waiting
                            // for an end signal when the worker throws.
                            DiskImageEAL.OnEndEALGlobalProcessing?.Invoke(new DiskImageEALStatus());
                            diskImageControlParameters.FinishProcess?.Invoke(new TaskResult { Result = -1, Cancelled = false, Filename = backupFileToRestore.Filename, ErrorInformation = ex.Message });
                        }
                        catch (Exception tailEx) { Internals.Log?.Error("RestoreBackup: error tail failed too", tailEx); }
                    }
                }
            });
            WorkerThread.Start();

            #endregion // Start task
        }
    }
}

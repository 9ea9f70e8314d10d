/*
 * A plain holder: every member is a get/set property without an initializer, so each callback
 * stays null until the caller assigns it, and nothing in the class calls or checks them.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.Configuration
{
    /// <summary>The engine and the callbacks through which <see cref="DiskImageControl"/> reports a running operation.</summary>
    public class DiskImageControlParameters
    {
        /// <summary>
        /// A named delegate, unlike the other callbacks, so its four parameters keep their names at
        /// the call site; only UpdateStatusControlRestore uses it.
        /// </summary>
        public delegate void RestoreFileStatusHandler(string filename, ulong fileSize, ulong filesRestored, bool waitForFileCreation);

        public DiskImageEAL DiskImageEAL { get; set; }
        public Action<ProgressEnum> UpdateStats { get; set; }
        public Action<TaskResult> FinishProcess { get; set; }
        public Action<BackupSet, BackupFile> PrepareBackupProcess { get; set; }
        public Action<BackupSet, BackupFile, ulong, string> PrepareRestoreProcess { get; set; }
        public Action<ulong> PrepareCloneProcess { get; set; }
        public RestoreFileStatusHandler UpdateStatusControlRestore { get; set; }
        public Action<Operation> StartOperation { get; set; }
        public Action<OperationTaskResult> FinishOperation { get; set; }
        public Action<TaskResult, BackupSet> ApplyRetentionPolicy { get; set; }
        public Action<BackupFile, TaskResult> IncrementalFallbackToFull { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;


namespace MelsaRa.DiskImage.WinApp.UI.Restore.Support
{
    // Content scan of a DiskImage backup file.
    public class DiskImageRestoreFileSource : MelsaRa.Shared.Lib.DiskControls.RestoreFiles.IRestoreFileSource
    {
        // One scan session per backup file for the whole process, shared by all consumers
        // and kept as long as the backup file object lives.
        private static readonly ConditionalWeakTable<BackupFile, DiskImageRestoreFileSource> Sources = new ConditionalWeakTable<BackupFile, DiskImageRestoreFileSource>();

        /// <summary>
        /// Built at most once per backup file; GetValue runs the factory only when no entry exists,
        /// so concurrent callers get the same session.
        /// </summary>
        public static DiskImageRestoreFileSource GetOrCreate(BackupFile backupFile)
            => Sources.GetValue(backupFile, (file) => new DiskImageRestoreFileSource(file));

        // Drops the remembered scan of a backup file and releases the files it holds.
        public static void Invalidate(BackupFile backupFile)
        {
            // Removing before closing means a later GetOrCreate starts a fresh session even when
            // the files below are left open.
            if (!Sources.TryGetValue(backupFile, out DiskImageRestoreFileSource source)) return;
            Sources.Remove(backupFile);
            source.CloseFiles();
        }

        // Another operation is in flight on this process's engine, or a scan is running right
        // now: skip instead of resetting the engine or waiting for the scan to finish.
        private void CloseFiles()
        {
            // Resetting the volume set would touch the engine another operation is using, so the
            // files stay open rather than block.
            if (SharedGlobals.DiskImageControl.IsRunning || ToolOperationScope.IsActive)
            {
                Internals.Log?.Info($"Files of the content scan of '{ _backupFile.Filename }' left open: an operation is running in this process's engine");
                return;
            }

            // TryEnter instead of lock: a running Build holds the lock for the whole scan, and
            // waiting here would stall the caller.
            if (!Monitor.TryEnter(_scanLock))
            {
                Internals.Log?.Info($"Files of the content scan of '{ _backupFile.Filename }' left open: the scan is still running");
                return;
            }

            try
            {
                // Only this releases the image files; the tree under _root is not cleared, so this
                // session still reports IsAlreadyLoaded.
                _validDrives.Reset();
            }
            finally
            {
                Monitor.Exit(_scanLock);
            }
        }
        public DiskImageRestoreFileSource(BackupFile backupFile)
        {
            _backupFile = backupFile;
            // The root node has no volume and no parent; its empty children collection is what
            // IsAlreadyLoaded tests, so it starts at zero entries.
            _root = new BackupFileObject(new AbstractFile(AbstractObjectType.Root, null), null);
            _root.CreateEmptyChildren();
        }

        public BackupFileObject RootObject => _root;
        public MelsaRa.Shared.Lib.DiskControls.RestoreFiles.IRestoreFileNode Root => _root;

        /// <summary>
        /// True once any volume was added; a scan that kept no volume leaves this false and the
        /// next Build scans again.
        /// </summary>
        public bool IsAlreadyLoaded => _root.ChildrenCount > 0;

        public void Build(IProgress<int> progress, CancellationToken token)
        {
            // the volume scan goes through this process's engine, so it is not started while
            // another operation runs there; the consumer can retry once that ended
            if (SharedGlobals.DiskImageControl.IsRunning || ToolOperationScope.IsActive)
            {
                Internals.Log?.Info($"Content scan of '{ _backupFile.Filename }' not started: an operation is running in this process's engine");
                throw new InvalidOperationException(Errors.RESTORE_FILES_SCAN_ENGINE_BUSY);
            }

            // Reported before taking the lock, so a second consumer waiting on a running scan sees
            // progress start at 0.
            progress.Report(0);

            lock (_scanLock)
            lock (CallbackSlotLock)
            {
                // Checked inside the lock: a consumer that waited for another's scan finds the
                // tree filled and must not scan twice.
                if (IsAlreadyLoaded)
                {
                    // already scanned by another consumer of the shared session
                    progress.Report(100);
                    return;
                }

                // the engine reports the progress of the volume scan through this callback;
                // the previous handler is put back once the scan is done
                DiskImageEAL._OnCallback oldHandler = DiskImageEAL.OnReadSectors;

                DiskImageEAL._OnCallback scanHandler = (DiskImageEALStatus status) =>
                {
                    // The engine's status value is passed on as the percentage unchanged.
                    progress.Report((int)status.Status);
                    // Cancellation is only seen between engine callbacks; ST_EXIT asks the engine
                    // to stop the scan.
                    return token.IsCancellationRequested
                        ? DiskImageEALStatus.ResultEnum.Cancel
                        : DiskImageEALStatus.ResultEnum.Success;
                };
                DiskImageEAL.OnReadSectors = scanHandler;

                try
                {
                    // Any exception from the scan propagates after the handler slot is restored; a
                    // cancelled or failed scan leaves no partial tree in _root, so the next Build
                    // scans again.
                    InitRoot();
                    token.ThrowIfCancellationRequested();
                }
                catch
                {
                    _root.CreateEmptyChildren();
                    throw;
                }
                finally
                {
                    // only restore the slot if our handler is still the one installed
                    if (DiskImageEAL.OnReadSectors == scanHandler) DiskImageEAL.OnReadSectors = oldHandler;
                }
            }

            progress.Report(100);
        }

        // Populate _root with the volumes/directories in the loaded file.
        private void InitRoot()
        {
            Internals.Log?.Debug($"InitRoot: Loading VHD/image file: {_backupFile.Filename}, IsFileBackup: {_backupFile.IsFileBackup}");

            // the volumes of a volume backup are matched against the backed up partitions
            List<(DiskImageEAL.FileSystemType? fileSystem, string volumeLabel)> expectedVolumes = BuildExpectedVolumesList();

            // Clears the volumes of an earlier scan on the shared instance before the image is
            // opened again.
            _validDrives.Reset();
            _validDrives.InitDiskImageFiles(new List<string> { _backupFile.Filename });

            // volumes without an exact match are paired loosely only after every volume had its
            // exact pass, so a loose match cannot take an entry a later volume matches exactly
            List<AbstractVolume> looseCandidates = new List<AbstractVolume>();

            foreach (AbstractVolume volume in _validDrives)
            {
                // Containers are never shown as nodes, in any backup kind.
                if (volume.AbstractType is AbstractType.ImageContainer or AbstractType.BackupContainer) continue;

                if (!_backupFile.IsFileBackup)
                {
                    // In disk-level image backups, we need to filter out:
                    // 1. UNCOMPRESSED_ARCHIVE files (MBR, GPT TOC, BiosBootPartition - not user-readable)
                    // 2. SystemReserved volumes (EFI partition, Recovery partition - contain boot infra, not user files)
                    // 3. BackupDriveOrContainer (the backup drive itself)
                    if (volume.IsVolume)
                    {
                        if (volume.FileSystem is DiskImageEAL.FileSystemType.UNCOMPRESSED_ARCHIVE) continue;
                        if (volume.FileSystem is DiskImageEAL.FileSystemType.SystemReserved) continue;
                    }
                    // Applies to every entry, not only volumes, of a disk-level backup.
                    if (volume.IsBackupDriveOrContainer) continue;
                }

                // volumes that don't match a backed up partition exactly wait for the loose pass
                if (expectedVolumes is not null && volume.IsVolume && !MatchAndConsumeExpectedVolume(volume, expectedVolumes, false))
                {
                    looseCandidates.Add(volume);
                    continue;
                }

                // Non-volume entries also reach AddVolume but get no parent there, so they are not
                // attached to the tree.
                AddVolume(volume);
            }

            // volumes that match no backed up partition even loosely are skipped
            foreach (AbstractVolume volume in looseCandidates)
            {
                if (MatchAndConsumeExpectedVolume(volume, expectedVolumes, true)) AddVolume(volume);
            }
        }

        private void AddVolume(AbstractVolume newVolume)
        {
            // Only volumes hang under the root; any other entry gets a null parent and is dropped
            // below.
            BackupFileObject driveObj = newVolume.IsVolume ? _root : null;
            BackupFileObject node = new BackupFileObject(newVolume, driveObj);

            // Sorted insert: directories or volumes.
            int index = 0;

            if (driveObj?.Children is not null)
            {
                foreach (var item in driveObj.Children)
                {
                    // Case-insensitive order by FullPath; equal paths keep insertion order since
                    // the new node goes after them.
                    if (string.Compare(item.FullPath, node.FullPath, true) > 0)
                    {
                        break;
                    }
                    index++;
                }
            }

            // create the children collection before the first insert
            if (driveObj is not null && !driveObj.HasChildren)
            {
                driveObj.CreateEmptyChildren();
            }

            driveObj?.InsertChild(index, node);
        }

        // the volumes of a volume backup per the backed up partitions (null when there are
        // none, then no volume is filtered by this list)
        private List<(DiskImageEAL.FileSystemType? fileSystem, string volumeLabel)> BuildExpectedVolumesList()
        {
            DiskImagePartitionCollection backedUpPartitions = _backupFile.BackedUpVolumesInFile;
            if (backedUpPartitions is null) return null;

            List<(DiskImageEAL.FileSystemType? fileSystem, string volumeLabel)> expectedVolumes = new List<(DiskImageEAL.FileSystemType? fileSystem, string volumeLabel)>();
            foreach (DiskImagePartition partition in backedUpPartitions)
            {
                // Whole-drive entries and non-volume partitions have no volume of their own to
                // match.
                if (partition.IsDrive || !partition.IsVolume) continue;
                // A null label becomes empty so it compares equal to an unlabeled scanned volume.
                expectedVolumes.Add((partition.FileSystem, partition.VolumeLabel ?? string.Empty));
            }

            // An empty list is turned into null so that a backup without partition data shows
            // every volume instead of none.
            return expectedVolumes.Count > 0 ? expectedVolumes : null;
        }

        // the exact file system and label match is consumed right away, so two volumes with
        // the same label bind to different expectations; after that, a volume with the same
        // label is paired when either file system is ambiguous, if allowLoose is set
        private static bool MatchAndConsumeExpectedVolume(AbstractVolume volume, List<(DiskImageEAL.FileSystemType? fileSystem, string volumeLabel)> expectedVolumes, bool allowLoose)
        {
            // Null labels compare as empty, the same as in the expected list.
            string volumeLabel = volume.VolumeLabel ?? string.Empty;

            for (int i = 0; i < expectedVolumes.Count; i++)
            {
                (DiskImageEAL.FileSystemType? expectedFileSystem, string expectedLabel) = expectedVolumes[i];
                // Exact pass runs over the whole list first; InitRoot asks for the loose pass only
                // after every volume's exact pass, so a loose match cannot take an entry another
                // volume would match exactly.
                if (volume.FileSystem == expectedFileSystem && string.Equals(volumeLabel, expectedLabel, StringComparison.OrdinalIgnoreCase))
                {
                    expectedVolumes.RemoveAt(i);
                    return true;
                }
            }

            if (!allowLoose) return false;

            bool volumeAmbiguous = IsFileSystemAmbiguous(volume.FileSystem);

            for (int i = 0; i < expectedVolumes.Count; i++)
            {
                (DiskImageEAL.FileSystemType? expectedFileSystem, string expectedLabel) = expectedVolumes[i];
                if (!string.Equals(volumeLabel, expectedLabel, StringComparison.OrdinalIgnoreCase)) continue;

                // Example: scanned volume "Data" with null file system pairs with an expected NTFS
                // "Data"; NTFS vs FAT32 with the same label does not.
                if (volumeAmbiguous || IsFileSystemAmbiguous(expectedFileSystem))
                {
                    expectedVolumes.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null, raw-archive and system-reserved types say nothing reliable about the actual file
        /// system.
        /// </summary>
        private static bool IsFileSystemAmbiguous(DiskImageEAL.FileSystemType? fileSystem)
            => fileSystem is null or DiskImageEAL.FileSystemType.UNCOMPRESSED_ARCHIVE or DiskImageEAL.FileSystemType.SystemReserved;

        private readonly BackupFileObject _root;
        private readonly BackupFile _backupFile;
        private readonly AbstractVolumes _validDrives = new AbstractVolumes();

        // the engine's volume scan (AbstractVolumes + its callback state) is one shared
        // instance - concurrent builds would mix up their volume sets
        private readonly object _scanLock = new object();

        // the engine's read-sectors callback slot is one for the whole process, so scans of
        // different backup files take turns instead of overwriting each other's handler
        private static readonly object CallbackSlotLock = new object();
    }
}

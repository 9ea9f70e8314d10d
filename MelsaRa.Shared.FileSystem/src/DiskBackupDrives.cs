using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Image Drive ShadowProtect Services
    /// </summary>
    public class DiskBackupDrives
    {
        /// <summary>
        /// Gets all drives.
        /// </summary>
        /// <param name="analysisFilePaths">The analysis file paths.</param>
        /// <returns></returns>
        public static List<DiskBackupDrive> GetAllDrives(List<string> analysisFilePaths)
        {
            // Passes no collection, so every opened backup is disposed here and no drive keeps an
            // open image behind it.
            return GetAllDrives(analysisFilePaths, null);
        }

        /// <summary>
        /// Gets all drives, optionally retaining the successfully opened backup image
        /// so its drives mount afterwards. Ownership of retained images passes to
        /// <paramref name="openFiles"/> — the caller must dispose them.
        /// </summary>
        public static List<DiskBackupDrive> GetAllDrives(List<string> analysisFilePaths, ICollection<IDisposable>? openFiles)
        {
            List<DiskBackupDrive> DiskImageDriveList = new();

            try
            {
                Log?.Debug($"{nameof(GetAllDrives)}");

                foreach (string sDiskImageFile in analysisFilePaths)
                {
                    try
                    {
                        // The failure reason is discarded; a file that fails to open only shows up
                        // as contributing no drives.
                        List<DiskBackupDrive> DiskImageDriveListTemp = LoadOneBackup(sDiskImageFile, out ImageOpenFailure _, out BackupInformation? openBackup);

                        // A backup is handed on only when it produced at least one drive and a
                        // collection was passed; otherwise it is disposed at once so no file handle stays open.
                        if (openBackup == null || DiskImageDriveListTemp.Count == 0 || openFiles == null)
                            openBackup?.Dispose();
                        else
                            openFiles?.Add(openBackup);

                        // The null-conditional makes a null list count as empty, so nothing is
                        // added for it.
                        if (DiskImageDriveListTemp?.Count > 0)
                        {
                            foreach (var diskimagedrive in DiskImageDriveListTemp)
                            {
                                DiskImageDriveList.Add(diskimagedrive);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(GetAllDrives)}", ex);
            }

            return DiskImageDriveList;
        }

        /// <summary>
        /// Loads the one backup.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <returns></returns>
        public static List<DiskBackupDrive> LoadOneBackup(string fullPath)
        {
            return LoadOneBackup(fullPath, out _);
        }

        /// <summary>
        /// Loads one backup and reports why it could not be opened.
        /// </summary>
        public static List<DiskBackupDrive> LoadOneBackup(string fullPath, out ImageOpenFailure failure)
        {
            List<DiskBackupDrive> drives = LoadOneBackup(fullPath, out failure, out BackupInformation? openBackup);
            openBackup?.Dispose();
            return drives;
        }

        /// <summary>
        /// Loads one backup and keeps the created <see cref="BackupInformation"/>
        /// alive. The owning <see cref="FileStream"/> must stay open until the
        /// mounted image is removed again (mount registry owns it).
        /// </summary>
        public static List<DiskBackupDrive> LoadOneBackup(string fullPath, out ImageOpenFailure failure, out BackupInformation? openBackup)
        {
            // Both outputs are set first, so every early return reports None or a reason and a
            // null backup.
            failure = ImageOpenFailure.None;
            openBackup = null;

            Log?.Debug($"Image file: {fullPath}");

            List<DiskBackupDrive> diskImageDriveList = [];

            BackupInformation? BackupInformation = null;

            try
            {
                if (!File.Exists(fullPath))
                {
                    Log?.Error("LoadOneImage", new Exception($"File not found: {fullPath}"));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                // If the engine cannot start, every later file fails the same way, because the
                // start failure is remembered for the session.
                if (!DiskImageEngine.Start())
                {
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                BackupInformation = BackupInformation.Create(fullPath);

                // A null result is reported as CannotOpen, the same as a missing file.
                if (BackupInformation == null)
                {
                    Log?.Error("LoadOneImage", new Exception("BackupInformation.Create failed"));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                foreach (var PathListAdd in BackupInformation.GetBackupParentList())
                {
                }

                BackupDriveList BackupDriveList = BackupInformation.GetBackupDriveList();
                var DriveCount = BackupDriveList.GetDriveCount();

                DateTime? BackUpDriveCreationDate = null;

                // An unparsable or empty creation date leaves DateCreated null instead of failing
                // the load.
                if (DateTime.TryParse(BackupInformation.GetBackupCreationDate(), out DateTime fileDate))
                    BackUpDriveCreationDate = fileDate;

                // The password is looked up once per file and reused for every volume; it may be
                // null when none is stored.
                var password = Security.DiskImagePasswordManager.Instance.GetPassword(fullPath);

                // With no drive list the volumes are read from the backup as a whole, so a backup
                // with zero drives still lists its volumes.
                if (DriveCount > 0)
                {
                    for (uint iDrive = 0; iDrive < DriveCount; iDrive++)
                    {
                        BackupDrive backupDrive = BackupDriveList.Get(iDrive);

                        var Model = backupDrive.GetModel();

                        var BackupVolumes = new BackupDriveVolumeList(backupDrive);

                        ReadVolumeList(diskImageDriveList, BackupVolumes, fullPath, BackUpDriveCreationDate, BackupInformation, password, ref failure);
                    }
                }
                else
                {
                    var BackupVolumes = new BackupDriveVolumeList(BackupInformation);

                    ReadVolumeList(diskImageDriveList, BackupVolumes, fullPath, BackUpDriveCreationDate, BackupInformation, password, ref failure);
                }

                // Reached only without an exception; the caller receives the backup even when no
                // drive was produced and must dispose it.
                openBackup = BackupInformation;
            }
            catch (Exception ex)
            {
                failure = ImageOpenFailure.CannotOpen;
                Log?.Error("LoadOneImage", ex);
                // After an exception the backup is kept only when some drives were already added,
                // because those drives hold its file systems.
                if (diskImageDriveList.Count == 0)
                    BackupInformation?.Dispose();
                else
                    openBackup = BackupInformation;
            }

            return diskImageDriveList;
        }

        /// <summary>
        /// Reads the volume list.
        /// </summary>
        /// <param name="diskImageDriveList">The disk image drive list.</param>
        /// <param name="volumeList">The volume list.</param>
        private static void ReadVolumeList(List<DiskBackupDrive> diskImageDriveList, BackupDriveVolumeList volumeList, 
            string fullPath, DateTime? dateCreated, BackupInformation backupInformation, System.Security.SecureString? password, ref ImageOpenFailure failure)
        {
            var volumeCount = volumeList.GetCount();
            for (uint iVolume = 0; iVolume < volumeCount; iVolume++)
            {
                BackupVolume DriveBackupVolume = volumeList.Get(iVolume);

                var volumeLabel = DriveBackupVolume.GetLabel();
                // The file system is requested from the backup, not from the volume, so every
                // volume in the loop gets a result from the same call.
                var TestFileSystem = backupInformation.GetFileSystem(password);
                if (TestFileSystem == null)
                {
                    // A volume may fail to open even with a valid password —
                    // a volume we cannot mount, not a password problem. Surface
                    // the engine's own reason and keep the loop going so remaining
                    // volumes still open.
                    var failureText = EngineFailure.Describe(out var failureKind);
                    // Once WrongPassword is recorded, later volume failures cannot overwrite it,
                    // so a password problem is never hidden by a later error.
                    if (failure != ImageOpenFailure.WrongPassword) failure = failureKind;
                    Log?.Error($"{nameof(LoadOneBackup)}: no file system for volume '{volumeLabel}' " +
                              $"in {fullPath} (password supplied: {password != null}, " +
                              $"incremental: {backupInformation.IsIncrementalBackup()}) — {failureText}");
                    continue;
                }

                DiskBackupDrive diskImageDrive = new()
                {
                    Name = volumeLabel,
                    VolumeLabel = volumeLabel,
                    TotalSize = (long)DriveBackupVolume.GetSize(),
                    DriveType = DriveType.Fixed,
                    IsReady = true,
                    AvailableFreeSpace = (long)DriveBackupVolume.GetFreeSpace(),
                    ImageFilePath = fullPath,
                    VolumeFilesystem = TestFileSystem
                };

                // Volumes from one backup all share the backup's creation date, or none when it
                // did not parse.
                if (dateCreated != null)
                {
                    diskImageDrive.DateCreated = dateCreated;
                }

                diskImageDriveList.Add(diskImageDrive);
            }
        }
    }
}

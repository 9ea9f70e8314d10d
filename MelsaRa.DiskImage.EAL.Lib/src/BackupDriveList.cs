/*
 * Wraps the native list of drives stored in a backup and hands out BackupDrive wrappers by index.
 * It keeps the BackupInformation it was built from, and GetDriveCount takes the drive count from
 * that.
 */
using System;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupDriveList : DiskImageObjectBase
    {
        public BackupInformation backupInformation;
        public BackupDriveList(BackupInformation info)
        {
            diskImageObject = DiskImageEAL.GetBackupDriveList(info.backupInformation);
            backupInformation = info;
        }

        ~BackupDriveList()
        {
            // Don't release DiskImageObject here:
            // this is look ups against the DiskImage Object passed at construction!
        }

        public BackupDrive Get(uint index)
        {
            return new BackupDrive(DiskImageEAL.GetItemFromList(diskImageObject, index));
        }

        public UInt64 GetDriveCount()
        {
            // The null-conditional only catches a missing BackupInformation; a zero native handle
            // still goes to the native count call.
            if (backupInformation?.backupInformation == null)
            {
                return 0;
            }
            return DiskImageEAL.GetBackupDiskCount(backupInformation.backupInformation);
        }
    }
}

/*
 * Wraps a native volume list taken either from one backup drive or from a whole backup, handing
 * out BackupVolume wrappers by index and reporting the native list's count.
 */
namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupDriveVolumeList: DiskImageObjectBase
    {
        public BackupDrive backupDrive;
        public BackupDriveVolumeList(BackupDrive drive)
        {
            diskImageObject = DiskImageEAL.GetBackupDriveVolumeList(drive.diskImageObject);
            backupDrive = drive;
        }

        public BackupDriveVolumeList(BackupInformation info)
        {
            diskImageObject = DiskImageEAL.GetBackupVolumeList(info.backupInformation);
            // Built from backup information, so there is no drive to keep and this stays null.
            backupDrive = null;
        }

        public BackupVolume Get(uint index)
        {
            return new BackupVolume(DiskImageEAL.GetItemFromList(diskImageObject, index));
        }

        public uint GetCount()
        {
            return DiskImageEAL.GetListCount(diskImageObject);
        }
    }
}

/*
 * Wraps a native backup drive handle, compares it with another drive's handle in native code, and
 * opens a volume list for it.
 */
namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupDrive: Drive
    {
        internal BackupDrive(nint backupDrive) : base(backupDrive)
        {
        }

        public bool CompareWithDrive(Drive drive)
        {
            return DiskImageEAL.CompareBackupDriveWithDrive(diskImageObject, drive.diskImageObject);
            
        }

        public BackupDriveVolumeList GetVolumeList()
        {
            return new BackupDriveVolumeList(this);
        }
    }
}

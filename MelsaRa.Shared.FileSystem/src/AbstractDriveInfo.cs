/*
 * Gives the total size, free space and label of one volume. Virtual, image and backup volumes
 * supply these values themselves; any other volume is read through the operating system drive
 * named by LogicalDiskVolume.
 */
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractDriveInfo
    {
        public long TotalSize { get; } = 0;
        public long AvailableFreeSpace { get; } = 0;
        public string VolumeLabel { get; } = string.Empty;

        public AbstractDriveInfo(AbstractVolume volume)
        {
            // A null volume, or a plain volume with no LogicalDiskVolume, keeps the defaults: 0, 0
            // and an empty label.
            if (volume != null)
            {
                if (volume.IsVirtual
                    || volume.IsImageDriveOrContainer
                    || volume.IsBackupDriveOrContainer)
                {
                    TotalSize = volume.TotalSize;
                    AvailableFreeSpace = volume.AvailableFreeSpace;
                    VolumeLabel = volume.VolumeLabel;
                }
                else if (!string.IsNullOrEmpty(volume.LogicalDiskVolume))
                {
                    // Nothing is caught here, so a DriveInfo error, such as a drive that is not
                    // ready, reaches the caller.
                    var drive = new DriveInfo(volume.LogicalDiskVolume);
                        
                    TotalSize = drive.TotalSize;
                    AvailableFreeSpace = drive.AvailableFreeSpace;
                    VolumeLabel = drive.VolumeLabel;
                }
            }
        }
    }
}

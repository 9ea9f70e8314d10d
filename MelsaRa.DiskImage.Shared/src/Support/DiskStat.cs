/*
 * Reads a volume's BitLocker state from its drive letter, which is turned into a root path.
 */
using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.DiskImage.Shared.Support
{
    /// <summary>BitLocker state of a volume by its drive letter.</summary>
    public static class DiskStat
    {
        public static bool IsBitlockerLocked(char driveLetter)
            => VolumeSecurity.GetEncryptionStatus(driveLetter + @":\") == VolumeEncryptionStatus.Locked;

        /// <summary>
        /// 'C' becomes "C:\". Mounted, Locked and Converting all count as encrypted, while only
        /// Locked counts as locked.
        /// </summary>
        public static bool IsBitlockerEncrypted(char driveLetter)
            => VolumeSecurity.GetEncryptionStatus(driveLetter + @":\") is VolumeEncryptionStatus.Mounted or VolumeEncryptionStatus.Locked or VolumeEncryptionStatus.Converting;
    }
}

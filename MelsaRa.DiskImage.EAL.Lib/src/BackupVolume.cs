/*
 * Wraps a native backup volume handle, passed unchanged to the Volume base.
 */
using System;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupVolume :Volume
    {
        internal BackupVolume(IntPtr backupVolume)
            : base(backupVolume)
        {
        }

        
    }
}

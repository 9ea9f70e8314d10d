/*
 * Backup-specific file system that extracts entries from the backup by object ID, and frees its
 * native handle on Dispose or in the finalizer.
 */
using System;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupFileSystem:DiskImageFileSystem,IDisposable
    {
        ~BackupFileSystem()
        {
            FreeFileSystem();
        }

        public void Dispose()
        {
            FreeFileSystem();
            GC.SuppressFinalize(this);
        }

        public override uint ExtractFile(long objectId, string destination)
        {
            // A freed or never-opened tree returns ErrorInvalidHandle instead of calling native
            // code.
            if (fileSystem == 0)
            {
                return ErrorInvalidHandle;
            }

            uint res = DiskImageEAL.ExtractFileFromBackup(fileSystem, objectId, destination, DiskImageEAL.CommunicateStatus, DiskImageEAL.CommunicateCallback);
            return DiskImageEAL.CheckSilentEngineError(nameof(DiskImageEAL.ExtractFileFromBackup), res);
            
        }
    }
}

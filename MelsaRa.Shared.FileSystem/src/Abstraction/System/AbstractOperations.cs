/*
 * Answers "does this folder exist" and "open this file" requests for file-browser objects and for
 * plain paths. Virtual objects and objects inside a disk image or backup are never looked up on
 * disk: their folders count as existing and none of them is opened. Every other object is passed
 * to the native file system by its FullPath.
 */
using System.Diagnostics;
using System.IO;

namespace MelsaRa.Shared.FileSystem.Abstraction.System
{
    public class AbstractOperations
    {
        #region " AbstractObject API " 

        public static bool DirectoryExists(AbstractObject abstractObject)
        {
            if (abstractObject == null)
                return false;

            // Only folders take this shortcut; a virtual or image object that is not a folder
            // falls through to Directory.Exists on its FullPath.
            if ((abstractObject.IsVirtual || abstractObject.IsImageDriveOrContainer || abstractObject.IsBackupDriveOrContainer) && abstractObject.IsFolder)
                return true;            
            
            return Directory.Exists(abstractObject.FullPath);
        }

        public static bool OpenFile(AbstractObject abstractObject)
        {
            if (abstractObject == null)
                return false;

            // For non native folders don't try and open
            if (abstractObject.IsVirtual || 
                abstractObject.IsImageDriveOrContainer ||
                abstractObject.IsBackupDriveOrContainer)
                return false;

            return Support.ShellFileOperation.OpenFile(abstractObject.FullPath);
        }

        #endregion

        #region " Native Functions "

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static bool OpenFile(string path)
        {
            if (File.Exists(path))
            {
                // UseShellExecute hands the path to the shell, which opens the file in its
                // associated program; an exception from Process.Start is not caught here.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }   
            return false;
        }

        #endregion
    }
}

/*
 * Copies a folder tree into a destination recursively, creating missing folders and leaving any
 * file that already exists at the destination untouched, while raising a progress event.
 * GetFolderSize adds up the byte count of a tree into _folderSize, and CopyFolder adds each
 * processed file's length to _currentSize and reports the ratio as a percentage, so progress is
 * raised only once GetFolderSize has run first. Both counters live on the instance and are never
 * reset between calls. BuildCancellation is checked before each file and each subfolder, so a
 * cancel stops the walk at the next item.
 */
namespace MelsaRa.BuildPE.Core
{
    public class DirectoryCopy
    {
        public event CopyStatusChanged? CopyStatusChangedEvent;

        /// <summary>
        /// Total bytes of the tree, accumulated by GetFolderSize; while it is zero no progress
        /// event is raised.
        /// </summary>
        private long _folderSize = 0;
        private long _currentSize = 0;

        public void CopyFolder(string sourceFolder, string destFolder, bool ignoreErrors)
        {
            if (BuildCancellation.IsCancellationRequested)
            {
                return;
            }

            // The destination is created before the source is checked, so a missing source with
            // ignoreErrors set still leaves an empty destination folder behind.
            if (!Directory.Exists(destFolder))
            {
                LogClass.WriteToLog("Create folder: " + destFolder);
                Directory.CreateDirectory(destFolder);
            }

            if (!Directory.Exists(sourceFolder))
            {
                if (ignoreErrors)
                {
                    return;
                }
            }

            var files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }

                string? name = Path.GetFileName(file);
                if (name != null)
                {
                    string dest = Path.Combine(destFolder, name);
                    // Percent is reported before the current file is copied, so it counts only the
                    // bytes already handled, for example 250 of 1000 bytes gives (250 * 100) /
                    // 1000 = 25.
                    if (CopyStatusChangedEvent != null && _folderSize != 0)
                    {
                        CopyStatusChangedEvent(this, new System.ComponentModel.ProgressChangedEventArgs((int)(((_currentSize * 100) / _folderSize)), name));
                    }
                    try
                    {
                        // An existing destination file is kept as is, even if it differs from the
                        // source.
                        if (!File.Exists(dest))
                        {
                            File.Copy(file, dest);
                        }
                    }
                    catch
                    {
                        // With ignoreErrors set, a failed copy is skipped silently and the walk
                        // continues with the next file.
                        if (!ignoreErrors)
                        {
                            throw;
                        }
                    }
                }               
                // Skipped and failed files are counted too, so the percentage still advances
                // toward 100.
                _currentSize += new FileInfo(file).Length;
            }

            string[] directories = Directory.GetDirectories(sourceFolder);
            foreach (string folder in directories)
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }

                string? name = Path.GetFileName(folder);
                if (name != null)
                {
                    string dest = Path.Combine(destFolder, name);
                    CopyFolder(folder, dest, ignoreErrors);
                }               
            }
            return;
        }

        public void GetFolderSize(string sourceFolder)
        {
            var files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                _folderSize += new FileInfo(Path.Combine(sourceFolder, file)).Length;
            }

            string[] directories = Directory.GetDirectories(sourceFolder);
            foreach (string folder in directories)
            {
                GetFolderSize(Path.Combine(sourceFolder, folder));
            }
            return;
        }
    }
}

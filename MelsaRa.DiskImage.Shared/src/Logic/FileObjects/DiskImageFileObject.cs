/*
 * Describes one backup source, a file or folder path, with display, icon and sort properties for a
 * list of sources. It also scans that source on a BackgroundWorker to count and total the files it
 * would back up. SourcePath drives everything: setting it probes the disk to set SourceType, and
 * SourceType together with SourcePath forms the UniqueID used to save selections. A folder scan
 * builds a FileObject tree under Root and skips excluded paths, online-only cloud files and links.
 * Each file found is reported either to ReportScanFile or as worker progress, where it adds to
 * FilesCount and FilesLength. Completion raises the final notifications and calls the callback
 * passed to ScanForChangedFiles.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Support;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.DiskControls.FileBackup;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.Logic.FileObjects
{
    [Serializable]
    public class DiskImageFileObject : ObservableObject, IBackupSource, INotifyPropertyChanged
    {
        #region Enums

        /// <summary>
        /// Kind of path the source points at. None means the path was neither an existing file nor
        /// an existing directory when last probed.
        /// </summary>
        public enum Type
        {
            None,
            File,
            Folder
        }

        #endregion

        #region Constructors

        public DiskImageFileObject() { }

        #endregion

        #region Members

        bool _IsEnabled = true;
        public bool IncludeSubfolders { get; set; } = true;
        string _SourcePath = "";
        bool? _Selected = false;
        bool _IsScanRunning;
        /// <summary>
        /// Time of the last count notification, used to throttle updates during a scan.
        /// </summary>
        DateTime lastReportProgress = DateTime.Now;
        /// <summary>
        /// Created fresh by each ScanForChangedFiles call. CancelScan and the recursive scan read
        /// whichever worker is stored here last.
        /// </summary>
        BackgroundWorker Worker;
        Action<DiskImageFileObject> ScanCompletedCallback;

        #endregion

        #region Properties

        public bool IsEnabled
        {
            get { return _IsEnabled; }
            set
            {
                if (_IsEnabled != value)
                {
                    _IsEnabled = value;
                    RaisePropertyChanged("IsEnabled");
                }
            }
        }

        public bool IsUserDefined { get; set; }

        // IBackupSource
        public bool IsControlActive { get { return true; } }

        // IBackupSource
        public Type SourceType { get; set; }

        // IBackupSource
        public string DisplayPath { get { return DefaultBackupFolders.GetDisplayName(SourcePath); } }

        // IBackupSource
        public ImageSource IconPath
        {
            get
            {
                // Small shell icon for the source path, looked up on every read.
                return IconHelper.FindIconForFolder(SourcePath, IconReader.IconSize.Small, false);
            }
        }

        // IBackupSource
        public ImageSource IconPathLarge
        {
            get
            {
                return IconHelper.FindIconForFolder(SourcePath, IconReader.IconSize.Large, false);
            }
        }

        // IBackupSource
        public ImageSource Icon { get { return IconPathLarge; } }

        // IBackupSource
        public bool IsCommon
        {
            get
            {
                if (!string.IsNullOrEmpty(SourcePath))
                {
                    // A source is common when its path equals, ignoring case, the path of one of
                    // the default library folders in the backup settings.
                    return BackupSettings.DefaultLibraryFolders.Any(f => (string.Equals(f.Path, SourcePath, StringComparison.OrdinalIgnoreCase)));
                }
                return false;
            }
        }

        // IBackupSource
        public bool CanRemove { get { return !IsCommon; } }

        // IBackupSource
        public long? CloudFilesCount { get { return null; } }

        // IBackupSource
        public long? CloudFilesLength { get { return null; } }

        // IBackupSource
        public bool IsExclusiveChoice { get { return false; } }

        // IBackupSource
        public string SourcePath { get { return _SourcePath; } set { if (value != _SourcePath) { _SourcePath = value; UpdateSourceType(); } } }

        public FileObject Root { get; set; }

        public long? FilesCount { get; set; }
        public long? FilesLength { get; set; }

        [XmlIgnore]
        public bool IsScanRunning
        {
            get { return _IsScanRunning; }
            set
            {
                if (_IsScanRunning != value)
                {
                    _IsScanRunning = value;
                    RaisePropertyChanged("IsScanRunning");
                }
            }
        }

        [XmlIgnore]
        public bool IsScanFinished { get; private set; }

        [XmlIgnore]
        public string SourcePathForSorting
        {
            get
            {
                if (!DefaultBackupFolders.IsLibraryFolder(SourcePath))
                    return "2" + SourcePath;  // User defined folders at bottom.
                if (DefaultBackupFolders.IsPathInUserProfile(SourcePath))
                    return "0" + SourcePath;   // Libraries in user profile first.
                return "1" + SourcePath;       // Libraries outside user profile after.
            }
        }

        [XmlIgnore]
        public string SortKey { get { return SourcePathForSorting; } }

        public bool? Selected { get { return _Selected; } set { _Selected = value; RaisePropertyChanged("Selected"); } }

        #endregion

        #region Methods

        /// <summary>
        /// A file is checked before a directory. A path that is neither becomes None, and the scan
        /// then treats it as a single file.
        /// </summary>
        void UpdateSourceType()
        {
            if (FileOps.Exists(SourcePath))
            {
                SourceType = Type.File;
            }
            else if (FileOps.DirectoryExists(SourcePath))
            {
                SourceType = Type.Folder;
            }
            else
            {
                SourceType = Type.None;
            }
        }

        /// <summary>
        /// Clears the running flag and raises change notices for the totals, so bindings reread
        /// them before a new scan starts.
        /// </summary>
        public void ResetChangedFiles()
        {
            IsScanRunning = false;
            RaisePropertyChanged("FilesLength");
            RaisePropertyChanged("FilesCount");
        }

        public void ResetScanFinished()
        {
            IsScanFinished = false;
        }

        /// <summary>
        /// Starts an asynchronous scan. The BackupSet travels as the worker argument, and progress
        /// and completion handlers run on the synchronization context captured when RunWorkerAsync
        /// is called.
        /// </summary>
        public void ScanForChangedFiles(BackupSet backupSet, Action<DiskImageFileObject> scanCompletedCallback)
        {
            ScanCompletedCallback = scanCompletedCallback;

            Worker = new BackgroundWorker();
            Worker.DoWork += ScanForChangedItems_DoWork;
            Worker.RunWorkerCompleted += ScanForChangedItems_RunWorkerCompleted;
            Worker.WorkerReportsProgress = true;
            Worker.ProgressChanged += ScanForChangedItems_ReportProgress;
            Worker.WorkerSupportsCancellation = true;
            Worker.RunWorkerAsync(backupSet);
        }

        /// <summary>
        /// Only requests cancellation. The scan notices it between files and folders, returns false
        /// up the recursion, and completion still fires.
        /// </summary>
        public void CancelScan()
        {
            if (Worker != null)
            {
                Worker.CancelAsync();
            }
        }

        /// <summary>
        /// Runs on the worker thread. For a folder, totals restart at zero and progress reports add
        /// to them. Every exception from the scan, including the invalid-source case, is swallowed
        /// here, so completion always follows.
        /// </summary>
        void ScanForChangedItems_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SourceType == Type.Folder)
            {
                FilesCount = 0;
                FilesLength = 0;
                IsScanRunning = true;

                try
                {
                    if (e.Argument != null)
                    {
                        ScanBackupItems((BackupSet)e.Argument);
                    }
                }
                catch { }
                IsScanRunning = false;
            }
            else
            {
                // A file source (or a None source) is measured directly: no count, and length from
                // FileInfo, or null when the file cannot be read.
                FilesCount = null;
                try
                {
                    FileInfo fi = new FileInfo(SourcePath);
                    FilesLength = fi.Length;
                }
                catch
                {
                    FilesLength = null;
                }
            }
        }

        void ScanForChangedItems_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsScanFinished = true;
            RaisePropertyChanged("FilesLength");
            RaisePropertyChanged("FilesCount");
            if (ScanCompletedCallback != null)
            {
                ScanCompletedCallback(this);
            }
        }

        void ScanForChangedItems_ReportProgress(object sender, ProgressChangedEventArgs e)
        {
            // Each reported FileObject adds one to the count and its length to the total. The
            // totals are updated for every file, but change notices are throttled.
            var fe = (FileObject)e.UserState;
            if (fe == null)
                return;

            FilesCount = FilesCount + 1;
            FilesLength = FilesLength + fe.Length;

            // Send progress updates, but no more than 10 times a second.
            if ((DateTime.Now - lastReportProgress).TotalMilliseconds > 100)
            {
                lastReportProgress = DateTime.Now;
                RaisePropertyChanged("FilesLength");
                RaisePropertyChanged("FilesCount");
            }
        }

        void ScanBackupItems(BackupSet backupSet)
        {
            // Source is either a file or a folder.
            // Folders contain a recursive list of folders and files.

            if (FileOps.Exists(SourcePath))
            {
                // Source is a file.
                Internals.Log?.Debug("Scanning file: {0}", SourcePath);
                ScanSourceFile(SourcePath);
            }
            else
            if (FileOps.DirectoryExists(SourcePath))
            {
                // Source is a folder.
                Internals.Log?.Debug("Scanning folder: {0}", SourcePath);
                ScanSourceFolder(backupSet);
            }
            else
            {
                // The source is disabled before the exception, so it is not scanned again by a
                // later RunScan and no longer counts toward the collection's IsScanning.
                IsEnabled = false;
                throw new InvalidSourceException(SourcePath);
            }
        }

        void ScanSourceFile(string sourcePath)
        {
            // A single file is wrapped under a synthetic folder root so that Root always has the
            // same shape as a folder tree.
            var fi = new FileObject(sourcePath);

            Root = new FileObject()
            {
                Name = sourcePath,
                IsFolder = true,
            };
            Root.Children.Add(fi);
        }

        void ScanSourceFolder(BackupSet backupSet)
        {
            // The root name is the resolved link target of the source path, or empty when
            // GetTarget returns null.
            var target = SymbolicLinks.GetTarget(SourcePath);
            Root = new FileObject()
            {
                Parent = null,
                Name = target ?? string.Empty,
                IsFolder = true,
            };

            ScanSourceFolder(Root, backupSet);
        }

        #region Double scan prevention

        /// <summary>
        /// When set, each scanned file goes to this delegate instead of to worker progress, so the
        /// per-file count updates above do not run.
        /// </summary>
        public Action<FileObject> ReportScanFile { get; set; }

        #endregion

        /// <summary>
        /// Depth-first scan of one folder: files first, then subfolders recursively. It returns
        /// false only on cancellation, which stops every level above. An excluded folder returns
        /// true so that its siblings are still scanned. An exception while listing files is logged
        /// and the folder pass still runs.
        /// </summary>
        bool ScanSourceFolder(FileObject currentItem, BackupSet backupSet)
        {
            var currentFolder = new DirectoryInfo(FileOps.PrependMaxPathPrefix(currentItem.FullPath));
            // A trailing separator is added so that folder exclusion patterns, which end in a
            // separator, can match the folder itself.
            var currentFolderFullPathWithTrailingSeparator = FileOps.AddMissingDirectorySeparator(currentFolder.FullName);

            if (IsFileObjectExcluded(backupSet, currentFolderFullPathWithTrailingSeparator))
            {
                return true;
            }

            try
            {
                // Get files in current folder.
                foreach (var fileInfo in currentFolder.GetFiles())
                {
                    if (Worker != null && Worker.CancellationPending)
                    {
                        return false;
                    }

                    if (IsFileObjectExcluded(backupSet, fileInfo.FullName))
                    {
                        continue;
                    }

                    // Skip cloud files that are available online only.
                    var info = new CloudFileInfo(fileInfo);
                    if (info.IsAvailableOnlineOnly)
                    {
                        continue;
                    }

                    var newFile = new FileObject()
                    {
                        Parent = currentItem,
                        Name = fileInfo.Name,
                        IsFolder = false,
                        Length = fileInfo.Length,
                        LastWriteTime = fileInfo.LastWriteTime
                    };
                    currentItem.Children.Add(newFile);

                    if (ReportScanFile != null)
                    {
                        ReportScanFile?.Invoke(newFile);
                    }
                    else
                    {
                        Worker?.ReportProgress(0, newFile);
                    }
                }
            }
            catch (UserCanceledException)
            {
                // Pass the user cancellation up the chain - don't just log and swallow it.
                throw;
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug(ex);
            }

            try
            {
                // Get folders in current folder.
                foreach (var subFolderInfo in currentFolder.GetDirectories())
                {
                    if (Worker != null && Worker.CancellationPending)
                    {
                        return false;
                    }

                    // Reparse points are skipped unless the cloud-folder check matches, so links
                    // and junctions are not followed, while matching cloud folders are still
                    // scanned.
                    if (subFolderInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) && !IsCloudFolder(backupSet, subFolderInfo.FullName))
                    {
                        continue;   // Symbolic link, Junction, etc.
                    }

                    var newSubFolder = new FileObject()
                    {
                        Parent = currentItem,
                        Name = subFolderInfo.Name,
                        IsFolder = true,
                        LastWriteTime = subFolderInfo.LastWriteTime
                    };
                    currentItem.Children.Add(newSubFolder);

                    // Recurse folder.
                    if (!ScanSourceFolder(newSubFolder, backupSet))
                        return false;
                }
            }
            catch (UserCanceledException)
            {
                // Pass the user cancellation up the chain - don't just log and swallow it.
                throw;
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug(ex);
            }

            return true;
        }

        /// <summary>
        /// Determines whether the given full path is excluded by settings.
        /// </summary>
        /// <param name="backupSet"></param>
        /// <param name="filePath">File path without max path prefix e.g., D:\Temp\File.txt or\\server\share\File.txt.</param>
        bool IsFileObjectExcluded(BackupSet backupSet, string filePath, string? targetPath = null)
        {
            if (filePath == null)
                return true;

            // Exclusion lists are compared against the plain path without the long-path prefix.
            filePath = FileOps.RemoveMaxPathPrefix(filePath);
            if (filePath == null)
                return false;

            // Global exclusions (path, wildcards) in backup settings.
            if (backupSet.BackupSettings.ExcludedFileObjects.Exists(filePath))
                return true;

            // CloudFolders exclusions from backup settings.
            if (backupSet.BackupSettings.CloudFolders.ExcludedFileObjects.Exists(filePath))
                return true;

            if (!string.IsNullOrEmpty(targetPath))
            {
                // An optional target path excludes everything beneath it through a "target\*"
                // wildcard match.
                if (StringEx.IsMatch(filePath, Path.Combine(targetPath, "*")))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the path, without its long-path prefix and with a trailing separator, matches
        /// the cloud-folder exclusion list in the settings.
        /// </summary>
        public static bool IsCloudFolder(BackupSet backupSet, string path)
        {
            var pathWithoutMaxPathPrefix = FileOps.RemoveMaxPathPrefix(path);
            if (pathWithoutMaxPathPrefix == null)
                return false;

            var pathWithoutMaxPathPrefixWithTrailingSlash = FileOps.AddMissingDirectorySeparator(pathWithoutMaxPathPrefix);
            if (pathWithoutMaxPathPrefixWithTrailingSlash == null)
                return false;

            return backupSet.BackupSettings.CloudFolders.ExcludedFileObjects.Exists(pathWithoutMaxPathPrefixWithTrailingSlash);
        }

        #endregion

        #region IBackupSource

        /// <summary>
        /// Built from SourceType and SourcePath, so the same path probed as File and then as Folder
        /// produces different IDs.
        /// </summary>
        public UniqueID UniqueID => UniqueID.GetUniqueIdentifier(SourceType.ToString(), SourcePath);

        #endregion
    }
}

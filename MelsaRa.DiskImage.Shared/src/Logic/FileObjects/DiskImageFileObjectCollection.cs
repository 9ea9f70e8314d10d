/*
 * Keeps the list of backup sources shown to the user and aggregates their selection, size and scan
 * state. Init rebuilds the list from settings when asked and starts scans. RunScan, CancelScan and
 * Rescan fan out to each item's own background scan. The add methods de-duplicate by path and
 * update an existing entry in place. Selections are saved and restored as sets of UniqueIDs. The
 * static removal methods act on the global list held by SharedGlobals.DiskImageControl rather than
 * on the instance they are called through.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.DiskControls.FileBackup;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Logic.FileObjects
{
    [Serializable]
    public class DiskImageFileObjectCollection : ObservableCollection<DiskImageFileObject>
    {
        #region Properties

        /// <summary>
        /// True when at least one source is selected and not currently scanning.
        /// </summary>
        public bool AnySelectedAndAnalysisCompleted
        {
            get
            {
                return this.Any(p => p.Selected == true && p.IsScanRunning == false);
            }
        }

        public bool IsScanning
        {
            get
            {
                // An enabled item counts as scanning from the moment ResetScanFinished clears its
                // flag until its worker completes, even before RunScan starts it.
                return this.Any(p => p.IsEnabled == true && p.IsScanFinished == false);
            }
        }

        /// <summary>
        /// Set on every Init or Rescan before scans start, and never cleared, so it stays true
        /// after a cancelled scan.
        /// </summary>
        [XmlIgnore]
        public bool DidAnyScanStart { get; private set; } = false;

        public bool? Selected
        {
            get
            {
                return this.AllChildrenSelected;
            }
            // Writing null also pushes null into every item, which gives an indeterminate state.
            set
            {
                for (int index = 0; index < this.Count; index++)
                {
                    this[index].Selected = value;
                }
            }
        }

        public int FilesCount
        {
            get
            {
                return this.Count(p => p.SourceType == DiskImageFileObject.Type.File && p.IsEnabled == true);
            }
        }

        public int FoldersCount
        {
            get
            {
                return this.Count(p => p.SourceType == DiskImageFileObject.Type.Folder && p.IsEnabled == true);
            }
        }

        /// <summary>
        /// Null items are ignored and the rest must agree. For example, [true, null, true] gives
        /// true, [true, false] gives null, and [null, null] gives null because no state is ever
        /// taken up.
        /// </summary>
        bool? AllChildrenSelected
        {
            get
            {
                // Empty lists should return false and not null.
                if (this.Count == 0)
                {
                    return false;
                }

                bool? currentState;
                currentState = null;
                for (int idx = 0; idx < this.Count; idx++)
                {
                    DiskImageFileObject currentElement = this[idx];

                    // Ignoring Items with null state.
                    if (!currentElement.Selected.HasValue)
                    {
                        continue;
                    }

                    if (!currentState.HasValue)
                    {
                        currentState = currentElement.Selected;
                    }
                    else if (currentState != currentElement.Selected)
                    {
                        return null;
                    }
                }

                return currentState;
            }
        }

        /// <summary>
        /// Sums FilesLength over selected items, with an unscanned (null) length counted as 0. For
        /// example, selected items of 100 and null and an unselected item of 50 give 100.
        /// </summary>
        public ulong SizeOfSelectedFileObjects
        {
            get
            {
                ulong size = 0;
                for (int index = 0; index < this.Count; index++)
                {
                    DiskImageFileObject element = this[index];  // May be null.
                    if (element != null)
                    {
                        if (element.Selected == true)
                        {
                            size += (ulong)element?.FilesLength.GetValueOrDefault();
                        }
                    }
                }
                return size;
            }
        }

        public List<string> VolumesWithSelectedFileObjects
        {
            get
            {
                List<string> volumes = new List<string>();
                for (int index = 0; index < this.Count; index++)
                {
                    DiskImageFileObject element = this[index];  // May be null.
                    if (element != null)
                    {
                        if (element.Selected == true && !string.IsNullOrEmpty(element.SourcePath))
                        {
                            // GetDirectoryRoot maps "C:\Users\a\Docs" to "C:\". Two selected
                            // sources on one drive add that root twice.
                            volumes.Add(Directory.GetDirectoryRoot(element.SourcePath));
                        }
                    }
                }
                return volumes;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Cancelling comes first so that old workers stop before the list is cleared or new scans
        /// start. A reused list keeps its items, and RunScan starts only those not yet finished.
        /// </summary>
        public void Init(BackupSet backupSet, Action<DiskImageFileObject>? scanCompletedCallback, bool cancelScans, bool clearDataContext)
        { 
            if (cancelScans)
            {
                CancelScan();
            }

            // Clear current scans and start new ones
            if (clearDataContext)
            {
                this.Clear();

                // Add default folders to backup if not hiding them
                if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
                {
                    AddUserDefinedFileObjectsToBackup(backupSet.BackupSettings);
                }
            }

            DidAnyScanStart = true;  // In case user cancels scan.
            RunScan(backupSet, scanCompletedCallback);
        }

        /// <summary>
        /// Entries from settings are added unselected. Each one is added only if it still exists on
        /// disk, because the add methods reject missing paths.
        /// </summary>
        void AddUserDefinedFileObjectsToBackup(BackupSettings settings)
        {
            // Add user defined folders and files.
            foreach (var fileFolder in settings.UserDefinedFoldersToBackup)
            {
                if (fileFolder != null)
                {
                    if (fileFolder.IsFolder)
                    {
                        // Skip the user profile root (e.g. C:\Users\User), which was previously included as a user-defined
                        // folder, but no longer.  Also avoids any old configurations referring to user profile root
                        // Also skip OneDrive folder if it's defined as a user defined folder
                        if (!DefaultBackupFolders.IsUserProfileRoot(fileFolder.Path) 
                            && !DefaultBackupFolders.IsOneDriveFolder(fileFolder.Path))
                        {
                            AddFolderToBackup(path: fileFolder.Path, 
                                isUserDefined: true, 
                                isSelected: false, 
                                includeSubfolders: true);
                        }
                    }
                    else if (fileFolder.IsFile)
                    {
                        AddFileToBackup(path: fileFolder.Path, isUserDefined: true, isSelected: false);
                    }
                }
            }
        }

        /// <summary>
        /// Every entry is treated as a folder, so an entry whose path is not an existing directory
        /// is skipped.
        /// </summary>
        public void AddRange(FileFolderObjectCollection fileFolderObjects, bool userDefined)
        {
            foreach (FileFolderObject item in fileFolderObjects)
            {
                AddFolderToBackup(path: item.Path, isUserDefined: userDefined, isSelected: false, includeSubfolders: true);
            }
        }

        /// <summary>
        /// Each folder of the library is added with the library's subfolder setting. It returns
        /// false only when the library lists no folders, and otherwise true even if some paths were
        /// skipped.
        /// </summary>
        public bool AddFolderToBackup(LibraryFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            if (folder.Folders == null)
            {
                return false;
            }

            foreach (string currentFolderPath in folder.Folders)
            {
                AddFolderToBackup(currentFolderPath, isUserDefined: false, isSelected: false, includeSubfolders: folder.IncludeSubfolders);
            }

            return true;
        }

        public bool AddFolderToBackup(string path, bool isUserDefined, bool isSelected = false, bool includeSubfolders = true)
        {
            if (string.IsNullOrEmpty(path) || !FileOps.DirectoryExists(path))
            {
                return false;
            }

            return _AddItemToBackup(isFolder: true, path, isSelected, isUserDefined, includeSubfolders);
        }

        public bool AddFileToBackup(string path, bool isUserDefined, bool isSelected = false)
        {
            if (string.IsNullOrEmpty(path) || !FileOps.Exists(path))
            {
                return false;
            }

            return _AddItemToBackup(isFolder: false, path, isSelected, isUserDefined, includeSubfolders: false);
        }

        /// <summary>
        /// De-duplication point for all add methods: a path already present updates that entry and
        /// re-enables it instead of adding a second one. The existing entry keeps its SourceType.
        /// </summary>
        bool _AddItemToBackup(bool isFolder, string path, bool isSelected, bool isUserDefined, bool includeSubfolders)
        {
            var existingItem = FindExistingFileObject(path);
            if (existingItem != null)
            {
                // Update current item with new values.
                existingItem.IsEnabled = true;
                existingItem.Selected = isSelected;
                existingItem.IsUserDefined = isUserDefined;
                existingItem.IncludeSubfolders = includeSubfolders;
            }
            else
            {
                // Add new item.
                DiskImageFileObject newItem = new DiskImageFileObject
                {
                    IsEnabled = true,
                    Selected = isSelected,
                    IsUserDefined = isUserDefined,
                    SourcePath = path,
                    SourceType = isFolder ? DiskImageFileObject.Type.Folder : DiskImageFileObject.Type.File,
                    IncludeSubfolders = includeSubfolders
                };

                Add(newItem);
            }

            return true;
        }

        /// <summary>
        /// Returns the first entry whose path matches. For folders, both sides get a trailing
        /// separator, so "C:\Data" and "C:\Data\" compare equal.
        /// </summary>
        public DiskImageFileObject? FindExistingFileObject(string path)
        {
            foreach (DiskImageFileObject diskImageFileObject in this)
            {
                if (diskImageFileObject.SourceType == DiskImageFileObject.Type.Folder)
                {
                    // Folder comparison, ignoring trailing directory separator(s), ignoring wildcards, ignoring case.
                    var folderPath1 = FileOps.AddMissingDirectorySeparator(diskImageFileObject.SourcePath);
                    var folderPath2 = FileOps.AddMissingDirectorySeparator(path);
                    if (StringEx.IsMatch(folderPath1, folderPath2))
                    {
                        // Found a matching folder.
                        return diskImageFileObject;
                    }
                }
                else
                {
                    // File comparison, ignoring wildcards, ignoring case.
                    if (StringEx.IsMatch(diskImageFileObject.SourcePath, path))
                    {
                        // Found a matching file.
                        return diskImageFileObject;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true once the library has a folder list, even if none of its paths were in the
        /// global list.
        /// </summary>
        public static bool RemoveFolderFromBackup(LibraryFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            if (folder.Folders == null)
            {
                return false;
            }

            foreach (string currentFolderPath in folder.Folders)
            {
                RemoveFolderFromBackup(currentFolderPath);
            }

            return true;
        }

        public static bool RemoveFolderFromBackup(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // The lookup and removal use the global list, not this instance.
            var foundObject = SharedGlobals.DiskImageControl.DiskImageFileObjectList.FindExistingFileObject(path);
            if (foundObject == null)
            {
                return false;
            }

            return RemoveJob(foundObject);
        }

        public static bool RemoveJob(DiskImageFileObject backupJob)
        {
            if (backupJob == null)
            {
                return false;
            }

            SharedGlobals.DiskImageControl.DiskImageFileObjectList.Remove(backupJob);

            return true;
        }

        /// <summary>
        /// Only enabled items that are neither running nor finished start a worker. A finished item
        /// is rescanned only after its finished flag is reset, as Rescan does.
        /// </summary>
        public void RunScan(BackupSet backupSet, Action<DiskImageFileObject>? scanCompletedCallback)
        {
            Internals.Log?.Info($"Scan started");

            foreach (DiskImageFileObject item in this)
            {
                if (item.IsEnabled == true && item.IsScanRunning == false && item.IsScanFinished == false)
                {
                    item.ResetChangedFiles();
                    item.ScanForChangedFiles(backupSet, scanCompletedCallback);
                }
            }
        }

        public void CancelScan()
        {
            Internals.Log?.Info($"Scan cancelled by user");

            foreach (DiskImageFileObject item in this)
            {
                item.CancelScan();
            }
        }

        /// <summary>
        /// Cancellation is only requested, so a worker still running keeps IsScanRunning true and
        /// RunScan skips it. Its reset finished flag becomes true again when that worker completes.
        /// </summary>
        public void Rescan(BackupSet backupSet, Action<DiskImageFileObject>? scanCompletedCallback)
        {
            CancelScan();

            foreach (DiskImageFileObject item in this)
            {
                item.ResetScanFinished();
            }

            DidAnyScanStart = true;  // In case user cancels scan.
            RunScan(backupSet, scanCompletedCallback);
        }

        #region SelectedFileObjects

        public SelectedFileObjectCollection SelectedFileObjects
        {
            get
            {
                SelectedFileObjectCollection output = new SelectedFileObjectCollection();
                for (int index = 0; index < this.Count; index++)
                {
                    DiskImageFileObject element = this[index];

                    // Only explicit true counts: items that are false or null are left out.
                    if (element.Selected == true)
                    {
                        output.Add(new SelectedFileObject(element.UniqueID));
                    }
                }
                return output;
            }
        }

        #endregion

        #region AllFilesAndFolders

        public FileFolderObjectCollection AllFilesAndFolders
        {
            get
            {
                FileFolderObjectCollection output = new FileFolderObjectCollection();
                for (int index = 0; index < this.Count; index++)
                {
                    DiskImageFileObject element = this[index];

                    output.Add(new FileFolderObject(element.SourcePath));
                }
                return output;
            }
        }

        #endregion

        #region LoadSelectedFileObjects

        public void LoadSelectedFileObjects(SelectedFileObjectCollection selectedFileObjects)
        {
            for (int index = 0; index < this.Count; index++)
            {
                DiskImageFileObject element = this[index];

                // Every item is cleared first, so any item whose ID is missing from the set, or
                // whose state was null, ends up false.
                element.Selected = false;
                if (selectedFileObjects.Contains(element.UniqueID))
                {
                    element.Selected = true;
                }
            }
        }

        #endregion

        #region GetSelectedFileObjects

        /// <summary>
        /// Returns null for a null input. Otherwise it builds a new collection that holds the same
        /// item objects whose IDs appear in the set, in list order.
        /// </summary>
        public DiskImageFileObjectCollection? GetSelectedFileObjects(SelectedFileObjectCollection selectedFileObjects)
        {
            if (selectedFileObjects == null)
            {
                return null;
            }

            DiskImageFileObjectCollection list = new DiskImageFileObjectCollection();

            for (int index = 0; index < this.Count; index++)
            {
                DiskImageFileObject element = this[index];

                if (selectedFileObjects.Contains(element.UniqueID))
                {
                    list.Add(element);
                }
            }

            return list;
        }

        #endregion

        #endregion
    }
}

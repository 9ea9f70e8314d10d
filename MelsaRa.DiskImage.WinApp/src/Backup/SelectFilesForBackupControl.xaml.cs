/*
 * Edits the list of files and folders to back up, held in the shared file object collection. The
 * constructor routes each picker event to a browse, edit, remove, refresh or cancel handler. Init
 * binds the picker to that collection and fills it from the backup set. Every add or remove ends
 * in UpdateScan, which re-initialises the collection without clearing it, writes the full list
 * into both the backup set's settings and the user's last file backup selection, and saves.
 * UpdateButtons syncs the wizard and picker state after every change and after each completed
 * scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.DiskControls.FileBackup;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Backup
{
    /// <summary>
    /// Interaction logic for SelectFilesForBackupControl.xaml
    /// </summary>
    public partial class SelectFilesForBackupControl : BaseFilesControl
    {
        // PRIVATE FIELDS
        private BackupSet BackupSet;
        /// <summary>
        /// Every operation here works on the shared collection through this property; no local list
        /// is kept.
        /// </summary>
        private DiskImageFileObjectCollection DIFOC => SharedGlobals.DiskImageControl.DiskImageFileObjectList;


        // PUBLIC INTERFACE
        public override bool IsNextEnabled() => DIFOC.AnySelectedAndAnalysisCompleted;
        /// <summary>
        /// With ReturnsToPlan false, Previous acts as Cancel.
        /// </summary>
        public override bool IsPreviousCancel() => !ReturnsToPlan;


        /// <summary>
        /// When set, Previous does not act as Cancel.
        /// </summary>
        public bool ReturnsToPlan { get; set; }


        public SelectFilesForBackupControl() : base()
        {
            InitializeComponent();

            Picker.AddFolderRequested += delegate { BrowseForFolder(null); };
            Picker.AddFilesRequested += delegate { BrowseForFiles(null); };
            Picker.EditRequested += delegate { ShowEditDialog(); };
            Picker.RemoveSelectedRequested += delegate { RemoveSelected(); };
            Picker.RemoveRequested += delegate (object s, BackupSourceEventArgs e)
            {
                // Only DiskImageFileObject sources can be removed here; any other source type is
                // ignored.
                if (e.Source is DiskImageFileObject fileObject) RemoveFileObjectAndUpdate(fileObject);
            };

            Picker.RefreshRequested += delegate { RefreshScan(); };
            Picker.CancelRequested += delegate { CancelRunningScan(); };
            Picker.SelectionChanged += delegate { UpdateButtons(); };
        }


        public void Init(BackupSet backupSet)
        {
            BackupSet = backupSet;

            Picker.ItemsSource = DIFOC;
            // Only this first Init clears the list and refills it from the settings. The later
            // call in UpdateScan keeps what the user added.
            DIFOC.Init(BackupSet, ScanCompletedCallback, cancelScans: true, clearDataContext: true);

            UpdateButtons();
        }


        /// <summary>
        /// Runs as each scan finishes, so Next can become enabled once a selected item's analysis
        /// is complete.
        /// </summary>
        private void ScanCompletedCallback(DiskImageFileObject diskImageFileObject)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            UpdateButtonsCallback?.Invoke();

            // Refresh is offered only when the list has at least one entry.
            Picker.CanRefresh = DIFOC.Count > 0;
            Picker.IsScanning = DIFOC.IsScanning;
            Picker.Refresh();
        }

        private void UpdateScan()
        {
            // Before Init no backup set exists, so nothing is rescanned or saved, but the buttons
            // are still updated.
            if (BackupSet != null)
            {
                DIFOC.Init(BackupSet, ScanCompletedCallback, cancelScans: true, clearDataContext: false);

                // The same full list is stored in the backup set and as the last user selection,
                // so a new backup starts from what was chosen here.
                BackupSet.BackupSettings.UserDefinedFoldersToBackup = DIFOC.AllFilesAndFolders.Clone();

                SharedConfig.UserSettings.LastFileBackupSelection = DIFOC.AllFilesAndFolders.Clone();
                SharedConfig.UserSettings.Save(false);
            }

            UpdateButtons();
        }


        private void ShowEditDialog()
        {
            if (Picker.SelectedSource is DiskImageFileObject fileObject)
            {
                if (fileObject.SourceType == DiskImageFileObject.Type.Folder)
                    BrowseForFolder(fileObject);
                else
                    BrowseForFiles(fileObject);
            }
        }

        private void RemoveSelected()
        {
            List<DiskImageFileObject> sources = Picker.SelectedSources.OfType<DiskImageFileObject>().ToList();
            // An empty selection returns without asking anything.
            if (sources.Count == 0) return;

            // One item gets the singular message. For three items the count 3 is formatted into
            // the plural message.
            string msg = (sources.Count == 1) ? DiskImageResources.FoldersControl_Remove_1Item_Msg :
                                                    string.Format(DiskImageResources.FoldersControl_Remove_nItems_Msg, sources.Count);

            if (MessageBoxEx.Show(msg, DiskImageResources.FoldersControl_Remove_Items_Title,
                                  System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // All chosen items are removed first, then UpdateScan runs once, so settings are
                // saved a single time.
                foreach (DiskImageFileObject fileObject in sources)
                    RemoveFileObject(fileObject);

                UpdateScan();
            }
        }

        private void RefreshScan()
        {
            // Without a backup set this returns early and does not even update the buttons.
            if (BackupSet == null) return;

            DIFOC.Rescan(BackupSet, ScanCompletedCallback);
            UpdateButtons();
        }

        private void CancelRunningScan()
        {
            DIFOC.CancelScan();
            UpdateButtons();
        }


        private void RemoveFileObject(DiskImageFileObject fileObject)
        {
            DIFOC.Remove(fileObject);
        }

        private void RemoveFileObjectAndUpdate(DiskImageFileObject fileObject)
        {
            RemoveFileObject(fileObject);
            UpdateScan();
        }

        private void BrowseForFiles(DiskImageFileObject fileObject)
        {
            // A null fileObject means adding. Otherwise the dialog starts at the edited entry's
            // path and the result replaces it.
            List<string> fileNames = FileDialogs.BrowseForFiles(fileObject?.SourcePath);
            // An empty list returns here. A null list passes this test (null < 1 is false) and is
            // skipped by the null check below.
            if (fileNames?.Count < 1) return;
            // Editing that yields the same single file changes nothing.
            if (fileNames?.Count == 1 && fileObject?.SourcePath == fileNames[0]) return;

            if (fileNames != null)
            {
                foreach (string fileName in fileNames)
                {
                    // A duplicate or a network path stops the whole loop. Files added earlier in
                    // this loop are kept and saved by the UpdateScan below.
                    if (DIFOC.FindExistingFileObject(fileName) != null)
                    {
                        MessageBoxEx.Show(string.Format(DiskImageResources.FoldersControl_Msg_AddFile_AlreadyExists, fileName),
                                          DiskImageResources.FoldersControl_Msg_AddFile_AlreadyExists_Title,
                                          MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    }
                    if (FileOps.IsNetworkPath(fileName) || FileOps.IsNetworkDrive(fileName))
                    {
                        MessageBoxEx.Show(string.Format(DiskImageResources.FoldersControl_Msg_AddFile_NetworkPath, fileName),
                                          DiskImageResources.FoldersControl_Msg_AddFile_NetworkPath_Title,
                                          MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    }
                    // The edited entry is removed only after the checks pass, so a rejected file
                    // leaves it in place.
                    if (!string.IsNullOrEmpty(fileObject?.SourcePath))
                        RemoveFileObject(fileObject);

                    DIFOC.AddFileToBackup(fileName, isUserDefined: true, isSelected: true);
                }

                // This runs even when the loop stopped on its first file, so the unchanged list is
                // still re-initialised and saved.
                UpdateScan();
            }
        }

        private void BrowseForFolder(DiskImageFileObject fileObject)
        {
            // When adding there is no entry, so the dialog gets an empty starting path.
            string path = FileDialogs.BrowseForFolder(fileObject?.SourcePath ?? string.Empty);
            if (string.IsNullOrEmpty(path)) return;
            // Picking the folder already being edited changes nothing.
            if (fileObject?.SourcePath == path) return;

            // The duplicate and network checks come before any removal, so a rejected folder
            // leaves the edited entry untouched.
            if (DIFOC.FindExistingFileObject(path) != null)
            {
                MessageBoxEx.Show(string.Format(DiskImageResources.FoldersControl_Msg_AddFolder_AlreadyExists, path),
                                  DiskImageResources.FoldersControl_Msg_AddFolder_AlreadyExists_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (FileOps.IsNetworkPath(path) || FileOps.IsNetworkDrive(path))
            {
                MessageBoxEx.Show(string.Format(DiskImageResources.FoldersControl_Msg_AddFolder_NetworkPath, path),
                                  DiskImageResources.FoldersControl_Msg_AddFolder_NetworkPath_Title,
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only edit mode with a non-empty path removes the old entry before the new folder is
            // added.
            if (!string.IsNullOrEmpty(fileObject?.SourcePath))
                RemoveFileObject(fileObject);

            DIFOC.AddFolderToBackup(path, isUserDefined: true, isSelected: true);
            UpdateScan();
        }
    }
}

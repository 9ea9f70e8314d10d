/*
 * Builds the summary step of the restore wizard. Update stores the chosen backup file, backup set
 * and restore kind. For drive or PC restores it shows the partition layout, and for file restores
 * it shows a destination-folder picker; it can also list sources that will not be restored. For
 * file restores the picker's drive list is built on a worker task and handed over when ready.
 * Choosing a drive, or changing the folder-naming settings, rebuilds the path through
 * RestoreFolderScheme and refreshes the space status before the host re-checks IsNextEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.DiskImage.WinApp.UI.Restore
{
    /// <summary>
    /// Interaction logic for SummaryRestoreControl.xaml
    /// </summary>
    public partial class SummaryRestoreControl : BaseControl
    {
        /// <summary>
        /// Stays null until Update runs, and then neither IsRestoreDrives nor IsRestoreFiles is
        /// true. Because this field has the same name as its enum type, the enum values are written
        /// with the ManageBackups prefix.
        /// </summary>
        private BackupSetEventEnum? BackupSetEventEnum;

        public string TargetFolderName { get { return this.SelectRestoreTargetControl.Path; } }

        public override bool IsFinishVisible()
        {
            return true;
        }

        public override bool IsNextEnabled()
        {
            // A null SelectedBackupFile skips the password gate. If any parent backup is
            // encrypted, a missing set or a set without a restore password keeps Next disabled.
            if (SelectedBackupFile?.IsAnyParentBackupEncrypted == true)
            {
                if (BackupSet?.HasRestorePassword != true)
                {
                    return false;
                }
            }

            // restoring files also needs a valid, non-blocked destination folder
            return !IsRestoreFiles || (this.SelectRestoreTargetControl.IsValid && this.SelectRestoreTargetControl.IsSpaceSufficient);
        }

        private BackupSet      BackupSet         { get; set; }
        private BackupFile     SelectedBackupFile   { get; set; }

        /// <summary>
        /// A whole-PC restore counts as a drive restore, so it also shows the partition grid.
        /// </summary>
        private bool IsRestoreDrives => BackupSetEventEnum == ManageBackups.BackupSetEventEnum.RestoreDrives ||
                                        BackupSetEventEnum == ManageBackups.BackupSetEventEnum.RestorePC;
        private bool IsRestoreFiles  => BackupSetEventEnum == ManageBackups.BackupSetEventEnum.RestoreFiles;

        public SummaryRestoreControl()
        {
            InitializeComponent();

            // the mode / file-naming-template settings moved into the Settings dialog; this
            // button simply opens it (no inline toggles any more)
            SelectRestoreTargetControl.ManageFileNameTemplatesRequested += (_, _) => ManageFolderScheme();

            // restore: Browse folder is for picking out; default drive options come from the
            // dialog (and are refreshed asynchronously when Summary appears)
            SelectRestoreTargetControl.Kind = SelectTargetFileControl.TargetKind.Restore;
            // Lets the picker ask the hosting wizard to re-evaluate its buttons after the user
            // edits the path.
            SelectRestoreTargetControl.UpdateButtonsCallback = UpdateButtons;
            // A null current path is passed to the folder dialog as an empty string.
            SelectRestoreTargetControl.BrowseForFolderHandler = current =>
                FileDialogs.BrowseForFolder(current ?? string.Empty);

            // picking a default drive re-derives the ready-to-use folder and refreshes
            // the 'Not enough space' status
            SelectRestoreTargetControl.DestinationChosen += OnRestoreDestinationChosen;
        }

        private void UpdateButtons()
        {
            UpdateButtonsCallback?.Invoke();
        }

        private void OnRestoreDestinationChosen(object sender, string folder)
        {
            // An empty choice is ignored, so the existing path stays as it was.
            if (string.IsNullOrEmpty(folder)) { return; }

            // Builds the generated folder under the chosen drive root. UpdateStatus then re-checks
            // the new path's free space before the buttons are re-evaluated.
            SelectRestoreTargetControl.Path = RestoreFolderScheme.BuildFolderIn(folder);
            SelectRestoreTargetControl.UpdateStatus();
            UpdateButtons();
        }

        private void ManageFolderScheme()
        {
            string current = SelectRestoreTargetControl.Path;
            // Checked against the path as it stood before the Settings dialog opens.
            bool  wasGenerated = RestoreFolderScheme.IsGeneratedFolder(current);

            // the mode setting, the template and the preview all live in the Settings dialog now
            if (MainWindow.Instance?.OpenSettingsDialog("restore.foldernames", Window.GetWindow(this)) != true) { return; }

            // Built after the dialog closes, so it follows the settings just saved. A cancelled
            // dialog has already returned with the path untouched.
            string defaultPath = RestoreFolderScheme.BuildDefaultFolder();
            // A hand-typed path is left alone; only a generated folder is rebuilt.
            if (!wasGenerated) { return; }

            // keep the chosen drive if one is evident (mode switched / template changed on
            // another backup); fall back to the library for a plain manual path
            string root = SafePathRoot(current);
            // Example: current "D:\Restore\..." has root "D:\". If the default lies on "C:\", the
            // folder is rebuilt under D:\. If the current path is also on C:\, or has no root, the
            // default path is used.
            string defaultRoot = SafePathRoot(defaultPath);

            this.SelectRestoreTargetControl.Path =
                string.IsNullOrEmpty(root) || string.Equals(root, defaultRoot, StringComparison.OrdinalIgnoreCase)
                    ? defaultPath
                    : RestoreFolderScheme.BuildFolderIn(root);

            this.SelectRestoreTargetControl.UpdateStatus();
            UpdateButtons();
        }

        /// <summary>
        /// Runs the drive scan on a thread-pool task so the UI thread is not blocked. The await
        /// resumes on the UI thread before SetDestinations runs. Any failure becomes an empty list,
        /// so the picker is still set and the folder can still be browsed.
        /// </summary>
        private async void UpdateRestoreTargetOptions()
        {
            List<SelectTargetFileControl.DestinationOption> options;
            try { options = await Task.Run(BuildRestoreTargetOptions); }
            catch { options = new List<SelectTargetFileControl.DestinationOption>(); }

            SelectRestoreTargetControl.SetDestinations(options);
        }

        /// <summary>
        /// Returns null for a null or empty path, and also when GetPathRoot throws. Example:
        /// "D:\Restore\Set1" gives "D:\".
        /// </summary>
        private static string SafePathRoot(string path)
        {
            try { return string.IsNullOrEmpty(path) ? null : System.IO.Path.GetPathRoot(path); }
            catch { return null; }
        }

        // ready/online fixed or removable drives (X: excluded in fortress mode), roomiest
        // first, each with volume label and total/free capacity
        private static List<SelectTargetFileControl.DestinationOption> BuildRestoreTargetOptions()
        {
            // If an exception occurs partway through, the drives added before it are kept.
            // OrderByDescending reads every drive's free space before yielding the first one, so a
            // failure there leaves the list empty.
            var options = new List<SelectTargetFileControl.DestinationOption>();
            try
            {
                foreach (var drive in System.IO.DriveInfo.GetDrives()
                             .Where(drive =>
                             {
                                 // Readiness is tested first because DriveInfo throws when a label
                                 // or size is read from a drive that is not ready.
                                 if (!drive.IsReady) { return false; }
                                 if (drive.DriveType != System.IO.DriveType.Fixed &&
                                     drive.DriveType != System.IO.DriveType.Removable) { return false; }

                                 // When fortress mode is on, the X: drive is never offered as a
                                 // destination.
                                 return !(SharedConfig.IsFortressMode &&
                                          drive.Name.StartsWith("X:", StringComparison.OrdinalIgnoreCase));
                             })
                             .OrderByDescending(drive => drive.AvailableFreeSpace))
                {
                    string root  = drive.Name;
                    // Example: root "E:\" with label "Data" gives the text "Data (E:)". With no
                    // label the text is "E: (E:)".
                    string label = string.IsNullOrEmpty(drive.VolumeLabel) ? root.TrimEnd('\\') : drive.VolumeLabel;
                    options.Add(new SelectTargetFileControl.DestinationOption(
                        label + " (" + root.TrimEnd('\\') + ")", root, drive.TotalSize,
                        drive.AvailableFreeSpace, true));
                }
            }
            catch
            {
                // no destinations listed; the folder can still be browsed
            }
            return options;
        }

        /// <summary>
        /// Stores the selection before changing any visibility, because IsRestoreDrives,
        /// IsRestoreFiles and UpdateTitle all read the stored restore kind.
        /// </summary>
        public void Update(BackupFile selectedBackupFile, BackupSet backupSet, string folderName, ulong minimumSpaceRequired, BackupSetEventEnum backupSetEventEnum, DiskImagePartitionCollectionViewModel diskImagePartitionViewModels, List<string> sourcesNotRestored = null)
        {
            SelectedBackupFile   = selectedBackupFile;
            BackupSet            = backupSet;
            BackupSetEventEnum  = backupSetEventEnum;

            // The partition grid appears only for drive or PC restores that received a view model;
            // every other case collapses it.
            if (IsRestoreDrives && diskImagePartitionViewModels != null)
            {
                DiskImagePartitionControl.Init(diskImagePartitionViewModels, false);
                DiskImagePartitionControl.Visibility = Visibility.Visible;
            }
            else
            {
                DiskImagePartitionControl.Visibility = Visibility.Collapsed;
            }

            // show sources the backup contains but no chosen target exists for
            if (sourcesNotRestored?.Count > 0)
            {
                // Example: the sources "C:" and "D:" are shown as "C:, D:". A null or empty list
                // hides the panel.
                NotRestoredList.Text = string.Join(", ", sourcesNotRestored);
                NotRestoredPanel.Visibility = Visibility.Visible;
            }
            else
            {
                NotRestoredPanel.Visibility = Visibility.Collapsed;
            }

            if (IsRestoreFiles)
            {
                // A null folder name becomes an empty path. The drive list arrives later from
                // UpdateRestoreTargetOptions, so Update returns before the destinations are filled
                // in.
                SelectRestoreTargetControl.Init(folderName ?? string.Empty, minimumSpaceRequired);

                // default destinations list drive roots only; the backup's own folder
                // is offered as the pre-filled, editable option
                UpdateRestoreTargetOptions();

                FileBackupRestoreInfo.Visibility = Visibility.Visible;
            }
            else
            {
                FileBackupRestoreInfo.Visibility = Visibility.Collapsed;
            }

            UpdateTitle();
        }

        private void UpdateTitle()
        {
            // With no restore kind, or a kind not listed below, the title and explanation keep
            // their previous values.
            if (BackupSetEventEnum.HasValue)
            {
                switch (BackupSetEventEnum)
                {
                    case ManageBackups.BackupSetEventEnum.RestorePC:
                        {
                            Title       = DiskImage.Resources.Properties.Resources.SummaryRestoreControl_Computer_Title;
                            Explanation = DiskImage.Resources.Properties.Resources.SummaryRestoreControl_Computer_Explanation;
                            break;
                        }
                    case ManageBackups.BackupSetEventEnum.RestoreDrives:
                        {
                            Title       = DiskImage.Resources.Properties.Resources.SummaryRestoreControl_Drives_Title;
                            Explanation = DiskImage.Resources.Properties.Resources.SummaryRestoreControl_Drives_Explanation;
                            break;
                        }
                    case ManageBackups.BackupSetEventEnum.RestoreFiles:
                        {
                            Title       = DiskImage.Resources.Properties.Resources.SummaryRestoreControl_Files_Title;
                            Explanation = DiskImage.Resources.Properties.Resources.SummaryRestoreControl_Files_Explanation;
                            break;
                        }
                }
            }
        }
    }
}

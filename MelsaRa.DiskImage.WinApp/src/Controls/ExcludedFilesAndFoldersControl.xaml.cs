/*
 * Lets the user edit a list of excluded paths shown in a data grid. The Add, Edit, Remove and
 * Reset handlers change the shared FileFolderList, set HasChanged and then call Update. Update
 * re-syncs the buttons with the selection, shows or hides the virtual-disk warning and re-applies
 * the grid filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.WinApp.UI.Settings.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    public partial class ExcludedFilesAndFoldersControl : UserControl
    {
        /// <summary>
        /// Becomes true after any confirmed change and is never cleared by this control, so it
        /// stays true for the control's lifetime once set.
        /// </summary>
        public bool HasChanged { get; private set; }
        public FileFolderObjectCollection FileFolderList { get; set; } = [];

        public ExcludedFilesAndFoldersControl()
        {
            InitializeComponent();
            // The grid is bound to whichever collection FileFolderList holds when the constructor
            // runs.
            ExcludedFoldersDataGrid.ItemsSource = FileFolderList;
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            // A null argument opens the dialog for a new entry; nothing is added unless the dialog
            // returns true with a non-null path.
            var dialog = new EditDialog(null);
            if (dialog.ShowDialog() == true && dialog.Path != null)
            {
                FileFolderList.Add(new FileFolderObject(dialog.Path));
                HasChanged = true;
                Update();
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e) => ShowEditDialog();

        private void ShowEditDialog()
        {
            // Only the grid's SelectedItem is edited, so with several rows selected just one of
            // them is changed.
            if (ExcludedFoldersDataGrid.SelectedItem is FileFolderObject selectedFileFolder)
            {
                var dialog = new EditDialog(selectedFileFolder);
                // The path is written back only if it actually differs, so confirming an unchanged
                // path leaves HasChanged as it was.
                if (dialog.ShowDialog() == true && dialog.Path != null && selectedFileFolder.Path != dialog.Path)
                {
                    selectedFileFolder.Path = dialog.Path;
                    HasChanged = true;
                    Update();
                }
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Exactly one selected row shows the singular message; any other count is formatted
            // into the plural message, e.g. 3 selected gives that text with 3 filled in.
            if (MessageBoxEx.Show(ExcludedFoldersDataGrid.SelectedItems.Count == 1
                                     ? Remove_1Item_Msg
                                     : string.Format(Remove_nItems_Msg, ExcludedFoldersDataGrid.SelectedItems.Count),
                                 Remove_Items_Title,
                                 MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The selection is copied first because removing entries from the bound collection
                // changes SelectedItems during the loop.
                foreach (var fileFolder in ExcludedFoldersDataGrid.SelectedItems.Cast<FileFolderObject>().ToList())
                {
                    if (fileFolder.Path != null)
                        FileFolderList.RemoveFolder(fileFolder.Path);
                }
                // Set even when every selected entry had a null path and nothing was removed.
                HasChanged = true;
                Update();
            }
        }

        private void ExcludedFoldersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFoldersButtons();
        }

        /// <summary>
        /// Public so a caller that fills FileFolderList from outside can bring the buttons, the
        /// warning and the filter up to date.
        /// </summary>
        public void Update()
        {
            UpdateFoldersButtons();
            UpdateVirtualDiskWarning();
            ExcludedFoldersDataGrid.RefreshFilter();
        }

        private void UpdateVirtualDiskWarning()
        {
            // When VirtualDiskExclusionRules.FindIn returns entries, they are joined with commas
            // into the warning text; an empty result hides the warning.
            var offenders = VirtualDiskExclusionRules.FindIn(FileFolderList);
            if (offenders.Count == 0)
            {
                VirtualDiskWarning.Visibility = Visibility.Collapsed;
                return;
            }

            VirtualDiskWarningText.Text = string.Format(ExcludedFolders_VirtualDiskWarning, string.Join(", ", offenders));
            VirtualDiskWarning.Visibility = Visibility.Visible;
        }

        private void UpdateFoldersButtons()
        {
            // Edit and Remove need at least one selected row, while AddFolder stays enabled
            // whatever the selection.
            long selectedItemsCount = ExcludedFoldersDataGrid.SelectedItems.Count;
            Edit.IsEnabled = selectedItemsCount >= 1;
            Remove.IsEnabled = selectedItemsCount >= 1;
            AddFolder.IsEnabled = true;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxEx.Show(ExcludedFolders_Reset_Msg,
                                  ExcludedFolders_Reset_Title,
                                  MessageBoxButton.YesNo,
                                  MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Clearing before AddRange makes Reset replace the user's entries entirely with
                // BackupSettings.DefaultExcludedFolders instead of merging them.
                FileFolderList.Clear();
                FileFolderList.AddRange(BackupSettings.DefaultExcludedFolders);
                HasChanged = true;
                Update();
            }
        }

        /// <summary>
        /// A double-click follows the same path as the Edit button, including its check for a
        /// selected row.
        /// </summary>
        private void ExcludedFoldersDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ShowEditDialog();
    }
}

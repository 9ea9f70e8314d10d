/*
 * Lists the backup files of a BackupFileCollectionViewModel DataContext in a data grid and hides
 * deleted backups unless the "show deleted" checkbox is both enabled and checked. The host passes
 * its callbacks through Init, and selection changes, clicks and filter refreshes all go through
 * Update, which calls the host's button callback and switches between the grid and an empty
 * placeholder. An info panel shows the highest-priority condition of the collection. The main
 * window's status bar receives the total and selected counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MelsaRa.DiskImage.Shared;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Controls;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Controls
{
    /// <summary>
    /// Interaction logic for ImageListControl.xaml
    /// </summary>
    public partial class ImageListControl : BaseFilesControl
    {
        #region Initialize
        public bool IsOnlyOneBackupSelected
        {
            get { return SelectedCount == 1; }
        }

        public int SelectedCount
        {
            get
            {
                return DataGrid.SelectedItems?.Count ?? 0;
            }
        }

        /// <summary>
        /// Counts only selected items whose DeletionReason is NotDeleted. OfType skips items that
        /// are not BackupFileViewModel, and the result is 0 when SelectedItems is null.
        /// </summary>
        public int SelectedCountWithExistingFiles
        {
            get
            {
                return DataGrid.SelectedItems?.OfType<BackupFileViewModel>().Where(i => i.BackupFile.DeletionReason == BackupFile.DeletionReasonType.NotDeleted).Count() ?? 0;
            }
        }

        public BackupFileViewModel SelectedItem
        {
            get
            {
                return DataGrid.SelectedItem as BackupFileViewModel;
            }
        }

        /// <summary>
        /// All three callbacks are null until Init runs, and every call site uses ?.Invoke, so
        /// events that arrive before Init do nothing.
        /// </summary>
        Action DoubleClickCallback { get; set; }
        Action UpdateButtonsCallback2 { get; set; }
        Action<bool> NoItemsFoundCallback { get; set; }

        public ImageListControl()
        {
            InitializeComponent();
            // Hands the grid to the base class member, so that Init can attach the filter callback
            // to it.
            SortKeepingDataGrid = DataGrid;
        }

        public void Init(Action doubleClickCallback, Action updateButtonsCallback, Func<object, bool> filterItemCallback, Action<bool> noItemsFoundCallback)
        {
            DoubleClickCallback = doubleClickCallback;
            UpdateButtonsCallback2 = updateButtonsCallback;
            SortKeepingDataGrid?.FilterItemCallback = filterItemCallback;
            NoItemsFoundCallback = noItemsFoundCallback;

            // UpdateInfoPanelControl must run before the check below. It enables the deleted-files
            // checkbox whenever a file was deleted, and GetFileObjectCollection ignores the
            // checkbox while it is disabled.
            Update();
            UpdateInfoPanelControl();

            // When at least one file was deleted and SizeOfBackups is 0, the checkbox is checked
            // and the DataContext is applied again, so the deleted entries are not filtered out.
            if (DataContext is BackupFileCollectionViewModel && (DataContext as BackupFileCollectionViewModel)?.AtLeastOneFileWasDeleted == true && (DataContext as BackupFileCollectionViewModel)?.SizeOfBackups == 0)
            {
                ShowDeletedBackupFiles.IsChecked = true;
                UpdateDataContext();
            }
        }

        /// <summary>
        /// Scans the grid items in order and selects the first one with a matching ID. If nothing
        /// matches, the selection is left unchanged. Every item is cast to BackupFileViewModel.
        /// </summary>
        public void SelectItem(Guid backupFileID)
        {
            foreach (BackupFileViewModel item in DataGrid.Items)
            {
                if (item.BackupFile.ID == backupFileID)
                {
                    DataGrid.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Conditions are tested in priority order and the first match wins: Error is red; offline,
        /// missing and Warning are orange; relocated and deleted are blue. For example, a
        /// collection with one offline file and one relocated file shows the orange offline
        /// warning. If the DataContext is another type, every test fails and the panel collapses.
        /// </summary>
        private void UpdateInfoPanelControl()
        {
            if (DataContext is BackupFileCollectionViewModel && (DataContext as BackupFileCollectionViewModel)?.WorstFileStatus == StatusEnum.Error)
            {
                InfoPanelControl.Status = InfoPanelStatus.Red;
                InfoPanelControl.Text = MelsaRa.DiskImage.Resources.Properties.Resources.BackupListControl_Backup_Error;
                InfoPanelControl.Visibility = Visibility.Visible;
            }
            else if ((DataContext as BackupFileCollectionViewModel)?.AtLeastOneFileIsOffline == true)
            {
                InfoPanelControl.Status = InfoPanelStatus.Orange;
                InfoPanelControl.Text = MelsaRa.DiskImage.Resources.Properties.Resources.BackupListControl_Backup_Warning;
                InfoPanelControl.Visibility = Visibility.Visible;
            }
            else if ((DataContext as BackupFileCollectionViewModel)?.AtLeastOneFileIsMissing == true)
            {
                InfoPanelControl.Status = InfoPanelStatus.Orange;
                InfoPanelControl.Text = MelsaRa.DiskImage.Resources.Properties.Resources.BackupListControl_Backup_FileDeleted;
                InfoPanelControl.Visibility = Visibility.Visible;
            }
            else if (DataContext is BackupFileCollectionViewModel && (DataContext as BackupFileCollectionViewModel)?.WorstFileStatus == StatusEnum.Warning)
            {
                InfoPanelControl.Status = InfoPanelStatus.Orange;
                InfoPanelControl.Text = MelsaRa.DiskImage.Resources.Properties.Resources.BackupListControl_Backup_Warning;
                InfoPanelControl.Visibility = Visibility.Visible;
            }
            else if ((DataContext as BackupFileCollectionViewModel)?.AtLeastOneFileWasRelocated == true)
            {
                InfoPanelControl.Status = InfoPanelStatus.Blue;
                InfoPanelControl.Text = MelsaRa.DiskImage.Resources.Properties.Resources.BackupListControl_Backup_Relocated;
                InfoPanelControl.Visibility = Visibility.Visible;
            }
            else if ((DataContext as BackupFileCollectionViewModel)?.AtLeastOneFileWasDeleted == true)
            {
                InfoPanelControl.Status = InfoPanelStatus.Blue;
                InfoPanelControl.Text = MelsaRa.DiskImage.Resources.Properties.Resources.BackupListControl_Backup_FileDeleted;
                InfoPanelControl.Visibility = Visibility.Visible;
            }
            else
            {
                InfoPanelControl.Visibility = Visibility.Collapsed;
            }

            // The checkbox is only visible and enabled when some file was deleted. Otherwise it
            // stays hidden, and GetFileObjectCollection treats it as unchecked.
            if ((DataContext as BackupFileCollectionViewModel)?.AtLeastOneFileWasDeleted == true)
            {
                ShowDeletedBackupFiles.IsEnabled = true;
                ShowDeletedBackupFiles.Visibility = Visibility.Visible;
            }
            else
            {
                ShowDeletedBackupFiles.IsEnabled = false;
                ShowDeletedBackupFiles.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        protected void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DoubleClickCallback?.Invoke();
            // Marks the event handled so the double-click does not bubble further after the host
            // callback.
            e.Handled = true;
        }

        /// <summary>
        /// Other collection types pass through unchanged. For the view model, the Where returns a
        /// lazily filtered sequence of non-deleted files unless the checkbox is enabled and
        /// checked.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            if (!(fileObjectCollection is BackupFileCollectionViewModel))
                return fileObjectCollection;

            // if button is disabled or not ckecked > show only backups that aren't deleted
            if (!this.ShowDeletedBackupFiles.IsEnabled || this.ShowDeletedBackupFiles.IsChecked != true)
                return (fileObjectCollection as BackupFileCollectionViewModel).Where(p => p.BackupFile.DeletionReason == BackupFile.DeletionReasonType.NotDeleted);
            else
                return fileObjectCollection;
        }

        private void UpdateButtons()
        {
            UpdateButtonsCallback2?.Invoke();
            // The placeholder is refreshed after the host callback, on every Update.
            UpdatePlaceholder();
        }

        public override void RefreshFilter()
        {
            base.RefreshFilter();
            // Filtering can change the number of visible rows, so the buttons and placeholder are
            // refreshed after the base filter.
            Update();
        }

        #region Data source

        public override void UpdateDataContext()
        {
            // Any DataContext that is not a BackupFileCollectionViewModel is ignored without
            // changes.
            if (DataContext == null || !(DataContext is BackupFileCollectionViewModel))
                return;

            SetItemSource(DataContext as BackupFileCollectionViewModel);
            Update();
            UpdateStatusBar();
        }
        #endregion

        #region Other

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion

        private void UpdatePlaceholder()
        {
            // Counts the items the grid currently shows, so a filter that hides every row also
            // brings up the empty placeholder. The callback receives true when rows exist.
            bool backupExists = DataGrid.Items.Count > 0;
            NoItemsFoundCallback?.Invoke(backupExists);
            // Hidden keeps each grid's layout space while swapping which one is visible.
            RestoreControlGrid.Visibility = backupExists ? Visibility.Visible : Visibility.Hidden;
            RestoreControlGrid_Empty.Visibility = backupExists ? Visibility.Hidden : Visibility.Visible;
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Update();
            UpdateStatusBar();
        }

        private void ShowDeletedBackupFiles_Click(object sender, RoutedEventArgs e)
        {
            // Re-applies the DataContext so the new checkbox state decides which files are listed.
            UpdateDataContext();
        }

        public override void Update()
        {
            UpdateButtons();
        }

        private void UpdateStatusBar()
        {
            var selected = GetSelected();
            // Sends the collection's DisplayCount and, only when something is selected, the
            // selection's DisplayCount, otherwise null. DataContext is cast directly to
            // BackupFileCollectionViewModel.
            MainWindow.Instance?.UpdateBackupStats(((BackupFileCollectionViewModel)DataContext).DisplayCount, selected.Count > 0 ? selected.DisplayCount : null);
        }

        /// <summary>
        /// Builds a new collection of the selected items in selection order. It is empty when
        /// nothing is selected or SelectedItems is null.
        /// </summary>
        public BackupFileCollectionViewModel GetSelected()
        {
            var collection = new BackupFileCollectionViewModel();
            if (DataGrid.SelectedItems != null)
            {
                foreach (BackupFileViewModel item in DataGrid.SelectedItems)
                {
                    collection.Add(item);
                }
            }
            return collection;
        }

        private void DataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A left-button release refreshes only when the current selected item is a
            // BackupFileViewModel.
            if (DataGrid.SelectedItem is BackupFileViewModel)
                Update();
        }
    }


}

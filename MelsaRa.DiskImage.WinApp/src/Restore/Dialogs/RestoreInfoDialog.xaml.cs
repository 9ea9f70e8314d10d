/*
 * Shows the details of one backup, or of a standalone report, in a tabbed window: a summary tab
 * plus detail tabs for volume content, parent backups and the raw report text. The backup
 * constructor builds the detail tabs from the backup file view model and loads the summary from
 * that backup's report. The report-only constructor hides the content and parent tabs and picks
 * the title from the report's operation class. LoadSummary builds a ReportSummaryViewModel, hands
 * it to SummaryControl, and then starts an asynchronous load of protected items that updates the
 * same control later. Copy to clipboard turns the selected tab's DataGrid back into tab-separated
 * text by reading properties of the row objects through reflection.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Restore.Controls;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs
{
    public partial class RestoreInfoDialog : Window
    {
        /// <summary>
        /// Backup shown in this dialog. It is null when a report-only constructor is called without
        /// one, and OpenTargetFolder_Click checks for that.
        /// </summary>
        private BackupFileViewModel BackupFileViewModel;
        /// <summary>
        /// Set only by the report constructors. When it is non-null, the save, open and delete
        /// report buttons are shown and their handlers act; otherwise those handlers do nothing.
        /// </summary>
        private ReportFileViewModel _reportFileVM;
        /// <summary>
        /// Assigned by LoadSummary. It stays null when there is neither a report nor a backup, so
        /// the summary button handlers test it first.
        /// </summary>
        private ReportSummaryViewModel _summaryVM;
        /// <summary>
        /// Assigned only in InitDetailTabs, so it is null on the report-only path. That disables
        /// OpenParentBackupDialog and makes the summary fall back to a null set.
        /// </summary>
        private BackupSet _backupSet;

        /// <summary>True if the user deleted the loaded report.</summary>
        public bool ReportWasDeleted { get; private set; }

        /// <summary>
        /// The backupFileVM argument must not be null, since it is dereferenced at once.
        /// InitDetailTabs runs before LoadSummary so that _backupSet is already set when the
        /// summary falls back to building from the backup.
        /// </summary>
        public RestoreInfoDialog(BackupSet backupSet, BackupFileViewModel backupFileVM, bool onlyOneWindow)
        {
            // Named elements such as OpenTargetFolder exist only after InitializeComponent, so
            // this must come first.
            InitializeComponent();
            InitWindow(onlyOneWindow);
            BackupFileViewModel = backupFileVM;
            // The open-folder button is collapsed and disabled in fortress mode or when the backup
            // file is missing from disk.
            if (SharedConfig.IsFortressMode || !backupFileVM.BackupFile.FileExists)
            {
                OpenTargetFolder.Visibility = Visibility.Collapsed;
                OpenTargetFolder.IsEnabled = false;
            }
            InitDetailTabs(backupSet, backupFileVM);
            // If the backup has no report, this is null and LoadSummary builds the summary from
            // the backup view model and set instead.
            LoadSummary(backupFileVM.BackupFile.Report, backupFileVM, null);
        }

        /// <summary>
        /// Report with no backup and no report view model, so the report action buttons stay
        /// hidden.
        /// </summary>
        public RestoreInfoDialog(ReportFile reportFile, bool onlyOneWindow)
            : this(reportFile, null, null, onlyOneWindow)
        {
        }

        /// <summary>
        /// Report with a backup but no report view model, so the folder button can appear but the
        /// report buttons cannot.
        /// </summary>
        public RestoreInfoDialog(ReportFile reportFile, BackupFileViewModel backupFileVM, bool onlyOneWindow)
            : this(reportFile, backupFileVM, null, onlyOneWindow)
        {
        }

        /// <summary>
        /// Report-only constructor. The backupFileVM and reportFileVM arguments may be null. The
        /// showDelete flag matters only when a report view model is given.
        /// </summary>
        public RestoreInfoDialog(ReportFile reportFile, BackupFileViewModel backupFileVM, ReportFileViewModel reportFileVM, bool onlyOneWindow, bool showDelete = true)
        {
            InitializeComponent();
            InitWindow(onlyOneWindow);
            BackupFileViewModel = backupFileVM;
            _reportFileVM = reportFileVM;
            // Here backupFileVM can be null, so that test comes before the FileExists dereference.
            if (SharedConfig.IsFortressMode || backupFileVM == null || !backupFileVM.BackupFile.FileExists)
            {
                OpenTargetFolder.Visibility = Visibility.Collapsed;
                OpenTargetFolder.IsEnabled = false;
            }

            // The save, open and delete buttons are made visible only together with a report view
            // model, because their handlers need _reportFileVM.
            if (_reportFileVM != null)
            {
                SaveReportAsButton.Visibility = Visibility.Visible;
                OpenReportButton.Visibility = Visibility.Visible;
                DeleteReportButton.Visibility = showDelete ? Visibility.Visible : Visibility.Collapsed;
            }

            InitReportOnlyTabs(reportFile);
            // Restore and Clone reports get their own titles; any other operation class gets the
            // generic report title.
            Title = reportFile.OperationClass switch
            {
                ReportOperationClass.Restore => DiskImageResources.RestoreInfoDialog_ReportOnly_Title_Restore,
                ReportOperationClass.Clone => DiskImageResources.RestoreInfoDialog_ReportOnly_Title_Clone,
                _ => DiskImageResources.RestoreInfoDialog_ReportOnly_Title
            };
            LoadSummary(reportFile, backupFileVM, reportFileVM);
        }

        /// <summary>
        /// A report takes priority over the backup view model. For example, the backup constructor
        /// passes a null report when the backup has none, so the second branch runs. With neither
        /// source, the summary tab is disabled and selection moves to the first visible detail tab.
        /// </summary>
        private void LoadSummary(ReportFile reportFile, BackupFileViewModel backupFileVM, ReportFileViewModel reportFileVM)
        {
            ReportSummaryViewModel model;
            if (reportFile != null)
            {
                model = new ReportSummaryViewModel(reportFile, backupFileVM, reportFileVM);
            }
            else if (backupFileVM != null)
            {
                model = new ReportSummaryViewModel(backupFileVM, _backupSet);
            }
            else
            {
                Tab_Summary.IsEnabled = false;
                SelectFirstVisibleDetailTab();
                return;
            }

            _summaryVM = model;
            SummaryControl.Load(model);
            ApplySummaryActionAvailability(model);

            // Global settings are written only when the model reports DurationWasCached, so
            // opening a summary that cached nothing causes no save.
            if (model.DurationWasCached)
            {
                SharedConfig.GlobalSettings.Save(false);
            }

            // Not awaited: the constructor returns right away, and the protected items arrive
            // later. Failures are caught inside the called method.
            LoadProtectedItemsAsync(model);
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the UI thread, which SummaryControl needs. On any
        /// exception the control still gets a final update with an empty list, so it never waits on
        /// a load that failed.
        /// </summary>
        private async System.Threading.Tasks.Task LoadProtectedItemsAsync(ReportSummaryViewModel summary)
        {
            try
            {
                IReadOnlyList<ReportSummaryViewModel.ProtectedItem> items = await summary.LoadProtectedItemsAsync().ConfigureAwait(true);
                SummaryControl.UpdateProtectedItems(items, true);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestoreInfoDialog: failed to load Protected Items: {0}", ex.Message);
                SummaryControl.UpdateProtectedItems(System.Array.Empty<ReportSummaryViewModel.ProtectedItem>(), true);
            }
        }

        /// <summary>
        /// Sets up the parent-backup list and the partition view. The content tab is hidden for
        /// file backups, missing files, or when there is no volume list. The partition control is
        /// still filled whenever volumes exist, even if the tab is then hidden.
        /// </summary>
        private void InitDetailTabs(BackupSet backupSet, BackupFileViewModel backupFileVM)
        {
            _backupSet = backupSet;
            // The first callback opens a nested dialog for the chosen parent. The second does
            // nothing, and the filter accepts every item.
            ImageListControl.Init(OpenParentBackupDialog, () => { }, _ => true, null);

            BackupFileCollection parentBackups = backupFileVM.ListOfParentBackupFiles;
            if (parentBackups == null || parentBackups.Count == 0)
            {
                Tab_ParentBackups.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The data context is replaced first, then UpdateDataContext lets the control pick
                // up the new collection.
                ImageListControl.DataContext = new BackupFileCollectionViewModel(backupSet, parentBackups);
                ImageListControl.UpdateDataContext();
            }

            if (backupFileVM.BackedUpVolumesInFile != null)
            {
                DiskImagePartitionControl.Init(new DiskImagePartitionCollectionViewModel(backupFileVM.BackedUpVolumesInFile, false), false);
            }

            if (backupFileVM.IsFileBackup || !backupFileVM.BackupFile.FileExists || backupFileVM.BackedUpVolumesInFile == null)
            {
                Tab_Content.Visibility = Visibility.Collapsed;
            }

            // The report tab is filled or hidden the same way as on the report-only path.
            InitReport(backupFileVM.BackupFile.Report);
        }

        /// <summary>
        /// On this path only the summary and the report tab can remain visible.
        /// </summary>
        private void InitReportOnlyTabs(ReportFile reportFile)
        {
            InitReport(reportFile);
            Tab_Content.Visibility = Visibility.Collapsed;
            Tab_ParentBackups.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A null report, or a null result from Read(true), hides the report tab. An empty string
        /// still keeps the tab visible with no text.
        /// </summary>
        private void InitReport(ReportFile reportFile)
        {
            string reportContent = reportFile?.Read(true);
            if (reportContent != null)
            {
                ReportTextBlock.Text = reportContent;
            }
            else
            {
                Tab_Report.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs only when exactly one parent is selected and a set is known. The child dialog uses
        /// the backup constructor, so it can show that parent's own parents in turn. It is modal
        /// and owned by this window.
        /// </summary>
        private void OpenParentBackupDialog()
        {
            if (_backupSet != null && ImageListControl.IsOnlyOneBackupSelected && ImageListControl.SelectedItem != null)
            {
                new RestoreInfoDialog(_backupSet, ImageListControl.SelectedItem, false)
                {
                    Owner = this,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Checks the tabs in the order content, parents, report. If none is visible, the selection
        /// is left unchanged.
        /// </summary>
        private void SelectFirstVisibleDetailTab()
        {
            foreach (TabItem tab in new[] { Tab_Content, Tab_ParentBackups, Tab_Report })
            {
                if (tab.Visibility == Visibility.Visible)
                {
                    tab.IsSelected = true;
                    break;
                }
            }
        }

        private void RootTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // TabControl bubbles child SelectionChanged events; only respond to the parent's selection.
            if (!ReferenceEquals(e.Source, RootTabControl))
            {
                return;
            }

            UpdateFooterForActiveTab();
        }

        /// <summary>
        /// The panels can still be null if the selection changes while XAML is loading, before
        /// those named elements are assigned. Returning early avoids a null dereference. The
        /// summary tab shows its own actions, and every other tab shows the shared detail actions.
        /// </summary>
        private void UpdateFooterForActiveTab()
        {
            if (SummaryActionsPanel == null || DetailsActionsPanel == null)
            {
                return;
            }

            bool showSummary = Tab_Summary.IsSelected;
            SummaryActionsPanel.Visibility = showSummary ? Visibility.Visible : Visibility.Collapsed;
            DetailsActionsPanel.Visibility = showSummary ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Button state is set once, when the summary loads, from the model's flags.
        /// </summary>
        private void ApplySummaryActionAvailability(ReportSummaryViewModel summary)
        {
            OpenBackupLocationButton.IsEnabled = summary.CanOpenBackupLocation;
            OpenImageButton.IsEnabled = summary.CanOpenImage;
        }

        private void OpenBackupLocationButton_Click(object sender, RoutedEventArgs e)
        {
            // A null summary or an empty path does nothing. The same holds for the image button,
            // which opens BackupFilePath instead of the location folder.
            string folder = _summaryVM?.BackupLocationPath;
            if (!string.IsNullOrEmpty(folder))
            {
                BrowseFolder.Open(folder);
            }
        }

        private void OpenImageButton_Click(object sender, RoutedEventArgs e)
        {
            string imagePath = _summaryVM?.BackupFilePath;
            if (!string.IsNullOrEmpty(imagePath))
            {
                BrowseFolder.Open(imagePath);
            }
        }

        /// <summary>
        /// Copies the model's own text form of the summary, not anything read from the controls. A
        /// failure is logged and shown as a warning.
        /// </summary>
        private void CopySummaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_summaryVM == null)
            {
                return;
            }

            try
            {
                ClipboardEx.CopyTo(_summaryVM.ToCopyText(), false);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("RestoreInfoDialog.CopySummaryButton_Click: {0}", ex.Message);
                MessageBoxEx.Show(DiskImageResources.RestoreInfoDialog_CopyToClipboard_Failed, "O&O DiskImage", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Placement is delegated to WindowEx.CenterWindow.
        /// </summary>
        private void InitWindow(bool onlyOneWindow)
        {
            WindowEx.CenterWindow(this);
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the backup's file name through BrowseFolder.Open. It does nothing when no backup
        /// was passed in.
        /// </summary>
        private void OpenTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            if (BackupFileViewModel != null)
            {
                BrowseFolder.Open(BackupFileViewModel.BackupFile.Filename);
            }
        }

        /// <summary>
        /// Copies the selected detail tab as text. When the summary tab is selected,
        /// GetActiveTabContent returns null, so the "copy failed" warning appears; the summary has
        /// its own copy button. An exception shows the same text as an error.
        /// </summary>
        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string content = GetActiveTabContent();

                if (string.IsNullOrEmpty(content))
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestoreInfoDialog.CopyToClipboard_Click: No content to copy");
                    MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(DiskImageResources.RestoreInfoDialog_CopyToClipboard_Failed, "O&O DiskImage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                MelsaRa.Shared.Lib.UI.Support.ClipboardEx.CopyTo(content, false);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("RestoreInfoDialog.CopyToClipboard_Click: Exception: {0}", ex.Message);
                MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(DiskImageResources.RestoreInfoDialog_CopyToClipboard_Failed, "O&O DiskImage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saving is left to ReportFileHelper using the report view model.
        /// </summary>
        private void SaveReportAsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_reportFileVM != null)
            {
                UI.ManageBackups.Support.ReportFileHelper.SaveReportAs(_reportFileVM);
            }
        }

        /// <summary>
        /// Opening is left to ReportFileHelper using the report view model.
        /// </summary>
        private void OpenReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_reportFileVM != null)
            {
                UI.ManageBackups.Support.ReportFileHelper.OpenReport(_reportFileVM);
            }
        }

        /// <summary>
        /// Asks for confirmation before deleting. On success it sets ReportWasDeleted, so the
        /// caller can refresh after the dialog closes, and then closes. On failure it reports the
        /// error and keeps the dialog open.
        /// </summary>
        private void DeleteReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_reportFileVM == null)
            {
                return;
            }

            MessageBoxResult decision = MessageBoxEx.Show(
                DiskImageResources.ManageOneBackupControl_DeleteReport_Msg,
                DiskImageResources.ManageOneBackupControl_DeleteReport_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (decision != MessageBoxResult.Yes)
            {
                return;
            }

            if (_reportFileVM.ReportFile.Delete())
            {
                ReportWasDeleted = true;
                MessageBoxEx.Show(
                    DiskImageResources.ManageOneBackupControl_DeleteReport_Success_Text,
                    DiskImageResources.ManageOneBackupControl_DeleteReport_Success_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Close();
            }
            else
            {
                MessageBoxEx.Show(
                    DiskImageResources.ManageOneBackupControl_DeleteReport_Error_Text,
                    DiskImageResources.ManageOneBackupControl_DeleteReport_Error_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tabs are matched by their element Name strings, so renaming a tab in XAML makes copying
        /// return null for it. The summary tab and any unknown tab also return null.
        /// </summary>
        private string GetActiveTabContent()
        {
            if (!(RootTabControl.SelectedItem is TabItem selectedTab))
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestoreInfoDialog.GetActiveTabContent: No tab selected");
                return null;
            }

            return selectedTab.Name switch
            {
                "Tab_Content" => GetContentTabContent(),
                "Tab_ParentBackups" => GetParentBackupsTabContent(),
                "Tab_Report" => GetReportTabContent(),
                _ => null
            };
        }

        /// <summary>
        /// Uses the first DataGrid found depth-first under the partition control. A missing or
        /// empty grid, or any exception, gives null, which the caller reports as a failed copy.
        /// </summary>
        private string GetContentTabContent()
        {
            try
            {
                DataGrid dataGrid = FindVisualChild<DataGrid>(DiskImagePartitionControl);
                if (dataGrid == null || dataGrid.Items.Count == 0)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestoreInfoDialog.GetContentTabContent: DataGrid not found or empty");
                    return null;
                }

                return FormatDataGridContent(dataGrid, DiskImageResources.RestoreInfo_PartitionInformation_Header);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("RestoreInfoDialog.GetContentTabContent: Exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same as GetContentTabContent, but reads the parent-backup list's grid under its own
        /// header.
        /// </summary>
        private string GetParentBackupsTabContent()
        {
            try
            {
                DataGrid dataGrid = FindVisualChild<DataGrid>(ImageListControl);
                if (dataGrid == null || dataGrid.Items.Count == 0)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestoreInfoDialog.GetParentBackupsTabContent: DataGrid not found or empty");
                    return null;
                }

                return FormatDataGridContent(dataGrid, DiskImageResources.RestoreInfo_ParentBackups_Header);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("RestoreInfoDialog.GetParentBackupsTabContent: Exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The output is the title, a blank line, a tab-joined header row when any column is
        /// visible, then one tab-joined line per item. For example, visible columns Drive and Size
        /// with one item give "Drive\tSize" and then "C:\t100 GB". The new-item placeholder row and
        /// rows whose cells are all blank are skipped.
        /// </summary>
        private string FormatDataGridContent(DataGrid dataGrid, string title)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(title);
            sb.AppendLine();

            List<DataGridColumn> visibleColumns = dataGrid.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();

            if (visibleColumns.Count > 0)
            {
                List<string> headers = new List<string>();
                foreach (DataGridColumn column in visibleColumns)
                {
                    string headerText = GetColumnHeaderText(column);
                    headers.Add(headerText);
                }
                sb.AppendLine(string.Join("\t", headers));
            }

            foreach (object item in dataGrid.Items)
            {
                if (item == CollectionView.NewItemPlaceholder)
                {
                    continue;
                }

                List<string> cells = new List<string>();
                foreach (DataGridColumn column in visibleColumns)
                {
                    string cellValue = GetCellValue(item, column);
                    cells.Add(cellValue);
                }

                if (cells.Any(v => !string.IsNullOrWhiteSpace(v)))
                {
                    sb.AppendLine(string.Join("\t", cells));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// A plain string header is used as is. For an element header, the first TextBlock with
        /// text inside it is used. Otherwise the header's ToString is used, or an empty string when
        /// there is no header.
        /// </summary>
        private string GetColumnHeaderText(DataGridColumn column)
        {
            if (column.Header is string headerString)
            {
                return headerString;
            }

            if (column.Header is FrameworkElement headerElement)
            {
                TextBlock textBlock = FindVisualChild<TextBlock>(headerElement);
                if (textBlock != null && !string.IsNullOrEmpty(textBlock.Text))
                {
                    return textBlock.Text;
                }
            }

            return column.Header?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Reads values from the row object through reflection rather than from the rendered cells.
        /// The binding path is treated as one property name on the item. A converter, if present,
        /// is applied to non-null values with string as the target type and the current culture.
        /// </summary>
        private string GetCellValue(object item, DataGridColumn column)
        {
            try
            {
                if (column is DataGridBoundColumn boundColumn &&
                    boundColumn.Binding is System.Windows.Data.Binding binding)
                {
                    PropertyInfo property = item.GetType().GetProperty(binding.Path.Path);
                    if (property != null)
                    {
                        object value = property.GetValue(item);
                        if (binding.Converter != null && value != null)
                        {
                            value = binding.Converter.Convert(value, typeof(string), binding.ConverterParameter, CultureInfo.CurrentCulture);
                        }

                        string str = value?.ToString();
                        return str ?? string.Empty;
                    }
                }

                // Template columns have no binding to read, so three rules are tried in order.
                // First, a header containing "Name" or "Namen" uses a non-empty DisplayName. Next
                // comes the dependency column. Last, any other SortMemberPath is read as a
                // property.
                if (column is DataGridTemplateColumn)
                {
                    string columnHeader = GetColumnHeaderText(column);

                    if (columnHeader.Contains("Name") || columnHeader.Contains("Namen"))
                    {
                        PropertyInfo displayNameProp = item.GetType().GetProperty("DisplayName");
                        if (displayNameProp != null)
                        {
                            object value = displayNameProp.GetValue(item);
                            if (!string.IsNullOrEmpty(value?.ToString()))
                            {
                                return value.ToString();
                            }
                        }
                    }

                    // For the dependency column, a DependencyNumber of 3 gives "↓ 3". A null
                    // number with ShowBackupDependency true gives "←". Anything else gives an
                    // empty string, and this branch never falls through to the generic
                    // SortMemberPath lookup.
                    if (!string.IsNullOrEmpty(column.SortMemberPath) &&
                        column.SortMemberPath == "DependencyNumber")
                    {
                        PropertyInfo dependencyNumberProp = item.GetType().GetProperty("DependencyNumber");
                        PropertyInfo showBackupDependencyProp = item.GetType().GetProperty("ShowBackupDependency");

                        if (dependencyNumberProp != null)
                        {
                            object dependencyValue = dependencyNumberProp.GetValue(item);
                            object showDepValue = showBackupDependencyProp?.GetValue(item);

                            if (dependencyValue != null)
                            {
                                return $"↓ {dependencyValue}";
                            }
                            else if (showDepValue is bool && (bool)showDepValue)
                            {
                                return "←";
                            }
                        }
                        return string.Empty;
                    }

                    if (!string.IsNullOrEmpty(column.SortMemberPath))
                    {
                        PropertyInfo property = item.GetType().GetProperty(column.SortMemberPath);
                        if (property != null)
                        {
                            return property.GetValue(item)?.ToString() ?? string.Empty;
                        }
                    }
                }

                // Columns of any other type, or properties that are not found, give an empty cell.
                return string.Empty;
            }
            catch (Exception ex)
            {
                // A failing column is logged with its header and becomes an empty cell, so one bad
                // column does not stop the whole copy.
                string columnHeaderStr = column.Header?.ToString() ?? "unknown";
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("RestoreInfoDialog.GetCellValue: Failed to get value for column \"{0}\": {1}", columnHeaderStr, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns exactly the text loaded by InitReport, or empty text if the report tab was never
        /// filled.
        /// </summary>
        private string GetReportTabContent()
        {
            return ReportTextBlock.Text;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first match in child order, checking each
        /// child before its descendants. With a name given, the match must also be a
        /// FrameworkElement with that Name. Only elements already in the visual tree can be found,
        /// so content that has never been rendered yields null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent, string name = null) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                {
                    if (name == null || (child is FrameworkElement element && element.Name == name))
                    {
                        return result;
                    }
                }

                T descendant = FindVisualChild<T>(child, name);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }
    }
}

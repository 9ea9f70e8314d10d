/*
 * Shows the partitions of a disk image collection view model in one of two presentations and keeps
 * the selection, the filters and the column widths in step between them. The Simplified and
 * Detailed modes use the legacy DataGrid; the Modern mode uses the ModernSelection control, which
 * has its own grid, extra columns and a partition map. Init must run first: it reads the
 * dependency properties to set up which elements are visible, sets the collection as DataContext,
 * and prepares the modern view. If ViewMode changes to Modern before Init, that preparation waits
 * until Init runs. Selection changes from the rows, the mark-all box or the view model all end in
 * Update, which refreshes the mark-all state, the map highlights and the host's button callback.
 * Both grids share the FilterItem predicate, and the empty-area and suitable-only toggles re-run
 * it while keeping the selected row. Columns are sized by measuring their text with FormattedText
 * and adding fixed allowances.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskImage.WinApp.UI.Shared
{
    public partial class DiskImagePartitionControl : BaseFilesControl
    {
        /// <summary>
        /// Set by Init and null until then; OnViewModeChanged and InitModernDiskManager check it
        /// before they touch the modern view.
        /// </summary>
        private DiskImagePartitionCollectionViewModel DiskImagePartitionsVM;
        /// <summary>
        /// Makes FilterItem drop rows that are not suitable targets. Init sets it only when
        /// ShowSuitableColumn is true and the modern toggle is checked; the toggle's click handler
        /// sets it afterwards.
        /// </summary>
        private bool _showSuitableOnly;
        /// <summary>
        /// First entry of ModernSelection.ExtraColumns, taken in the constructor; Init shows it
        /// only when UseTargetDialog is true.
        /// </summary>
        private readonly DataGridColumn ModernTargetDialogColumn;
        /// <summary>
        /// Second entry of ModernSelection.ExtraColumns; its visibility follows ShowSuitableColumn,
        /// and SizeSuitableColumn sizes it only while it is visible.
        /// </summary>
        private readonly DataGridColumn SuitableColumn;
        /// <summary>
        /// Null until the first Init that runs with HideViewModeSelector; it then keeps the
        /// ShowModernPartitionMap value from that moment. Init later overwrites
        /// ShowModernPartitionMap with the saved user setting, so a repeated Init still sees the
        /// first value.
        /// </summary>
        private bool? _partitionMapAvailable;
        /// <summary>
        /// Re-entrancy flag for TargetComboBox_SelectionChanged: any SelectionChanged raised while
        /// the handler is resetting or updating other rows returns at once instead of running the
        /// loop again.
        /// </summary>
        private bool TargetComboBox_SelectionChanged_InProgress;
        /// <summary>
        /// Ensures the modern grid gets the FilterItem callback once, however often
        /// InitModernDiskManager runs.
        /// </summary>
        private bool _modernDiskManagerInitialized;

        /// <summary>
        /// Fixed allowances, in device-independent units, added to measured text widths for the
        /// space a header or cell needs beyond its text; Size cells get SizeCellExtraWidth on top
        /// of CellChromeWidth.
        /// </summary>
        private const double HeaderChromeWidth = 40d;
        private const double CellChromeWidth = 30d;
        private const double SizeCellExtraWidth = 40d;
        /// <summary>
        /// Added together with CellChromeWidth around the widest pill text in the suitable column.
        /// </summary>
        private const double PillChromeWidth = 22d;
        /// <summary>
        /// Parts of a name cell width: an indent for rows with IsVolumeAndDriveVisible, the
        /// checkbox width when IsCheckBoxVisible is true, and the icon width.
        /// </summary>
        private const double NamePartitionIndent = 25d;
        private const double NameCheckBoxWidth = 29d;
        private const double NameIconWidth = 21d;
        /// <summary>
        /// Cap applied to the measured name content before it is compared with the
        /// VolumeNameMinWidth floor, so long names don't force a very wide minimum.
        /// </summary>
        private const double NameColumnMaxMinWidth = 260d;

        /// <summary>
        /// True = read-only grid
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        /// <summary>
        /// Init uses it to hide the checkboxes, the mark-all box and the target editors; the modern
        /// view maps it to IsSelectionOnly, and row clicks are ignored while it is true.
        /// </summary>
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// True = volume selection for target device
        /// </summary>
        public static readonly DependencyProperty ShowTargetProperty =
            DependencyProperty.Register(nameof(ShowTarget), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        /// <summary>
        /// In Init it switches a legacy view to Detailed and hides every checkbox; in the modern
        /// view it turns on single selection, so a row click selects only that row.
        /// </summary>
        public bool ShowTarget
        {
            get => (bool)GetValue(ShowTargetProperty);
            set => SetValue(ShowTargetProperty, value);
        }

        /// <summary>
        /// True = no switch between empty spaces available
        /// </summary>
        public static readonly DependencyProperty HideEmptySpacesButtonProperty =
            DependencyProperty.Register(nameof(HideEmptySpacesButton), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        /// <summary>
        /// When true, UpdateShowEmptySpacesVisibility hides the empty-space toggle in every view
        /// mode.
        /// </summary>
        public bool HideEmptySpacesButton
        {
            get => (bool)GetValue(HideEmptySpacesButtonProperty);
            set => SetValue(HideEmptySpacesButtonProperty, value);
        }

        /// <summary>
        /// True = hide wizard panel
        /// </summary>
        public static readonly DependencyProperty HideWizardPanelProperty =
            DependencyProperty.Register(nameof(HideWizardPanel), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        public bool HideWizardPanel
        {
            get => (bool)GetValue(HideWizardPanelProperty);
            set => SetValue(HideWizardPanelProperty, value);
        }

        /// <summary>
        /// True = show available checkboxes
        /// </summary>
        public static readonly DependencyProperty IsCheckBoxVisibleProperty =
            DependencyProperty.Register(nameof(IsCheckBoxVisible), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(true));

        /// <summary>
        /// The default true does not last: Init overwrites it from IsReadOnly, and from ShowTarget.
        /// MeasureNameColumnMinWidth reserves checkbox room based on it.
        /// </summary>
        public bool IsCheckBoxVisible
        {
            get => (bool)GetValue(IsCheckBoxVisibleProperty);
            set => SetValue(IsCheckBoxVisibleProperty, value);
        }

        /// <summary>
        /// Visualization mode of the partition control.
        /// Simplified and Detailed both render the legacy grid; Modern hosts
        /// the shared DriveSelectionControl (drive list + partition map).
        /// </summary>
        public static readonly DependencyProperty ViewModeProperty =
            DependencyProperty.Register(nameof(ViewMode), typeof(DiskImagePartitionViewMode), typeof(DiskImagePartitionControl),
                new PropertyMetadata(DiskImagePartitionViewMode.Simplified, OnViewModeChanged));

        /// <summary>
        /// Every change runs OnViewModeChanged, which updates the empty-space toggle and, once a
        /// view model exists, prepares the modern view.
        /// </summary>
        public DiskImagePartitionViewMode ViewMode
        {
            get => (DiskImagePartitionViewMode)GetValue(ViewModeProperty);
            set => SetValue(ViewModeProperty, value);
        }

        /// <summary>
        /// True = no visualization mode selector (host application decides)
        /// </summary>
        public static readonly DependencyProperty HideViewModeSelectorProperty =
            DependencyProperty.Register(nameof(HideViewModeSelector), typeof(bool), typeof(DiskImagePartitionControl),
                new PropertyMetadata(false));

        public bool HideViewModeSelector
        {
            get => (bool)GetValue(HideViewModeSelectorProperty);
            set => SetValue(HideViewModeSelectorProperty, value);
        }

        /// <summary>
        /// Initial visibility of the partition map pane in the modern view;
        /// the menu toggle overrides this value.
        /// </summary>
        public static readonly DependencyProperty ShowModernPartitionMapProperty =
            DependencyProperty.Register(nameof(ShowModernPartitionMap), typeof(bool), typeof(DiskImagePartitionControl),
                new PropertyMetadata(true));

        /// <summary>
        /// When HideViewModeSelector is true, Init replaces this with the latched availability
        /// ANDed with the saved ShowPartitionMap setting.
        /// </summary>
        public bool ShowModernPartitionMap
        {
            get => (bool)GetValue(ShowModernPartitionMapProperty);
            set => SetValue(ShowModernPartitionMapProperty, value);
        }

        /// <summary>
        /// True = show the "Suitable" read-only target text column
        /// </summary>
        public static readonly DependencyProperty ShowSuitableColumnProperty =
            DependencyProperty.Register(nameof(ShowSuitableColumn), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        /// <summary>
        /// Controls both the visibility of SuitableColumn and whether the suitable-only filter can
        /// be active after Init.
        /// </summary>
        public bool ShowSuitableColumn
        {
            get => (bool)GetValue(ShowSuitableColumnProperty);
            set => SetValue(ShowSuitableColumnProperty, value);
        }

        /// <summary>
        /// True = show a button for choosing a target device
        /// </summary>
        public static readonly DependencyProperty UseTargetDialogProperty =
            DependencyProperty.Register(nameof(UseTargetDialog), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        public bool UseTargetDialog
        {
            get => (bool)GetValue(UseTargetDialogProperty);
            set => SetValue(UseTargetDialogProperty, value);
        }

        /// <summary>
        /// True = show the small selection summary under the partition list
        /// </summary>
        public static readonly DependencyProperty ShowSelectionSummaryProperty =
            DependencyProperty.Register(nameof(ShowSelectionSummary), typeof(bool), typeof(DiskImagePartitionControl), new PropertyMetadata(false));

        public bool ShowSelectionSummary
        {
            get => (bool)GetValue(ShowSelectionSummaryProperty);
            set => SetValue(ShowSelectionSummaryProperty, value);
        }

        /// <summary>
        /// Summary line displayed below the partition list
        /// </summary>
        public static readonly DependencyProperty SelectionSummaryTextProperty =
            DependencyProperty.Register(nameof(SelectionSummaryText), typeof(string), typeof(DiskImagePartitionControl), new PropertyMetadata(string.Empty));

        public string SelectionSummaryText
        {
            get => (string)GetValue(SelectionSummaryTextProperty);
            set => SetValue(SelectionSummaryTextProperty, value);
        }

        /// <summary>
        /// Optional helper text displayed below the partition list
        /// </summary>
        public static readonly DependencyProperty SelectionSummaryHelperTextProperty =
            DependencyProperty.Register(nameof(SelectionSummaryHelperText), typeof(string), typeof(DiskImagePartitionControl), new PropertyMetadata(string.Empty));

        public string SelectionSummaryHelperText
        {
            get => (string)GetValue(SelectionSummaryHelperTextProperty);
            set => SetValue(SelectionSummaryHelperTextProperty, value);
        }

        /// <summary>
        /// Status of the partition selection summary
        /// </summary>
        public static readonly DependencyProperty SelectionSummaryStatusProperty =
            DependencyProperty.Register(nameof(SelectionSummaryStatus), typeof(DrivePartitionSelectionStatus), typeof(DiskImagePartitionControl),
                new PropertyMetadata(DrivePartitionSelectionStatus.Ready));

        public DrivePartitionSelectionStatus SelectionSummaryStatus
        {
            get => (DrivePartitionSelectionStatus)GetValue(SelectionSummaryStatusProperty);
            set => SetValue(SelectionSummaryStatusProperty, value);
        }

        /// <summary>
        /// Invoked after a row's target changes, either through the combo box or through removal
        /// with confirmation.
        /// </summary>
        public Action TargetSelectionChangedCallback { get; set; }
        /// <summary>
        /// Init shows a refresh button only when this is set, so the host must assign it before
        /// calling Init.
        /// </summary>
        public Action RefreshDrivesCallback { get; set; }

        /// <summary>
        /// Opens the target selection dialog for a partition row.
        /// </summary>
        public Action<DiskImagePartitionViewModel> OpenTargetDialogCallback { get; set; }

        /// <summary>
        /// The list control hosting the Modern view (DriveSelectionControl.Grid)
        /// </summary>
        public DataGrid InternalModernDataGrid => this.ModernSelection.Grid;

        /// <summary>
        /// Captures the modern extra columns and hooks the legacy grid's filter and load-time
        /// sizing; data arrives later through Init.
        /// </summary>
        public DiskImagePartitionControl()
        {
            InitializeComponent();

            // Relies on ExtraColumns holding the target-dialog column at index 0 and the suitable
            // column at index 1.
            this.ModernTargetDialogColumn = this.ModernSelection.ExtraColumns[0];
            this.SuitableColumn = this.ModernSelection.ExtraColumns[1];

            // The legacy grid becomes the sort-keeping grid and is filtered by FilterItem;
            // InitModernDiskManager later puts the same predicate on the modern grid.
            this.SortKeepingDataGrid = this.DataGrid;
            this.SortKeepingDataGrid.FilterItemCallback = this.FilterItem;

            // Sizes the columns once when the control loads; Init queues another sizing after its
            // bindings apply.
            this.Loaded += (_, _) => this.AutoSizeAllGrids();

            return;
        }

        /// <summary>
        /// Initializes the module
        /// </summary>
        /// <param name="diskImagePartitionsVM">ViewModels</param>
        /// <param name="suppressSystemDriveWarning">true = no warning when system drives are under target dialog </param>
        public void Init(DiskImagePartitionCollectionViewModel diskImagePartitionsVM, bool suppressSystemDriveWarning = false)
        {
            // Read-only hides the row checkboxes and the mark-all box; the ShowTarget branch below
            // can hide them again, so its settings win.
            this.IsCheckBoxVisible = !this.IsReadOnly;
            this.DataGrid_MarkAllCheckBox.Visibility = IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
            // The legacy toggle starts from the persisted empty-region flag; the modern menu item
            // is synced further down, when the selector is hidden.
            this.ShowEmptySpaces.IsChecked = SharedConfig.AreEmptyRegionsAllowed;

            // Target mode: each row gets a target rather than a mark, so the checkboxes go away,
            // and a legacy view is forced to Detailed, which holds the target column.
            if (this.ShowTarget)
            {
                // Setting ViewMode here runs OnViewModeChanged; on the first Init the view model
                // is still null, so that call only updates the empty-space toggle.
                if (this.ViewMode != DiskImagePartitionViewMode.Modern)
                    this.ViewMode = DiskImagePartitionViewMode.Detailed;

                // With a dialog, the combo box and the text are hidden and only the button shows,
                // unless read-only. Without one, an editable grid shows the combo box and a
                // read-only grid shows the plain text.
                if (this.UseTargetDialog)
                {
                    this.TargetComboBox.Visibility = Visibility.Collapsed;
                    this.TargetTextBlock.Visibility = Visibility.Collapsed;
                    this.TargetDialogButton.Visibility = this.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    this.TargetComboBox.Visibility = this.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
                    this.TargetTextBlock.Visibility = this.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
                    this.TargetDialogButton.Visibility = Visibility.Collapsed;
                }

                this.IsCheckBoxVisible = false;
                this.DataGrid_MarkAllCheckBox.Visibility = Visibility.Collapsed;
                // The system-volume explanation shows unless the caller suppresses it or
                // SharedConfig.IsFortressMode is set.
                this.SystemVolumes_Explanation.Visibility = suppressSystemDriveWarning || SharedConfig.IsFortressMode ? Visibility.Collapsed : Visibility.Visible;
            }

            // When the host picks the mode, the legacy refresh button is hidden and the modern
            // toolbar refresh shows only if RefreshDrivesCallback is set.
            if (this.HideViewModeSelector)
            {
                this.RefreshDrives.Visibility = Visibility.Collapsed;
                this.ModernRefreshButton.Visibility = this.RefreshDrivesCallback != null ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                this.RefreshDrives.Visibility = this.RefreshDrivesCallback != null ? Visibility.Visible : Visibility.Collapsed;
            }

            this.UpdateShowEmptySpacesVisibility();
            this.WizardPanel.Visibility = HideWizardPanel ? Visibility.Collapsed : Visibility.Visible;

            // Both empty-area toggles follow SharedConfig, so the menu item and the legacy toggle
            // agree.
            if (this.HideViewModeSelector)
            {
                this.ModernShowEmptyAreasMenuItem.IsChecked = SharedConfig.AreEmptyRegionsAllowed;
                this.ShowEmptySpaces.IsChecked = SharedConfig.AreEmptyRegionsAllowed;

                _partitionMapAvailable ??= this.ShowModernPartitionMap;
                this.ModernPartitionMapMenuItem.Visibility = this._partitionMapAvailable.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
                // Example: on the first Init with ShowModernPartitionMap true and the saved
                // ShowPartitionMap false, availability latches true, the menu item shows, and the
                // pane and its check are off. On a second Init the property is false, but the
                // latched true keeps the menu item visible.
                this.ShowModernPartitionMap = this._partitionMapAvailable.GetValueOrDefault() && SharedConfig.UserSettings.ShowPartitionMap;
                this.ModernPartitionMapMenuItem.IsChecked = this.ShowModernPartitionMap;
            }

            // The suitable-only filter can apply only when the suitable column is shown; otherwise
            // rows are never filtered by suitability.
            this._showSuitableOnly = this.ShowSuitableColumn && this.ModernShowSuitableOnlyToggle.IsChecked.GetValueOrDefault();

            // The view model reports selection changes through SelectionChangedCallback, which
            // reruns Update. The collection as DataContext is what GetSelection, SelectAll, the
            // target handlers and the sizing methods enumerate.
            this.DiskImagePartitionsVM = diskImagePartitionsVM;
            this.DiskImagePartitionsVM.SelectionChangedCallback = this.SelectionChangedCallback;
            this.DataContext = DiskImagePartitionsVM;

            // The modern view is prepared here, after the view model exists, because
            // OnViewModeChanged skips it while the view model is null.
            if (this.ViewMode == DiskImagePartitionViewMode.Modern)
                this.InitModernDiskManager();

            // Column visibility is set before sizing: SizeSuitableColumn returns early when the
            // column is collapsed, and AutoSizeColumns skips hidden columns.
            this.ModernTargetDialogColumn.Visibility = this.UseTargetDialog ? Visibility.Visible : Visibility.Collapsed;
            this.SuitableColumn.Visibility = this.ShowSuitableColumn ? Visibility.Visible : Visibility.Collapsed;

            this.UpdateDataContext();
            this.Update();

            // Sizing is deferred until the bindings have been applied
            this.Dispatcher.BeginInvoke(new Action(this.AutoSizeAllGrids), System.Windows.Threading.DispatcherPriority.Loaded);

            return;
        }

        /// <summary>
        /// Updates the UI after the target device selection has changed.
        /// </summary>
        private void SelectionChangedCallback()
        {
            // Runs for the view model's selection changes, so the mark-all box, the map and the
            // host buttons reflect them.
            this.Update();

            return;
        }

        /// <summary>
        /// Gets collection of file objects with UI selection status.
        /// </summary>
        protected override System.Collections.IEnumerable GetFileObjectCollection(System.Collections.IEnumerable fileObjectCollection)
        {
            // Hands back the collection as given, so the grid binds the view models themselves.
            return fileObjectCollection;
        }

        public override void Update()
        {
            // GetSelection returns true, false or null. Null shows the mark-all box as
            // indeterminate when rows disagree or no row has a value.
            this.DataGrid_MarkAllCheckBox.IsChecked = this.GetSelection;

            if (this.ViewMode == DiskImagePartitionViewMode.Modern)
                this.ModernSelection?.PartitionMap.SyncHighlights();

            // Lets the host re-evaluate its buttons after every selection change.
            this.UpdateButtonsCallback?.Invoke();

            return;
        }
        public override void UpdateDataContext()
        {
            // Any DataContext other than a partition enumerable, including null, leaves the UI
            // untouched.
            if (this.DataContext == null || this.DataContext is not IEnumerable<DiskImagePartitionBaseViewModel>)
                return;

            this.Update();

            return;
        }
        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Shared row predicate for the legacy and modern grids. Items that are not partition view
        /// models always pass; rows with IsRegionHidden never pass; with suitable-only on, a row
        /// passes only if IsSuitableTarget is true.
        /// </summary>
        protected bool FilterItem(object e)
        {
            if (e is not DiskImagePartitionBaseViewModel item)
                return true;

            if (item.IsRegionHidden)
                return false;

            if (this._showSuitableOnly && !item.IsSuitableTarget)
                return false;

            return true;
        }
        private void DiskImagePartitions_MarkedHeader_Checked(object sender, RoutedEventArgs e)
        {
            this.SelectAll(true);
            return;
        }
        private void DiskImagePartitions_MarkedHeader_Unchecked(object sender, RoutedEventArgs e)
        {
            this.SelectAll(false);
            return;
        }
        /// <summary>
        /// Combines the rows' Selected values into one state. Rows with null are skipped, the first
        /// non-null value is kept, and any later different value returns null. Examples: [true,
        /// null, true] gives true; [true, false] gives null; no rows or only nulls give null; a
        /// DataContext that is not a partition enumerable gives false.
        /// </summary>
        private bool? GetSelection
        {
            get
            {
                if (this.DataContext is not IEnumerable<DiskImagePartitionBaseViewModel> pList)
                    return false;

                bool? value = null;

                foreach (DiskImagePartitionBaseViewModel p in pList)
                {
                    if (p.Selected == null)
                        continue;

                    value ??= p.Selected;

                    if (value != p.Selected)
                        return null;

                    continue;
                }

                return value;
            }
        }
        /// <summary>
        /// Only rows with IsDrive are set to the value; other rows are not touched here. Update
        /// then refreshes the mark-all box and the map.
        /// </summary>
        private void SelectAll(bool value)
        {
            if (this.DataContext is IEnumerable<DiskImagePartitionBaseViewModel> pList)
            {
                foreach (DiskImagePartitionBaseViewModel p in pList.Where(p => p.IsDrive))
                    p.Selected = value;
            }

            this.Update();

            return;
        }
        /// <summary>
        /// Checkbox click updates the container visualization.
        /// </summary>
        protected void DataGrid_SelectedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes only when a partition row is the legacy grid's selected item.
            if (this.DataGrid.SelectedItem is DiskImagePartitionBaseViewModel)
                this.Update();

            return;
        }

        private void ShowEmptySpaces_Click(object sender, RoutedEventArgs e)
        {
            // The persisted flag changes first; then each row's target list is reset and the
            // filters and map refresh, so the list, the map and the targets use the new value.
            SharedConfig.AreEmptyRegionsAllowed = this.ShowEmptySpaces.IsChecked.GetValueOrDefault();

            this.ResetTargetList();
            this.RefreshListFilters(refreshMap: true);

            this.Update();
            this.AutoSizeAllGrids();

            return;
        }

        /// <summary>
        /// Empty area visibility in the Modern view menu, synced with the legacy toggle
        /// </summary>
        private void ModernShowEmptyAreas_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as the legacy toggle, and the legacy toggle is set to match so both
            // controls show the same state.
            SharedConfig.AreEmptyRegionsAllowed = this.ModernShowEmptyAreasMenuItem.IsChecked;
            this.ShowEmptySpaces.IsChecked = this.ModernShowEmptyAreasMenuItem.IsChecked;

            this.ResetTargetList();
            this.RefreshListFilters(refreshMap: true);

            this.Update();
            this.AutoSizeAllGrids();

            return;
        }

        /// <summary>
        /// Partition map pane visibility in the Modern view, persisted with the other view options
        /// </summary>
        private void ModernPartitionMapMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The pane follows the menu item, and the choice is saved to user settings at once so
            // the next Init reads it.
            this.ShowModernPartitionMap = this.ModernPartitionMapMenuItem.IsChecked;

            SharedConfig.UserSettings.ShowPartitionMap = this.ShowModernPartitionMap;
            ((SettingsBase)SharedConfig.UserSettings).Save(false);

            return;
        }

        /// <summary>
        /// Modern view menu button; opens the View menu next to the button
        /// </summary>
        private void ModernViewMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu below it on a left click; a button without a
            // ContextMenu does nothing.
            if (sender is Button button && button.ContextMenu is ContextMenu menu)
            {
                menu.PlacementTarget = button;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            }

            return;
        }
        private void ModernShowSuitableOnly_Click(object sender, RoutedEventArgs e)
        {
            // Changes only the list filter, so the map is not refreshed.
            this._showSuitableOnly = this.ModernShowSuitableOnlyToggle.IsChecked.GetValueOrDefault();

            this.RefreshListFilters(refreshMap: false);
            this.Update();
            this.AutoSizeAllGrids();

            return;
        }

        /// <summary>
        /// Applies the current filter predicate to the active list(s). refreshMap
        /// also refreshes the partition map and its empty area visibility.
        /// </summary>
        private void RefreshListFilters(bool refreshMap)
        {
            // Both selected items are captured before refreshing, because re-filtering can drop
            // the selection; RestoreSelection puts it back afterwards.
            object legacySelection = this.DataGrid.SelectedItem;
            object modernSelection = this.ModernSelection.Grid.SelectedItem;

            // The legacy grid is re-filtered in every mode; the modern grid and map only while the
            // modern view is active.
            this.SortKeepingDataGrid?.RefreshFilter();

            if (this.ViewMode == DiskImagePartitionViewMode.Modern)
            {
                this.ModernSelection.Grid.RefreshFilter();

                if (refreshMap)
                {
                    // The map takes the current empty-region flag before it redraws; refreshMap is
                    // false for the suitable-only toggle, which leaves the map as it is.
                    this.ModernSelection.ShowEmptyAreas = SharedConfig.AreEmptyRegionsAllowed;
                    this.ModernSelection.PartitionMap.Refresh();
                }
            }

            RestoreSelection(this.DataGrid, legacySelection);
            RestoreSelection(this.ModernSelection.Grid, modernSelection);

            return;
        }
        /// <summary>
        /// Reselects the same instance if the grid still holds it; otherwise it selects the first
        /// row whose UniqueID equals the item's. If neither exists, or the item is null or already
        /// selected, the selection is left alone. Example: a row rebuilt with the same UniqueID
        /// after a refresh is found by ID and scrolled into view.
        /// </summary>
        private static void RestoreSelection(DataGrid grid, object item)
        {
            if (grid == null || item == null || grid.SelectedItem == item)
                return;

            object restored = grid.Items.Contains(item) ? item
                : ((item as DiskImagePartitionBaseViewModel)?.UniqueID == null
                    ? null
                    : grid.Items.OfType<DiskImagePartitionBaseViewModel>().FirstOrDefault(p => ((DiskImagePartitionBaseViewModel)item).UniqueID.Equals(p.UniqueID)));

            if (restored != null)
            {
                grid.SelectedItem = restored;
                grid.ScrollIntoView(restored);
            }

            return;
        }

        /// <summary>
        /// Modern view toolbar refresh, mirrors the legacy refresh button
        /// </summary>
        private void ModernRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.RefreshDrivesCallback?.Invoke();

            return;
        }

        /// <summary>
        /// Resets target selection list
        /// </summary>
        private void ResetTargetList()
        {
            // Asks every row to reset its target list; a DataContext of any other type does
            // nothing.
            if (this.DataContext is not DiskImagePartitionCollectionViewModel diskViewModels)
                return;

            foreach (DiskImagePartitionBaseViewModel p in diskViewModels)
                p.ResetTargetList();

            return;
        }
        private void TargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A nested SelectionChanged raised by the changes below returns here.
            if (this.TargetComboBox_SelectionChanged_InProgress)
                return;

            this.TargetComboBox_SelectionChanged_InProgress = true;
            ComboBox cb = (ComboBox)sender;

            // Acts only when the combo box has a value and a partition row is selected in the
            // legacy grid; that row receives the target.
            if (cb.SelectedItem != null && this.DataGrid.SelectedItem is DiskImagePartitionBaseViewModel target)
            {
                // A selected item that is not a TargetItem sets null here, and then no other row
                // is changed.
                target.SelectedTargetItem = cb.SelectedItem as TargetItem;

                if (target.SelectedTargetItem != null && this.DataContext is DiskImagePartitionCollectionViewModel viewModels)
                {
                    foreach (DiskImagePartitionBaseViewModel p in viewModels)
                    {
                        // One target per source: any other row already holding an equal, assigned
                        // target loses it.
                        if (p != target && target.SelectedTargetItem.Equals(p.SelectedTargetItem) && p.SelectedTargetItem.IsAssigned)
                        {
                            p.ResetTarget();
                            continue;
                        }

                        // When the new target is a whole drive, rows whose
                        // IsParentAsTargetSelected is true are reset.
                        if (target.SelectedTargetItem.TargetPartition?.IsDrive == true && p.IsParentAsTargetSelected)
                        {
                            p.ResetTarget();
                            continue;
                        }

                        // Rows not reset only refresh their properties against the new assignment.
                        p.UpdateProperties();
                    }
                }

                this.TargetSelectionChangedCallback?.Invoke();
            }

            // Cleared at the end whether or not a target was applied.
            this.TargetComboBox_SelectionChanged_InProgress = false;
            return;
        }
        /// <summary>
        /// Use mouse click to change selected state.
        /// </summary>
        private void DataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Flips a true or false mark; a row whose Selected is null stays null.
            if (this.DataGrid.SelectedItem is DiskImagePartitionBaseViewModel item)
                item.Selected = item.Selected.HasValue ? !item.Selected.Value : null;

            return;
        }
        private void RefreshDrives_Click(object sender, RoutedEventArgs e)
        {
            this.RefreshDrivesCallback?.Invoke();
            return;
        }
        private void ChooseTarget_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is the row; other senders or row types are
            // ignored.
            if (sender is not FrameworkElement control || control.DataContext is not DiskImagePartitionViewModel viewModel)
                return;

            // Opens the dialog only for rows whose target list is visible.
            if (!viewModel.IsTargetListVisible)
                return;

            this.OpenTargetDialogCallback?.Invoke(viewModel);

            // Marks the mouse event handled so it stops there and does not reach the containing
            // row.
            e.Handled = true;

            return;
        }
        /// <summary>
        /// Runs the blocked action command of the row
        /// </summary>
        private void BlockedAction_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement control || control.DataContext is not DiskImagePartitionViewModel viewModel)
                return;

            if (!viewModel.HasBlockedAction)
                return;

            // Runs the command only when it exists and CanExecute(null) returns true.
            if (viewModel.BlockedActionCommand?.CanExecute(null) == true)
                viewModel.BlockedActionCommand.Execute(null);

            return;
        }
        private void RemoveTarget_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement control || control.DataContext is not DiskImagePartitionViewModel viewModel)
                return;

            // The target is removed only after a Yes in the confirmation box; No leaves it
            // unchanged.
            if (System.Windows.MessageBox.Show(MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_RemoveTargetConfirmation, MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                viewModel.ResetTarget();
                this.TargetSelectionChangedCallback?.Invoke();
            }

            // Handled is set for both answers so the click does not reach the row.
            e.Handled = true;
            return;
        }
        private void SimplifiedViewModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Setting ViewMode runs OnViewModeChanged; the same holds for the two handlers below.
            this.ViewMode = DiskImagePartitionViewMode.Simplified;

            return;
        }
        private void DetailedViewModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            this.ViewMode = DiskImagePartitionViewMode.Detailed;

            return;
        }
        private void ModernViewModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            this.ViewMode = DiskImagePartitionViewMode.Modern;

            return;
        }
        /// <summary>
        /// Static property-changed callback; it works on the control instance passed in as d.
        /// </summary>
        private static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DiskImagePartitionControl partitionControl)
                return;

            partitionControl.UpdateShowEmptySpacesVisibility();

            // The modern view is prepared only once Init has provided a view model; before that,
            // Init does it itself.
            if ((DiskImagePartitionViewMode)e.NewValue == DiskImagePartitionViewMode.Modern
                && partitionControl.DiskImagePartitionsVM != null)
            {
                partitionControl.InitModernDiskManager();
            }
        }

        /// <summary>
        /// Prepares the modern view: selection settings and the list/map filter.
        /// Runs after Init sets the VM, or on a view mode change via the toolbar.
        /// </summary>
        private void InitModernDiskManager()
        {
            // Called both from Init and from mode changes, so everything except the one-time
            // filter hookup is re-applied on each call.
            if (this.DiskImagePartitionsVM == null)
                return;

            // Read-only becomes selection-only, and target mode becomes single selection.
            this.ModernSelection.IsSelectionOnly = this.IsReadOnly;
            this.ModernSelection.SingleSelectionMode = this.ShowTarget;
            this.ModernSelection.ShowEmptyAreas = SharedConfig.AreEmptyRegionsAllowed;

            // The filter callback is assigned only once, guarded by _modernDiskManagerInitialized.
            if (!this._modernDiskManagerInitialized)
            {
                this.ModernSelection.Grid.FilterItemCallback = this.FilterItem;
                this._modernDiskManagerInitialized = true;
            }

            // The list and map are refreshed so they reflect the current filter and empty-area
            // flag.
            this.ModernSelection.Grid.RefreshFilter();
            this.ModernSelection.PartitionMap.Refresh();

            return;
        }
        private void ModernSelection_CheckedChanged(object sender, EventArgs e)
        {
            this.Update();

            return;
        }
        private void ModernSelection_RowClicked(object sender, IDriveRow row)
        {
            // Read-only grids and rows that are not partition view models ignore clicks.
            if (this.IsReadOnly || row is not DiskImagePartitionBaseViewModel item)
                return;

            // In target mode exactly one row ends up true and every other row false.
            if (this.ShowTarget && this.DiskImagePartitionsVM != null)
            {
                // Single selection mode: the clicked row is the only selected one
                foreach (DiskImagePartitionBaseViewModel p in this.DiskImagePartitionsVM)
                    p.Selected = ReferenceEquals(p, item);
            }
            else
            {
                // Toggles the mark of the clicked row
                item.Selected = item.Selected.HasValue ? !item.Selected.Value : null;
            }

            // Highlights the clicked row in the partition map.
            this.ModernSelection.HighlightInMap(row);

            return;
        }
        private void ModernSelection_ItemActivated(object sender, IDriveRow row)
        {
            // Activation opens the dialog only when the dialog mode is on, a callback exists and
            // the row's target list is visible.
            if (!this.UseTargetDialog || this.OpenTargetDialogCallback == null)
                return;

            if (row is DiskImagePartitionViewModel viewModel && viewModel.IsTargetListVisible)
                this.OpenTargetDialogCallback(viewModel);

            return;
        }

        /// <summary>
        /// The empty spaces toggle is shown in the detailed and modern views
        /// </summary>
        private void UpdateShowEmptySpacesVisibility()
        {
            // Guards a call made before the named toggle is connected, since a ViewMode change can
            // arrive before it exists.
            if (this.ShowEmptySpaces == null)
                return;

            if (this.HideEmptySpacesButton)
            {
                this.ShowEmptySpaces.Visibility = Visibility.Collapsed;
                return;
            }

            // Simplified hides the toggle; Detailed and Modern show it.
            this.ShowEmptySpaces.Visibility = this.ViewMode == DiskImagePartitionViewMode.Simplified ? Visibility.Collapsed : Visibility.Visible;
            return;
        }
        /// <summary>
        /// Auto-sizes columns to their visible content so the grids avoid horizontal
        /// scrolling on narrow screens and horizontal gaps on wide ones.
        /// </summary>
        private void AutoSizeAllGrids()
        {
            // Sizes the legacy grid, then lets the modern control size its own columns, then sizes
            // the suitable column, which belongs to the modern control.
            AutoSizeColumns(this.DataGrid);
            this.ModernSelection.AutoSizeColumns();
            this.SizeSuitableColumn();

            return;
        }

        /// <summary>
        /// Sizes the suitable column to its header and the pill texts of the displayed rows.
        /// Only the displayed (filtered) rows are considered.
        /// </summary>
        private void SizeSuitableColumn()
        {
            // A hidden suitable column keeps its width.
            if (this.SuitableColumn.Visibility != Visibility.Visible)
                return;

            // Rows come from the DataContext, leaving out those with IsRegionHidden; the
            // suitable-only filter is not applied here.
            List<DiskImagePartitionViewModel> items =
                this.DataContext is IEnumerable<DiskImagePartitionBaseViewModel> all
                    ? all.OfType<DiskImagePartitionViewModel>().Where(i => !i.IsRegionHidden).ToList()
                    : new List<DiskImagePartitionViewModel>();

            // Missing theme resources fall back to 14 and Segoe UI.
            double fontSize = (this.TryFindResource("BaseTextFontSize") as double?) ?? 14d;
            Typeface headerTypeface = new(this.TryFindResource("BaseTextFontFamily") as FontFamily ?? new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            double pixelsPerDip = 1d;

            try
            {
                // If the DPI lookup throws, the scale stays at 1.
                pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch
            {
            }

            // A header that is not a string measures 0, leaving only HeaderChromeWidth.
            double headerWidth = MeasureTextWidth(this.SuitableColumn.Header as string, headerTypeface, fontSize, pixelsPerDip) + HeaderChromeWidth;

            double pillFontSize = (this.TryFindResource("BaseTextSmallFontSize") as double?) ?? 12d;
            Typeface pillTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            // Example: a widest pill text of 80 gives 80 + 22 + 30 = 132; with a header of 70 + 40
            // = 110, the column gets Ceiling(Max(MinWidth, 132)). With no rows, DefaultIfEmpty
            // keeps Max from throwing, and the content counts as 52.
            double contentWidth = items
                .Select(i => MeasureTextWidth(i.SuitabilityText, pillTypeface, pillFontSize, pixelsPerDip))
                .DefaultIfEmpty(0)
                .Max() + PillChromeWidth + CellChromeWidth;

            this.SuitableColumn.Width = new DataGridLength(Math.Ceiling(Math.Max(this.SuitableColumn.MinWidth, Math.Max(headerWidth, contentWidth))));

            return;
        }
        /// <summary>
        /// Measured columns get a fixed width, the DiskIndex column becomes a star column with a
        /// measured minimum, and columns without known text keep their width.
        /// </summary>
        private void AutoSizeColumns(DataGrid grid)
        {
            if (grid == null)
                return;

            // The same row set as SizeSuitableColumn: partition view models whose region is not
            // hidden.
            List<DiskImagePartitionViewModel> items = this.DataContext is IEnumerable<DiskImagePartitionBaseViewModel> all
                ? all.OfType<DiskImagePartitionViewModel>().Where(i => !i.IsRegionHidden).ToList()
                : new List<DiskImagePartitionViewModel>();

            double fontSize = (this.TryFindResource("BaseTextFontSize") as double?) ?? 14d;
            FontFamily fontFamily = this.TryFindResource("BaseTextFontFamily") as FontFamily ?? new FontFamily("Segoe UI");
            Typeface cellTypeface = new(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Typeface headerTypeface = new(fontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            double pixelsPerDip = 1d;

            try
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch
            {
            }

            // Hidden columns are skipped and keep their widths.
            foreach (DataGridColumn column in grid.Columns)
            {
                if (column.Visibility != Visibility.Visible)
                    continue;

                string sortPath = column.SortMemberPath ?? string.Empty;

                // Keyed by SortMemberPath: the DiskIndex column takes the leftover width as a
                // star, with a floor from MeasureNameColumnMinWidth.
                if (sortPath == "DiskIndex")
                {
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    column.MinWidth = this.MeasureNameColumnMinWidth(items, cellTypeface, headerTypeface, fontSize, pixelsPerDip);
                    continue;
                }

                // Header text is measured semibold, as the header font is, plus HeaderChromeWidth.
                double headerWidth = MeasureTextWidth(column.Header as string, headerTypeface, fontSize, pixelsPerDip) + HeaderChromeWidth;
                double contentWidth = 0;
                bool measured = true;

                foreach (DiskImagePartitionViewModel item in items)
                {
                    // A null return means the column's text is unknown, so measuring stops and the
                    // width stays as it is.
                    string text = GetColumnContentText(sortPath, item);

                    // Column without a known text - keep its width
                    if (text == null)
                    {
                        measured = false;
                        break;
                    }

                    double w = MeasureTextWidth(text, cellTypeface, fontSize, pixelsPerDip) + CellChromeWidth;

                    // Size cells get SizeCellExtraWidth on top of CellChromeWidth.
                    if (sortPath == "Size")
                        w += SizeCellExtraWidth;

                    if (w > contentWidth)
                        contentWidth = w;
                }

                // Example: header 30 + 40 = 70 and widest cell 60 + 30 + 40 = 130 give 130. With
                // no rows, the content is 0 and the header or MinWidth sets the width.
                if (measured)
                {
                    // Fixed columns get their measured width, text is never clipped
                    double width = Math.Max(column.MinWidth, Math.Max(headerWidth, contentWidth));
                    column.Width = new DataGridLength(Math.Ceiling(width));
                }
            }

            return;
        }

        /// <summary>
        /// The name column is a star column: it takes the leftover width, but is never
        /// narrower than this and grows to fit when no meaningful leftover exists.
        /// </summary>
        private double MeasureNameColumnMinWidth(List<DiskImagePartitionViewModel> items, Typeface cellTypeface, Typeface headerTypeface, double fontSize, double pixelsPerDip)
        {
            // Without a VolumeNameMinWidth resource the floor is 120.
            double minWidth = (this.TryFindResource("VolumeNameMinWidth") as double?) ?? 120d;

            double checkBoxWidth = this.IsCheckBoxVisible ? NameCheckBoxWidth : 0;

            // Drive rows are measured with the bold font
            Typeface nameTypeface = new(cellTypeface.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            // The starting content is the header text plus chrome plus checkbox room, so the name
            // header always fits.
            double contentWidth = checkBoxWidth + MeasureTextWidth(MelsaRa.DiskImage.Resources.Properties.Resources.BackupDrivesControl_Name, headerTypeface, fontSize, pixelsPerDip) + HeaderChromeWidth;

            foreach (DiskImagePartitionViewModel item in items)
            {
                // The row width is indent + checkbox + icon + name text + chrome; drive rows are
                // measured in the semibold font.
                double w = (item.IsVolumeAndDriveVisible ? NamePartitionIndent : 0) + checkBoxWidth + NameIconWidth
                    + MeasureTextWidth(item.DisplayName, item.IsDrive ? nameTypeface : cellTypeface, fontSize, pixelsPerDip)
                    + CellChromeWidth;

                contentWidth = Math.Max(contentWidth, w);
            }

            // The content is capped at 260 and then floored at minWidth. Examples: content 310
            // gives Max(120, 260) = 260; content 90 gives 120.
            return Math.Ceiling(Math.Max(minWidth, Math.Min(contentWidth, NameColumnMaxMinWidth)));
        }

        /// <summary>
        /// Cell text per sort member path. Returns null for columns without a known
        /// text (e.g. target combo/button templates) so their width is preserved.
        /// </summary>
        private static string GetColumnContentText(string sortPath, DiskImagePartitionViewModel item)
        {
            // Returns the same text each column's cell shows, so the measured widths match what is
            // rendered.
            switch (sortPath)
            {
                case "DisplayType": return item.DisplayType;
                case "TypeText": return item.TypeText;
                // Sizes are formatted with two decimals; a null conversion counts as empty text.
                case "Size": return Converter.ConvertBytes(item.Size, 2, true) ?? string.Empty;
                // A used-space or free value that is zero or missing shows "-", and "-" is what
                // gets measured.
                case "UsedSpaceSize": return item.UsedSpaceSize.GetValueOrDefault() != 0 ? Converter.ConvertBytes(item.UsedSpaceSize.Value, 2, true) ?? string.Empty : "-";
                case "Free": return item.Free.GetValueOrDefault() != 0 ? Converter.ConvertBytes(item.Free.Value, 2, true) ?? string.Empty : "-";
                case "FileSystem": return item.FileSystem;
                case "DiskInfo": return item.DiskInfo;
                default: return null;
            }
        }
        /// <summary>
        /// Returns the rendered width of one line of text in device-independent units; null or
        /// empty text gives 0.
        /// </summary>
        private static double MeasureTextWidth(string text, Typeface typeface, double fontSize, double pixelsPerDip)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            FormattedText formattedText = new(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Black,
                pixelsPerDip);

            // Trailing spaces are included, so text ending in a space is not under-measured.
            return formattedText.WidthIncludingTrailingWhitespace;
        }
    }
}

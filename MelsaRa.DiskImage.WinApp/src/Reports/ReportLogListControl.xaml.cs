/*
 * Builds a grouped, filterable list of report cards from the reports of every configured backup
 * set and from the operation reports in the global settings. Load starts an asynchronous scan:
 * sources are gathered on the UI thread, skipped when a signature of filenames and pinned reports
 * is unchanged, turned into cards on a background thread, and dropped if a newer scan has started
 * since. BuildGroups filters and orders the cached cards into collapsible groups whose collapsed
 * state is kept in user settings. Pin, delete and delete-all actions update user settings and
 * trigger a reload, and StatusSummaryChanged reports per-status counts after each applied scan.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Controls;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using ResourceStrings = MelsaRa.DiskImage.Resources.Properties.Resources;
namespace MelsaRa.DiskImage.WinApp.UI.Reports
{
    public partial class ReportLogListControl
    {
        /// <summary>
        /// Key under which the collapsed state of each group is stored in user settings.
        /// </summary>
        private const string GroupListKey = "Reports";
        /// <summary>
        /// Cards of the last applied scan; filter changes rebuild the groups from this list without
        /// rescanning.
        /// </summary>
        private readonly List<ReportCardViewModel> _cards = [];
        /// <summary>
        /// Lets OnFilterChanged ignore filter events raised before InitializeComponent has
        /// returned.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Toolbar row created on the first BuildToolbarActions call and returned unchanged on
        /// later calls.
        /// </summary>
        private FrameworkElement? _toolbarActions;
        private Button? _filterButton;
        private Button? _deleteAllButton;
        // Load generation and content signature for the async scan, see Load().
        private int _loadGeneration = 0;
        /// <summary>
        /// True while a background scan runs; UpdatePlaceholder uses it to choose between the
        /// loading and empty hints.
        /// </summary>
        private bool _loading = false;
        /// <summary>
        /// Signature of the last applied scan; setting it to null makes the next Load rescan even
        /// when the sources look the same.
        /// </summary>
        private string? _sourceSignature = null;
        public event Action<MelsaRa.DiskImage.Shared.ViewModel.ReportFileViewModel>? ViewReportRequested;
        public event Action<string>? StatusSummaryChanged;
        public ReportLogListControl()
        {
            InitializeComponent();
            _initialized = true;
        }
        public bool HasItems => _cards.Count > 0;
        /// <summary>Toolbar actions shown in the list's title bar, while this tab is visible.</summary>
        public FrameworkElement BuildToolbarActions()
        {
            // Returning the cached row keeps the click handlers from being attached a second time.
            if (_toolbarActions != null)
                return _toolbarActions;
            _filterButton = AppToolbarActions.CreateIconButton("Backup.Filter", ResourceStrings.ReportsOverview_Filter);
            _filterButton.ToolTip = ResourceStrings.ReportHistory_Filter_Title;
            _filterButton.Click += FilterButton_Click;
            _deleteAllButton = AppToolbarActions.CreateIconButton("Backup.DeleteAll", ResourceStrings.ReportHistory_DeleteAll);
            _deleteAllButton.ToolTip = ResourceStrings.ReportHistory_DeleteAll_Tooltip;
            // Reflects the cards loaded so far; UpdateStatusSummary keeps it current after each
            // scan.
            _deleteAllButton.IsEnabled = _cards.Count > 0;
            _deleteAllButton.Click += DeleteAllButton_Click;
            FilterPopup.PlacementTarget = _filterButton;
            _toolbarActions = AppToolbarActions.CreateRow(_deleteAllButton, _filterButton);
            // Sets the label at once, so filters changed before the toolbar existed are already
            // counted.
            UpdateFilterButtonLabel();
            return _toolbarActions;
        }
        /// <summary>
        /// Collects the reports and rebuilds the list, unless the collected sources and
        /// the pin states are unchanged since the last scan. The cards are built on a background
        /// thread and the groups on the UI thread. Filter changes rebuild from the cards and are unaffected.
        /// </summary>
        public void Load()
        {
            // The task is discarded; failures while building cards are logged inside LoadAsync.
            _ = LoadAsync();
        }
        private async Task LoadAsync()
        {
            // Each call takes a new generation. If call 1 is still scanning when call 2 starts,
            // call 1 ends with generation 1 against a current 2 and drops its cards.
            int generation = ++_loadGeneration;
            List<ReportFileViewModel> sources = [];
            // With no global settings, no backup set reports are collected.
            BackupSetCollection? backupSets = SharedConfig.GlobalSettings?.BackupSets;
            if (backupSets != null)
            {
                foreach (BackupSet backupSet in backupSets)
                {
                    BackupSetViewModel backupSetViewModel = new(backupSet);
                    foreach (MelsaRa.DiskImage.Shared.Report.ReportFile reportFile in backupSet.Reports)
                        sources.Add(new ReportFileViewModel(reportFile, backupSetViewModel));
                }
            }
            MelsaRa.DiskImage.Shared.Report.ReportFileCollection operationReports = SharedConfig.GlobalSettings?.OperationReports
                ?? [];
            foreach (MelsaRa.DiskImage.Shared.Report.ReportFile reportFile in operationReports)
                sources.Add(new ReportFileViewModel(reportFile, null));
            // A snapshot of the pinned list, so the background scan never reads the settings
            // collection itself.
            List<string> pinned = [.. SharedConfig.UserSettings.PinnedReports];
            // The pinned list is part of the signature, so toggling a pin rebuilds the list even
            // though no file changed.
            string sourceSignature = BuildSourceSignature(sources, pinned);
            // The skip requires cards, so after an empty or failed scan the same signature still
            // triggers a new scan.
            if (_sourceSignature == sourceSignature && _cards.Count > 0)
            {
                _loading = false;
                UpdatePlaceholder();
                return;
            }
            _loading = true;
            UpdatePlaceholder();
            // Taken once so every card is built against the same reference time.
            DateTime now = DateTime.Now;
            List<ReportCardViewModel> cards;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following code needs
                // because it touches controls and _cards.
                cards = await Task.Run(() => BuildCards(sources, now, pinned)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failed scan leaves an empty list, which shows the empty hint.
                Log?.Error($"Reading the report history failed: {ex.Message}");
                cards = [];
            }
            // A newer Load() call superseded this one while the scan ran in the background.
            if (generation != _loadGeneration)
                return;
            _loading = false;
            _sourceSignature = sourceSignature;
            _cards.Clear();
            _cards.AddRange(cards);
            BuildGroups();
            UpdatePlaceholder();
            UpdateFilterButtonLabel();
            UpdateStatusSummary();
        }
        /// <summary>
        /// Joins the source filenames in order, each followed by a newline, then a '|' and the
        /// pinned filenames. Sources a and b with b pinned give "a\nb\n|b\n"; a change in order
        /// also counts as a change.
        /// </summary>
        private static string BuildSourceSignature(List<ReportFileViewModel> sources, List<string> pinned)
        {
            StringBuilder signature = new(sources.Count * 48);
            foreach (ReportFileViewModel source in sources)
                signature.Append(source.ReportFile.Filename).Append('\n');
            signature.Append('|');
            foreach (string filename in pinned)
                signature.Append(filename).Append('\n');
            return signature.ToString();
        }
        // Runs on a background thread.
        private static List<ReportCardViewModel> BuildCards(List<ReportFileViewModel> sources, DateTime now, IReadOnlyList<string> pinnedReports)
        {
            List<ReportCardViewModel> cards = new(sources.Count);
            foreach (ReportFileViewModel source in sources)
            {
                // Invalid reports and reports without a creation time get no card, so there can be
                // fewer cards than sources.
                if (!source.ReportFile.IsValid || !source.ReportCreatedTime.HasValue)
                    continue;
                cards.Add(ReportCardViewModel.From(source, now, pinnedReports));
            }
            return cards;
        }
        private void BuildGroups()
        {
            // Cards are ordered by GroupOrder, newest SortDate first within it. The loop below
            // only merges adjacent cards with the same GroupKey, so this order must keep each
            // key's cards together.
            List<ReportCardViewModel> ordered = [.._cards
                .Where(MatchesFilter)
                .OrderBy(c => c.GroupOrder)
                .ThenByDescending(c => c.SortDate)];
            List<ReportGroupViewModel> groups = [];
            string? currentKey = null;
            string currentHeader = string.Empty;
            List<ReportCardViewModel>? currentCards = null;
            foreach (ReportCardViewModel card in ordered)
            {
                // A new key closes the group collected so far and starts the next one.
                if (card.GroupKey != currentKey)
                {
                    FlushGroup(groups, currentKey, currentHeader, currentCards);
                    currentKey = card.GroupKey;
                    currentHeader = card.GroupHeader;
                    currentCards = [];
                }
                currentCards!.Add(card);
            }
            // Flushes the last group; when no card passes the filter, currentCards is still null
            // and the list stays empty.
            FlushGroup(groups, currentKey, currentHeader, currentCards);
            GroupsItemsControl.ItemsSource = new ObservableCollection<ReportGroupViewModel>(groups);
        }
        private void FlushGroup(List<ReportGroupViewModel> groups, string? key, string header, List<ReportCardViewModel>? cards)
        {
            // Covers the first flush, which happens before any group has been started.
            if (key == null || cards == null)
                return;
            // The initial collapsed state comes from user settings; the callback writes later
            // changes back.
            groups.Add(new ReportGroupViewModel(key, header, cards,
                SharedConfig.UserSettings.IsGroupCollapsed(GroupListKey, key), OnGroupCollapsedChanged));
        }
        private void OnGroupCollapsedChanged(ReportGroupViewModel group)
        {
            SharedConfig.UserSettings.SetGroupCollapsed(GroupListKey, group.Key, group.IsCollapsed);
            ((SettingsBase)SharedConfig.UserSettings).Save(false);
        }
        private void UpdatePlaceholder()
        {
            // HasItems counts all loaded cards, not the filtered ones, so a filter that hides
            // everything still shows the scroller rather than the empty hint.
            bool hasItems = HasItems;
            ReportScroller.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            // The loading hint shows only while a scan runs and nothing is loaded yet; a rescan
            // keeps the old cards visible.
            LoadingHint.Visibility = _loading && !hasItems ? Visibility.Visible : Visibility.Collapsed;
            EmptyHint.Visibility = hasItems || _loading ? Visibility.Collapsed : Visibility.Visible;
        }
        private void UpdateStatusSummary()
        {
            int total = _cards.Count;
            // Cards with any other status are counted only in the total.
            int ok = _cards.Count(c => c.ReportStatus == MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Ok);
            int warning = _cards.Count(c => c.ReportStatus == MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Warning);
            int error = _cards.Count(c => c.ReportStatus == MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Error);
            StatusSummaryChanged?.Invoke(string.Format(ResourceStrings.ReportHistory_StatusSummary, total, ok, warning, error));
            // Toolbar available only after the one-time build, and "Delete all" only when there is something to delete.
            if (_deleteAllButton != null)
                _deleteAllButton.IsEnabled = total > 0;
        }
        /// <summary>
        /// Card buttons carry their card view model as DataContext; any other sender yields null.
        /// </summary>
        private static ReportCardViewModel? CardOf(object sender) => (sender as FrameworkElement)?.DataContext as ReportCardViewModel;
        private void ReportCard_OpenRequested(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is ReportCardViewModel card)
                ViewReportRequested?.Invoke(card.SourceViewModel);
        }
        private void ReportCard_PinRequested(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is not ReportCardViewModel card)
                return;
            string filename = card.SourceViewModel.ReportFile.Filename;
            // Toggles the pin; the following Load sees the changed pinned list in the signature
            // and rebuilds.
            SharedConfig.UserSettings.SetReportPinned(filename, !SharedConfig.UserSettings.IsReportPinned(filename));
            ((SettingsBase)SharedConfig.UserSettings).Save(false);
            Load();
        }
        private void ReportCard_DeleteRequested(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is not ReportCardViewModel card)
                return;
            if (!DestructiveConfirmation.Confirm(string.Format(ResourceStrings.RestoreBackupSet_Confirm_DeleteReport, card.SourceViewModel.Description),
                ResourceStrings.Button_Delete, MessageBoxImage.Question))
                return;
            // The pin is cleared only when the file was actually deleted, so user settings do not
            // keep the removed filename.
            if (card.SourceViewModel.ReportFile.Delete())
            {
                SharedConfig.UserSettings.SetReportPinned(card.SourceViewModel.ReportFile.Filename, false);
                ((SettingsBase)SharedConfig.UserSettings).Save(false);
                // Force a rescan even if the sources look unchanged.
                _sourceSignature = null;
                Load();
            }
        }
        private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cards.Count == 0)
                return;
            // The count and the loop below cover all loaded cards, including those the filter
            // currently hides.
            if (!DestructiveConfirmation.Confirm(string.Format(ResourceStrings.ReportHistory_DeleteAll_Confirm, _cards.Count),
                ResourceStrings.ReportHistory_DeleteAll_Title, MessageBoxImage.Question))
                return;
            foreach (ReportCardViewModel card in _cards.ToList())
            {
                // The result of Delete is not checked here; each card's pin is cleared either way.
                card.SourceViewModel.ReportFile.Delete();
                SharedConfig.UserSettings.SetReportPinned(card.SourceViewModel.ReportFile.Filename, false);
            }
            ((SettingsBase)SharedConfig.UserSettings).Save(false);
            // Forces a rescan; without it the signature could match and the deleted cards would
            // stay listed.
            _sourceSignature = null;
            Load();
        }
        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = !FilterPopup.IsOpen;
        }
        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
                return;
            BuildGroups();
            UpdateFilterButtonLabel();
        }
        private void ResetFilter_Click(object sender, RoutedEventArgs e)
        {
            // Restores the default state in which every status and every file type passes.
            FilterStatusOk.IsChecked = true;
            FilterStatusWarning.IsChecked = true;
            FilterStatusError.IsChecked = true;
            FilterTypeImage.IsChecked = true;
            FilterTypeFileBackup.IsChecked = true;
            FilterTypeVhd.IsChecked = true;
            FilterTypeVhdx.IsChecked = true;
            FilterTypeUnknown.IsChecked = true;
        }
        private void CloseFilter_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = false;
        }
        /// <summary>
        /// A card must pass both the status and the type check. Statuses other than Ok, Warning and
        /// Error always pass, and file types outside the four named ones follow the Unknown box. A
        /// null IsChecked counts as unchecked.
        /// </summary>
        private bool MatchesFilter(ReportCardViewModel card)
        {
            bool statusPass = card.ReportStatus switch
            {
                MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Ok => FilterStatusOk.IsChecked == true,
                MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Warning => FilterStatusWarning.IsChecked == true,
                MelsaRa.DiskImage.Shared.Logic.Status.StatusEnum.Error => FilterStatusError.IsChecked == true,
                _ => true,
            };
            if (!statusPass)
                return false;
            return card.FileType switch
            {
                BackupFile.FileTypeEnum.Image => FilterTypeImage.IsChecked == true,
                BackupFile.FileTypeEnum.FileBackup => FilterTypeFileBackup.IsChecked == true,
                BackupFile.FileTypeEnum.VHD => FilterTypeVhd.IsChecked == true,
                BackupFile.FileTypeEnum.VHDX => FilterTypeVhdx.IsChecked == true,
                _ => FilterTypeUnknown.IsChecked == true,
            };
        }
        // Shows on the filter toolbar button how many filter groups deviate from the default of all checked.
        private void UpdateFilterButtonLabel()
        {
            int activeFilterCount = 0;
            // Counts filter groups, not boxes: unchecking Warning and Error gives 1, and
            // unchecking VHD as well gives 2.
            if (FilterStatusOk.IsChecked != true || FilterStatusWarning.IsChecked != true || FilterStatusError.IsChecked != true)
                activeFilterCount++;
            if (FilterTypeImage.IsChecked != true || FilterTypeFileBackup.IsChecked != true || FilterTypeVhd.IsChecked != true || FilterTypeVhdx.IsChecked != true || FilterTypeUnknown.IsChecked != true)
                activeFilterCount++;
            // The button content is expected to be a StackPanel whose last child is the label;
            // before the toolbar is built, or with any other content, nothing is changed.
            if (_filterButton?.Content is StackPanel panel && panel.Children.Count > 0
                && panel.Children[^1] is TextBlock label)
            {
                label.Text = activeFilterCount == 0
                    ? ResourceStrings.ReportsOverview_Filter
                    : $"{ResourceStrings.ReportsOverview_Filter} ({activeFilterCount})";
            }
        }
    }
}

/*
 * Keeps the list of backup sets shown on the restore screen. It wraps each source set in a
 * RestoreBackupSetViewModel, then filters and sorts the sets and splits the result into
 * collapsible groups of cards. Initialize or InitializeFiltered loads the source list into
 * BackupSets. Every later change to the navigation context, the plan exclusion, the task type
 * filter or a pin goes through ApplyFilter, which replaces FilteredBackupSets and Groups as whole
 * collections. Pin order and collapsed groups are read from and written to
 * SharedConfig.UserSettings. Card buttons raise this class's events with the underlying
 * BackupSetViewModel, and restore point choices set the single selected set and point before
 * RestoreFromSelectionRequested is raised.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;
using MelsaRa.DiskImage.Shared.ViewModel.Grouping;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets
{
    /// <summary>
    /// View model for the restore backup set list.
    /// </summary>
    public class RestoreBackupSetListViewModel : ObservableObject
    {
        /// <summary>
        /// Starts as an empty collection rather than null, so bindings, HasBackupSets and IsEmpty
        /// work before either Initialize method has run.
        /// </summary>
        private ObservableCollection<RestoreBackupSetViewModel> _backupSets = new ObservableCollection<RestoreBackupSetViewModel>();
        private ObservableCollection<RestoreBackupSetViewModel> _filteredBackupSets = new ObservableCollection<RestoreBackupSetViewModel>();
        private ObservableCollection<BackupSetGroupViewModel> _groups = new ObservableCollection<BackupSetGroupViewModel>();

        /// <summary>
        /// Acts as a namespace for the persisted collapsed state, so the same group key in lists
        /// with different GroupListKey values is stored separately.
        /// </summary>
        public string GroupListKey { get; set; } = "BackupSets";
        private RestoreBackupSetViewModel _selectedBackupSet;
        private RestorePointViewModel _selectedRestorePoint;
        private RestoreNavigationContext _navigationContext;
        private bool _excludeSetsWithoutPlan;
        private TaskTypeFilter _taskTypeFilter;
        /// <summary>
        /// Set only inside InitializeFiltered, where it makes ApplyFilter return at once while the
        /// navigation context is swapped in.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// All available backup sets (unfiltered).
        /// </summary>
        public ObservableCollection<RestoreBackupSetViewModel> BackupSets
        {
            get => _backupSets;
            private set
            {
                _backupSets = value;
                RaisePropertyChanged(nameof(BackupSets));
            }
        }

        /// <summary>
        /// Filtered backup sets based on navigation context.
        /// </summary>
        public ObservableCollection<RestoreBackupSetViewModel> FilteredBackupSets
        {
            get => _filteredBackupSets;
            // The collection is always replaced, never edited in place, so the setter also raises
            // HasBackupSets and IsEmpty, which are derived from its count.
            private set
            {
                _filteredBackupSets = value;
                RaisePropertyChanged(nameof(FilteredBackupSets));
                RaisePropertyChanged(nameof(HasBackupSets));
                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        public ObservableCollection<BackupSetGroupViewModel> Groups
        {
            get => _groups;
            private set
            {
                _groups = value;
                RaisePropertyChanged(nameof(Groups));
            }
        }

        /// <summary>
        /// Whether there are any visible backup sets.
        /// </summary>
        public bool HasBackupSets => _filteredBackupSets.Count > 0;

        /// <summary>
        /// Whether the list is empty.
        /// </summary>
        public bool IsEmpty => _filteredBackupSets.Count == 0;

        /// <summary>
        /// Event for requesting run backup.
        /// </summary>
        public event Action<BackupSetViewModel> RunBackupRequested;

        /// <summary>
        /// Event raised when user requests to view details of a backup set.
        /// </summary>
        public event Action<BackupSetViewModel> ViewDetailsActionRequested;

        /// <summary>
        /// Event raised when user requests to restore from a backup set (latest).
        /// </summary>
        public event Action<BackupSetViewModel> RestoreActionRequested;

        /// <summary>
        /// Event raised when user requests to view restore points.
        /// </summary>
        public event Action<BackupSetViewModel> ViewRestorePointsRequested;

        public event Action<BackupSetViewModel> EditScheduleRequested;
        public event Action<BackupSetViewModel> EnableScheduleRequested;
        public event Action<BackupSetViewModel> DisableScheduleRequested;
        public event Action<BackupSetViewModel> DeleteTaskRequested;
        public event Action<BackupSetViewModel> OpenLocationRequested;
        public event Action<BackupSetViewModel> MoveBackupRequested;
        public event Action<BackupSetViewModel> DeleteBackupRequested;
        public event Action<BackupSetViewModel> PropertiesRequested;

        /// <summary>
        /// Currently selected backup set.
        /// </summary>
        public RestoreBackupSetViewModel SelectedBackupSet
        {
            get => _selectedBackupSet;
            set
            {
                // Assigning the same instance does nothing and raises no event. Otherwise the old
                // item is deselected before the new one is selected, so at most one item set
                // through this property has IsSelected true.
                if (_selectedBackupSet != value)
                {
                    if (_selectedBackupSet != null)
                    {
                        _selectedBackupSet.IsSelected = false;
                    }

                    _selectedBackupSet = value;

                    if (_selectedBackupSet != null)
                    {
                        _selectedBackupSet.IsSelected = true;
                    }

                    RaisePropertyChanged(nameof(SelectedBackupSet));
                }
            }
        }

        /// <summary>
        /// Currently selected restore point.
        /// </summary>
        public RestorePointViewModel SelectedRestorePoint
        {
            get => _selectedRestorePoint;
            set
            {
                // Uses the same rule as SelectedBackupSet, and also raises HasSelectedRestorePoint
                // because that value is derived from this field.
                if (_selectedRestorePoint != value)
                {
                    if (_selectedRestorePoint != null)
                    {
                        _selectedRestorePoint.IsSelected = false;
                    }

                    _selectedRestorePoint = value;

                    if (_selectedRestorePoint != null)
                    {
                        _selectedRestorePoint.IsSelected = true;
                    }

                    RaisePropertyChanged(nameof(SelectedRestorePoint));
                    RaisePropertyChanged(nameof(HasSelectedRestorePoint));
                }
            }
        }

        /// <summary>
        /// Whether a restore point is selected.
        /// </summary>
        public bool HasSelectedRestorePoint => _selectedRestorePoint != null;

        /// <summary>
        /// Navigation context from heatmap interaction.
        /// </summary>
        public RestoreNavigationContext NavigationContext
        {
            get => _navigationContext;
            set
            {
                if (_navigationContext != value)
                {
                    // Raises the change before rebuilding, and the rebuild is skipped while
                    // _initializing is true.
                    _navigationContext = value;
                    RaisePropertyChanged(nameof(NavigationContext));
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// When true, only backup sets that came from a task assignment are shown.
        /// Backup sets with no task assignment are hidden.
        /// </summary>
        public bool ExcludeSetsWithoutPlan
        {
            get => _excludeSetsWithoutPlan;
            set
            {
                if (_excludeSetsWithoutPlan != value)
                {
                    _excludeSetsWithoutPlan = value;
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// Filters backup sets by the kind of task that scheduled or ran them.
        /// </summary>
        public TaskTypeFilter TaskTypeFilter
        {
            get => _taskTypeFilter;
            set
            {
                if (_taskTypeFilter != value)
                {
                    _taskTypeFilter = value;
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// Event raised when user wants to view restore points for a specific day.
        /// </summary>
        public event Action<BackupSetViewModel, BackupFile, RestoreNavigationContext> RestoreFromSelectionRequested;

        /// <summary>
        /// Command to refresh the backup sets.
        /// </summary>
        public ICommand RefreshCommand { get; set; }

        /// <summary>
        /// Initializes the list with backup sets.
        /// </summary>
        public void Initialize(BackupSetCollectionViewModel backupSets)
        {
            // Wraps every set with no pre-filter. Assigning BackupSets only swaps the source, so
            // the ApplyFilter call after it is what filters by the current context and builds the
            // cards and groups.
            ObservableCollection<RestoreBackupSetViewModel> newItems = new ObservableCollection<RestoreBackupSetViewModel>();
            foreach (BackupSetViewModel bsvm in backupSets)
            {
                // Create a RestoreBackupSetViewModel wrapper
                RestoreBackupSetViewModel restoreVm = CreateCardViewModel(bsvm);
                newItems.Add(restoreVm);
            }
            BackupSets = newItems;
            ApplyFilter();
        }

        /// <summary>
        /// Initializes the list filtered for a specific navigation context.
        /// </summary>
        public void InitializeFiltered(BackupSetCollectionViewModel backupSets, RestoreNavigationContext context)
        {

            // Suppress all filter-driven rebuilds (cards + groups) while the
            // context and source set are being swapped in once. Doing it per-step
            // was rebuilding the cards and groups collection several times against
            // the old source set, which used to flash the out-of-place timestamps.
            _initializing = true;
            try
            {
                // With the flag set, the setter's ApplyFilter call returns at once. The finally
                // block clears the flag even if a PropertyChanged handler throws. If the context
                // equals the current one, the setter does nothing.
                NavigationContext = context;
            }
            finally
            {
                _initializing = false;
            }

            ObservableCollection<RestoreBackupSetViewModel> newItems = new ObservableCollection<RestoreBackupSetViewModel>();
            // Only sets matching the context are wrapped, so BackupSets holds just those.
            // ApplyFilter then applies the context again, along with the plan and task type
            // filters.
            foreach (BackupSetViewModel bsvm in
                    (from bs in backupSets
                     where RestoreNavigationContextFilter.Matches(bs, context)
                     select bs))
            {
                RestoreBackupSetViewModel restoreVm = CreateCardViewModel(bsvm);
                newItems.Add(restoreVm);
            }
            BackupSets = newItems;
            ApplyFilter();
        }

        /// <summary>
        /// The state a list built by <see cref="InitializeFiltered"/> depends on: the sets and their versions, the context,
        /// the task type filter, the mode and the group key. Equal signatures give the same list.
        /// </summary>
        public static string BuildStateSignature(BackupSetCollectionViewModel backupSets, RestoreNavigationContext context, TaskTypeFilter taskTypeFilter, bool tasksMode, string groupListKey)
        {
            // Each set contributes "ID:fileCount:ticks". A set with three files and no
            // LastBackupDate gives "ID:3:", and null BackupFiles counts as 0. A null collection
            // leaves only the four leading parts: context, filter, mode and key.
            var sets = backupSets?.Select(bs => bs.BackupSet).Where(set => set != null)
                .Select(set => $"{set.ID}:{set.BackupFiles?.Count ?? 0}:{set.LastBackupDate?.Ticks}") ?? Enumerable.Empty<string>();
            return string.Join("|", new[] { context.ToString(), taskTypeFilter.ToString(), tasksMode.ToString(), groupListKey ?? string.Empty }.Concat(sets));
        }

        /// <summary>
        /// Restores from the latest available restore point.
        /// </summary>
        public void RestoreLatest(RestoreBackupSetViewModel backupSetVm)
        {
            // LatestRestorePoint may be null. In that case, or when the point is not available,
            // the method returns without changing the selection or raising anything.
            RestorePointViewModel latest = backupSetVm.LatestRestorePoint;
            if (latest?.IsAvailable == true)
            {
                // The selection is set before the event fires, so handlers already see the chosen
                // set and point.
                SelectedBackupSet = backupSetVm;
                SelectedRestorePoint = latest;
                RestoreFromSelectionRequested?.Invoke(backupSetVm.BackupSetViewModel, latest.BackupFile, _navigationContext);
            }
        }

        /// <summary>
        /// Selects a specific restore point.
        /// </summary>
        public void SelectRestorePoint(RestoreBackupSetViewModel backupSetVm, RestorePointViewModel restorePoint)
        {
            // Unlike RestoreLatest, there is no availability check: the given point is selected
            // and the event is raised as is.
            SelectedBackupSet = backupSetVm;
            SelectedRestorePoint = restorePoint;
            RestoreFromSelectionRequested?.Invoke(backupSetVm.BackupSetViewModel, restorePoint.BackupFile, _navigationContext);
        }

        /// <summary>
        /// Resets selection.
        /// </summary>
        public void ResetSelection()
        {
            // Going through the setters clears IsSelected on the previous items and raises
            // HasSelectedRestorePoint.
            SelectedBackupSet = null;
            SelectedRestorePoint = null;
        }

        private RestoreBackupSetViewModel CreateCardViewModel(BackupSetViewModel backupSetVm)
        {
            return new RestoreBackupSetViewModel(backupSetVm);
        }

        /// <summary>
        /// Gets the formatted count string for the filtered items.
        /// </summary>
        public string GetFilteredDisplayCount()
        {
            // Create a temporary collection to use the existing DisplayCount logic
            BackupSetCollectionViewModel tempCollection = new BackupSetCollectionViewModel(null);
            // Copies only the filtered sets into a throwaway collection, so the count text follows
            // the same formatting rules as a normal collection's DisplayCount.
            foreach (RestoreBackupSetViewModel rvm in _filteredBackupSets)
            {
                tempCollection.Add(rvm.BackupSetViewModel);
            }
            return tempCollection.DisplayCount;
        }

        /// <summary>
        /// Gets the count of sets by task kind among the filtered backup sets.
        /// </summary>
        public string GetTaskSummary()
        {
            int withTask = 0;
            int oneOff = 0;
            int automatic = 0;
            foreach (RestoreBackupSetViewModel rvm in _filteredBackupSets)
            {
                // Any kind other than Scheduled or Automatic counts as one-off. For example, 5
                // sets with 2 scheduled and 1 automatic give one-off = 2, and the format arguments
                // become (5, 2, 2, 1).
                switch (TaskClassification.Classify(rvm.BackupSetViewModel.BackupSet))
                {
                    case TaskScheduleKind.Scheduled: withTask++; break;
                    case TaskScheduleKind.Automatic: automatic++; break;
                    default: oneOff++; break;
                }
            }

            int total = _filteredBackupSets.Count;
            if (total == 0)
            {
                // An empty filtered list gets its own resource string instead of a summary full of
                // zeros.
                return MelsaRa.DiskImage.Resources.Properties.Resources.TaskCollectionViewModel_Count_0;
            }

            return string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.TaskCollectionViewModel_Summary,
                total, withTask, oneOff, automatic);
        }

        private void ApplyFilter()
        {
            if (_initializing)
            {
                return;
            }

            // The time is captured once so that sorting and grouping put each set in the same
            // recency bucket, even if the clock crosses a boundary during the rebuild.
            DateTime now = DateTime.Now;

            // Read once per rebuild and used for pin ordering, pin grouping and collapsed state.
            var pinOrder = SharedConfig.UserSettings;

            // Filters run in order: context, then the plan, then the task type. TaskTypeFilter.All
            // skips classification. In sorting, two pinned sets with ranks 2 and 1 come out 1 then
            // 2. Unpinned sets follow, ordered by the numeric value of their bucket and then
            // newest first, with a null RecencyTime treated as MinValue so it sorts last.
            var filtered = _backupSets
                .Where(bs => RestoreNavigationContextFilter.Matches(bs.BackupSetViewModel, _navigationContext))
                .Where(bs => !_excludeSetsWithoutPlan || bs.BackupSetViewModel.BackupSet.HasBackupPlan)
                .Where(bs => _taskTypeFilter == TaskTypeFilter.All || TaskClassification.Matches(_taskTypeFilter, TaskClassification.Classify(bs.BackupSetViewModel.BackupSet)))
                .OrderByDescending(bs => pinOrder.IsBackupSetPinned(bs.BackupSetViewModel.BackupSet.ID))  // pinned floats to top
                .ThenBy(bs => pinOrder.IsBackupSetPinned(bs.BackupSetViewModel.BackupSet.ID)
                                    ? pinOrder.GetBackupSetPinOrder(bs.BackupSetViewModel.BackupSet.ID)  // ascending pin rank
                                    : (int)RecencyGrouping.Classify(bs.RecencyTime, now)) // recency bucket
                .ThenByDescending(bs => bs.RecencyTime ?? DateTime.MinValue)                     // newest first within group
                .ToList();

            // Replacing the collection, rather than clearing it, makes the setter raise all three
            // dependent notifications.
            FilteredBackupSets = new ObservableCollection<RestoreBackupSetViewModel>(filtered);

            List<BackupSetGroupViewModel> newGroups = new List<BackupSetGroupViewModel>();
            string currentKey = null;
            string currentHeader = string.Empty;
            List<BackupSetCards.BackupSetCardViewModel> currentCards = null;

            // Groups are built from consecutive runs of equal keys. This works because the sort
            // above already places all pinned sets first and keeps each recency bucket together,
            // using the same now.
            foreach (RestoreBackupSetViewModel rvm in filtered)
            {
                var guid = rvm.BackupSetViewModel.BackupSet.ID;

                string key;
                string label;

                // A pinned set always goes into the single "Pinned" group, whatever its recency.
                if (pinOrder.IsBackupSetPinned(guid))
                {
                    key = "Pinned";
                    label = RecencyGrouping.PinnedLabel;
                }
                else
                {
                    var bucket = RecencyGrouping.Classify(rvm.RecencyTime, now);
                    key = bucket.ToString();
                    label = RecencyGrouping.Label(bucket);
                }

                // On the first item currentKey is null, so FlushGroup adds nothing. Later key
                // changes close the previous run.
                if (key != currentKey)
                {
                    FlushGroup(newGroups, currentKey, currentHeader, currentCards, pinOrder);

                    currentKey = key;
                    currentHeader = label;
                    currentCards = new List<BackupSetCards.BackupSetCardViewModel>();
                }

                currentCards.Add(BuildCardViewModel(rvm));
            }

            // Adds the last open run. With an empty filtered list the key is still null, nothing
            // is added, and Groups becomes empty.
            FlushGroup(newGroups, currentKey, currentHeader, currentCards, pinOrder);
            Groups = new ObservableCollection<BackupSetGroupViewModel>(newGroups);
        }

        private void FlushGroup(List<BackupSetGroupViewModel> groups, string key, string header, List<BackupSetCards.BackupSetCardViewModel> cards, UserSettings user)
        {
            // Null marks "no run open yet", which happens before the first item or when the list
            // is empty.
            if (key is null || cards is null)
            {
                return;
            }

            // The starting collapsed state comes from the settings for this list's GroupListKey
            // and the group key. The callback persists later toggles.
            groups.Add(new BackupSetGroupViewModel(
                key,
                header,
                cards,
                user.IsGroupCollapsed(GroupListKey, key),
                OnGroupCollapsedChanged));
        }

        private void OnGroupCollapsedChanged(BackupSetGroupViewModel group)
        {
            // Each toggle is written and saved right away, so the state carries over to the next
            // rebuild, which creates new group objects.
            SharedConfig.UserSettings.SetGroupCollapsed(GroupListKey, group.Key, group.IsCollapsed);
            SharedConfig.UserSettings.Save(false);
        }

        public void TogglePin(BackupSetViewModel backupSetVm)
        {
            // Flips the current pin state, saves it, then rebuilds, so the card moves into or out
            // of the Pinned group at once.
            var guid = backupSetVm.BackupSet.ID;
            SharedConfig.UserSettings.SetBackupSetPinned(guid, !SharedConfig.UserSettings.IsBackupSetPinned(guid));
            SharedConfig.UserSettings.Save(false);
            ApplyFilter();
        }

        private BackupSetCards.BackupSetCardViewModel BuildCardViewModel(RestoreBackupSetViewModel restoreVm)
        {
            BackupSetViewModel backupSetVm = restoreVm.BackupSetViewModel;

            // Each command closes over this card's BackupSetViewModel, so handlers receive the set
            // behind the clicked card. RunBackupNowCommand and RunTaskNowCommand both raise
            // RunBackupRequested. TogglePinCommand calls TogglePin directly instead of raising an
            // event.
            BackupSetCardCommands commands = new BackupSetCardCommands
            {
                ViewDetailsCommand = new RelayCommand(() => ViewDetailsActionRequested?.Invoke(backupSetVm)),
                RunBackupNowCommand = new RelayCommand(() => RunBackupRequested?.Invoke(backupSetVm)),
                RestoreCommand = new RelayCommand(() => RestoreActionRequested?.Invoke(backupSetVm)),
                ViewRestorePointsCommand = new RelayCommand(() => ViewRestorePointsRequested?.Invoke(backupSetVm)),
                EditScheduleCommand = new RelayCommand(() => EditScheduleRequested?.Invoke(backupSetVm)),
                EnableScheduleCommand = new RelayCommand(() => EnableScheduleRequested?.Invoke(backupSetVm)),
                DisableScheduleCommand = new RelayCommand(() => DisableScheduleRequested?.Invoke(backupSetVm)),
                DeleteTaskCommand = new RelayCommand(() => DeleteTaskRequested?.Invoke(backupSetVm)),
                RunTaskNowCommand = new RelayCommand(() => RunBackupRequested?.Invoke(backupSetVm)),
                OpenLocationCommand = new RelayCommand(() => OpenLocationRequested?.Invoke(backupSetVm)),
                MoveBackupCommand = new RelayCommand(() => MoveBackupRequested?.Invoke(backupSetVm)),
                DeleteBackupCommand = new RelayCommand(() => DeleteBackupRequested?.Invoke(backupSetVm)),
                PropertiesCommand = new RelayCommand(() => PropertiesRequested?.Invoke(backupSetVm)),
                TogglePinCommand = new RelayCommand(() => TogglePin(backupSetVm))
            };

            // Cards and their commands are rebuilt on every ApplyFilter, so a card object does not
            // outlive a filter, pin or context change.
            return Shared.ViewModel.BackupSetCards.BackupSetCardViewModel.FromBackupSet(backupSetVm, commands);
        }
    }
}

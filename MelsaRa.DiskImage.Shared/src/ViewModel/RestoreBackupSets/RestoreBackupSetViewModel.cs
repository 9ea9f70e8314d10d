/*
 * Wraps one backup set view model for the restore list. Most properties forward to the wrapped
 * BackupSetViewModel, while the restore points are built from the set's backup files at
 * construction and again on each Refresh. Restore points are kept newest first, and the card shows
 * the first three until IsShowingAllRestorePoints is set; collapsing the card clears that flag.
 * Status comes from the restore point count and the worst file status, and the badge and status
 * texts map that status to resource strings. Report items are built on first read and dropped by
 * Refresh, so the next read rebuilds them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets
{
    public class RestoreBackupSetViewModel : ObservableObject
    {
        private ObservableCollection<RestorePointViewModel> _restorePoints = new ObservableCollection<RestorePointViewModel>();
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isShowingAllRestorePoints;
        /// <summary>
        /// Source of nearly every property here; it is assigned before BuildRestorePoints runs
        /// because that method reads the set's backup files through it.
        /// </summary>
        private readonly BackupSetViewModel _backupSetViewModel;

        /// <summary>
        /// Builds the restore points right away, so the wrapped view model's BackupSet is read
        /// during construction.
        /// </summary>
        public RestoreBackupSetViewModel(BackupSetViewModel backupSetViewModel)
        {
            _backupSetViewModel = backupSetViewModel;
            BuildRestorePoints();
        }

        public BackupSetViewModel BackupSetViewModel
        {
            get { return _backupSetViewModel; }
        }

        public string DisplayName
        {
            get { return _backupSetViewModel.DisplayBackupTitle; }
        }

        public string BackupType
        {
            get { return _backupSetViewModel.FileType; }
        }

        public BackupScope? BackupIconType
        {
            get { return _backupSetViewModel.BackupType; }
        }

        public string SourceDescription
        {
            get { return _backupSetViewModel.DisplaySource; }
        }

        public string TargetPath
        {
            get { return _backupSetViewModel.TargetDrive; }
        }

        public DateTime? LastBackupTime
        {
            get { return _backupSetViewModel.LastRun; }
        }

        /// <summary>
        /// Prefers the last run time. When there is none, it falls back to the set's creation time
        /// converted from UTC to local time. It returns null when neither exists or when BackupSet
        /// is null.
        /// </summary>
        public DateTime? RecencyTime
        {
            get
            {
                if (LastBackupTime != null)
                    return LastBackupTime;

                DateTime? createdUtc = _backupSetViewModel.BackupSet?.CreatedUtc;
                return createdUtc?.ToLocalTime();
            }
        }

        public string DisplayLastBackupTime
        {
            get { return _backupSetViewModel.DisplayLastRun; }
        }

        /// <summary>
        /// Comes from the wrapped view model's Count, not from the filtered RestorePoints list, so
        /// the two numbers are separate sources.
        /// </summary>
        public long RestorePointCount
        {
            get { return _backupSetViewModel.Count; }
        }

        /// <summary>
        /// Picks one of three texts: 0 gives the no-restore-points text, 1 gives the singular text,
        /// and any other count fills the format string, for example 5 is inserted into the plural
        /// text.
        /// </summary>
        public string DisplayRestorePointCount
        {
            get
            {
                if (RestorePointCount == 0)
                    return Properties.Resources.RestoreBackupSet_NoRestorePoints;
                if (RestorePointCount == 1)
                    return Properties.Resources.RestoreBackupSet_OneRestorePoint;
                return string.Format(Properties.Resources.RestoreBackupSet_NRestorePoints, RestorePointCount);
            }
        }

        public ulong TotalSize
        {
            get { return _backupSetViewModel.Size; }
        }

        /// <summary>
        /// TotalSize is unsigned, so the &lt;= 0 test only matches zero; a dash is shown then, and
        /// also when the converter returns null.
        /// </summary>
        public string DisplayTotalSize
        {
            get
            {
                if (TotalSize <= 0)
                    return "–";
                return Converter.ConvertBytes(TotalSize, 2, true) ?? "–";
            }
        }

        public string DisplayNextBackupTime
        {
            get { return _backupSetViewModel.DisplayNextRun; }
        }

        /// <summary>
        /// Takes the first three of the newest-first list and builds a new list on each read, so
        /// bindings only see changes when this property is raised again, as Refresh does.
        /// </summary>
        public IReadOnlyList<RestorePointViewModel> RecentRestorePoints => _restorePoints.Take(3).ToList();

        /// <summary>
        /// Returns the three recent points unless show-all is on, in which case it copies the whole
        /// list. For example, with 5 points the card shows 3 by default and 5 when showing all.
        /// </summary>
        public IReadOnlyList<RestorePointViewModel> VisibleRestorePoints
        {
            get
            {
                if (!IsShowingAllRestorePoints)
                    return RecentRestorePoints;

                return _restorePoints.ToList();
            }
        }

        /// <summary>
        /// The threshold of 3 matches Take(3) in RecentRestorePoints; change both together or the
        /// show-all button and the list will disagree.
        /// </summary>
        public bool HasMoreRestorePoints => _restorePoints.Count > 3;

        /// <summary>
        /// The setter also raises VisibleRestorePoints and CanShowAllRestorePoints, because both
        /// are computed from this flag and would otherwise show stale values.
        /// </summary>
        public bool IsShowingAllRestorePoints
        {
            get => _isShowingAllRestorePoints;
            set
            {
                if (_isShowingAllRestorePoints != value)
                {
                    _isShowingAllRestorePoints = value;
                    RaisePropertyChanged(nameof(IsShowingAllRestorePoints));
                    RaisePropertyChanged(nameof(VisibleRestorePoints));
                    RaisePropertyChanged(nameof(CanShowAllRestorePoints));
                }
            }
        }

        /// <summary>
        /// True only when more than three points exist and the full list is not already shown. For
        /// example, 4 points with show-all off gives true, and turning show-all on makes it false.
        /// </summary>
        public bool CanShowAllRestorePoints => HasMoreRestorePoints && !IsShowingAllRestorePoints;

        /// <summary>
        /// Any status other than the three mapped ones, including NoBackupsFound and
        /// StorageDisconnected, falls through to the paused badge.
        /// </summary>
        public string HealthBadgeText
        {
            get
            {
                switch (Status)
                {
                    case RestoreBackupSetStatus.Successful:
                        return Properties.Resources.RestoreBackupSet_HealthBadge_Healthy;
                    case RestoreBackupSetStatus.CompletedWithWarnings:
                        return Properties.Resources.RestoreBackupSet_HealthBadge_Warning;
                    case RestoreBackupSetStatus.Failed:
                        return Properties.Resources.RestoreBackupSet_HealthBadge_Failed;
                    default:
                        return Properties.Resources.RestoreBackupSet_HealthBadge_Paused;
                }
            }
        }

        /// <summary>
        /// A zero count wins over file status, so a set with Count 0 reports NoBackupsFound even if
        /// its worst file is an error. Unmapped file statuses also give NoBackupsFound. This getter
        /// returns only four of the values; StorageDisconnected is never produced here.
        /// </summary>
        public RestoreBackupSetStatus Status
        {
            get
            {
                Logic.Status.StatusEnum worst = _backupSetViewModel.WorstFileStatus;

                if (RestorePointCount == 0)
                    return RestoreBackupSetStatus.NoBackupsFound;

                switch (worst)
                {
                    case Logic.Status.StatusEnum.OK:
                        return RestoreBackupSetStatus.Successful;
                    case Logic.Status.StatusEnum.Warning:
                        return RestoreBackupSetStatus.CompletedWithWarnings;
                    case Logic.Status.StatusEnum.Error:
                        return RestoreBackupSetStatus.Failed;
                    default:
                        return RestoreBackupSetStatus.NoBackupsFound;
                }
            }
        }

        /// <summary>
        /// Status values outside the five mapped ones give an empty string rather than a resource
        /// text.
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case RestoreBackupSetStatus.Successful:
                        return Properties.Resources.RestoreBackupSet_Status_Successful;
                    case RestoreBackupSetStatus.CompletedWithWarnings:
                        return Properties.Resources.RestoreBackupSet_Status_Warnings;
                    case RestoreBackupSetStatus.Failed:
                        return Properties.Resources.RestoreBackupSet_Status_Failed;
                    case RestoreBackupSetStatus.NoBackupsFound:
                        return Properties.Resources.RestoreBackupSet_Status_NoBackups;
                    case RestoreBackupSetStatus.StorageDisconnected:
                        return Properties.Resources.RestoreBackupSet_Status_Disconnected;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Availability depends only on the wrapped count, not on whether any built restore point
        /// reports IsAvailable.
        /// </summary>
        public bool IsAvailable
        {
            get { return RestorePointCount > 0; }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    // When collapsing, reset the "show all" toggle so the card returns to the default view.
                    if (!_isExpanded)
                        IsShowingAllRestorePoints = false;
                    // Raised after the reset, so the show-all notifications have already gone out
                    // when bindings learn of the collapse.
                    RaisePropertyChanged(nameof(IsExpanded));
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// First restorable point in newest-first order, so it can skip newer points that are not
        /// restorable; null when none is restorable. This is separate from the IsLatest flag, which
        /// uses IsPresumedAccessible instead.
        /// </summary>
        public RestorePointViewModel? LatestRestorePoint
        {
            get { return _restorePoints.FirstOrDefault(rp => rp.IsAvailable); }
        }

        /// <summary>
        /// The private setter replaces the whole collection instead of changing it, so it raises
        /// RestorePoints and LatestRestorePoint; the other dependent properties are raised by
        /// Refresh.
        /// </summary>
        public ObservableCollection<RestorePointViewModel> RestorePoints
        {
            get { return _restorePoints; }
            private set
            {
                _restorePoints = value;
                RaisePropertyChanged(nameof(RestorePoints));
                RaisePropertyChanged(nameof(LatestRestorePoint));
            }
        }

        /// <summary>
        /// Assigned by the owner after construction; a null value leaves the matching action
        /// without a command.
        /// </summary>
        public ICommand? RestoreLatestCommand { get; set; }
        public ICommand? ShowAllVersionsCommand { get; set; }
        public ICommand? SelectRestorePointCommand { get; set; }

        /// <summary>
        /// Filters the set's backup files, sorts them newest first and wraps each one, marking at
        /// most one as latest. A file with no BackupTime sorts as DateTime.MinValue and so ends up
        /// last.
        /// </summary>
        private void BuildRestorePoints()
        {
            var backupFiles = _backupSetViewModel.BackupSet.BackupFiles;
            // A null or empty file list still goes through the setter, so bindings are told the
            // collection changed to empty.
            if (backupFiles == null || backupFiles.Count == 0)
            {
                RestorePoints = new ObservableCollection<RestorePointViewModel>();
                return;
            }

            // Keep only runs that were not deleted or that failed during the backup.
            var arrangedBackupFiles = backupFiles
                .Where(f => f.DeletionReason == BackupFile.DeletionReasonType.NotDeleted
                         || f.DeletionReason == BackupFile.DeletionReasonType.ErrorDuringBackup)
                .OrderByDescending(f => f.BackupTime ?? DateTime.MinValue)
                .ToList();

            // isFirst stays true until a file presumed accessible is found, so IsLatest goes to
            // the newest accessible file. For example, with the order A (inaccessible), B
            // (accessible), C, only B is marked latest.
            bool isFirst = true;
            var viewModels = new ObservableCollection<RestorePointViewModel>();
            foreach (var backupFile in arrangedBackupFiles)
            {
                bool isLatest = isFirst && backupFile.IsPresumedAccessible;
                var viewModel = new RestorePointViewModel(backupFile, _backupSetViewModel.BackupSet, isLatest);
                viewModels.Add(viewModel);
                if (isLatest)
                    isFirst = false;
            }

            // Assigning through the property raises change notifications for the new collection.
            RestorePoints = viewModels;
        }

        /// <summary>
        /// Null means the report list has not been built yet; Refresh sets it back to null to force
        /// a rebuild.
        /// </summary>
        private ObservableCollection<ReportFileViewModel>? _reportItems;

        /// <summary>
        /// Built on first read and cached, so later reads return the same collection until Refresh
        /// clears it.
        /// </summary>
        public ObservableCollection<ReportFileViewModel> ReportItems
        {
            get
            {
                if (_reportItems == null)
                    _reportItems = BuildReportItems();
                return _reportItems;
            }
        }

        /// <summary>
        /// Skips reports that are not valid; each kept report is wrapped together with the set view
        /// model.
        /// </summary>
        private ObservableCollection<ReportFileViewModel> BuildReportItems()
        {
            var result = new ObservableCollection<ReportFileViewModel>();
            foreach (var report in _backupSetViewModel.BackupSet.Reports)
            {
                if (report.IsValid)
                    result.Add(new ReportFileViewModel(report, _backupSetViewModel));
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the restore points first, so every property raised afterwards is recomputed
        /// from the new list. The collection's own notifications come from the RestorePoints
        /// setter.
        /// </summary>
        public void Refresh()
        {
            BuildRestorePoints();
            RaisePropertyChanged(nameof(DisplayName));
            RaisePropertyChanged(nameof(BackupType));
            RaisePropertyChanged(nameof(BackupIconType));
            RaisePropertyChanged(nameof(LastBackupTime));
            RaisePropertyChanged(nameof(DisplayLastBackupTime));
            RaisePropertyChanged(nameof(RestorePointCount));
            RaisePropertyChanged(nameof(DisplayRestorePointCount));
            RaisePropertyChanged(nameof(TotalSize));
            RaisePropertyChanged(nameof(DisplayTotalSize));
            RaisePropertyChanged(nameof(DisplayNextBackupTime));
            RaisePropertyChanged(nameof(RecentRestorePoints));
            RaisePropertyChanged(nameof(VisibleRestorePoints));
            RaisePropertyChanged(nameof(HasMoreRestorePoints));
            RaisePropertyChanged(nameof(CanShowAllRestorePoints));
            RaisePropertyChanged(nameof(HealthBadgeText));
            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(IsAvailable));
            // The cache is cleared before ReportItems is raised, so the binding's re-read rebuilds
            // the list from the current reports.
            _reportItems = null;
            RaisePropertyChanged(nameof(ReportItems));
        }
    }
}

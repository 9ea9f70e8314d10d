/*
 * Holds the dashboard's bindable state behind a view that only loads its XAML. Card view models
 * and commands are settable properties that raise PropertyChanged on every set. Lists are get-only
 * ObservableCollections. Each Has* flag is computed from a collection's Count and raises no change
 * notice of its own, so code that fills a collection must then call the matching Notify* method,
 * or any binding on that flag keeps its old value.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    /// <summary>
    /// Interaction logic for DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }

    public class DashboardViewModel : INotifyPropertyChanged
	
{
        public event PropertyChangedEventHandler? PropertyChanged;

        private ProtectionStatusCardViewModel? _protectionStatus;
        public ProtectionStatusCardViewModel? ProtectionStatus
        {
            get => _protectionStatus;
            // No equality check before raising, so assigning the same instance again still makes
            // bindings re-read the property.
            set
            {
                _protectionStatus = value;
                OnPropertyChanged(nameof(ProtectionStatus));
            }
        }

        private ProtectionJourneyCardViewModel? _protectionJourney;
        public ProtectionJourneyCardViewModel? ProtectionJourney
        {
            get => _protectionJourney;
            set
            {
                _protectionJourney = value;
                OnPropertyChanged(nameof(ProtectionJourney));
            }
        }

        /// <summary>
        /// These collections have no setter and are created once, so callers refill them with Clear
        /// and Add; bindings keep pointing at the same instance for the view model's lifetime.
        /// </summary>
        public ObservableCollection<ActionCardViewModel> QuickActionCards { get; } = new();
        public ObservableCollection<ActionCardViewModel> SecondaryActionCards { get; } = new();
        public ObservableCollection<ActionCardViewModel> HomeFooterLinks { get; } = new();

        private QuickActionsCardViewModel? _quickActions;
        public QuickActionsCardViewModel? QuickActions
        {
            get => _quickActions;
            set
            {
                _quickActions = value;
                OnPropertyChanged(nameof(QuickActions));
            }
        }

        private BackupDestinationCardViewModel? _backupDestination;
        public BackupDestinationCardViewModel? BackupDestination
        {
            get => _backupDestination;
            set
            {
                _backupDestination = value;
                OnPropertyChanged(nameof(BackupDestination));
            }
        }

        private SystemToolsCardViewModel? _systemTools;
        public SystemToolsCardViewModel? SystemTools
        {
            get => _systemTools;
            set
            {
                _systemTools = value;
                OnPropertyChanged(nameof(SystemTools));
            }
        }

        public ObservableCollection<BackupSetCardViewModel> UpcomingBackupCards { get; } = new();
        public ObservableCollection<MelsaRa.DiskImage.Shared.ViewModel.BackupPlanSectionViewModel> BackupPlanSections { get; } = new();
        /// <summary>
        /// Computed on each read, never stored. For example, adding the first card moves Count from
        /// 0 to 1, but a bound view still sees false until NotifyUpcomingBackupCardsChanged raises
        /// the change.
        /// </summary>
        public bool HasUpcomingBackupCards => UpcomingBackupCards.Count > 0;
        public ObservableCollection<BackupSetCardViewModel> RecentBackupCards { get; } = new();
		public bool HasRecentBackupCards => RecentBackupCards.Count > 0;
		
        public ObservableCollection<BackupSetCardViewModel> RecentTaskCards { get; } = new();
		public bool HasRecentTaskCards => RecentTaskCards.Count > 0;
        public ObservableCollection<BackupTaskRowViewModel> BackupTaskRows { get; } = new();
		public bool HasBackupTaskRows => BackupTaskRows.Count > 0;

        private ProtectionStatusCardViewModel? _backupHero;
        public ProtectionStatusCardViewModel? BackupHero
        {
            get => _backupHero;
            set { _backupHero = value; OnPropertyChanged(nameof(BackupHero)); }
        }

        private ProtectionStatusCardViewModel? _restoreHero;
        public ProtectionStatusCardViewModel? RestoreHero
        {
            get => _restoreHero;
            set { _restoreHero = value; OnPropertyChanged(nameof(RestoreHero)); }
        }
        public ObservableCollection<RestoreSourceRowViewModel> RestoreSourceRows { get; } = new();
        public bool HasRestoreSourceRows => RestoreSourceRows.Count > 0;

        private int _restoreSourceTotalCount;
        /// <summary>
        /// Set independently of RestoreSourceRows. Nothing here keeps this total equal to
        /// RestoreSourceRows.Count.
        /// </summary>
        public int RestoreSourceTotalCount
        {
            get => _restoreSourceTotalCount;
            set { _restoreSourceTotalCount = value; OnPropertyChanged(nameof(RestoreSourceTotalCount)); }
        }
        public ObservableCollection<BackupSetCardViewModel> RestoreBackupSets { get; } = new();
        public ObservableCollection<BackupSetCardViewModel> RestoreRecentCards { get; } = new();
        public bool HasRestoreRecentCards => RestoreRecentCards.Count > 0;

        private ICommand? _viewAllBackupsCommand;
        /// <summary>
        /// Null until a caller assigns a command. A control bound here meanwhile has no command to
        /// run.
        /// </summary>
        public ICommand? ViewAllBackupsCommand
        {
            get => _viewAllBackupsCommand;
            set { _viewAllBackupsCommand = value; OnPropertyChanged(nameof(ViewAllBackupsCommand)); }
        }

        private ICommand? _viewScheduleCommand;
        public ICommand? ViewScheduleCommand
        {
            get => _viewScheduleCommand;
            set { _viewScheduleCommand = value; OnPropertyChanged(nameof(ViewScheduleCommand)); }
        }

        /// <summary>
        /// Unlike the collections above, these two have no Has* flag and no Notify method.
        /// </summary>
        public ObservableCollection<BackupJobListItemViewModel> NextScheduledBackups { get; } = new();
        public ObservableCollection<BackupJobListItemViewModel> RecentBackups { get; } = new();

        /// <summary>Refreshes "Upcoming" visibility after items finish loading into the collection.</summary>
        public void NotifyUpcomingBackupCardsChanged()
        {
            OnPropertyChanged(nameof(HasUpcomingBackupCards));
        }

        /// <summary>
        /// Each Notify method raises the change for exactly one flag. Call it after the whole batch
        /// of Clear and Add calls, so the flag is read once against the final count.
        /// </summary>
        public void NotifyRecentBackupCardsChanged()
		{
			OnPropertyChanged(nameof(HasRecentBackupCards));
		}

		public void NotifyRecentTaskCardsChanged()
		{
			OnPropertyChanged(nameof(HasRecentTaskCards));
		}

		public void NotifyRestoreRecentCardsChanged()
        {
            OnPropertyChanged(nameof(HasRestoreRecentCards));
        }

        public void NotifyBackupTaskRowsChanged()
		{
			OnPropertyChanged(nameof(HasBackupTaskRows));
		}

		public void NotifyRestoreSourceRowsChanged()
        {
            OnPropertyChanged(nameof(HasRestoreSourceRows));
        }

        /// <summary>
        /// Every caller passes nameof explicitly. That matters for the Notify methods: if they left
        /// the name out, CallerMemberName would supply the method's own name rather than the
        /// flag's. The null-conditional invoke makes raising a no-op when no binding has
        /// subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

    }
}

/*
 * Holds the display state of one backup destination card as bindable properties: labels, space
 * figures, usage percentages, backup counts, status texts and the commands behind the card's
 * actions. Nothing here computes a value; a caller fills each property. Each setter stores the new
 * value and raises a change notification only when it differs from the stored one, so assigning
 * the same value again causes no UI refresh. Until set, text fields read as empty strings, the two
 * count texts read "0", and the destination counts as reachable.
 */
#region Using Directives

using System.Windows.Input;

using MelsaRa.Shared.Lib.UI.MVVM;

#endregion

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    /// <summary>
    /// Derives from ObservableObject for RaisePropertyChanged. Every property follows the same
    /// compare, store and notify pattern, so a new property should copy it, including passing
    /// nameof of itself so bindings receive the right property name.
    /// </summary>
    public class BackupDestinationCardViewModel : ObservableObject
    {
        #region Private Members

        private string _title = string.Empty;
        private string _destinationName = string.Empty;
        private string _totalSpaceText = string.Empty;
        private string _freeSpaceText = string.Empty;
        /// <summary>
        /// The two percentages are plain doubles that are neither range-checked nor clamped here,
        /// so the caller decides the scale and passes it through unchanged.
        /// </summary>
        private double _usedSpacePercentage;
        private double _usedByBackupsPercentage;
        private string _backupCountText = string.Empty;
        private string _openText = string.Empty;
        /// <summary>
        /// The three commands start as null until the caller assigns them.
        /// </summary>
        private ICommand? _openCommand;
        private string _otherBackupCountText = string.Empty;
        private string _changeSettingsText = string.Empty;
        private ICommand? _changeSettingsCommand;
        private ICommand? _navigateCommand;
        /// <summary>
        /// Unlike the other text fields, the two count texts start as "0", so a card shows a zero
        /// count rather than a blank before real data is assigned.
        /// </summary>
        private string _backupSetsCountText = "0";
        private string _restorePointsTotalText = "0";
        /// <summary>
        /// Starts true, so a card counts as reachable until told otherwise; because the setter only
        /// notifies on change, a first assignment of true raises no notification.
        /// </summary>
        private bool _isReachable = true;
        private string _statusText = string.Empty;
        private string _statusDetailText = string.Empty;

        #endregion

        #region Properties

        public string Title
        {
            get { return _title; }

            set
            {
                // The == operator compares strings by ordinal value, so assigning an equal but
                // distinct string instance does not notify.
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }

        public string DestinationName
        {
            get { return _destinationName; }

            set
            {
                if (_destinationName != value)
                {
                    _destinationName = value;
                    RaisePropertyChanged(nameof(DestinationName));
                }
            }
        }

        public string TotalSpaceText
        {
            get { return _totalSpaceText; }

            set
            {
                if (_totalSpaceText != value)
                {
                    _totalSpaceText = value;
                    RaisePropertyChanged(nameof(TotalSpaceText));
                }
            }
        }

        public string FreeSpaceText
        {
            get { return _freeSpaceText; }

            set
            {
                if (_freeSpaceText != value)
                {
                    _freeSpaceText = value;
                    RaisePropertyChanged(nameof(FreeSpaceText));
                }
            }
        }

        public double UsedSpacePercentage
        {
            get { return _usedSpacePercentage; }

            set
            {
                // Doubles compare with !=, so assigning NaN notifies on every assignment, because
                // NaN never equals itself.
                if (_usedSpacePercentage != value)
                {
                    _usedSpacePercentage = value;
                    RaisePropertyChanged(nameof(UsedSpacePercentage));
                }
            }
        }

        public double UsedByBackupsPercentage
        {
            get { return _usedByBackupsPercentage; }

            set
            {
                if (_usedByBackupsPercentage != value)
                {
                    _usedByBackupsPercentage = value;
                    RaisePropertyChanged(nameof(UsedByBackupsPercentage));
                }
            }
        }

        public string BackupCountText
        {
            get { return _backupCountText; }

            set
            {
                if (_backupCountText != value)
                {
                    _backupCountText = value;
                    RaisePropertyChanged(nameof(BackupCountText));
                }
            }
        }

        public string OpenText
        {
            get { return _openText; }

            set
            {
                if (_openText != value)
                {
                    _openText = value;
                    RaisePropertyChanged(nameof(OpenText));
                }
            }
        }

        public ICommand? OpenCommand
        {
            get { return _openCommand; }

            set
            {
                // != on an interface type compares references, so assigning a new command instance
                // always notifies, even if it wraps the same action.
                if (_openCommand != value)
                {
                    _openCommand = value;
                    RaisePropertyChanged(nameof(OpenCommand));
                }
            }
        }

        public string OtherBackupCountText
        {
            get { return _otherBackupCountText; }

            set
            {
                if (_otherBackupCountText != value)
                {
                    _otherBackupCountText = value;
                    RaisePropertyChanged(nameof(OtherBackupCountText));
                }
            }
        }

        public string ChangeSettingsText
        {
            get { return _changeSettingsText; }

            set
            {
                if (_changeSettingsText != value)
                {
                    _changeSettingsText = value;
                    RaisePropertyChanged(nameof(ChangeSettingsText));
                }
            }
        }

        public ICommand? ChangeSettingsCommand
        {
            get { return _changeSettingsCommand; }

            set
            {
                if (_changeSettingsCommand != value)
                {
                    _changeSettingsCommand = value;
                    RaisePropertyChanged(nameof(ChangeSettingsCommand));
                }
            }
        }

        public ICommand? NavigateCommand
        {
            get { return _navigateCommand; }

            set
            {
                if (_navigateCommand != value)
                {
                    _navigateCommand = value;
                    RaisePropertyChanged(nameof(NavigateCommand));
                }
            }
        }

        /// <summary>
        /// The counts are held as strings, so any number formatting is done by the caller before
        /// assignment.
        /// </summary>
        public string BackupSetsCountText
        {
            get { return _backupSetsCountText; }

            set
            {
                if (_backupSetsCountText != value)
                {
                    _backupSetsCountText = value;
                    RaisePropertyChanged(nameof(BackupSetsCountText));
                }
            }
        }

        public string RestorePointsTotalText
        {
            get { return _restorePointsTotalText; }

            set
            {
                if (_restorePointsTotalText != value)
                {
                    _restorePointsTotalText = value;
                    RaisePropertyChanged(nameof(RestorePointsTotalText));
                }
            }
        }

        public bool IsReachable
        {
            get { return _isReachable; }

            set
            {
                // Changing reachability notifies only IsReachable; StatusText and StatusDetailText
                // are separate and must be set by the caller to match.
                if (_isReachable != value)
                {
                    _isReachable = value;
                    RaisePropertyChanged(nameof(IsReachable));
                }
            }
        }

        public string StatusText
        {
            get { return _statusText; }

            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    RaisePropertyChanged(nameof(StatusText));
                }
            }
        }

        public string StatusDetailText
        {
            get { return _statusDetailText; }

            set
            {
                if (_statusDetailText != value)
                {
                    _statusDetailText = value;
                    RaisePropertyChanged(nameof(StatusDetailText));
                }
            }
        }

        #endregion
    }
}

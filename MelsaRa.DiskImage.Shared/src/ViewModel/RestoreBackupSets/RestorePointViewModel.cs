/*
 * Shows one backup file of a set as a restore point. Its properties forward to the BackupFile, and
 * the display properties turn its status and size into text. IsLatest is fixed by the caller at
 * construction, and IsSelected is the only mutable state, raising change notification when it
 * changes.
 */
using System.Windows.Input;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets
{
    public class RestorePointViewModel : ObservableObject
    {
        private bool _isSelected;
        private readonly BackupFile _backupFile;
        private readonly BackupSet _backupSet;

        /// <summary>
        /// isLatest is decided by the caller; RestoreBackupSetViewModel passes true to at most one
        /// point per build.
        /// </summary>
        public RestorePointViewModel(BackupFile backupFile, BackupSet backupSet, bool isLatest)
        {
            _backupFile = backupFile;
            _backupSet = backupSet;
            IsLatest = isLatest;
        }

        public BackupFile BackupFile
        {
            get { return _backupFile; }
        }

        public BackupSet BackupSet
        {
            get { return _backupSet; }
        }

        public DateTime? DisplayDateTime
        {
            get { return _backupFile.BackupTime; }
        }

        public string BackupKind
        {
            get { return BackupSetViewModel.GetBackupStrategyShortDisplayText(_backupFile.IsIncremental); }
        }

        public ulong Size
        {
            get { return _backupFile.Size; }
        }

        public StatusEnum Status
        {
            get { return _backupFile.FileStatus; }
        }

        /// <summary>
        /// Warning and Error reuse the set card's health badge strings, so that wording is shared
        /// between the two views. Any other status gives empty text.
        /// </summary>
        public string DisplayStatus
        {
            get
            {
                switch (Status)
                {
                    case StatusEnum.OK:
                        return Properties.Resources.RestoreBackupSet_RestorePointStatus_OK;
                    case StatusEnum.Warning:
                        return Properties.Resources.RestoreBackupSet_HealthBadge_Warning;
                    case StatusEnum.Error:
                        return Properties.Resources.RestoreBackupSet_HealthBadge_Failed;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Size is unsigned, so &lt;= 0 only matches zero; a dash is shown then, and also when the
        /// converter returns null.
        /// </summary>
        public string DisplaySize
        {
            get
            {
                if (Size <= 0)
                    return "–";
                return Converter.ConvertBytes(Size, 2, true) ?? "–";
            }
        }

        public bool IsLatest { get; }

        /// <summary>
        /// Follows IsRestorable, which can differ from the IsPresumedAccessible test the caller
        /// uses to choose IsLatest, so a point marked latest may still be unavailable.
        /// </summary>
        public bool IsAvailable
        {
            get { return _backupFile.IsRestorable; }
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
        /// Assigned after construction; it stays null when no restore action is bound.
        /// </summary>
        public ICommand? RestoreCommand { get; set; }
    }
}

using MelsaRa.DiskImage.Contracts;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using MelsaRa.Shared.Lib.DiskControls.RestoreFiles;
using System.Security;
using System.Windows.Controls;
using System.Windows;
using System.IO;

namespace MelsaRa.DiskImage.WinApp.UI.Restore
{
    /// <summary>
    /// Interaction logic for SelectFilesToRestoreFromBackupControl.xaml
    /// </summary>
    public partial class SelectFilesToRestoreFromBackupControl : MelsaRa.DiskImage.Shared.Base.BaseControl
    {
        // Cached per backup so returning to this page keeps the loaded file tree and the checkbox selection.
        private DiskImageRestoreFileSource _source;

        /// <summary>Constructor.</summary>
        public SelectFilesToRestoreFromBackupControl()
        {
            // The hooks read UpdateButtonsCallback and MovePreviousCallback when the event fires,
            // so they work even though the wizard sets them after this constructor.
            InitializeComponent();

            // The shared file/folder tree reports its checkbox state, so the wizard's Next button tracks the user's
            // selection live.
            RestoreFiles.SelectionChanged += (_, _) => UpdateButtonsCallback?.Invoke();

            // User can cancel out of a deep index load; step back to backup selection rather than leaving the wizard
            // stuck on this page.
            RestoreFiles.LoadingCancelled += (_, _) => MovePreviousCallback?.Invoke();
        }

        /// <summary>True if user is allowed to click Next button.</summary>
        public override bool IsNextEnabled()
        {
            return RestoreFiles.AtLeastOneSelected;
        }

        /// <summary>True if the user has actually restorable entries.</summary>
        public bool HasSelection => RestoreFiles.AtLeastOneSelected;

        /// <summary>Returns selected BackupFileObject.</summary>
        public BackupFileObject DiskBackupDrives => _source?.RootObject;

        /// <summary>True if the user has selected all drives to restore.</summary>
        public bool DoRestoreAllFiles => _source?.RootObject.AreAllVolumesFullySelected == true;

        /// <summary>Init page</summary>
        public bool Init(BackupFile backupFile, SecureString password = null, bool keepSelection = false)
        {
            // An image with no volume list cannot show a file tree; the message is shown here and
            // false tells the wizard not to open this page.
            if (backupFile.IsImage && backupFile.BackedUpVolumesInFile == null)
            {
                SelectImagesToTargetsControl.ShowNoVolumesMessage(backupFile);
                return false;
            }

            // A virtual disk holds volumes exactly like a .backup, so it has to pass the same volume guard.
            if (backupFile.IsVirtualDisk && backupFile.BackedUpVolumesInFile == null)
            {
                SelectImagesToTargetsControl.ShowNoVolumesMessage(backupFile);
                return false;
            }

            // The same backup gives back the same source, so a loaded tree and its checkboxes live
            // on across wizard visits.
            _source = DiskImageRestoreFileSource.GetOrCreate(backupFile);
            // Read before Initialize, which may start loading and change the flag.
            bool alreadyLoaded = _source.IsAlreadyLoaded;
            RestoreFiles.Initialize(_source, BuildBackupInfoText(backupFile));

            // An already loaded tree keeps its checkbox selection only when asked to; otherwise it is cleared.
            if (!keepSelection & alreadyLoaded)
            {
                RestoreFiles.ClearSelection();
            }

            UpdateButtonsCallback?.Invoke();
            return true;
        }

        /// <summary>The one-line backup recap shown above the file tree.</summary>
        private static string BuildBackupInfoText(BackupFile backupFile)
        {
            string fileName = Path.GetFileName(backupFile.Filename);
            return backupFile.BackupTime.HasValue
                ? $"{fileName}  ({backupFile.BackupTime.Value:g})"
                : fileName;
        }
    }
}

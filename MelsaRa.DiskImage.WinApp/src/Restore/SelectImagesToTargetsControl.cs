using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Restore.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

using System.Security;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.ViewModel;

namespace MelsaRa.DiskImage.WinApp.UI.Restore
{
    /// <summary>
    /// Interaction logic for SelectImagesToTargetsControl.xaml
    /// </summary>
    
    public partial class SelectImagesToTargetsControl : BaseControl
    {
        public enum Result { Cancel, Restore };

        public override bool IsNextEnabled()
        {
            return RestoreListControl.AtLeastOneTargetSelected;
        }

        private BackupFile BackupFile { get; set; }
        private ImageInformation ImageInformation { get; set; }
        private bool IsFullSystemRestore { get; set; }

        public SelectImagesToTargetsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the standard "no volumes to restore" warning. A virtual-disk file that's
        /// currently attached yields a clearer, state-aware message.
        /// </summary>
        internal static void ShowNoVolumesMessage(BackupFile backupFile)
        {
            // An attached virtual-disk file gets its own message, since it can read as having no
            // volumes while attached; every other case falls through to the generic no-volumes
            // text.
            string msg = backupFile.IsVirtualDisk && VirtualDiskMounter.IsAttached(backupFile.Filename, null)
                ? DiskImage.Resources.Properties.Resources.SelectImagesToTargetsControl_VirtualDiskAttached_Msg
                : DiskImage.Resources.Properties.Resources.SelectImagesToTargetsControl_NoVolumesInBackup_Msg;

            MessageBoxEx.Show(msg, DiskImage.Resources.Properties.Resources.SelectImagesToTargetsControl_NoVolumesInBackup_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns false once the warning has been shown and nothing has been populated; true means
        /// the grids and labels are ready.
        /// </summary>
        public bool Init(BackupFile backupFile, SecureString password = null, bool isFullSystemRestore = false)
        {
            BackupFile = backupFile;
            IsFullSystemRestore = isFullSystemRestore;

            // exit if the backup file does not have any images stored
            var backedUpVolumes = BackupFile.BackedUpVolumesInFile;
            // Only null is rejected here; an empty collection still goes on to InitTargets.
            if (backedUpVolumes == null)
            {
                ShowNoVolumesMessage(BackupFile);
                return false;
            }
            // show additional context of the selected backup
            if (!string.IsNullOrEmpty(BackupFile.Description))
                DescriptionText.Text = BackupFile.Description;
            else
                DescriptionLabel.Visibility = DescriptionText.Visibility = Visibility.Collapsed;

            // Backups read from a second copy name the file inside a formatted note, so the source
            // of the data stays visible.
            SourceText.Text = BackupFile.IsFromSecondCopy
                ? string.Format(DiskImage.Resources.Properties.Resources.Restore_Source_FromSecondCopy, BackupFile.Filename)
                : BackupFile.Filename;

            RestoreListControl.UpdateCallback = UpdateButtons;

            // "Refresh target drives" re-scans the disk layout (so newly attached/detached
            // target drives appear), then rebuilds the source/target grids. Without this,
            // RestoreListControl would keep the destination list it captured on the first
            // Init() — i.e. whatever drives existed when the restore was opened.
            RestoreListControl.RefreshDrivesCallback = RefreshDrivesCallback;

            InitTargets(backedUpVolumes);

            return true;
        }

        /// <summary>
        /// Re-reads the volumes from the same backup file and silently does nothing when there are
        /// none, leaving the current grids as they were.
        /// </summary>
        private void RefreshDrivesCallback()
        {
            var backedUpVolumes = BackupFile?.BackedUpVolumesInFile;
            if (backedUpVolumes == null) { return; }

            // The rescan must finish before InitTargets, or the rebuilt destinations would still
            // reflect the old disk layout; it runs on the UI thread, hence the wait cursor.
            using (new WaitCursor())
            {
                ((App)Application.Current).RescanDisks();
                InitTargets(backedUpVolumes);
            }
        }

        /// <summary>
        /// (Re)populates the restore grids and the system-blocked panel from a scanned
        /// volume collection. Also fixes the source grid to the image's volumes and captures
        /// the current target drives as the destinations — used both on first open and by
        /// "Refresh target drives".
        /// </summary>
        private void InitTargets(DiskImagePartitionCollection backedUpVolumes)
        {
            // Not resizable, so the source side always mirrors the image's volumes exactly.
            var diskImagePartitions = new DiskImagePartitionCollectionViewModel(backedUpVolumes);
            RestoreListControl.Init(diskImagePartitions, true, BackupFile.Filename);

            // Recomputed on every init so that a refresh can hide the panel once the system drive
            // is no longer blocked.
            SystemTargetBlockedPanel.Visibility = RestoreListControl.SystemTargetBlockedWhileWindowsRuns
                ? Visibility.Visible : Visibility.Collapsed;

            // The button is rebuilt each time so its label follows the current
            // restart-into-recovery capability.
            if (RestoreListControl.SystemTargetBlockedWhileWindowsRuns)
                UpdateSystemBlockedAction();

            UpdateButtons();
        }

        private void ShowRecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            // Restarting directly into a recovery restore needs both the capability and a file
            // name; if either is missing, this falls back to the generic recovery action.
            var mainWindow = MainWindow.Instance;
            if (mainWindow == null)
                return;

            if (mainWindow.CanRestartIntoRecovery())
            {
                string sourceFile = BackupFile?.Filename;
                if (sourceFile != null)
                {
                    mainWindow.RestartIntoRecoveryAndRestore(sourceFile);
                    return;
                }
            }

            mainWindow.ActionEventCallback(ActionEventEnum.Recovery);
        }

        private void UpdateSystemBlockedAction()
        {
            bool canRestart = MainWindow.Instance?.CanRestartIntoRecovery() == true;

            var openRecovery = new Button
            {
                Content = canRestart
                    ? DiskImage.Resources.Properties.Resources.RestartAndRestore_Button
                    : DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_OpenRecovery
            };
            // Only a full system restore that can restart gets the primary style, marking it as
            // the expected next step.
            if (canRestart && IsFullSystemRestore)
                openRecovery.SetResourceReference(FrameworkElement.StyleProperty, "AppPrimaryButtonStyle");
            openRecovery.Click += ShowRecoveryButton_Click;

            // Replacing the trailing content swaps out the old button, so repeated refreshes never
            // stack click handlers on one button.
            SystemTargetBlockedPanel.TrailingContent = openRecovery;
        }

        private void UpdateButtons()
        {
            UpdateButtonsCallback?.Invoke();
        }
    }
}

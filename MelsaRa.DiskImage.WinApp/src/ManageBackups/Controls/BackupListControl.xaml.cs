/*
 * Hosts a card view of backup sets (BackupSetsView) and turns each card request into an action.
 * Restore, run-again, details and properties requests are passed to host callbacks; schedule, task
 * and backup changes are handled here. After a successful change it calls
 * MainWindow.BackupsChanged and then UpdateDataContext, which rebuilds the cards from a
 * BackupSetCollectionViewModel DataContext. The task-type filter and tab mode are kept in fields
 * so they can be applied again to the card view. The host calls Init to supply the button-refresh
 * and placeholder callbacks, and the header count is pushed to MainWindow after filter and data
 * changes.
 */
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;
using MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls
{
    public partial class BackupListControl : BaseFilesControl
    {
        /// <summary>
        /// Set by Init and called first by UpdateButtons; until Init runs it is null and is
        /// skipped.
        /// </summary>
        Action UpdateButtonsCallback2 { get; set; }

        /// <summary>
        /// Called by UpdatePlaceholder with true when the collection holds at least one item and
        /// false when it is empty or missing.
        /// </summary>
        Action<bool> NoItemsFoundCallback { get; set; }

        /// <summary>
        /// Called with the chosen restore event and a Tuple of the card's BackupSet and the
        /// selected BackupFile.
        /// </summary>
        public Action<BackupSetEventEnum, object> RestoreFromHeatmapCallback { get; set; }

        /// <summary>
        /// Called with BackupSetEventEnum.Backup and the BackupSet, after RunImmediately has been
        /// set on it.
        /// </summary>
        public Action<BackupSetEventEnum, object> RunBackupAgainCallback { get; set; }

        /// <summary>
        /// Called with BackupSetEventEnum.Manage and the card's BackupSetViewModel by both the
        /// view-details and properties handlers.
        /// </summary>
        public Action<BackupSetEventEnum, object> ViewDetailsCallback { get; set; }

        /// <summary>
        /// Passed to BackupSetsView.Initialize on each UpdateDataContext; restore requests use the
        /// context carried by the card event instead.
        /// </summary>
        public RestoreNavigationContext NavigationContext { get; set; }

        /// <summary>
        /// Switches the card layout between the backups and the tasks view.
        /// </summary>
        public BackupTabViewMode TabViewMode
        {
            get { return _tabViewMode; }
            set
            {
                // The setter updates the card mode only; the header count does not change until
                // UpdateStatusBar runs, for example through RefreshHeaderStatus.
                _tabViewMode = value;
                ApplyTabViewModeToCards();
            }
        }

        void ApplyTabViewModeToCards()
        {
            // Returns early if the named card view has not been created yet; the stored mode is
            // still applied later, because the constructor calls this method again.
            if (BackupSetsView == null)
            {
                return;
            }

            // Only Tasks maps to the Tasks card mode; any other value, including the enum's
            // default, gives the Backups layout.
            BackupSetsView.Mode = _tabViewMode == BackupTabViewMode.Tasks
                ? BackupSetCardMode.Tasks
                : BackupSetCardMode.Backups;
        }

        public BackupListControl()
        {
            // Must run before the subscriptions below, because it creates BackupSetsView.
            InitializeComponent();

            BackupSetsView.RestoreRequested += OnModernRestoreRequested;
            BackupSetsView.RunBackupAgainRequested += OnModernRunBackupAgainRequested;
            BackupSetsView.ViewDetailsRequested += OnModernViewDetailsRequested;
            BackupSetsView.EditScheduleRequested += OnModernEditScheduleRequested;
            BackupSetsView.ScheduleEnabledChangeRequested += OnModernScheduleEnabledChangeRequested;
            BackupSetsView.DeleteTaskRequested += OnModernDeleteTaskRequested;
            BackupSetsView.OpenLocationRequested += OnOpenLocationRequested;
            BackupSetsView.MoveBackupRequested += OnMoveBackupRequested;
            BackupSetsView.DeleteBackupRequested += OnDeleteBackupRequested;
            BackupSetsView.PropertiesRequested += OnPropertiesRequested;

            // Applies the field's current value, which is the enum default unless TabViewMode was
            // already set.
            ApplyTabViewModeToCards();
        }

        public void Init(Action updateButtonsCallback, Action<bool> noItemsFoundCallback)
        {
            // Stores both callbacks, then refreshes once so the buttons and placeholder match the
            // current DataContext.
            UpdateButtonsCallback2 = updateButtonsCallback;
            NoItemsFoundCallback = noItemsFoundCallback;
            UpdateButtons();
        }

        /// <summary>
        /// Passes the collection through unchanged; this control adds no wrapping or filtering
        /// here.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection) => fileObjectCollection;

        public void UpdateButtons()
        {
            UpdateButtonsCallback2?.Invoke();
            // Runs after the host callback, so the placeholder state always reflects the current
            // DataContext count.
            UpdatePlaceholder();
        }

        /// <summary>
        /// Stored so UpdateDataContext can apply the filter again after each
        /// BackupSetsView.Initialize.
        /// </summary>
        TaskTypeFilter _taskTypeFilter;
        BackupTabViewMode _tabViewMode;

        public void SetTaskTypeFilter(TaskTypeFilter filter)
        {
            _taskTypeFilter = filter;
            // Updates the header right away, because the filtered count or task summary depends on
            // the new filter.
            BackupSetsView.SetTaskTypeFilter(filter);
            UpdateStatusBar();
        }

        /// <summary>
        /// Push the header count into the main window. In the Tasks layout it
        /// becomes a task summary instead of the filtered backup count.
        /// </summary>
        void UpdateStatusBar()
        {
            // If the card view has no view model yet, the collection's DisplayCount is used; if
            // that is also missing, an empty string is used.
            RestoreBackupSetListViewModel vm = BackupSetsView?.ViewModel;
            string displayCount = vm == null
                ? (DataContext as BackupSetCollectionViewModel)?.DisplayCount ?? string.Empty
                : TabViewMode == BackupTabViewMode.Tasks
                    ? vm.GetTaskSummary()
                    : vm.GetFilteredDisplayCount();

            // Does nothing when no MainWindow instance exists.
            MainWindow.Instance?.UpdateBackupStats(displayCount);
        }

        /// <summary>
        /// Refresh the header count after state changes a filter does not observe.
        /// </summary>
        public void RefreshHeaderStatus()
        {
            UpdateStatusBar();
        }

        public override void RefreshFilter()
        {
            base.RefreshFilter();
            UpdateButtons();
        }

        /// <summary>
        /// Has no body, so calling it has no effect.
        /// </summary>
        public void ResetHeatmapSelection()
        {
        }

        #region Modern Card Event Handlers

        void OnModernRestoreRequested(BackupSetViewModel backupSetVm, BackupFile backupFile, RestoreNavigationContext context)
        {
            // An explicit PC, Drives or Files context decides the event; for any other context the
            // set's scope decides, so a files-scope set gives RestoreFiles and any other set gives
            // RestoreDrives.
            BackupSetEventEnum restoreEvent = context switch
            {
                RestoreNavigationContext.PC => BackupSetEventEnum.RestorePC,
                RestoreNavigationContext.Drives => BackupSetEventEnum.RestoreDrives,
                RestoreNavigationContext.Files => BackupSetEventEnum.RestoreFiles,
                _ => backupSetVm.BackupSet.IsBackupScopeFiles ? BackupSetEventEnum.RestoreFiles : BackupSetEventEnum.RestoreDrives
            };
            RestoreFromHeatmapCallback?.Invoke(restoreEvent, Tuple.Create(backupSetVm.BackupSet, backupFile));
        }

        void OnModernRunBackupAgainRequested(RestoreBackupSetViewModel cardVm)
        {
            BackupSet backupSet = cardVm.BackupSetViewModel.BackupSet;
            // The flag is set on the shared BackupSet object before it is handed to the callback,
            // which receives the same instance.
            backupSet.RunImmediately = true;
            RunBackupAgainCallback?.Invoke(BackupSetEventEnum.Backup, backupSet);
        }

        void OnModernViewDetailsRequested(RestoreBackupSetViewModel cardVm)
        {
            ViewDetailsCallback?.Invoke(BackupSetEventEnum.Manage, cardVm.BackupSetViewModel);
        }

        void OnModernEditScheduleRequested(RestoreBackupSetViewModel cardVm)
        {
            // The helper's boolean result controls the refresh, so a cancelled or failed edit
            // leaves the list as it is.
            if (SchedulingHelper.EditScheduleForTask(cardVm.BackupSetViewModel.BackupSet, nameof(BackupListControl)))
            {
                MainWindow.Instance?.BackupsChanged();
                UpdateDataContext();
            }
        }

        void OnModernScheduleEnabledChangeRequested(RestoreBackupSetViewModel cardVm, bool enabled)
        {
            // If MainWindow.Instance is null, the comparison is false and the toggle goes ahead.
            if (MainWindow.Instance?.BlockIfPlanRunning(cardVm.BackupSetViewModel.BackupSet) == true)
            {
                return;
            }

            // A null BackupSet or Schedule makes this condition false, which shows the same
            // sync-failure error as a rejected toggle.
            if (cardVm.BackupSetViewModel.BackupSet?.Schedule?.TrySetTaskEnabled(enabled) == true)
            {
                MainWindow.Instance?.BackupsChanged();
                UpdateDataContext();
            }
            else
            {
                MessageBoxEx.Show(DiskImageResources.Error_ScheduleServiceSyncFailed, DiskImageResources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void OnModernDeleteTaskRequested(RestoreBackupSetViewModel cardVm)
        {
            // Refreshes only when SoftDeleteTask reports that the task was actually removed.
            if (SoftDeleteTask(cardVm.BackupSetViewModel))
            {
                MainWindow.Instance?.BackupsChanged();
                UpdateDataContext();
            }
        }

        /// <summary>
        /// Soft-deletes a backup task (keeps its backups on disk): removes the
        /// schedule task, flags it, persists.
        /// </summary>
        bool SoftDeleteTask(BackupSetViewModel backupSetVm)
        {
            BackupSet backupSet = backupSetVm.BackupSet;
            // Returns false without asking the user when the set is missing or its plan is
            // running.
            if (backupSet == null || MainWindow.Instance?.BlockIfPlanRunning(backupSet) == true)
            {
                return false;
            }

            // The user must confirm before anything is changed; declining returns false and
            // nothing is modified.
            if (!DestructiveConfirmation.Confirm(
                    DiskImageResources.BackupSetCard_DeleteTask_Msg,
                    DiskImageResources.BackupSetCard_DeleteTask_Title,
                    MessageBoxImage.Warning))
            {
                return false;
            }

            // The wait cursor lasts until the save below finishes and the using block disposes it.
            using (new WaitCursor())
            {
                // Removes the task through the set's own Schedule when it has one; otherwise it
                // asks the scheduling service router, if any, to remove the task by the set's ID.
                if (backupSet.Schedule != null)
                {
                    backupSet.Schedule.DeleteTask(true);
                }
                else
                {
                    Schedule.ServiceRouter?.TryRemove(backupSet.ID, true);
                }

                // The flag is set after the schedule removal and saved last, so the deletion is
                // written to the global settings.
                backupSet.TaskDeleted = true;
                SharedConfig.GlobalSettings.Save(false);
            }

            return true;
        }

        void OnOpenLocationRequested(RestoreBackupSetViewModel cardVm)
        {
            // A missing BackupSet or an empty last-backup folder does nothing.
            string lastBackupFolder = cardVm.BackupSetViewModel.BackupSet?.LastBackupFolder;
            if (string.IsNullOrEmpty(lastBackupFolder))
            {
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the folder path; any failure is only logged,
                // and the user sees no message.
                Process.Start(new ProcessStartInfo { FileName = lastBackupFolder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Failed to open backup location: " + ex.Message);
            }
        }

        void OnMoveBackupRequested(RestoreBackupSetViewModel cardVm)
        {
            if (MoveBackupSet(cardVm.BackupSetViewModel))
            {
                MainWindow.Instance?.BackupsChanged();
                UpdateDataContext();
            }
        }

        void OnDeleteBackupRequested(RestoreBackupSetViewModel cardVm)
        {
            if (DeleteBackupSet(cardVm.BackupSetViewModel))
            {
                MainWindow.Instance?.BackupsChanged();
                UpdateDataContext();
            }
        }

        void OnPropertiesRequested(RestoreBackupSetViewModel cardVm)
        {
            ViewDetailsCallback?.Invoke(BackupSetEventEnum.Manage, cardVm.BackupSetViewModel);
        }

        #endregion Modern Card Event Handlers

        public override void UpdateDataContext()
        {
            // Any other kind of DataContext leaves the card view untouched.
            if (DataContext != null && DataContext is BackupSetCollectionViewModel collectionViewModel)
            {
                // Initialize the modern RestoreBackupSetListControl
                BackupSetsView.Initialize(collectionViewModel, NavigationContext);
                // Applied after Initialize so the rebuilt cards keep the current task-type filter.
                BackupSetsView.SetTaskTypeFilter(_taskTypeFilter);

                UpdateButtons();
                UpdateStatusBar();
            }
        }

        void UpdatePlaceholder()
        {
            // A missing collection counts as zero, so the callback receives false.
            int count = (DataContext as BackupSetCollectionViewModel)?.Count ?? 0;
            NoItemsFoundCallback?.Invoke(count > 0);
        }

        public bool DeleteBackupSet(BackupSetViewModel backupSetVm)
        {
            // Block only when this task's plan is running.
            if (MainWindow.Instance?.BlockIfPlanRunning(backupSetVm.BackupSet) == true)
            {
                return false;
            }

            BackupSet.DeletionRequest deletionRequest = backupSetVm.GetDeletionRequest();
            // If the set has nothing to delete, the method returns false before any dialog is
            // shown.
            if (!deletionRequest.AnythingToDelete)
            {
                return false;
            }

            DeleteBackupDialog deleteBackupDialog = new DeleteBackupDialog(DeleteBackupDialog.Action.DeleteBackup, deletionRequest);
            if (deleteBackupDialog.ShowDialog() != true)
            {
                return false;
            }

            // Continues only if the dialog returns a selection that deletes something; if that
            // selection includes backup files, a second destructive confirmation is required.
            if (deleteBackupDialog.WhatShallBeDeleted?.AnythingToDelete != true)
            {
                return false;
            }
            else if (deleteBackupDialog.WhatShallBeDeleted.DeleteBackups
                && !DestructiveConfirmation.Confirm(
                    DiskImageResources.BackupSetManageControl_DeleteExistingBackups_Msg,
                    DiskImageResources.BackupSetManageControl_DeleteExistingBackups_Title,
                    MessageBoxImage.Warning))
            {
                return false;
            }

            // A local function so the same delete can run twice; it reads WhatShallBeDeleted each
            // time it is called, so the retry sees the ForgetVersionsInMissingFolders flag set
            // below.
            BackupMaintenanceResult RunDelete() => BackupMaintenanceDialog.Run(
                Window.GetWindow(this),
                DiskImageResources.BackupMaintenance_Delete_Title,
                (progress, token) => BackupSetDeletion.Delete(
                    deleteBackupDialog.WhatShallBeDeleted,
                    backupSetVm.BackupSet,
                    progress,
                    token),
                folder: backupSetVm.BackupSet.TargetFolder);

            BackupMaintenanceResult result = RunDelete();

            // Offline drive or changed backup folder: ask whether to forget the
            // versions in the missing folders, then retry.
            if (result == BackupMaintenanceResult.FolderStatusFailed)
            {
                MessageBoxResult choice = MessageBoxEx.Show(
                    backupSetVm.BackupSet.LastDeletionFailure ?? DiskImageResources.ManageOneBackup_Version_Offline,
                    DiskImageResources.ManageOneBackup_DeleteFiles_FolderMissing_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (choice != MessageBoxResult.Yes)
                {
                    return false;
                }

                deleteBackupDialog.WhatShallBeDeleted.ForgetVersionsInMissingFolders = true;
                // The retry's result replaces the first one and is handled by the switch below.
                result = RunDelete();
            }

            // Aborted and VersionNotReachable return true, so the caller still refreshes the list;
            // Failed returns false, which skips the refresh and UpdateButtons.
            switch (result)
            {
                case BackupMaintenanceResult.Aborted:
                    MessageBoxEx.Show(DiskImageResources.BackupMaintenance_Delete_Cancelled_Text, DiskImageResources.BackupMaintenance_Delete_Cancelled_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateButtons();
                    return true;

                case BackupMaintenanceResult.VersionNotReachable:
                    MessageBoxEx.Show(DiskImageResources.ManageOneBackup_Version_Offline, DiskImageResources.ManageOneBackup_Version_NotReachable_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateButtons();
                    return true;

                case BackupMaintenanceResult.Failed:
                    MessageBoxEx.Show(backupSetVm.BackupSet.LastDeletionFailure ?? DiskImageResources.BackupSetManageControl_DeleteBackup_Error_Text, DiskImageResources.BackupSetManageControl_DeleteBackup_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;

                default:
                    MessageBoxEx.Show(DiskImageResources.BackupSetManageControl_DeleteBackup_Success_Text, DiskImageResources.BackupSetManageControl_DeleteBackup_Success_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateButtons();
                    return true;
            }
        }

        public bool MoveBackupSet(BackupSetViewModel backupSetVm)
        {
            // Block only when this task's plan is running.
            if (MainWindow.Instance?.BlockIfPlanRunning(backupSetVm.BackupSet) == true)
            {
                return false;
            }

            // Passing null means only a cancelled or empty selection is rejected; the method
            // returns false without starting the move.
            string folder = BrowseFolder(null);
            if (folder == null)
            {
                return false;
            }

            // Runs the move inside the maintenance dialog, which supplies progress and
            // cancellation and returns the move result.
            BackupSet.MoveResult moveResult = BackupMaintenanceDialog.Run(
                Window.GetWindow(this),
                DiskImageResources.BackupMaintenance_Move_Title,
                (progress, token) => backupSetVm.BackupSet.MoveAllBackupFiles(folder, progress: progress, token: token),
                folder: backupSetVm.BackupSet.TargetFolder);

            // Every result except success shows its own message and returns false; Failed and
            // Aborted share one message.
            switch (moveResult)
            {
                case BackupSet.MoveResult.Cancelled:
                    MessageBoxEx.Show(DiskImageResources.BackupMaintenance_Move_Cancelled_Text, DiskImageResources.BackupMaintenance_Move_Cancelled_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;

                case BackupSet.MoveResult.NotEnoughSpace:
                    ShowMoveNoSpaceMessage(backupSetVm.BackupSet, folder);
                    return false;

                case BackupSet.MoveResult.FileNameAlreadyExists:
                    MessageBoxEx.Show(DiskImageResources.BackupSetManageControl_Move_FilenameAlreadyExists_Text, DiskImageResources.BackupSetManageControl_Move_FilenameAlreadyExists_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;

                case BackupSet.MoveResult.SourceIsDestination:
                    MessageBoxEx.Show(DiskImageResources.SecondCopy_SameAsTarget_Text, DiskImageResources.SecondCopy_SameAsTarget_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;

                case BackupSet.MoveResult.Failed:
                case BackupSet.MoveResult.Aborted:
                    MessageBoxEx.Show(DiskImageResources.BackupSetManageControl_Move_OperationCancelled_Text, DiskImageResources.BackupSetManageControl_Move_OperationCancelled_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;

                default:
                    // The task already moved: persist the configuration and
                    // rewrite the scheduled task.
                    SharedConfig.GlobalSettings.Save(false);
                    // Called after the save so the scheduled task is written from the moved set's
                    // settings.
                    ScheduleWriteTaskHelper.TryWriteTask(backupSetVm.BackupSet, App.RunInBackground, nameof(BackupListControl));
                    MessageBoxEx.Show(DiskImageResources.BackupSetManageControl_Move_OperationSucceeded_Text, DiskImageResources.BackupSetManageControl_Move_OperationSucceeded_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateButtons();
                    return true;
            }
        }

        /// <summary>
        /// Computes the space needed for the move and the free space on the destination; if either
        /// fails, for example on an invalid path, an invalid-drive-path message is shown instead.
        /// </summary>
        static void ShowMoveNoSpaceMessage(BackupSet backupSet, string folder)
        {
            try
            {
                ulong requiredSpace = backupSet.GetSpaceRequiredToMove(folder);
                DriveInfoEx driveInfo = new DriveInfoEx(folder);
                string message = DiskImageResources.BackupSetManageControl_Move_NotEnoughSpaceAvailable_Text;
                string title = DiskImageResources.BackupSetManageControl_Move_NotEnoughSpaceAvailable_Title;
                MessageBoxEx.Show(
                    string.Format(message, Converter.ConvertBytes(driveInfo.AvailableFreeSpace, 2, true), Converter.ConvertBytesPlain(driveInfo.AvailableFreeSpace, true), Converter.ConvertBytes(requiredSpace, 2, true), Converter.ConvertBytesPlain(requiredSpace, true)),
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception)
            {
                MessageBoxEx.Show(DiskImageResources.Error_InvalidDrivePath_Text, DiskImageResources.Error_InvalidDrivePath_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        static string BrowseFolder(string folder)
        {
            // Opens the folder picker starting at the given folder.
            string newFolder = MelsaRa.DiskImage.Shared.UI.Support.FileDialogs.BrowseForFolder(folder);
            if (string.IsNullOrEmpty(newFolder))
            {
                return null;
            }

            // Returns null for an empty result or for the same folder that was passed in; for
            // example, passing "D:\B" and getting "D:\B" back yields null.
            return (folder == newFolder) ? null : newFolder;
        }
    }
}

/*
 * Runs a restore wizard that moves through four stages: a selection page, a summary page and then
 * the running restore. Init picks the selection page from the restore kind. Each child page and
 * the wizard's own buttons call the same MoveNext and MovePrevious, so every route takes the same
 * stage logic. SetStage switches the tab and refreshes the summary each time that page is shown.
 * From the summary, a drive restore must pass a chain of checks and a confirmation, and then
 * re-check the assignment, before RestoreImageCallback fires. A file restore goes straight to
 * RestoreBackupCallback, and Cancel or Close report back through FinishedCallback.
 */
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.WinApp.UI.Restore.Controls;
using System.Linq;
using System.Security;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using Path = System.IO.Path;
using System;

namespace MelsaRa.DiskImage.WinApp.UI.Restore
{
    public partial class CreateRestoreControl : MelsaRa.DiskImage.Shared.Base.BaseControl
    {
        /// <summary>
        /// The stages in wizard order. Drive and PC restores use SelectImagesToTargets, file
        /// restores use SelectFilesToRestoreFromBackup, and both then share Summary and Restore.
        /// </summary>
        public enum CreateRestoreStage { SelectImagesToTargets, SelectFilesToRestoreFromBackup, Summary, Restore }

        private BackupSet BackupSet;
        private BackupFile SelectedBackupFile;
        /// <summary>
        /// Null until Init reaches a stage. While it is null, the switches in MoveNext,
        /// MovePrevious and SetStage match no case, so navigation does nothing.
        /// </summary>
        private CreateRestoreStage? CurrentStage = null;
        /// <summary>
        /// Null until Init sets it, and it chooses the drive or the file path through every stage.
        /// The field has the same name as its enum type, which is why the properties below use the
        /// fully qualified type name.
        /// </summary>
        private BackupSetEventEnum? BackupSetEventEnum = null;
        /// <summary>
        /// Set after the summary has been filled once, so that later visits keep the folder the
        /// user typed instead of reloading the saved last restore path.
        /// </summary>
        private bool _summaryTargetInitialized = false;

        /// <summary>The current stage, for UI state (IsInProgress).</summary>
        internal CreateRestoreStage? CurrentStageValue => CurrentStage;

        /// <summary>
        /// True only once the Restore stage has been entered. No code here ever leaves that stage.
        /// </summary>
        internal bool IsInProgressStage => CurrentStage == CreateRestoreStage.Restore;

        /// <summary>Callback to restore backup image.</summary>
        public Action<BackupSet, BackupFile, TargetSourceLinkageList, List<RestoreVolumeMappingDto>, int, string, PhysicalDiskSnapshot> RestoreImageCallback { get; set; }

        /// <summary>Callback to restore backup files.</summary> 
        public Action<BackupSet, BackupFile, BackupFileObject, string, bool> RestoreBackupCallback { get; set; }

        /// <summary>Callback to check if any operations in WizardControl are running and show message. If so, returns true. Done here to avoid condition in WorkerReportDone.</summary> 
        public Func<bool> BlockIfOperationRunningCallback { get; set; }

        /// <summary>Callback to inform WizardControl that we are finished. Bool signifies if took place.</summary> 
        public Action<bool> FinishedCallback { get; set; }

        /// <summary>
        /// PC restore is a variant of drive restore: it changes the selection page's mode and the
        /// wording of the confirmation.
        /// </summary>
        private bool IsRestorePC => BackupSetEventEnum == MelsaRa.DiskImage.WinApp.UI.ManageBackups.BackupSetEventEnum.RestorePC;
        /// <summary>
        /// RestorePC is counted here as well, so every drive-restore branch also handles PC
        /// restore.
        /// </summary>
        private bool IsRestoreDrives => BackupSetEventEnum is MelsaRa.DiskImage.WinApp.UI.ManageBackups.BackupSetEventEnum.RestoreDrives or MelsaRa.DiskImage.WinApp.UI.ManageBackups.BackupSetEventEnum.RestorePC;
        /// <summary>
        /// File restore excludes both drive kinds, so at most one of the two selection paths can be
        /// taken.
        /// </summary>
        private bool IsRestoreFiles => BackupSetEventEnum == MelsaRa.DiskImage.WinApp.UI.ManageBackups.BackupSetEventEnum.RestoreFiles;

        /// <summary>Constructor.</summary>
        public CreateRestoreControl(BackupSet backupSet, BackupFile backupFile)
        {
            InitializeComponent();

            // Init reads RestoreSecurePassword from this set when it initializes either selection
            // page.
            BackupSet = backupSet;
            SelectedBackupFile = backupFile;
        }

        /// <summary>Init page</summary>
        public bool Init(BackupSetEventEnum backupSetEventEnum, bool selectionHandedOver = false)
        {
            // This must be set before the Is* properties below are read, because they all derive
            // from it.
            BackupSetEventEnum = backupSetEventEnum;

            // Callbacks are wired before the child pages' Init, because a page can already call
            // UpdateButtonsCallback during its own Init.
            InitCallbacks();

            // If the drive page refuses to initialize, the file check below is false for a drive
            // event, so Init returns false.
            if (IsRestoreDrives && SelectImagesToTargetsControl.Init(SelectedBackupFile, BackupSet.RestoreSecurePassword, IsRestorePC))
            {
                SetStage(CreateRestoreStage.SelectImagesToTargets);
                return true;
            }
            if (IsRestoreFiles && SelectFilesToRestoreFromBackupControl.Init(SelectedBackupFile, BackupSet.RestoreSecurePassword, selectionHandedOver))
            {
                // A selection handed over from outside that already has entries skips the file
                // picker and opens directly on the summary. Without entries, the picker is shown.
                SetStage(selectionHandedOver && SelectFilesToRestoreFromBackupControl.HasSelection
                    ? CreateRestoreStage.Summary
                    : CreateRestoreStage.SelectFilesToRestoreFromBackup);
                return true;
            }

            // Returns false when the matching page refused to initialize, or when the event is
            // neither a drive nor a file restore.
            return false;
        }

        /// <summary>Finishes run.</summary>
        public bool FinishRun(TaskResult taskResult)
        {
            // The outcome is passed to the progress page, and its answer is returned unchanged.
            return RestoreProgressControl.FinishRun(taskResult);
        }

        #region Private methods

        private void InitCallbacks()
        {
            // Every child page gets the same title and navigation hooks, so a page that triggers
            // Next or Back itself runs the same stage logic as the wizard buttons.
            InitControl(SelectImagesToTargetsControl);
            InitControl(SelectFilesToRestoreFromBackupControl);
            InitControl(SummaryRestoreControl);            
            InitControl(RestoreProgressControl);
            InitWizardCallbacks();
        }

        private void InitWizardCallbacks()
        {
            // The wizard's buttons route into the same MoveNext and MovePrevious that the child
            // pages use.
            WizardNavigation.MoveNextCallback = MoveNext;
            WizardNavigation.MovePreviousCallback = MovePrevious;
            WizardNavigation.CancelCallback = CancelCallback;
            WizardNavigation.CloseCallback = CloseCallback;
        }

        private void InitControl(MelsaRa.DiskImage.Shared.Base.BaseControl baseControl)
        {
            baseControl.SetTitleCallback = SetTitleCallback;
            // The lambda captures the page it belongs to, so the wizard buttons are updated from
            // that page's own state.
            baseControl.UpdateButtonsCallback = (() => WizardNavigation.UpdateWizardButtons(baseControl));
            baseControl.MoveNextCallback = MoveNext;
            baseControl.MovePreviousCallback = MovePrevious;
        }

        /// <summary>Callback when Next Button is clicked. Here, we can do some extra things before advancing.</summary> 
        private void MoveNext()
        {
            // Each case either moves to the next stage or returns and leaves the stage as it is. A
            // null stage matches no case.
            switch (CurrentStage)
            {
                // Once a restore has started, Next does nothing.
                case CreateRestoreStage.Restore:
                    return;

                case CreateRestoreStage.SelectImagesToTargets:
                {
                    // A partial restore is allowed, but restoring fewer source partitions than the backup holds must be a
                    // deliberate choice, never a surprise.
                    List<string> missingSources = SelectImagesToTargetsControl.RestoreListControl.GetUnassignedSourceDisplayNames();
                    // If the user declines, the wizard stays on the selection page. With no
                    // unassigned partitions, it moves on without asking.
                    if (missingSources.Count > 0)
                    {
                        // For example, unassigned names "C:" and "D:" become "• C:" and "• D:" on
                        // separate lines, joined with Environment.NewLine.
                        string missingList = string.Join(Environment.NewLine, missingSources.Select(name => "• " + name));
                        if (!DestructiveConfirmation.Confirm(string.Format(DiskImage.Resources.Properties.Resources.RestoreWizard_PartialRestore_Msg, missingList),
                            DiskImage.Resources.Properties.Resources.RestoreWizard_PartialRestore_Title, MessageBoxImage.Warning))
                        {
                            return;
                        }
                    }

                    SetStage(CreateRestoreStage.Summary);
                    break;
                }

                case CreateRestoreStage.SelectFilesToRestoreFromBackup:
                    SetStage(CreateRestoreStage.Summary);
                    break;

                // For drives, the steps from here are: VHD checks, a pair-count check, capturing
                // the disks, asking the user, re-checking that nothing changed, and only then
                // starting. Any failed step leaves the wizard on Summary.
                case CreateRestoreStage.Summary:
                    if (IsRestoreDrives)
                    {
                        // Here we must check if any background workers are running. E.g. Delete Backups.
                        if (BlockIfOperationRunningCallback?.Invoke() == true)
                            return;

                        // This stays null unless the backup is a virtual disk. It is passed on to
                        // the callback and used to look up the confirmed disk snapshot.
                        string restoreTargetPath = null;
                        if (SelectedBackupFile?.IsVirtualDisk == true)
                        {
                            // A VHD has no array: it reproduces exactly one whole-disk restore, so the target must be
                            // exactly one physical drive.
                            restoreTargetPath = SelectImagesToTargetsControl.RestoreListControl.GetWholeDiskRestoreTargetPath(out var verdict);
                            // Null means the assignment does not reduce to exactly one whole-disk
                            // target. The reason, returned in verdict, is only logged.
                            if (restoreTargetPath == null)
                            {
                                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning($"VHD/VHDX restore refused by the wizard: {verdict}");
                                MessageBoxEx.Show(DiskImage.Resources.Properties.Errors.ENGINE_ERROR_VHD_VOLUME_RESTORE_UNSUPPORTED,
                                    DiskImage.Resources.Properties.Resources.RestoreWizard_VirtualDiskWholeDiskOnly_Title,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }

                            // The sector-size check runs before the confirmation, so the user is
                            // never asked to confirm a restore that would be refused.
                            VirtualDiskSectorSizeMismatchException sectorSizeMismatch = VirtualDiskRestorer.FindSectorSizeMismatch(SelectedBackupFile.Filename, restoreTargetPath);
                            if (sectorSizeMismatch != null)
                            {
                                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("VHD/VHDX restore refused by the wizard: " + sectorSizeMismatch.Message);
                                MessageBoxEx.Show(UserFacingError.Summary(sectorSizeMismatch),
                                    DiskImage.Resources.Properties.Resources.RestoreWizard_VirtualDiskWholeDiskOnly_Title,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        // If no linkage can be built, nothing further happens and the wizard stays
                        // on Summary without a message.
                        TargetSourceLinkageList linkage = SelectImagesToTargetsControl.RestoreListControl.GetImageSourceToTargetLinkageList();
                        if (linkage != null)
                        {
                            List<RestoreVolumeMappingDto> restoreMappingList = SelectImagesToTargetsControl.RestoreListControl.GetRestoreMappings();
                            // The number of pairs the user assigned. This is the count the built
                            // linkage must match, and it is also passed to the restore callback.
                            int expectedLinkageCount = SelectImagesToTargetsControl.RestoreListControl.AssignedPairCount;
                            // A VHD's single source and single target share a letter but live on different disks, so the
                            // plain letter-for-letter count cannot describe it; there, the match only needs the pair built.
                            if (SelectedBackupFile?.IsVirtualDisk != true && linkage.Count != expectedLinkageCount)
                            {
                                // A selectable drive that can't build a pair must never be silently dropped — restore
                                // would then run as a partial restore.
                                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning($"Restore refused by the wizard: {linkage.Count} of {expectedLinkageCount} assigned pairs could be built.");
                                // Example: three assigned pairs but only two built gives "2 of 3".
                                // The break leaves the wizard on Summary so the user can correct
                                // the assignment.
                                MessageBoxEx.Show(string.Format(DiskImage.Resources.Properties.Resources.ServiceRestore_TargetsMismatch_Error, linkage.Count, expectedLinkageCount),
                                    DiskImage.Resources.Properties.Resources.RestoreListControl_TargetsChanged_Title,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }

                            // Capture the identity of the assigned disks while the assignment is still known, then put it
                            // to the user once more before anything destructive is fired off.
                            RestoreListControl restoreListControl = SelectImagesToTargetsControl.RestoreListControl;
                            // A null result ends the branch without starting anything.
                            ConfirmedDiskTargets confirmedTargets = restoreListControl.CaptureAssignedDisks(false);
                            if (confirmedTargets != null)
                            {
                                // Restore PC has its own wording.
                                bool confirmed = IsRestorePC
                                    ? WizardConfirmation.ConfirmStartRestorePC()
                                    : WizardConfirmation.ConfirmStartRestoreDrives();
                                // Order matters here. The user confirms first, then running
                                // operations are checked again because one may have started while
                                // the dialog was open, and last the assigned disks are compared
                                // with the snapshot taken before the dialog. Short-circuiting
                                // skips the later checks once one fails.
                                if (confirmed && BlockIfOperationRunningCallback?.Invoke() != true && RestoreListControl.ConfirmAssignedDisksUnchanged(confirmedTargets))
                                {
                                    // A VHD's target letter must still be the one confirmed: it decides which disk gets wiped.
                                    if (SelectedBackupFile?.IsVirtualDisk == true)
                                    {
                                        // The target path is read again after the dialog. If it
                                        // can no longer be resolved, the break leaves the wizard
                                        // on Summary without a message.
                                        string currentTargetPath = restoreListControl.GetWholeDiskRestoreTargetPath(out var _);
                                        if (currentTargetPath == null)
                                        {
                                            break;
                                        }
                                        else if (!string.Equals(currentTargetPath, restoreTargetPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The paths are compared ignoring case, so a target
                                            // that differs only in letter case still counts as the
                                            // same disk.
                                            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning($"VHD/VHDX restore refused by the wizard: the target changed from '{restoreTargetPath}' to '{currentTargetPath}' while the confirmation was open.");
                                            RestoreListControl.ShowTargetsChanged();
                                            return;
                                        }
                                    }

                                    // The pairs are rebuilt after the confirmation, so the restore
                                    // receives the current linkage and not the one built before
                                    // the dialog.
                                    linkage = restoreListControl.GetImageSourceToTargetLinkageList();
                                    if (linkage != null)
                                    {
                                        // The confirmation only protected targets + mapping; any pair that can no longer be
                                        // built now would drop off while still counting as a partial restore.
                                        List<RestoreVolumeMappingDto> reconfirmedMappings = restoreListControl.GetRestoreMappings();
                                        // Two things refuse the restore: a pair count that no
                                        // longer matches (skipped for a VHD, as before) or
                                        // mappings that differ from those captured before the
                                        // dialog.
                                        if ((SelectedBackupFile?.IsVirtualDisk != true && linkage.Count != expectedLinkageCount)
                                            || !ConfirmedTargetMappings.SameRestoreMappings(restoreMappingList, reconfirmedMappings))
                                        {
                                            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning($"Restore refused by the wizard: the target assignment changed while the confirmation was open ({linkage.Count} of {expectedLinkageCount} pairs).");
                                            RestoreListControl.ShowTargetsChanged();
                                            return;
                                        }

                                        // The freshly read mappings are used. They have just been
                                        // shown to match the earlier ones.
                                        restoreMappingList = reconfirmedMappings;
                                        // The disk writes are recorded before the stage switch and
                                        // the restore call.
                                        OfflineConfigGuard.NoteDiskWrites(restoreListControl.GetAssignedWriteTargets(), "restore");
                                        // The stage is switched before the callback fires, so Next
                                        // is already ignored and IsInProgressStage is already true
                                        // while the restore starts.
                                        SetStage(CreateRestoreStage.Restore);
                                        RestoreImageCallback?.Invoke(BackupSet, SelectedBackupFile, linkage, restoreMappingList, expectedLinkageCount, restoreTargetPath, confirmedTargets.Find(restoreTargetPath));
                                    }
                                }
                            }
                        }
                    }
                    else if (IsRestoreFiles)
                    {
                        // Here we must check if any background workers are running. E.g. Delete Backups.
                        if (BlockIfOperationRunningCallback?.Invoke() == true)
                            return;

                        // A null drive tree means nothing was loaded, so the wizard stays on
                        // Summary and nothing starts.
                        BackupFileObject backupDrives = SelectFilesToRestoreFromBackupControl.DiskBackupDrives;
                        // The destination folder comes from the summary page, where SetStage
                        // pre-filled it.
                        string targetFolder = SummaryRestoreControl.TargetFolderName;
                        bool bRestoreAll = SelectFilesToRestoreFromBackupControl.DoRestoreAllFiles;

                        if (backupDrives != null)
                        {
                            SetStage(CreateRestoreStage.Restore);
                            RestoreBackupCallback?.Invoke(BackupSet, SelectedBackupFile, backupDrives, targetFolder, bRestoreAll);
                        }
                    }
                    // The drive branch's breaks also land here, leaving the stage at Summary.
                    break;
            }
        }

        private void MovePrevious()
        {
            // Back from a selection page leaves this wizard through the host's callback. Back from
            // Summary returns to the matching selection page. During Restore, Back does nothing.
            switch (CurrentStage)
            {
                case CreateRestoreStage.SelectImagesToTargets:
                case CreateRestoreStage.SelectFilesToRestoreFromBackup:
                    MovePreviousCallback?.Invoke();
                    break;

                case CreateRestoreStage.Summary:      
                    if (IsRestoreDrives) SetStage(CreateRestoreStage.SelectImagesToTargets);
                    else if (IsRestoreFiles) SetStage(CreateRestoreStage.SelectFilesToRestoreFromBackup);
                    break;
            }
        }

        /// <summary>
        /// Switches to the tab for the stage and tells that child page it was selected. For the
        /// Summary stage, it also recomputes the summary's inputs.
        /// </summary>
        private void SetStage(CreateRestoreStage stage)
        {
            CurrentStage = stage;

            switch (CurrentStage)
            {
                case CreateRestoreStage.SelectImagesToTargets:
                    SelectImagesToTargetsControlTab.IsSelected = true;
                    SelectImagesToTargetsControl.SetSelected(false);
                    break;

                case CreateRestoreStage.SelectFilesToRestoreFromBackup:
                    SelectFilesToRestoreFromBackupControlTab.IsSelected = true;
                    SelectFilesToRestoreFromBackupControl.SetSelected(false);
                    break;

                case CreateRestoreStage.Summary:
                    SummaryRestoreTab.IsSelected = true;

                    // The size stays zero for any kind other than drive or file restore. Drives
                    // use the whole backup file's size, and files use the bytes needed by the
                    // selected entries.
                    UInt64 restoreSize = 0;
                    DiskImagePartitionCollectionViewModel dipcvm = null;
                    if (IsRestoreDrives)
                    {
                        restoreSize = SelectedBackupFile.Size;
                        dipcvm = SelectImagesToTargetsControl.RestoreListControl.SourceToTargetDIPCVM;
                    }
                    else if (IsRestoreFiles)
                    {
                        restoreSize = FileRestoreSpace.RequiredBytes(SelectFilesToRestoreFromBackupControl.DiskBackupDrives);
                    }

                    // Init always sets the event before calling SetStage, so this holds on every
                    // path shown here.
                    if (BackupSetEventEnum.HasValue)
                    {
                        // Drive/all-drives restore only: list which source partitions the user did not assign, so the
                        // summary can state the restore will be partial. Re-derived on every (re)show of the page.
                        List<string> unassignedSourceNames = IsRestoreDrives ? SelectImagesToTargetsControl.RestoreListControl.GetUnassignedSourceDisplayNames() : null;

                        // Pre-fill the target path with the last one once per run. Never clobber a folder the user has
                        // already entered - the summary page can re-enter via MovePrevious.
                        string initialTargetFolder = _summaryTargetInitialized
                            ? SummaryRestoreControl.TargetFolderName
                            : SharedConfig.UserSettings.LastRestorePath;

                        // Update receives the unassigned names only for drive restores. For file
                        // restores it gets null, together with a null partition view model.
                        SummaryRestoreControl.SetSelected(false);
                        SummaryRestoreControl.Update(SelectedBackupFile, BackupSet, initialTargetFolder, restoreSize, BackupSetEventEnum.Value, dipcvm, unassignedSourceNames);
                        // This is set only after the first successful fill, so the saved path is
                        // used on exactly the first visit.
                        _summaryTargetInitialized = true;
                    }
                    break;

                case CreateRestoreStage.Restore:
                    RestoreTab.IsSelected = true;
                    RestoreProgressControl.SetSelected(false);
                    break;
            }
        }

        #region Private methods: WizardControl

        private void CancelCallback()
        {
            // The button is disabled while the question is open, so a second click cannot open
            // another prompt.
            WizardNavigation.EnableCancelButton(false);

            // Ask user and pause or continue running worker in BackupAndRestoreProgressControl
            bool success = RestoreProgressControl.AskUserForCancel();
            if (success)
            {
                // True tells the host that a run took place and was cancelled. CloseCallback
                // reports false for a plain close.
                FinishedCallback?.Invoke(true);
            }
            else
            {
                WizardNavigation.EnableCancelButton(true);
            }
        }

        private void CloseCallback()
        {
            FinishedCallback?.Invoke(false);
        }
        #endregion
        #endregion
    }
}

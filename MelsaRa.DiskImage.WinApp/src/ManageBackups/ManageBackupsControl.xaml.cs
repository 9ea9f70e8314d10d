using DiskImageResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using static MelsaRa.DiskImage.WinApp.UI.ManageBackups.ManageBackupsControl;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups
{
    public partial class ManageBackupsControl : BaseControl
    {
        // Cached Refresh action (list stage outside the Tasks tab).
        private Button? _refreshAction;
        // Cached Tasks-tab toolbar action row (New plan, filter, Refresh). Built on demand.
        private FrameworkElement? _taskActions;

        public Action<BackupSetEventEnum, object> ActionClickEventCallback { get; set; }

        /// <summary>This view never shows the wizard's Next button.</summary>
        public override bool IsNextVisible() => false;
        /// <summary>
        /// Previous acts as Cancel only at the plan list. Before Init the stage is null, so this is
        /// false.
        /// </summary>
        public override bool IsPreviousCancel() => CurrentStage is ManageBackupsStage.ManageBackups;

        /// <summary>True when this view is the Backup tab rather than the Restore tab.
        /// Back at the plan list is then left to the tab.</summary>
        public bool IsTabMode { get; set; }

        /// <summary>Which view the list stage and the detail stage show. Set before <see cref="Init"/>.</summary>
        public BackupTabViewMode ViewMode { get; set; }

        /// <summary>True while the detail stage is showing the restore-point selection.</summary>
        public bool IsShowingRestorePointSelection =>
            CurrentStage is ManageBackupsStage.ManageOneBackup && ViewMode is BackupTabViewMode.Restore;

        /// <summary>
        /// True while the detail stage of the Tasks tab is showing.
        /// </summary>
        public bool IsShowingTaskDetail =>
            CurrentStage is ManageBackupsStage.ManageOneBackup && ViewMode is BackupTabViewMode.Tasks;

        /// <summary>
        /// Display name of the plan shown in the detail control, or null when there is
        /// nothing to show yet.
        /// </summary>
        public string? CurrentDetailDisplayName =>
            (ManageBackupSetControl?.DataContext as BackupSetViewModel)?.DisplayName;

        public ManageBackupsControl() => this.InitializeComponent();

        /// <summary>
        /// Returns to the plan list. A no-op at the list.
        /// </summary>
        public void ResetToListStage()
        {
            // A null stage before Init also counts as "not at the list", so this call sets the
            // list stage.
            if (CurrentStage is not ManageBackupsStage.ManageBackups)
                SetStage(ManageBackupsStage.ManageBackups);
        }

        public void Refresh(bool refreshBackupsOnly, bool returnToStart)
        {
            // The list is refreshed in every case. With refreshBackupsOnly, returnToStart is
            // ignored and the stage stays untouched.
            BackupSetCollectionControl.Refresh();
            if (refreshBackupsOnly) return;

            if (returnToStart) { SetStage(ManageBackupsStage.ManageBackups); return; }

            // Otherwise stay on whatever is showing.
            if (CurrentStage is { } stage)
                SetStage(stage);
        }

        public void ResetRestoreSelection()
        {
            BackupSetCollectionControl.ResetHeatmapSelection();
        }

        private void UpdateTitleAndExplanation()
        {
            if (ViewMode is BackupTabViewMode.Tasks)
            {
                Title = DiskImageResources.TasksTabControl_Title;
                // With no backups the explanation is left empty.
                Explanation = BackupSetCollectionControl.AreBackupsAvailable
                    ? DiskImageResources.TasksTabControl_Explanation
                    : string.Empty;
            }
            else
            {
                Title = DiskImageResources.RestoreTabControl_Title;
                Explanation = BackupSetCollectionControl.AreBackupsAvailable
                    ? RestoreExplanation()
                    : string.Empty;
            }
        }

        // Explanation matched to the restore wizard that is active.
        private string RestoreExplanation() => NavigationContext switch
        {
            RestoreNavigationContext.FullSystem =>
                UI.Dashboard.PageDescriptions.ForFullSystemRestore(),
            RestoreNavigationContext.SelectedDrives => DiskImageResources.PageDesc_RestoreDrives,
            RestoreNavigationContext.FileRestore => DiskImageResources.RestoreFiles_Explanation,
            _ => DiskImageResources.RestoreTabControl_Explanation,
        };

        public void BackupSetSelectedCallback(BackupSetEventEnum backupSetEventEnum, object obj)
        {
            // A card's Manage click switches to the detail stage here; every other
            // event goes on to the owner.
            if (backupSetEventEnum == BackupSetEventEnum.Manage && obj is BackupSetViewModel cardViewModel)
            {
                // DataContext and the cleared file selection must be in place before SetStage.
                // SetStage calls Init(false), which reloads the detail control, and this order
                // keeps the previous plan's file selection from carrying over.
                ManageBackupSetControl.DataContext = cardViewModel;
                ManageBackupSetControl.SelectedBackupFileID = null;
                SetStage(ManageBackupsStage.ManageOneBackup);
            }
            else
            {
                ActionClickEventCallback?.Invoke(backupSetEventEnum, obj);
            }
        }

        public override void RefreshToolbar()
        {
            if (CurrentStage is ManageBackupsStage.ManageOneBackup)
            {
                ManageBackupSetControl.SetSelected(false);
                UpdateBackButton();
            }
            else
            {
                SetSelected(false);
            }
        }

        public override FrameworkElement? GetToolbarActions()
        {
            // Detail stage: no page-local actions.
            if (CurrentStage is ManageBackupsStage.ManageOneBackup) return null;
            // Hide the row entirely when there are no backup sets (nothing to filter or
            // refresh).
            if (!BackupSetCollectionControl.AreBackupsAvailable) return null;

            // Each row is built once and reused, so the task filter keeps its selection across
            // toolbar refreshes. BuildTaskActions makes its own Refresh button rather than reusing
            // _refreshAction, because a WPF element can have only one parent.
            return ViewMode is BackupTabViewMode.Tasks
                ? (_taskActions ??= BuildTaskActions())
                : (_refreshAction ??= BuildRefreshAction());
        }

        /// <summary>
        /// The Tasks tab's actions: New plan, the task filter and Refresh.
        /// </summary>
        private FrameworkElement BuildTaskActions()
        {
            return AppToolbarActions.CreateRow(BuildNewPlanAction(), BuildTaskFilter(), BuildRefreshAction());
        }

        /// <summary>"New plan" opens the scope menu (see <see cref="NewBackupPlanMenu"/>);
        /// the chosen scope is passed on to the owner.</summary>
        private Button BuildNewPlanAction()
        {
            // Thickness is a struct. The margin is copied, changed and assigned back because
            // setting button.Margin.Right directly does not compile.
            var button = AppToolbarActions.CreateIconButton("Backup.Add16", DiskImageResources.BackupPlans_NewPlan);
            // A little more room between this and the Task filter.
            var margin = button.Margin;
            margin.Right = 20;
            button.Margin = margin;
            // The scope picked in the menu is passed to the owner as the object of the CreatePlan
            // event.
            button.Click += (_, _) => NewBackupPlanMenu.Show(button, scope =>
                ActionClickEventCallback?.Invoke(BackupSetEventEnum.CreatePlan, scope));
            return button;
        }

        private ComboBox BuildTaskFilter()
        {
            var combo = new ComboBox
            {
                MinWidth = 150,
                MinHeight = 34,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0)
            };
            // Items must stay in the same order as TaskFilterOrder; the handler maps by index.
            combo.Items.Add(DiskImageResources.TaskFilter_All);
            combo.Items.Add(DiskImageResources.TaskFilter_Scheduled);
            combo.Items.Add(DiskImageResources.TaskFilter_Manual);
            combo.Items.Add(DiskImageResources.TaskFilter_Automatic);
            // Set before subscribing, so building the combo does not apply a filter.
            combo.SelectedIndex = 0;
            combo.SelectionChanged += TaskFilter_SelectionChanged;
            return combo;
        }

        // ComboBox index -> filter, in the same order the items were added above.
        private static readonly TaskTypeFilter[] TaskFilterOrder =
            [TaskTypeFilter.All, TaskTypeFilter.Scheduled, TaskTypeFilter.Manual, TaskTypeFilter.Automatic];

        private void TaskFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected. The range check keeps the array index
            // valid.
            if (sender is ComboBox combo && combo.SelectedIndex >= 0 && combo.SelectedIndex < TaskFilterOrder.Length)
                BackupSetCollectionControl.SetTaskTypeFilter(TaskFilterOrder[combo.SelectedIndex]);
        }

        private Button BuildRefreshAction()
        {
            var button = AppToolbarActions.CreateIconButton("Backup.Refresh", DiskImageResources.RestoreBackupSet_Refresh);
            button.Click += (_, _) => BackupSetCollectionControl.Refresh();
            return button;
        }

        public void Init()
        {
            // The children must get their callbacks, ViewMode and NavigationContext before Refresh
            // reaches SetStage. These values are copied only here, so later changes to them do not
            // reach the children.
            InitCallbacks();
            Refresh(false, true);
        }

        private void InitCallbacks()
        {
            UpdateButtonsCallback = () => UpdateButtons();
            InitControl(ManageBackupSetControl);
            // Copies the delegate as it is now. A callback assigned after Init does not reach the
            // detail control.
            ManageBackupSetControl.ActionClickEventCallback = this.ActionClickEventCallback;
            ManageBackupSetControl.ViewMode = ViewMode;
            ManageBackupSetControl.NavigationContext = NavigationContext;

            BackupSetCollectionControl.BackupSetSelectedCallback = BackupSetSelectedCallback;
            BackupSetCollectionControl.UpdateTitleAndExplanationCallback = UpdateTitleAndExplanation;
            BackupSetCollectionControl.ViewMode = ViewMode;
            BackupSetCollectionControl.NavigationContext = NavigationContext;

            WizardNavigation.MovePreviousCallback = MovePrevious;
        }

        /// <summary>Which restore wizard (title + Next caption) the detail stage runs.</summary>
        public RestoreNavigationContext NavigationContext { get; set; }

        private void InitControl(BaseControl baseControl)
        {
            baseControl.SetTitleCallback = SetTitleCallback;
            baseControl.SetToolbarActionsCallback = SetToolbarActionsCallback;
            baseControl.UpdateButtonsCallback = () => UpdateButtons();
            baseControl.MoveNextCallback = MoveNext;
            baseControl.MovePreviousCallback = MovePrevious;
        }

        private void UpdateButtons() => UpdateBackButton();

        /// <summary>Makes this control's wizard navigation the active one while the
        /// detail stage is showing.</summary>
        private void UpdateBackButton()
        {
            // At the list stage the active navigation instance is left as it is.
            if (CurrentStage is ManageBackupsStage.ManageOneBackup)
                WizardNavigation.ActiveInstance = WizardNavigation;
        }

        // Das Detail-Control ruft einen Callback auf, wenn der Nutzer auf
        // den Weiter-Button klickt. Diese Methode leitet umgehend weiter an die Main-Methode zur Behandlung
        private void MoveNext() =>
            ActionClickEventCallback?.Invoke(BackupSetEventEnum.Backup, ((BackupSetViewModel)ManageBackupSetControl.DataContext).BackupSet);

        public enum ManageBackupsStage { ManageBackups, ManageOneBackup }
        private void MovePrevious()
        {
            switch (CurrentStage)
            {
                case ManageBackupsStage.ManageBackups:
                    // On the Backup tab Back is left to the tab; otherwise it
                    // walks to the previous page.
                    if (IsTabMode) break;
                    // Walks back to the owner's previous page through the callback it set.
                    MovePreviousCallback?.Invoke();
                    break;
                case ManageBackupsStage.ManageOneBackup:
                    // The list is refreshed before it is shown again, so changes made in the
                    // detail stage appear.
                    BackupSetCollectionControl.Refresh();
                    SetStage(ManageBackupsStage.ManageBackups);
                    break;
            }
        }

        /// <summary>
        /// Null until the first SetStage, which Init triggers.
        /// </summary>
        private ManageBackupsStage? CurrentStage;

        private void SetStage(ManageBackupsStage stage)
        {
            // Set before the tab switches, so anything that reads it during the switch, such as
            // GetToolbarActions, sees the new stage.
            CurrentStage = stage;
            switch (stage)
            {
                case ManageBackupsStage.ManageBackups:
                    BackupSetsTab.IsSelected = true;
                    SetSelected(false);
                    BackupSetCollectionControl.RefreshHeaderStatus();
                    break;
                case ManageBackupsStage.ManageOneBackup:
                    ManageOneBackupSetTab.IsSelected = true;
                    ManageBackupSetControl.SetSelected(false);
                    // Reload the detail state each time it opens, then update its header.
                    ManageBackupSetControl.Init(false);
                    ManageBackupSetControl.UpdateHeaderStatus();
                    break;
            }
            // Has an effect only at the detail stage.
            UpdateBackButton();
        }
    }
}

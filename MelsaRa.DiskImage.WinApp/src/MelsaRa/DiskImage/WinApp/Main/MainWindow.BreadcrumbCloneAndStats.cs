/*
 * Builds the breadcrumb trail for the selected side navigation tab. The trail is put together from
 * the tab's group parent, an optional workflow scope tab and a wizard step label taken from
 * _shellState, and earlier crumbs can carry a command that goes back. Clicks on a breadcrumb root,
 * and clicks on a navigation item that is already selected, go through NavigateToBreadcrumbRoot.
 * That method checks CanLeaveCurrentWorkflow, cancels pending tab actions, returns the section to
 * its overview, and then refreshes the toolbar and the breadcrumb. Clone support creates the clone
 * wizard, marks the CloneDisk workflow in _shellState and, in direct engine mode, starts the clone
 * behind a progress window. Status text and toolbar actions are sent to the content host of the
 * selected tab, which GetActiveTabItemContentControl resolves.
 */
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using System.Windows.Media;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Clone;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.DiskImage.WinApp.UI.Restore;
using MelsaRa.DiskImage.WinApp.UI.Settings;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using BreadcrumbItem = MelsaRa.DiskImage.WinApp.UI.Controls.BreadcrumbItem;
using TabItemContentControl = MelsaRa.DiskImage.Shared.Controls.TabItemContentControl;
using WizardNavigation = MelsaRa.DiskImage.WinApp.UI.Shared.WizardNavigation;

namespace MelsaRa.DiskImage.WinApp.Main;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    #region Breadcrumb Navigation

    /// <summary>
    /// Every path ends with one crumb that has true as its last argument and no command, and every
    /// earlier crumb is passed false. The root always comes first, then an optional scope or detail
    /// crumb, and the current step or page comes last.
    /// </summary>
    private List<BreadcrumbItem> BuildBreadcrumb(SideNavigationTabItem selected)
    {
        List<BreadcrumbItem> items = new List<BreadcrumbItem>();

        // The Start tab has no group. It shows a single crumb unless the dashboard is showing a
        // backup detail; in that case the header crumb calls ReturnToStart and the detail name
        // becomes current, falling back to the header if the name is empty.
        if (ReferenceEquals(selected, TabItem_Start))
        {
            if (GetActiveTabItemContentControl()?.Content is DashboardControl dashboard
                && dashboard.IsShowingBackupDetail)
            {
                items.Add(Crumb(HeaderText(selected), new RelayCommand(_ => dashboard.ReturnToStart()), false));
                string detailName = dashboard.BackupDetailDisplayName;
                items.Add(Crumb(string.IsNullOrEmpty(detailName) ? HeaderText(selected) : detailName, null, true));
                return items;
            }

            items.Add(Crumb(HeaderText(selected), null, true));
            return items;
        }

        // For a child tab, this resolves its level-0 parent. A tab without a resolvable group
        // becomes its own root, which makes onGroupParent true.
        SideNavigationTabItem rootTab = ResolveGroup(selected) ?? selected;
        bool onGroupParent = ReferenceEquals(rootTab, selected);
        // The label is non-null only while a workflow is active in this tab's section and its
        // control is past the initial step. canReturnToStart is set only for the Configured and
        // default steps.
        string stepLabel = GetWizardStepLabel(selected, out bool canReturnToStart);

        // On a group parent, the scope comes from the active backup scope, because a backup wizard
        // can be hosted in the parent. On a child tab, the child is the scope. A scope equal to
        // the root is hidden so that the same header never appears twice.
        SideNavigationTabItem scopeTab = onGroupParent ? GetActiveWorkflowScopeTab() : selected;
        bool showWorkflowScope = scopeTab != null && !ReferenceEquals(scopeTab, rootTab);
        // The restore point selection on the Restore parent is only considered when there is no
        // step label and no scope crumb.
        bool restorePointSelectionRoot = stepLabel == null
            && !showWorkflowScope
            && IsSelectingRestorePoint(rootTab);

        // A single-backup detail page gets a back crumb only if it has both a MovePreviousCallback
        // and a display name; otherwise the code falls through to the plain single-root case
        // below.
        if (!showWorkflowScope && stepLabel == null && !restorePointSelectionRoot
            && GetActiveTabItemContentControl()?.Content is ManageOneBackupControl manageOneBackupControl)
        {
            Action goBack = manageOneBackupControl.MovePreviousCallback;
            string displayName = (manageOneBackupControl.DataContext as BackupSetViewModel)?.DisplayName;
            if (goBack != null && !string.IsNullOrEmpty(displayName))
            {
                items.Add(Crumb(HeaderText(rootTab), new RelayCommand(_ => goBack()), false));
                items.Add(Crumb(displayName, null, true));
                return items;
            }
        }

        if (!showWorkflowScope && stepLabel == null && !restorePointSelectionRoot)
        {
            items.Add(Crumb(HeaderText(rootTab), null, true));
            return items;
        }

        // On the parent with a backup scope and no step, the root crumb steps the active wizard
        // back instead of navigating, and it is enabled only while CanMovePrevious is true. In
        // every other case the root crumb re-selects or resets the root tab through NavCommand.
        bool canReturnToRoot = onGroupParent && scopeTab != null && stepLabel == null;
        items.Add(Crumb(HeaderText(rootTab),
            canReturnToRoot
                ? new RelayCommand(_ => WizardNavigation.ActiveInstance?.InvokePreviousClick(),
                    _ => WizardNavigation.ActiveInstance?.CanMovePrevious ?? false)
                : NavCommand(rootTab),
            false));

        if (restorePointSelectionRoot)
        {
            items.Add(Crumb(
                global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_SelectRestorePoint,
                null,
                true));
            return items;
        }

        if (showWorkflowScope)
        {
            // Only Configured and default steps allow going back through the scope crumb. While
            // the workflow is Running or Completed, the scope crumb has no command.
            bool canReturnToScope = stepLabel != null && canReturnToStart;
            if (stepLabel == null)
            {
                // A task detail in Tasks gets a crumb that returns to the task list. A null task
                // name falls back to the scope header.
                if (IsShowingTaskDetail(scopeTab, out string taskName))
                {
                    items.Add(Crumb(HeaderText(scopeTab),
                        new RelayCommand(_ => ReturnTasksToList()),
                        false));
                    items.Add(Crumb(taskName ?? HeaderText(scopeTab), null, true));
                    return items;
                }

                // Restore child pages that show restore point selection get a crumb that refreshes
                // the list back to its normal view.
                if (IsSelectingRestorePointInChild(scopeTab))
                {
                    items.Add(Crumb(HeaderText(scopeTab),
                        new RelayCommand(_ => ReturnRestoreBackupsToList()),
                        false));
                    items.Add(Crumb(
                        global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_SelectRestorePoint,
                        null,
                        true));
                    return items;
                }

                items.Add(Crumb(HeaderText(scopeTab), null, true));
                return items;
            }

            items.Add(Crumb(HeaderText(scopeTab),
                canReturnToScope
                    ? new RelayCommand(_ => WizardNavigation.ActiveInstance?.InvokePreviousClick(),
                        _ => WizardNavigation.ActiveInstance?.CanMovePrevious ?? false)
                    : null,
                false));
        }

        // Reached with a step label, so the step becomes the last and current crumb after the root
        // and, if present, the scope.
        if (stepLabel != null)
        {
            items.Add(Crumb(stepLabel, null, true));
        }

        return items;
    }

    /// <summary>
    /// Only the CreateBackup and RunBackup workflows have a scope tab, chosen from
    /// _activeBackupScope. Any other workflow, or an unmapped scope, returns null, so no scope
    /// crumb is shown.
    /// </summary>
    private SideNavigationTabItem GetActiveWorkflowScopeTab()
    {
        if (_shellState.CurrentWorkflow is AppWorkflow.CreateBackup or AppWorkflow.RunBackup)
        {
            return _activeBackupScope switch
            {
                BackupScope.Computer => TabItem_BackupEntirePC,
                BackupScope.Drives => TabItem_BackupDrivesPartitions,
                BackupScope.Files => TabItem_BackupFiles,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// This is true only on the Restore parent tab, while its content is a ManageBackupsControl
    /// that shows restore point selection.
    /// </summary>
    private bool IsSelectingRestorePoint(SideNavigationTabItem root)
    {
        if (ReferenceEquals(root, TabItem_Restore)
            && GetActiveTabItemContentControl()?.Content is ManageBackupsControl restoreOverview)
        {
            return restoreOverview.IsShowingRestorePointSelection;
        }

        return false;
    }

    /// <summary>
    /// taskName is cleared first so the out value is defined on every return.
    /// CurrentDetailDisplayName may still be null, and the caller falls back to the header in that
    /// case.
    /// </summary>
    private bool IsShowingTaskDetail(SideNavigationTabItem scopeTab, out string taskName)
    {
        taskName = null;
        if (ReferenceEquals(scopeTab, TabItem_Tasks)
            && GetActiveTabItemContentControl()?.Content is ManageBackupsControl tasksControl
            && tasksControl.IsShowingTaskDetail)
        {
            taskName = tasksControl.CurrentDetailDisplayName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same Refresh(false, true) call that ReturnSectionToOverview uses for Tasks, then
    /// rebuilds the toolbar and breadcrumb so that the detail crumb disappears.
    /// </summary>
    private void ReturnTasksToList()
    {
        TasksControl?.Refresh(false, true);
        RefreshToolbarForSelectedTab();
        UpdateBreadcrumb();
    }

    /// <summary>
    /// Covers the four restore child tabs. Restore point selection is read from whichever
    /// ManageBackupsControl is currently hosted.
    /// </summary>
    private bool IsSelectingRestorePointInChild(SideNavigationTabItem scopeTab)
    {
        if ((ReferenceEquals(scopeTab, TabItem_RestoreBackups)
                || ReferenceEquals(scopeTab, TabItem_RestoreFullSystem)
                || ReferenceEquals(scopeTab, TabItem_RestoreDrivesPartitions)
                || ReferenceEquals(scopeTab, TabItem_RestoreFiles))
            && GetActiveTabItemContentControl()?.Content is ManageBackupsControl restoreList)
        {
            return restoreList.IsShowingRestorePointSelection;
        }

        return false;
    }

    private void ReturnRestoreBackupsToList()
    {
        if (GetActiveTabItemContentControl()?.Content is ManageBackupsControl restoreList)
        {
            restoreList.Refresh(false, true);
        }

        RefreshToolbarForSelectedTab();
        UpdateBreadcrumb();
    }

    /// <summary>
    /// Returns null when no workflow is active, when the selected tab belongs to a different
    /// section than the workflow (so browsing elsewhere hides the step), or when there is no
    /// workflow control or it is still at its initial step. SyncWorkflowStep runs before the switch
    /// so that CurrentStep matches the control.
    /// </summary>
    private string GetWizardStepLabel(SideNavigationTabItem selected, out bool canReturnToStart)
    {
        canReturnToStart = false;
        if (!_shellState.HasActiveWorkflow)
        {
            return null;
        }

        AppSection? selectedSection = GetSectionForSelectedTab();
        if (selectedSection != _shellState.CurrentSection)
        {
            return null;
        }

        SyncWorkflowStep();
        if (GetActiveWorkflowControl() is { IsAtInitialStep: false })
        {
            switch (_shellState.CurrentStep)
            {
                case WorkflowStep.Configured:
                    canReturnToStart = true;
                    return ConfiguredStepLabel();
                case WorkflowStep.Running:
                    return RunningStepLabel();
                case WorkflowStep.Completed:
                    return CompletedStepLabel();
                default:
                    canReturnToStart = true;
                    return ConfiguredStepLabel();
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the title of the active content host, which SetTitle keeps current. An empty title
    /// falls back to the generic Completed text.
    /// </summary>
    private string CompletedStepLabel()
    {
        string controlTitle = GetActiveTabItemContentControl()?.Title;
        return string.IsNullOrEmpty(controlTitle)
            ? global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_Completed
            : controlTitle;
    }

    /// <summary>
    /// RestoreBackup and CloneDisk have their own labels. Any other workflow, including both backup
    /// workflows, gets the Backup label.
    /// </summary>
    private string RunningStepLabel()
    {
        return _shellState.CurrentWorkflow switch
        {
            AppWorkflow.RestoreBackup =>
                global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_Restore,
            AppWorkflow.CloneDisk =>
                global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_Clone,
            _ => global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_Backup
        };
    }

    /// <summary>
    /// The control's ConfiguredStepTitle wins when it is not empty. Otherwise backup workflows show
    /// Options and all other workflows show Summary.
    /// </summary>
    private string ConfiguredStepLabel()
    {
        string controlTitle = GetActiveWorkflowControl()?.ConfiguredStepTitle;
        if (!string.IsNullOrEmpty(controlTitle))
        {
            return controlTitle;
        }

        return _shellState.CurrentWorkflow switch
        {
            AppWorkflow.CreateBackup or AppWorkflow.RunBackup
                => global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_Options,
            _ => global::MelsaRa.DiskImage.Resources.Properties.Resources.Breadcrumb_Step_Summary
        };
    }

    private ICommand NavCommand(TabItem tab)
    {
        return new RelayCommand(_ => NavigateToBreadcrumbRoot(tab));
    }

    /// <summary>
    /// Clicking an item that is already selected does not change the selection, so nothing else
    /// reacts to it; this handler resets that section instead. Clicks on unselected items are left
    /// to normal selection, and the event is not marked handled.
    /// </summary>
    private void MainTabControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        SideNavigationTabItem item = FindAncestorNavItem(source);

        if (item?.IsSelected == true)
        {
            NavigateToBreadcrumbRoot(item);
        }
    }

    /// <summary>
    /// Walks up from the clicked element. It uses the visual parent for Visual and Visual3D, and
    /// the logical parent otherwise, because VisualTreeHelper.GetParent throws for elements such as
    /// text runs that are not visuals.
    /// </summary>
    private static SideNavigationTabItem FindAncestorNavItem(DependencyObject source)
    {
        DependencyObject current = source;
        while (current != null)
        {
            if (current is SideNavigationTabItem item)
            {
                return item;
            }

            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// An unselected tab is only selected. For the selected tab, a refusal from
    /// CanLeaveCurrentWorkflow stops the whole reset.
    /// </summary>
    private void NavigateToBreadcrumbRoot(TabItem tab)
    {
        if (!tab.IsSelected)
        {
            tab.IsSelected = true;
            return;
        }

        if (!CanLeaveCurrentWorkflow())
        {
            return;
        }

        // The discard is noted before the tab actions are cancelled and the content is reset.
        NoteWizardDiscardForHint();

        if (_isBackupTabAction)
        {
            CancelBackupTabAction();
        }

        if (_isManageBackupsTabAction)
        {
            CancelManageBackupsTabAction();
        }

        ReturnSectionToOverview(tab);
        RefreshToolbarForSelectedTab();
        UpdateBreadcrumb();
    }

    /// <summary>
    /// Shows the section overview for the given tab.
    /// </summary>
    private void ReturnSectionToOverview(TabItem tab)
    {
        // The Backup parent is rebuilt by ResetBackupTabContent, and no other reset applies to it.
        if (ReferenceEquals(tab, TabItem_Backup))
        {
            ResetBackupTabContent();
            return;
        }

        if (ReferenceEquals(tab, TabItem_Restore))
        {
            // The overview cards are refreshed, and the overview replaces whatever restore subpage
            // RestoreContentControl was showing. If the overview was never created, nothing
            // changes.
            _restoreSectionOverview?.RefreshCards();
            if (_restoreSectionOverview != null)
            {
                RestoreContentControl.Content = _restoreSectionOverview;
            }
            return;
        }

        if (ReferenceEquals(tab, TabItem_Tasks))
        {
            TasksControl?.Refresh(false, true);
            return;
        }

        // The four restore child tabs map to their list controls; any that has not been created
        // yet is null and skipped here.
        if (ResolveBackupListPage(tab) is ManageBackupsControl list)
        {
            list.Refresh(false, true);
            return;
        }

        // Wizard tabs are re-initialized. Tabs that match no case, such as Reports, are left as
        // they are.
        if (IsWizardPage(tab))
        {
            InitializeSelectedTabContentWhenReady();
        }
    }

    /// <summary>
    /// Only the three backup wizard tabs and the Clone tab count as wizard pages. The CloneMigrate
    /// overview tab does not.
    /// </summary>
    private bool IsWizardPage(TabItem tab)
    {
        return ReferenceEquals(tab, TabItem_BackupEntirePC)
            || ReferenceEquals(tab, TabItem_BackupDrivesPartitions)
            || ReferenceEquals(tab, TabItem_BackupFiles)
            || ReferenceEquals(tab, TabItem_Clone);
    }

    /// <summary>Backup list page for the given restore tab, or null.</summary>
    private ManageBackupsControl ResolveBackupListPage(TabItem tab)
    {
        if (ReferenceEquals(tab, TabItem_RestoreBackups))
        {
            return _restoreOverviewControl;
        }

        if (ReferenceEquals(tab, TabItem_RestoreFullSystem))
        {
            return _restoreFullSystemControl;
        }

        if (ReferenceEquals(tab, TabItem_RestoreDrivesPartitions))
        {
            return _restoreDrivesPartitionsControl;
        }

        if (ReferenceEquals(tab, TabItem_RestoreFiles))
        {
            return _restoreFilesControl;
        }

        return null;
    }

    /// <summary>
    /// A level-0 item is its own group only if it has a GroupKey. A child looks for the first
    /// level-0 item in MainTabControl.Items whose GroupKey equals its ParentGroupKey, and null
    /// means no group was found.
    /// </summary>
    private SideNavigationTabItem ResolveGroup(SideNavigationTabItem item)
    {
        if (item.NavigationLevel == 0)
        {
            return string.IsNullOrEmpty(item.GroupKey) ? null : item;
        }

        if (string.IsNullOrEmpty(item.ParentGroupKey))
        {
            return null;
        }

        foreach (object candidate in MainTabControl.Items)
        {
            if (candidate is SideNavigationTabItem parent
                && parent.NavigationLevel == 0
                && parent.GroupKey == item.ParentGroupKey)
            {
                return parent;
            }
        }

        return null;
    }

    /// <summary>
    /// PageTitle is preferred over Header. A null header gives an empty string, so crumb text is
    /// never null.
    /// </summary>
    private static string HeaderText(SideNavigationTabItem item)
    {
        return string.IsNullOrEmpty(item.PageTitle)
            ? item.Header?.ToString() ?? string.Empty
            : item.PageTitle;
    }

    /// <summary>
    /// Commands are compared only by whether one is present, because each BuildBreadcrumb call
    /// creates new RelayCommand objects; two builds of the same state therefore compare equal. Two
    /// null lists are equal, and a single null list is not.
    /// </summary>
    private static bool BreadcrumbEquals(List<BreadcrumbItem> left, List<BreadcrumbItem> right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null || left.Count != right.Count)
        {
            return false;
        }

        for (int i = 0; i < left.Count; i++)
        {
            if (left[i].Text != right[i].Text
                || left[i].IsCurrent != right[i].IsCurrent
                || (left[i].Command == null) != (right[i].Command == null))
            {
                return false;
            }
        }

        return true;
    }

    #endregion

    #region Clone

    /// <summary>
    /// Starts cloning.
    /// </summary>
    public void StartClone(TargetSourceLinkageList targetSourceLinkageList, ulong sizeOfSourceDisks,
        List<MelsaRa.DiskImage.Contracts.Engine.EngineCloneMapping> mappings, int confirmedPairs)
    {
        // A running operation blocks the start. Outside direct mode, the service path receives the
        // engine mappings and the pair count, and the linkage list is used only below.
        if (BlockIfOperationRunning()) return;

        if (!App.Engine.IsDirectMode)
        {
            StartCloneViaServiceAsync(mappings, sizeOfSourceDisks, confirmedPairs);
            return;
        }

        // A new progress window replaces the finished one. _progress and _progressControl are set
        // before the engine starts so that PrepareDirectCloneProcess can reach the control.
        CloseFinishedProgress();

        OperationProgressView progressWindow = new OperationProgressView { SupportsDetach = false };
        string titleText = global::MelsaRa.DiskImage.Resources.Properties.Resources.SelectDrivesForCloningControl_Title;
        progressWindow.ShowChrome();

        _progress = progressWindow;
        _progressControl = progressWindow.ProgressControl;
        _progressControl.StatusUpdated += delegate(object _, MelsaRa.DiskImage.Contracts.Engine.OperationStatus status)
        {
            UpdateOperationBand(status);
            progressWindow.UpdateTaskbarProgress(status);
        };
        OpenProgress(progressWindow, bringToForeground: true);
        ShowOperationBand(titleText);

        // Clears the clone wizard and the workflow state before the engine runs, while the
        // progress window shows the operation.
        CreateCloneFinished(false);

        HookExternalAbort();

        DiskImageControlParameters parameters = new DiskImageControlParameters
        {
            DiskImageEAL = App.DiskImageEAL,
            UpdateStats = UpdateStats,
            PrepareCloneProcess = PrepareDirectCloneProcess,
            FinishProcess = FinishProcess
        };
        // The engine calls back into UpdateStats, PrepareDirectCloneProcess and FinishProcess.
        SharedGlobals.DiskImageControl.StartClone(parameters, targetSourceLinkageList, sizeOfSourceDisks);
    }

    private void PrepareDirectCloneProcess(ulong sizeOfSourceDisks)
    {
        // Dispatcher.Invoke is synchronous, so the engine's thread waits until InitClone has run
        // on the UI thread.
        Dispatcher.Invoke(() => { _progressControl?.InitClone(sizeOfSourceDisks); });
    }

    /// <summary>
    /// This path prepares the wizard control through PrepareClone, not the progress control used in
    /// direct mode.
    /// </summary>
    public void PrepareCloneProcess(ulong sizeOfSourceDisks)
    {
        PrepareClone(sizeOfSourceDisks);
    }

    /// <summary>
    /// Creates the <c>UserControl CreateCloneControl</c>.
    /// Use this control to start cloning from one existing empty drive to another.
    /// </summary>
    private void CreateNewClone()
    {
        // The wait cursor stays up until the using block ends. The workflow is marked as CloneDisk
        // at its Initial step, and the control is hosted in the Backup tab during a backup tab
        // action or in the main content otherwise.
        using (new WaitCursor())
        {
            CreateCloneControl = new CreateCloneControl
            {
                StartCloneCallback = StartClone,
                BlockIfOperationRunningCallback = BlockIfOperationRunning,
                MovePreviousCallback = CreateCloneCancelled,
                FinishedCallback = CreateCloneFinished,
                SetTitleCallback = SetTitle
            };
            CreateCloneControl.Init();
            _shellState.CurrentWorkflow = AppWorkflow.CloneDisk;
            _shellState.CurrentSection = AppSection.Clone;
            _shellState.CurrentStep = WorkflowStep.Initial;
            if (_isBackupTabAction)
            {
                BackupTabContentControl.Content = CreateCloneControl;
            }
            else
            {
                SetMainContent(CreateCloneControl);
            }
        }
    }

    /// <summary>
    /// A cancel goes through Cancel. A finish runs cleanup only while CreateCloneControl is set, so
    /// a second call, for example after StartClone already finished it, does nothing.
    /// </summary>
    private void CreateCloneFinished(bool cancelled)
    {
        if (cancelled)
        {
            Cancel();
            return;
        }

        if (CreateCloneControl != null)
        {
            CleanupAfterClone();
        }
    }

    private void CreateCloneCancelled()
    {
        CleanupAfterClone();
    }

    /// <summary>
    /// The workflow state is cleared first. The content is then restored in one of three ways: a
    /// clone-migrate child clears its content, drops the backup tab action and selects the
    /// CloneMigrate overview; a backup tab action resets the Backup tab; anything else resets the
    /// main content without returning to Start.
    /// </summary>
    private void CleanupAfterClone()
    {
        CreateCloneControl = null;
        _shellState.CurrentWorkflow = AppWorkflow.None;
        _shellState.CurrentStep = WorkflowStep.None;
        if (IsCloneMigrateChildSelected())
        {
            _cloneMigrateTabControl?.SetContent(null);
            _isBackupTabAction = false;
            TabItem_CloneMigrate.IsSelected = true;
        }
        else if (_isBackupTabAction)
        {
            ResetBackupTabContent();
        }
        else
        {
            ResetMainContent(returnToStart: false);
        }
    }

    /// <summary>
    /// The null check runs on the UI thread, so a control cleared by CleanupAfterClone in the
    /// meantime is simply skipped.
    /// </summary>
    public void PrepareClone(ulong sizeOfSourceDisks)
    {
        Dispatcher.Invoke(delegate
        {
            if (CreateCloneControl != null)
            {
                CreateCloneControl.PrepareClone(sizeOfSourceDisks);
            }
        });
    }

    #endregion

    #region General

    private void CloseMainWindow(bool forceClose = false)
    {
        // ForceClose is set before Close so that the closing logic can read it.
        ForceClose = forceClose;
        Close();
    }

    /// <summary>
    /// Shuts down the computer.
    /// </summary>
    public static void Shutdown()
    {
        App.RequestPowerAction(restart: false);
    }

    /// <summary>
    /// Restarts the computer.
    /// </summary>
    public static void Restart()
    {
        App.RequestPowerAction(restart: true);
    }

    /// <param name="cancelEventArgs">
    /// A <see cref="CancelEventArgs"/> that contains the event data.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="cancelEventArgs"/> is <c>null</c>.</exception>
    protected override void OnClosing(CancelEventArgs cancelEventArgs)
    {
        if (cancelEventArgs == null)
        {
            throw new ArgumentNullException("cancelEventArgs");
        }

        // _isClosing is true while the Closing handlers in base.OnClosing run.
        _isClosing = true;
        try
        {
            base.OnClosing(cancelEventArgs);
        } finally
        {
            // If the user cancelled closing, allow further status updates
            // (e.g. when a backup/restore continues running in the background).
            _isClosing = !cancelEventArgs.Cancel;
        }
    }

    #endregion

    #region Set Main Contents to UserControl

    private void SetMainContent(UserControl userControl)
    {
        // Only the Start tab's host is changed; other tabs keep their own content hosts.
        MainContentControl.Content = userControl;
    }

    #endregion

    #region Stats

    public void UpdateStats(ProgressEnum progressEnum = ProgressEnum.Initializing)
    {
        // BeginInvoke queues the update without blocking, so engine threads can call this method.
        Dispatcher.BeginInvoke(() =>
        {
            ActionStatus status = new ActionStatus(progressEnum);
            SendStatusUpdate(status);
        });
    }

    /// <summary>
    /// Sets the title on the active content host and then rebuilds the breadcrumb, because the
    /// completed and configured step labels can depend on titles.
    /// </summary>
    public void SetTitle(string title, string explanation, bool showTools)
    {
        TabItemContentControl tabItemContentControl = GetActiveTabItemContentControl();
        if (tabItemContentControl != null)
        {
            tabItemContentControl.Title = title;
            tabItemContentControl.Description = explanation;
        }
        UpdateBreadcrumb();
    }

    /// <summary>True when a section that shows the backup-information status bar is active.</summary>
    private bool IsBackupInfoTabActive()
    {
        return TabItem_RestoreBackups.IsSelected || TabItem_RestoreFullSystem.IsSelected
            || TabItem_RestoreDrivesPartitions.IsSelected
            || TabItem_RestoreFiles.IsSelected || TabItem_Tasks.IsSelected;
    }

    public void UpdateBackupStats(string text, string selected = null)
    {
        // Ignored unless a restore list or Tasks is selected. An empty selection text clears
        // SelectedText; otherwise the text is formatted into the Selected template.
        if (!IsBackupInfoTabActive())
        {
            return;
        }

        TabItemContentControl tabItemContentControl = GetActiveTabItemContentControl();
        if (tabItemContentControl == null)
        {
            return;
        }

        tabItemContentControl.StatusText = text;
        tabItemContentControl.SelectedText = string.IsNullOrEmpty(selected)
            ? null
            : string.Format(global::MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetControl_Selected_Template, selected);
        tabItemContentControl.ShowStatus = true;
    }

    public void UpdateReportStats(string text)
    {
        // Reports shows only a status line, so any selection text is cleared.
        if (!TabItem_Reports.IsSelected)
        {
            return;
        }

        TabItemContentControl tabItemContentControl = GetActiveTabItemContentControl();
        if (tabItemContentControl == null)
        {
            return;
        }

        tabItemContentControl.StatusText = text;
        tabItemContentControl.SelectedText = null;
        tabItemContentControl.ShowStatus = true;
    }

    public void HideBackupStats()
    {
        // Works on whichever tab is active, with no check on the tab kind.
        TabItemContentControl tabItemContentControl = GetActiveTabItemContentControl();
        if (tabItemContentControl != null)
        {
            tabItemContentControl.ShowStatus = false;
        }
    }

    public void SetToolbarActions(FrameworkElement actions)
    {
        // Toolbar actions are accepted only on the backup-information tabs and Reports.
        if (!IsBackupInfoTabActive() && !TabItem_Reports.IsSelected)
        {
            return;
        }

        TabItemContentControl tabItemContentControl = GetActiveTabItemContentControl();
        if (tabItemContentControl != null)
        {
            tabItemContentControl.ToolbarActions = actions;
        }
    }

    private TabItemContentControl GetActiveTabItemContentControl()
    {
        // Checks the tabs in a fixed order and returns the first selected one's host. When no tab
        // matches, it falls back to MainContentControl.
        if (TabItem_Start.IsSelected)
        {
            return MainContentControl;
        }

        if (TabItem_Backup.IsSelected)
        {
            return BackupTabContentControl;
        }

        if (TabItem_BackupEntirePC.IsSelected)
        {
            return EntirePcBackupContentControl;
        }

        if (TabItem_BackupDrivesPartitions.IsSelected)
        {
            return DrivePartitionBackupContentControl;
        }

        if (TabItem_BackupFiles.IsSelected)
        {
            return FileBackupContentControl;
        }

        if (TabItem_BackupDestinations.IsSelected)
        {
            return BackupDestinationsContentControl;
        }

        if (TabItem_Restore.IsSelected)
        {
            return RestoreContentControl;
        }

        if (TabItem_RestoreBackups.IsSelected)
        {
            return RestoreBackupsContentControl;
        }

        if (TabItem_RestoreFullSystem.IsSelected)
        {
            return FullSystemRestoreContentControl;
        }

        if (TabItem_RestoreDrivesPartitions.IsSelected)
        {
            return DrivePartitionRestoreContentControl;
        }

        if (TabItem_RestoreFiles.IsSelected)
        {
            return FileRestoreContentControl;
        }

        if (TabItem_CloneMigrate.IsSelected)
        {
            return CloneMigrateOverviewContentControl;
        }

        if (TabItem_Clone.IsSelected)
        {
            return CloneMigrateContentControl;
        }

        if (TabItem_Tasks.IsSelected)
        {
            return TasksContentControl;
        }

        if (TabItem_Reports.IsSelected)
        {
            return ReportsContentControl;
        }

        if (TabItem_Recovery.IsSelected)
        {
            return RecoveryOverviewContentControl;
        }

        if (TabItem_Tools.IsSelected)
        {
            return ToolsContentControl;
        }

        return MainContentControl;
    }

    #endregion

    #region Backup Progress

    public void BackupsChanged()
    {
        // Posts a status update and then refreshes every view that has already been created. Views
        // that are still null are skipped. The lists use Refresh(true, false), unlike the
        // Refresh(false, true) used when returning to a list.
        UpdateStats();

        DashboardControl?.Refresh(true, false);

        if (_backupsOverviewView != null)
        {
            _backupsOverviewView.RefreshCards();
        }

        if (_restoreSectionOverview != null)
        {
            _restoreSectionOverview.RefreshCards();
        }

        if (_restoreOverviewControl != null)
        {
            _restoreOverviewControl.Refresh(true, false);
        }

        if (_restoreFullSystemControl != null)
        {
            _restoreFullSystemControl.Refresh(true, false);
        }

        if (_restoreDrivesPartitionsControl != null)
        {
            _restoreDrivesPartitionsControl.Refresh(true, false);
        }

        if (_restoreFilesControl != null)
        {
            _restoreFilesControl.Refresh(true, false);
        }

        if (TasksControl != null)
        {
            TasksControl.Refresh(true, false);
        }

        if (_reportsControl != null)
        {
            _reportsControl.Refresh();
        }
    }

    public void NavigateToDashboardFromProgress()
    {
        // Runs synchronously on the UI thread. The workflow is completed with the Dashboard
        // section before the main content is reset and Start is selected.
        Dispatcher.Invoke(delegate
        {
            CompleteCurrentWorkflow(AppSection.Dashboard);
            ResetMainContent(returnToStart: true);
            TabItem_Start.IsSelected = true;
        });
    }

    private void ClearWizardTabState()
    {
        // Clears every reference to the active wizard tab and restore controls.
        _activeWizardTab = null;
        _activeRestoreContentControl = null;
        _activeRestoreManageControl = null;
        _activeRestoreReturnToPage = null;
    }

    #endregion
}

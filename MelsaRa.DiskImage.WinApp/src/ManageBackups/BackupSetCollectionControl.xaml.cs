/*
 * Hosts the backup set list and chooses whether the list, a Full System restore hero card, or a
 * no-backups placeholder is visible. Refresh builds a new view model over the global backup set
 * collection and wires the list's callbacks to forward to BackupSetSelectedCallback. It then
 * recomputes the placeholders and starts a background accessibility check, which repaints again
 * only if the collection reports a change. Import and create requests, from the card list or the
 * hero's buttons, go through ImportBackup and CreateBackup and are reported to the owner via
 * BackupSetSelectedCallback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Restore.Controls.BackupSets;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups
{
    public partial class BackupSetCollectionControl : UserControl
    {
        /// <summary>
        /// Receives the list's events unchanged, plus Manage with the imported set after a single
        /// import and Backup with a null payload for create.
        /// </summary>
        public Action<BackupSetEventEnum, object> BackupSetSelectedCallback;
        public Action UpdateTitleAndExplanationCallback;
        private BackupTabViewMode _viewMode;

        /// <summary>
        /// Guards against overlapping repaint passes (e.g. rapid reactivation events).
        /// </summary>
        private bool _reconcileInFlight;

        public BackupTabViewMode ViewMode
        {
            get => _viewMode;
            // Only pushed to the list control; the hero reads ViewMode too but is re-evaluated
            // only on the next Refresh.
            set
            {
                _viewMode = value;
                if (BackupListControl != null)
                    BackupListControl.TabViewMode = value;
            }
        }

        /// <summary>
        /// Copied to the list control only in InitBackupListControl, so a change takes effect on
        /// the next Refresh.
        /// </summary>
        public RestoreNavigationContext NavigationContext { get; set; }

        public BackupSetCollectionControl()
        {
            InitializeComponent();
            // Hooked once here; if the list or its BackupSetsView is null at construction,
            // card-list import/create requests are never subscribed.
            HookCardListEvents();
        }
        private void HookCardListEvents()
        {
            var backupSetsView = this.BackupListControl?.BackupSetsView;
            if (backupSetsView == null) 
                return;
            backupSetsView.ImportBackupRequested += ImportBackup;
            backupSetsView.CreateBackupRequested += CreateBackup;
        }

        public void Init()
        {
            Refresh();
        }
        public void RefreshHeaderStatus()
        {
            BackupListControl?.RefreshHeaderStatus();
        }

        void UpdateButtons()
        {
            UpdateTitleAndExplanationCallback?.Invoke();
        }

        public void ResetHeatmapSelection()
        {
            BackupListControl.ResetHeatmapSelection();
        }

        void NoItemsFoundCallback(bool value)
        {
            // The flag is ignored; any report only refreshes the owner's title and explanation.
            UpdateTitleAndExplanationCallback?.Invoke();
        }

        /// <summary>
        /// Rebuilds the list and the placeholder states from the current backup set list.
        /// Call after the list may have changed (startup, creation, import, deletion).
        /// </summary>
        public void Refresh()
        {
            InitBackupListControl();
            UpdatePlaceholder();
            // Not awaited: Refresh returns after painting the current state, and failures are
            // logged inside the reconcile method.
            _ = ReconcileAccessibilityAsync();
        }

        /// <summary>
        /// Checks destination accessibility again in the background. If anything changed, the
        /// list and the placeholders are repainted.
        /// </summary>
        private async System.Threading.Tasks.Task ReconcileAccessibilityAsync()
        {
            // Skips when a pass is already running or no collection exists, so a Refresh during a
            // running pass gets no second check.
            if (_reconcileInFlight || SharedConfig.GlobalSettings?.BackupSets is not { } collection)
                return;

            _reconcileInFlight = true;
            try
            {
                // Repaints only when RefreshAccessibilityAsync reports a change; otherwise the
                // painting from Refresh stands.
                if (await collection.RefreshAccessibilityAsync())
                {
                    InitBackupListControl();
                    UpdatePlaceholder();
                }
            }
            catch (Exception ex)
            {
                // Never let a background repaint failure escape as a crash.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error($"Accessibility reconciliation/repaint failed: {ex.Message}");
            }
            finally
            {
                // Cleared in finally so a failed pass does not block later checks.
                _reconcileInFlight = false;
            }
        }

        void InitBackupListControl()
        {
            // A new view model replaces the list's DataContext on every call.
            var viewModel = new BackupSetCollectionViewModel(SharedConfig.GlobalSettings.BackupSets);
            BackupListControl.DataContext = viewModel;

            BackupListControl.NavigationContext = NavigationContext;
            // The delegates read BackupSetSelectedCallback when invoked, so the owner may assign
            // it after Refresh.
            BackupListControl.RestoreFromHeatmapCallback = (BackupSetEventEnum eventType, object obj) => { BackupSetSelectedCallback?.Invoke(eventType, obj); };
            BackupListControl.RunBackupAgainCallback = (BackupSetEventEnum eventType, object obj) => { BackupSetSelectedCallback?.Invoke(eventType, obj); };
            BackupListControl.ViewDetailsCallback = (BackupSetEventEnum eventType, object obj) => { BackupSetSelectedCallback?.Invoke(eventType, obj); };

            BackupListControl.UpdateDataContext();
            // Both callbacks passed here end in UpdateTitleAndExplanationCallback.
            BackupListControl.Init(UpdateButtons, NoItemsFoundCallback);
        }

        /// <summary>
        /// <c>true</c> when at least one backup set is registered.
        /// </summary>
        public bool AreBackupsAvailable =>
            SharedConfig.GlobalSettings.BackupSets?.Count > 0;

        /// <summary>
        /// Applies the task-type facet (batch tasks only) hosted in the Restore toolbar.
        /// </summary>
        public void SetTaskTypeFilter(TaskTypeFilter filter)
        {
            BackupListControl.SetTaskTypeFilter(filter);
        }

        private void UpdatePlaceholder()
        {
            // Full-system hero first, so the rule that at most one placeholder renders holds.
            var heroShown = UpdateFullSystemHero();
            // Hero replacing list: both list and placeholder collapsed. Backups and no hero
            // takeover: list visible (possibly under the ready hero). No backups, no hero: only
            // NoBackupsAvailable shows.
            BackupListControl.Visibility = AreBackupsAvailable && !heroShown
                ? Visibility.Visible : Visibility.Collapsed;

            NoBackupsAvailable.Visibility = AreBackupsAvailable || heroShown
                ? Visibility.Collapsed : Visibility.Visible;

            // Runs after the visibilities are set so the owner's title reflects them.
            UpdateButtons();
        }

        /// <summary>
        /// Restore-only hero for the Full System target. It is shown whenever the Full System
        /// target is active and the tab is not in task view. Returns <c>true</c> when the hero
        /// takes the place of the list.
        /// </summary>
        private bool UpdateFullSystemHero()
        {
            // Outside the Full System context or in task view the hero is hidden and never
            // replaces the list.
            if (NavigationContext != RestoreNavigationContext.FullSystem ||
                ViewMode == BackupTabViewMode.Tasks)
            {
                FullSystemHero.Visibility = Visibility.Collapsed;
                return false;
            }

            var hasBackups = AreBackupsAvailable;
            // True only when backups exist and the list's view model reports IsEmpty == false; a
            // null view or view model counts as false. Example: 3 sets and a non-empty view model
            // give the ready card; 0 sets give the Weak/Warning card.
            var filteredResultsEmpty = hasBackups && BackupListControl.BackupSetsView?.ViewModel?.IsEmpty == false;
            // In either of these modes the recovery action is left out of the ready card.
            var backupReady = SharedConfig.IsFortressMode || SharedConfig.IsBlueCon;
            var main = MainWindow.Instance;
            var description = Dashboard.PageDescriptions.ForFullSystemRestore();

            var card = new ProtectionStatusCardViewModel
            {
                SymbolToolTip = MelsaRa.DiskImage.Resources.Properties.Resources.RestoreHero_Symbol_ToolTip
            };
            var actions = new List<StatusCardActionViewModel>(3);
            var clearFilters = new StatusCardActionViewModel
            {
                Text = MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_Refresh,
                Command = new RelayCommand(_ => Refresh())
            };

            if (!filteredResultsEmpty)
            {
                // Backups registered but none listed give Partial/Information; no backups at all
                // give Weak/Warning.
                card.Health = hasBackups ? ProtectionHealth.Partial : ProtectionHealth.Weak;
                card.Symbol = hasBackups ? StatusCardSymbol.Information : StatusCardSymbol.Warning;
                card.Headline = MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_EmptyState_PC_Title;
                card.BodyText = $"{MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_EmptyState_PC_Text} {description}";
                card.PrimaryActionText = MelsaRa.DiskImage.Resources.Properties.Resources.Button_ImportBackup;
                card.PrimaryCommand = new RelayCommand(_ => ImportBackup());
                actions.Add(new StatusCardActionViewModel
                {
                    Text = MelsaRa.DiskImage.Resources.Properties.Resources.ActionsControl_BackupPC,
                    Command = new RelayCommand(_ => CreateBackup())
                });
            }
            else
            {
                card.Health = ProtectionHealth.Complete;
                card.Symbol = StatusCardSymbol.Ok;
                card.Headline = MelsaRa.DiskImage.Resources.Properties.Resources.FullSystemHero_Headline_Ready;
                card.BodyText = description;
                // Recovery action needs a main window; it offers restart into recovery when
                // possible, otherwise preparing recovery.
                if (!backupReady && main != null)
                {
                    actions.Add(main.CanRestartIntoRecovery()
                        ? new StatusCardActionViewModel
                        {
                            Text = MelsaRa.DiskImage.Resources.Properties.Resources.RestartIntoRecovery_Button,
                            Command = new RelayCommand(_ => main.RestartIntoRecovery())
                        }
                        : new StatusCardActionViewModel
                        {
                            Text = MelsaRa.DiskImage.Resources.Properties.Resources.ActionCard_PrepareRecovery_Title,
                            Command = new RelayCommand(_ => main.ActionEventCallback(ActionEventEnum.Recovery))
                        });
                }
            }

            // The refresh action is always appended last, after any create or recovery action.
            actions.Add(clearFilters);
            card.Alternatives = actions;
            FullSystemHero.DataContext = card;
            FullSystemHero.Visibility = Visibility.Visible;
            // True only for the empty-state card, which is the case where the list is hidden.
            return !filteredResultsEmpty;
        }

        private void ImportBackup()
        {
            // Null when there is no main window instance; a null or empty result leaves everything
            // unchanged.
            var imported = MainWindow.Instance?.ImportBackupsWithWizard();
            if (imported == null || imported.Count == 0)
                return;

            Refresh();
            // Only a single import opens Manage for that set; several imports just refresh the
            // list.
            if (imported.Count == 1)
                BackupSetSelectedCallback?.Invoke(BackupSetEventEnum.Manage,
                    new BackupSetViewModel(imported[0]));
        }

        private void CreateBackup()
        {
            BackupSetSelectedCallback?.Invoke(BackupSetEventEnum.Backup, null);
        }
    }
}

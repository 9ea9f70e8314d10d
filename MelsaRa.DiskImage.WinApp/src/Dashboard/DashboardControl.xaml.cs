/*
 * Drives the home page of a WPF backup application. Init wires the navigation callbacks and calls
 * Refresh. Refresh rebuilds a single DashboardViewModel by running the section builders (storage
 * destination, protection status card, action cards, upcoming and recent backup cards, restore
 * candidates, system tools), then starts a background accessibility re-check that repopulates once
 * more if anything changed. The protection card is derived from ProtectionFacts gathered from
 * shared configuration and recovery state, then turned into headline, body, grade rows, primary
 * action and footer by static helpers, several of them internal. The commands built here do not
 * act on their own: they raise DashboardEventCallback, ActionClickEventCallback or the other host
 * callbacks. A second tab hosts ManageBackupSetControl for one backup set, and CurrentStage
 * records which tab is active so that Refresh can restore it.
 */
using MelsaRa.DiskImage.Shared;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    using Properties = MelsaRa.DiskImage.Resources.Properties;

    /// <summary>
    /// Dashboard (home) page: protection status, backup destination, action cards
    /// and backup lists; also hosts the single-backup-set management view.
    /// </summary>
    public partial class DashboardControl : BaseControl
    {
        /// <summary>Event that is called when the left panel should be refreshed.</summary>
        public Action<BackupSetEventEnum, object>? ActionClickEventCallback { get; set; }
        /// <summary>Raised when a backup set tile row is clicked. Parameters are the view-model and whether the click came from the Tasks view.</summary>
        public Action<BackupSetViewModel, bool>? ManageBackupSetRequested { get; set; }
        /// <summary>Raised when the Backup Destination tile's Open button is clicked. The hosting main window switches to the Backup Destinations page.</summary>
        public Action? OpenBackupDestinationsRequested { get; set; }

        /// <summary>
        /// Receives the navigation request of most dashboard commands (create backups, manage
        /// backups, clone, recovery). Every call site uses a null-conditional invoke, so while this
        /// is unset those commands do nothing.
        /// </summary>
        public Action<ActionEventEnum>? DashboardEventCallback
        { get; set; }

        /// <summary>
        /// Switch pages, enable and disable tabs appropriately.
        /// </summary>
        public enum DashboardStage
        {
            /// <summary>
            /// The overview tab, selected through StartTab.
            /// </summary>
            Start,
            /// <summary>
            /// The detail tab, hosting ManageBackupSetControl for the set handed to
            /// ManageOneBackupSet.
            /// </summary>
            ManageOneBackup
        }

        /// <summary>
        /// Tracks which stage/stage the wizard is currently on to help manage navigation.
        /// </summary>
        private DashboardStage? CurrentStage;

        /// <summary>
        /// Last failure verdict written to the log, so an unchanged verdict is not logged again.
        /// </summary>
        private static string? _lastFailureVerdict;

        /// <summary>
        /// True while an accessibility reconciliation walk is running.
        /// </summary>
        private bool _reconcileInFlight;


        /// <summary>
        /// Define behavior for the "Previous" button for the nav buttons at the bottom of the page.
        /// </summary>
        /// <returns></returns>
        public override bool IsPreviousVisible()
        {
            // Previous is shown only on the detail tab. Its callback is MovePrevious, which
            // refreshes back to the start tab.
            return CurrentStage == DashboardStage.ManageOneBackup;
        }

        /// <summary>
        /// Define behavior for the "Next" button for the nav buttons at the bottom of the page.
        /// </summary>
        /// <returns></returns>
        public override bool IsNextVisible()
        {
            // Neither stage has a forward step, so Next stays hidden on both tabs.
            return false;
        }

        // ========== NAVIGATION COMMANDS ==========

        /// <summary>
        /// Gets whether a backup set detail page is currently open.
        /// </summary>
        public bool IsShowingBackupDetail => CurrentStage == DashboardStage.ManageOneBackup;

        /// <summary>
        /// Gets the display name of the currently viewed backup set.
        /// </summary>
        public string? BackupDetailDisplayName =>
            (ManageBackupSetControl.DataContext as BackupSetViewModel)?.DisplayName;

        /// <summary>
        /// Returns to the start page (backup history).
        /// </summary>
        public void ReturnToStart()
        {
            // Takes the same full refresh as the Previous button, so the start tab returns with
            // rebuilt content rather than what was shown before the detail view opened.
            MovePrevious();
        }


        /// <summary>
        /// Created lazily by the first PopulateDashboardView and reused afterwards, so later
        /// refreshes refill the same instance. It is null until Init or Refresh has run, and every
        /// Populate method returns early while it is null.
        /// </summary>
        private DashboardViewModel? _dashboardViewModel;

        /// <summary>
        /// Gets the dashboard view model.
        /// </summary>
        public DashboardViewModel? ViewModel => _dashboardViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="DashboardControl"/> class.
        /// </summary>
        public DashboardControl()
        {
            this.InitializeComponent();

            // The page hosts its own scroll viewer.
            MelsaRa.DiskImage.Shared.Controls.TabItemContentControl
                .SetHostsOwnScrollViewer(this, true);
        }

        /// <summary>
        /// Initializes the control.
        /// </summary>
        public void Init()
        {
            // Both navigation surfaces send Previous through MovePrevious, so leaving the detail
            // view re-renders the dashboard instead of only switching tabs.
            WizardNavigation.MovePreviousCallback = MovePrevious;

            ManageBackupSetControl.MovePreviousCallback = MovePrevious;
            // The detail control reports its title through the title callback this control holds,
            // so the hosting page can show it.
            ManageBackupSetControl.SetTitleCallback = this.SetTitleCallback;

            // First full render: builds every section and selects the Start tab, because
            // returnToStart is true.
            Refresh(false, true);
        }

        /// <summary>
        /// Builds the dashboard view model (once) and fills every section of the home page.
        /// </summary>
        private void PopulateDashboardView()
        {
            // Created only once; every later call refills this instance instead of replacing it.
            if (_dashboardViewModel == null)
                _dashboardViewModel = new DashboardViewModel();

            // The builders read shared configuration or main-window state themselves, and each one
            // replaces or refills its own section of the view model.
            PopulateBackupDestination();
            PopulateProtectionStatus();
            PopulateActionCards();
            PopulateNextScheduledBackups();
            PopulateRestoreBackupSets();
            PopulateSystemTools();

            // Both links hand off to the host through DashboardEventCallback: view-all goes to the
            // drives and partitions list, and view-schedule goes to manage backups.
            _dashboardViewModel.ViewAllBackupsCommand = new RelayCommand(_ =>
                DashboardEventCallback?.Invoke(ActionEventEnum.ViewAllBackupsDrivesPartitions));
            _dashboardViewModel.ViewScheduleCommand = new RelayCommand(_ =>
                DashboardEventCallback?.Invoke(ActionEventEnum.ManageBackups));

            // On the first render the view model is bound only after every section is filled;
            // later renders reassign the same instance.
            DashboardViewControl.DataContext = _dashboardViewModel;
            // Clears the page explanation text, because the home page shows none.
            Explanation = string.Empty;
            // Resets the main window's progress indicator to Ready on every rebuild. This is
            // skipped when no main window instance exists.
            MainWindow.Instance?.UpdateStats(MelsaRa.DiskImage.Shared.Logic.Status.ProgressEnum.Ready);
        }

        /// <summary>
        /// Builds the protection status card from the current protection facts.
        /// </summary>
        private void PopulateProtectionStatus()
        {
            // Guard for calls made before the view model exists, for example from the dismiss or
            // skip handlers.
            if (_dashboardViewModel == null)
                return;

            // Gathers the facts and the backup sets they were computed from in one call, so the
            // card text, its actions and its footer all describe the same collection.
            var facts = EvaluateProtectionFacts(out var backupSets);
            // Logged before the card is built. LogFailureVerdict de-duplicates, so repeated
            // refreshes do not repeat the same log line.
            LogFailureVerdict(facts);

            // Health sets the tile color band and, together with reachability, the quiet style of
            // the primary button: only a healthy state with a reachable destination gets the quiet
            // button.
            var health = HealthFor(facts);
            var vm = new ProtectionStatusCardViewModel
            {
                Health = health,
                Symbol = SymbolFor(facts),
                SymbolToolTip = Properties.Resources.Home_Hero_Grade_ToolTip,
                Headline = BuildHeadline(facts),
                BodyText = BuildBody(facts),
                Rows = BuildHomeLevelRows(facts),
                IsPrimaryActionQuiet = health == ProtectionHealth.Healthy && !facts.DestinationUnreachable
            };

            // The last-backup lead line is added only when the card has no body text. BuildBody
            // returns empty for non-failed states that have accessible, graded backups, and the
            // failure or no-backup states explain themselves in the body instead.
            if (!vm.HasBodyText)
                ApplyLastBackup(vm, backupSets);

            // Primary action, alternatives and footer are filled after construction because their
            // commands are bound to this instance's host callbacks.
            ApplyPrimaryAction(vm, facts, backupSets);
            ApplyAlternatives(vm, facts);
            ApplyMeta(vm, facts, backupSets);

            // The card is assigned to the view model only after every part has been filled.
            _dashboardViewModel.ProtectionStatus = vm;
        }

        /// <summary>
        /// Logs why Home reports the last run as failed, once per distinct verdict,
        /// and logs when the failure is no longer reported.
        /// </summary>
        private static void LogFailureVerdict(ProtectionFacts facts)
        {
            // A null verdict means Home reports no failure. Comparing the verdict with the
            // previous one means only transitions are logged.
            string? verdict = null;

            // A failure is described only when the facts also name the failed set. A failed flag
            // without a set is treated like no failure.
            if (facts.LastRunFailed && facts.FailedSet is { } failedSet)
            {
                // The scheduler status is looked up by the set's schedule ID. When there is no
                // schedule or no status provider, the service fields print as none or blank.
                Guid? scheduleId = failedSet.Schedule?.ID;
                var status = scheduleId.HasValue
                    ? MelsaRa.DiskImage.Shared.Logic.Scheduling.Schedule.StatusProvider?.GetStatus(scheduleId.Value)
                    : null;

                // The newest non-deleted backup file by BackupTime. Files without a time sort as
                // DateTime.MinValue, so they come last.
                var newest = failedSet.BackupFiles?
                    .Where(f => !f.FileDeleted)
                    .OrderByDescending(f => f.BackupTime ?? DateTime.MinValue)
                    .FirstOrDefault();

                // The verdict string is also the de-duplication key. Any change in the failure
                // time, service status, newest file name, size, access state or result produces a
                // new string and therefore a new log line.
                verdict =
                    $"Home reports the last run of '{failedSet.Description}' ({failedSet.ID}) as failed, at {facts.LastFailureTime:yyyy-MM-dd HH:mm:ss}. " +
                    $"Service: result {status?.LastResult.ToString() ?? "none"}, run started {status?.LastRunUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}, in progress {status?.LastRunInProgress}. " +
                    $"Newest version: {newest?.Filename ?? "none"}, time {newest?.BackupTime:yyyy-MM-dd HH:mm:ss}, size {newest?.Size}, " +
                    $"access {newest?.FileAccessibilityStatus}, status {newest?.FileStatus}, run succeeded {newest?.TaskResult?.Success}";
            }

            // An unchanged verdict logs nothing, and this includes null followed by null.
            if (verdict == _lastFailureVerdict)
                return;

            // A new or changed failure logs the full verdict. Going from a failure to none logs a
            // single recovery line. Going from none to none was already returned above.
            if (verdict != null)
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(verdict);
            else if (_lastFailureVerdict != null)
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Home no longer reports a failed run");

            // Static, so the de-duplication is shared by every DashboardControl instance in the
            // process.
            _lastFailureVerdict = verdict;
        }

        /// <summary>
        /// Fills the lead line with the newest known backup, its set and its run timing,
        /// and the lead detail with the next scheduled run.
        /// </summary>
        private static void ApplyLastBackup(ProtectionStatusCardViewModel vm, BackupSetCollection? backupSets)
        {
            // When the presenter returns no line, or there are no sets, the lead fields are left
            // untouched.
            string? lastBackupLine = ProtectionGradePresenter.LastBackupLine(backupSets?.NewestKnownBackupDate);
            if (lastBackupLine == null || backupSets == null)
                return;

            // The set holding the newest known backup date supplies the description and the run
            // timing. Sets without a known date are skipped.
            var newestSet = backupSets
                .Where(set => set.NewestKnownBackupDate.HasValue)
                .OrderByDescending(set => set.NewestKnownBackupDate)
                .FirstOrDefault();

            // The pieces are joined with the resource separator. For example, a date line, a set
            // description and the timing parts become one lead line. A blank description is left
            // out entirely rather than leaving an empty slot.
            var parts = new List<string>(4) { lastBackupLine };
            if (!string.IsNullOrWhiteSpace(newestSet?.Description))
                parts.Add(newestSet!.Description);

            if (newestSet != null)
            {
                // The timing parts come from the set's newest date plus the scheduler status
                // looked up by the set's own ID. A missing status provider passes null.
                parts.AddRange(ProtectionGradePresenter.LastRunTimingParts(
                    newestSet.NewestKnownBackupDate,
                    MelsaRa.DiskImage.Shared.Logic.Scheduling.Schedule.StatusProvider?.GetStatus(newestSet.ID)));
            }

            vm.LeadText = string.Join(Properties.Resources.Home_Hero_Fact_Separator, parts);
            // The detail line shows the next scheduled run across all sets, not only the newest
            // set.
            vm.LeadDetail = BackupSetCollectionViewModel.GetNextRunText(backupSets);
        }


        /// <summary>
        /// Gets the first destination folder configured in user settings (falling
        /// back to the newest backup set's target folder). Best-effort only; this
        /// is UI display code and never throws.
        /// </summary>
        internal static string? GetPrimaryDestinationFolder(BackupSetCollection? backupSets)
        {
            try
            {
                // The first non-empty configured target path wins, in the saved order.
                string? configured = SharedConfig.UserSettings?.BackupSettings?.GetTargetFoldersSave?
                    .Select(tp => tp.Path).FirstOrDefault(p => !string.IsNullOrEmpty(p));

                if (!string.IsNullOrEmpty(configured))
                    return configured;

                // Fallback: the LastBackupFolder of the set with the newest LastBackupDate. Sets
                // with a null date sort after dated ones in a descending order, so they are picked
                // only when no dated set has a folder.
                return backupSets?
                    .Where(bs => !string.IsNullOrEmpty(bs.LastBackupFolder))
                    .OrderByDescending(bs => bs.LastBackupDate)
                    .Select(bs => bs.LastBackupFolder)
                    .FirstOrDefault();
            }
            catch
            {
                // Any exception while reading settings or sets yields null. Callers then treat the
                // destination as unknown, and IsDestinationReachable returns false for it.
                return null;
            }
        }

        /// <summary>
        /// Refreshes the dashboard view, sets the control to the "Start" stage.
        /// </summary>
        public void Refresh(bool refreshBackupsOnly, bool returnToStart)
        {
            // Repopulates every time, including when only backups changed.
            PopulateDashboardView();
            // Fire-and-forget: the walk may finish later and repopulate again. Its exceptions are
            // caught inside, so discarding the task loses no error.
            _ = ReconcileAccessibilityAsync();
            // refreshBackupsOnly leaves the current tab exactly as it is and skips any stage
            // reselection.
            if (refreshBackupsOnly)
                return;

            // returnToStart takes precedence. Otherwise the recorded stage is reapplied, which
            // re-runs Init on the detail control when it is open. While CurrentStage is still
            // null, no tab is selected.
            if (returnToStart)
                SetStage(DashboardStage.Start);
            else
                if (CurrentStage != null)
                    SetStage(CurrentStage.Value);
        }

        /// <summary>
        /// Re-checks the accessibility of the backup sets and refreshes the
        /// dashboard once if anything changed.
        /// </summary>
        /// <remarks>
        /// Overlapping walks are blocked by <see cref="_reconcileInFlight"/>.
        /// </remarks>
        private async Task ReconcileAccessibilityAsync()
        {
            // One walk at a time: a Refresh during an in-flight walk must not
            // start a second one. The overlapping Refresh still repopulates
            // the dashboard synchronously.
            if (_reconcileInFlight)
                return;

            // Reads the real collection even when SimulateNoBackups is set, unlike
            // EvaluateProtectionFacts.
            var backupSets = SharedConfig.GlobalSettings?.BackupSets;
            if (backupSets == null)
                return;

            // The flag is set before the first await and cleared in finally. When the walk starts
            // on the UI thread, the await resumes there, so the PopulateDashboardView after it
            // runs on the UI thread too.
            this._reconcileInFlight = true;
            try
            {
                // Repopulates only when RefreshAccessibilityAsync reports a change.
                // PopulateDashboardView does not start another walk, so this cannot loop.
                if (await backupSets.RefreshAccessibilityAsync())
                    PopulateDashboardView();
            }
            catch (Exception ex)
            {
                // A failed walk is logged only; the dashboard keeps the content it already shows.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error($"Dashboard accessibility reconciliation failed: {ex.Message}");
            }
            finally
            {
                // Cleared in finally, so a walk that throws does not block later refreshes from
                // starting a new one.
                this._reconcileInFlight = false;
            }
        }

        /// <summary>
        /// Called after a backup set is deleted from the Manage page; returns the
        /// wizard to the dashboard start view.
        /// </summary>
        public void ManagedBackupWasDeleted()
        {
            // Only records the stage and selects no tab. A following Refresh with returnToStart
            // false then reapplies Start instead of re-initializing the detail view for a set that
            // was removed.
            CurrentStage = DashboardStage.Start;
        }

        /// <summary>
        /// Re-applies license-restricted tile/pill visuals after a license change.
        /// </summary>
        public void RefreshLicense()
        {
            // Rebuilds the quick actions and, through PopulateQuickActions, the action cards,
            // whose IsTrialRestricted flag reads SharedConfig.IsTrial at build time.
            PopulateQuickActions();
        }

        /// <summary>
        /// Sets the current stage and selects the matching tab.
        /// </summary>
        /// <param name="stage"></param>
        private void SetStage(DashboardStage stage)
        {
            // Recorded first, so that a later Refresh with returnToStart false can restore this
            // stage.
            CurrentStage = stage;

            switch (stage)
            {
                case DashboardStage.Start:
                    // Start selects the overview tab and marks this page as selected.
                    StartTab.IsSelected = true;
                    SetSelected(true);
                    break;

                case DashboardStage.ManageOneBackup:
                    ManageOneBackupSetTab.IsSelected = true;
                    // Init(true) runs each time the detail tab is entered, so the detail control
                    // reloads from the DataContext that ManageOneBackupSet set just before.
                    ManageBackupSetControl.Init(true);
                    ManageBackupSetControl.SetSelected(false);
                    // Makes this control's bottom navigation the globally active instance while
                    // the detail view is showing.
                    MelsaRa.DiskImage.WinApp.UI.Shared.WizardNavigation.ActiveInstance = WizardNavigation;
                    break;
            }
        }

        /// <summary>
        /// Navigates back to the backup history page by refreshing the dashboard
        /// to the start stage.
        /// </summary>
        private void MovePrevious()
        {
            // A full refresh rather than a tab switch, so changes made in the detail view appear
            // on the dashboard.
            Refresh(false, true);
        }



        // ============================================================
        // Home page content: backup status, protection journey,
        // next-step pointers, and the categorized action cards.
        // ============================================================

        /// <summary>
        /// Whether the setup checklist step may be offered.
        /// </summary>
        private static readonly bool SetupChecklistEnabled = true;

        /// <summary>
        /// true when the path string is non-empty and its drive/path root is currently
        /// resolvable. Best-effort only; never throws.
        /// </summary>
        internal static bool IsDestinationReachable(string? backupFolder)
        {
            // Null or empty counts as unreachable, so a missing configuration reads the same as an
            // absent drive.
            if (string.IsNullOrEmpty(backupFolder))
                return false;
            try
            {
                // Only the root is probed. For example, D:\Backups\PC checks D:\, so a missing
                // subfolder on a present drive still counts as reachable. A relative path has an
                // empty root and returns false.
                var root = System.IO.Path.GetPathRoot(backupFolder);
                return !string.IsNullOrEmpty(root) && MelsaRa.DiskImage.Shared.Logic.Support.PathProbe.DirectoryExists(root);
            }
            catch
            {
                // Paths that make GetPathRoot or the probe throw count as unreachable.
                return false;
            }
        }

        /// <summary>
        /// Gathers every fact a dashboard re-render needs into shared protection
        /// facts, handing back the backup sets as well.
        /// </summary>
        internal static ProtectionFacts EvaluateProtectionFacts(
            out MelsaRa.DiskImage.Shared.Logic.Backup.BackupSetCollection? backupSets)
        {
            // SimulateNoBackups makes every fact read as if no backup sets existed.
            backupSets = SharedConfig.SimulateNoBackups
                ? null
                : SharedConfig.GlobalSettings?.BackupSets;

            // The primary destination counts as unreachable when its root cannot be resolved.
            bool destinationUnreachable = !IsDestinationReachable(GetPrimaryDestinationFolder(backupSets));

            // Recovery-state checks are skipped in simulation, which leaves fortress mode and
            // startup media unconfigured.
            var recoveryState = SharedConfig.SimulateNoBackups ? null : new Recovery.Services.RecoveryStateService();
            bool hasFortressMode = recoveryState?.GetFortressModeState().IsConfigured ?? false;
            bool hasStartupMedia = recoveryState?.GetStartupMediaState().IsConfigured ?? false;

            // Defaults to rating the system level when no user settings are loaded.
            bool systemRated = SharedConfig.UserSettings?.RateSystemBackup ?? true;

            // now is passed as null for the evaluator to resolve, and the system-rating preference
            // controls whether the System level is graded.
            return ProtectionFactsEvaluator.Evaluate(
                backupSets,
                hasFortressMode,
                hasStartupMedia,
                destinationUnreachable,
                now: null,
                rateSystem: systemRated);
        }

        /// <summary>
        /// Maps a dismissible concern to the setup-step persistence key used by the
        /// suppression guard and <see cref="SkipSetupStep"/>; null for concerns
        /// with no dismiss affordance (e.g. NotProtected).
        /// </summary>
        private static string? DismissKeyFor(ProtectionConcern concern) => concern switch
        {
            ProtectionConcern.SystemNotCovered => "Recommendation.SystemNotCovered",
            ProtectionConcern.NoFortressMode => "Recommendation.FortressMode",
            ProtectionConcern.NoStartupMedia => "Recommendation.StartupMedia",
            ProtectionConcern.Stale => "Recommendation.Stale",
            _ => null
        };

        /// <summary>
        /// Worst-first concern the user has not dismissed, or NotProtected when
        /// none remain. Walks the already-ordered list and skips dismissed
        /// concerns.
        /// </summary>
        private static ProtectionConcern FirstUndismissedConcern(ProtectionFacts facts)
        {
            // Concerns are taken in the order the facts list them. With no settings loaded,
            // nothing counts as dismissed.
            var settings = SharedConfig.UserSettings;
            foreach (var concern in facts.Concerns)
            {
                var dismissKey = DismissKeyFor(concern);
                // A concern without a dismiss key can never be skipped, so it ends the walk. For
                // example, NotProtected listed first is returned even when later concerns were
                // dismissed.
                if (dismissKey == null || settings?.IsSetupStepSkipped(dismissKey) != true)
                    return concern;
            }
            // Also the result when the concern list is empty or every concern was dismissed.
            return ProtectionConcern.NotProtected;
        }

        /// <summary>
        /// Traffic light for the status-card tile color band.
        /// </summary>
        private static ProtectionHealth HealthFor(ProtectionFacts facts)
        {
            // Thin wrapper so that this control and the shared presenter grade health the same
            // way.
            return MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.HealthFor(facts);
        }

        /// <summary>
        /// Symbol for the status card.
        /// </summary>
        private static MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol SymbolFor(ProtectionFacts facts)
        {
            // The presenter's symbol kind is mapped to the shared control library's symbol enum in
            // two steps.
            var kind = MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.SymbolFor(facts);
            return MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.ToStatusCardSymbol(kind);
        }

        /// <summary>
        /// The word a pill asserts for a grade.
        /// </summary>
        private static string GradeWord(ProtectionGrade grade)
        {
            // The pill word for a grade, shared with the shared presenter so both pages use the
            // same wording.
            return MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.GradeWord(grade);
        }

        /// <summary>
        /// Banner headline from the grade alone.
        /// </summary>
        private static string BuildHeadline(ProtectionFacts facts)
        {
            // The headline depends on the facts only, through the shared presenter.
            return MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.Headline(facts);
        }

        /// <summary>
        /// Secondary detail: the no-backups line, the unavailable line when no
        /// backup is accessible, or the failed-run scope and last good run.
        /// Empty when the banner line is the whole story.
        /// </summary>
        internal static string BuildBody(ProtectionFacts facts)
        {
            // The order of checks matters: having no backup at all is reported before
            // accessibility or grade are looked at.
            if (!facts.HasAnyBackup)
                return Properties.Resources.Home_Hero_Body_NoBackups;

            // Backups exist but none is accessible, and there is no failed run to report instead.
            if (!facts.LastRunFailed && !facts.AnyBackupAccessible)
                return Properties.Resources.Home_Hero_Body_Unavailable;

            // A None grade without a failure reuses the no-backups text.
            if (!facts.LastRunFailed && facts.Overall == ProtectionGrade.None)
                return Properties.Resources.Home_Hero_Body_NoBackups;

            var parts = new List<string>(3);

            if (facts.LastRunFailed)
            {
                // The scope names the failed set and falls back to the last backup set. For
                // example, a whole-computer set yields the entire-PC label.
                string scope = DescribeScope(facts.FailedSet ?? facts.LastBackupSet);
                string destination = HeroBackupTarget.FailedRunDestinationRoot(facts);
                // The specific sentence needs both a scope and a destination root; if either is
                // empty, the generic failure text is used.
                if (!string.IsNullOrEmpty(scope) && !string.IsNullOrEmpty(destination))
                    parts.Add(string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.Home_Hero_Body_Failed_Scope, scope, destination));
                else
                    parts.Add(Properties.Resources.Home_Hero_Body_Failed_Generic);

                // The second sentence gives the newest Data-level backup time as the last good
                // run, or states that there is none.
                parts.Add(facts.DataLevel.NewestBackupTime is DateTime goodRun
                    ? string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.Home_Hero_Body_Failed_LastGood, ScheduleViewModel.DisplayLastRun(goodRun))
                    : Properties.Resources.Home_Hero_Body_Failed_NoGood);

                // The two sentences are joined with a single space.
                return string.Join(" ", parts);
            }

            // Non-failed states with accessible, graded backups return empty, and the caller then
            // shows the last-backup lead line instead.
            return string.Empty;
        }

        /// <summary>
        /// One Data row and, when the system is rated, one System row: the pill
        /// carries the grade word (or Unreachable when the level's destination
        /// is missing); the detail carries recency, scope and cadence. The
        /// missing-coverage hint rides on rows without a backup.
        /// </summary>
        internal static IReadOnlyList<MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel> BuildLevelRows(
            ProtectionFacts facts, bool includeScope = true)
        {
            // With no backups there are no rows, so the card relies on its headline and body.
            if (!facts.HasAnyBackup)
                return Array.Empty<MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel>();

            // The Data row always comes first; the System row follows only when the system is
            // rated.
            var rows = new List<MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel>(2)
            {
                BuildLevelRow(facts.DataLevel, Properties.Resources.Home_Hero_Level_Data,
                    Properties.Resources.Home_Hero_Hint_DataMissing, includeScope)
            };
            if (facts.SystemRated)
            {
                rows.Add(BuildLevelRow(facts.SystemLevel, Properties.Resources.Home_Hero_Level_System,
                    Properties.Resources.Home_Hero_Hint_SystemMissing, includeScope));
            }
            return rows;
        }

        /// <summary>
        /// Three row shapes. No backup gives a None pill plus the missing hint. Unreachable gives a
        /// neutral Unreachable pill with only the newest date. Otherwise the row gets a grade pill
        /// with recency, optional scope and cadence joined by the separator.
        /// </summary>
        private static MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel BuildLevelRow(
            ProtectionLevelFacts level, string label, string missingHint, bool includeScope)
        {
            if (!level.HasBackup)
            {
                return new MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel
                {
                    Label = label,
                    PillText = Properties.Resources.Home_Hero_Grade_None,
                    HintText = missingHint,
                    Tone = ToneFor(ProtectionGrade.None)
                };
            }

            // Recency text of the newest backup at this level, used by both the unreachable shape
            // and the graded shape.
            string newest = ScheduleViewModel.DisplayLastRun(level.NewestBackupTime);

            // Unreachable is checked after HasBackup, so a level without any backup shows None
            // even when its media is missing.
            if (level.Unreachable)
            {
                // The newest backup found at this level sits on missing media:
                // no cadence word, no scope.
                return new MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel
                {
                    Label = label,
                    PillText = Properties.Resources.Home_Hero_Grade_Unreachable,
                    DetailText = string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.Home_Hero_Level_NewestFrom, newest),
                    Tone = MelsaRa.Shared.Lib.UI.Controls.PillTone.Neutral
                };
            }

            var parts = new List<string>(3) { newest };
            // Callers pass includeScope false to leave the scope out. An empty scope adds no
            // piece, so no stray separator appears.
            string scope = includeScope ? DescribeScope(level.NewestSet) : string.Empty;

            if (!string.IsNullOrEmpty(scope))
                parts.Add(scope);

            // For example, the newest date, the entire-PC label and the cadence word join into one
            // detail line.
            parts.Add(MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.CadenceWord(level));
            var tone = ToneFor(level.Grade);

            return new MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel
            {
                Label = label,
                PillText = GradeWord(level.Grade),
                DetailText = string.Join(Properties.Resources.Home_Hero_Fact_Separator, parts),
                Tone = tone
            };
        }

        /// <summary>
        /// Two-step mapping: the grade goes to the presenter tone, then to the shared pill tone.
        /// </summary>
        private static MelsaRa.Shared.Lib.UI.Controls.PillTone ToneFor(ProtectionGrade grade)
        {
            return MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.ToPillTone(
                MelsaRa.DiskImage.Shared.ViewModel.ProtectionGradePresenter.ToneFor(grade));
        }

        /// <summary>
        /// Inline destination line when the newest backup's destination is
        /// missing - <c>Destination: D:\ (Unavailable)</c>. Null when there is no
        /// missing-root line to say.
        /// </summary>
        private static string? UnreachableDestinationText(ProtectionFacts facts)
        {
            // The root of the newest backup's folder, used only when the destination is flagged
            // unreachable. For example, E:\Images gives E:\, and the line becomes label,
            // separator, root, separator and the unavailable text.
            var root = facts.DestinationUnreachable && !string.IsNullOrEmpty(facts.LastBackupFolder)
                ? System.IO.Path.GetPathRoot(facts.LastBackupFolder)
                : null;
            // A folder without a root yields null, so ApplyMeta moves on to its next footer
            // option.
            return string.IsNullOrEmpty(root)
                ? null
                : $"{Properties.Resources.Home_Hero_Fact_Label_Destination}{Properties.Resources.Home_Hero_Fact_Separator}{root}{Properties.Resources.Home_Hero_Fact_Separator}{Properties.Resources.RestoreOverview_Source_Unavailable}";
        }

        /// <summary>
        /// Home's grade rows: Data and, when the system is rated, System.
        /// </summary>
        private static IReadOnlyList<MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel> BuildHomeLevelRows(ProtectionFacts facts)
        {
            // Mirrors BuildLevelRows without any detail text: each row carries only a label, a
            // pill, a tone and possibly a hint.
            if (!facts.HasAnyBackup)
                return Array.Empty<MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel>();

            // Data first; System is added only when the system is rated.
            var result = new List<MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel>(3)
            {
                HomeGradeRow(Properties.Resources.Home_Hero_Level_Data, facts.DataLevel,
                    Properties.Resources.Home_Hero_Hint_DataMissing)
            };

            if (facts.SystemRated)
            {
                result.Add(HomeGradeRow(Properties.Resources.Home_Hero_Level_System, facts.SystemLevel,
                    Properties.Resources.Home_Hero_Hint_SystemMissing));
            }

            return result;
        }

        /// <summary>
        /// Same precedence as BuildLevelRow: a missing backup first, then unreachable, then the
        /// grade.
        /// </summary>
        private static MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel HomeGradeRow(
            string label, ProtectionLevelFacts level, string missingHint)
        {
            if (!level.HasBackup)
                return HomeRow(label, Properties.Resources.Home_Hero_Grade_None,
                    ToneFor(ProtectionGrade.None), missingHint);

            if (level.Unreachable)
                return HomeRow(label, Properties.Resources.Home_Hero_Grade_Unreachable, MelsaRa.Shared.Lib.UI.Controls.PillTone.Neutral);

            return HomeRow(label, GradeWord(level.Grade), ToneFor(level.Grade));
        }

        /// <summary>
        /// The hint defaults to empty, so graded and unreachable rows carry no hint.
        /// </summary>
        private static MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel HomeRow(
            string label, string grade, MelsaRa.Shared.Lib.UI.Controls.PillTone tone, string hint = "")
        {
            return new MelsaRa.Shared.Lib.UI.Controls.StatusCardRowViewModel
            {
                Label = label,
                PillText = grade,
                Tone = tone,
                HintText = hint
            };
        }

        /// <summary>
        /// Readable scope of a set: empty for null, the entire-PC label for a whole-computer set,
        /// and otherwise the view model's DisplaySource, falling back to DisplayName when the
        /// source is blank.
        /// </summary>
        private static string DescribeScope(MelsaRa.DiskImage.Shared.Logic.Backup.BackupSet? set)
        {
            if (set == null)
                return string.Empty;

            if (set.IsBackupScopeComputer)
                return Properties.Resources.Nav_EntirePC;

            var vm = new BackupSetViewModel(set);

            return string.IsNullOrWhiteSpace(vm.DisplaySource)
                ? vm.DisplayName
                : vm.DisplaySource;
        }

        /// <summary>
        /// Produces at most one alternative, the files backup, offered only while no backup exists.
        /// Otherwise the list is empty.
        /// </summary>
        private void ApplyAlternatives(
            ProtectionStatusCardViewModel vm,
            ProtectionFacts facts)
        {
            var alternatives = new List<MelsaRa.Shared.Lib.UI.Controls.StatusCardActionViewModel>(1);

            if (!facts.HasAnyBackup)
            {
                // With no backups yet, a files backup is offered as an alternative.
                alternatives.Add(new MelsaRa.Shared.Lib.UI.Controls.StatusCardActionViewModel
                {
                    Text = Properties.Resources.ActionsControl_BackupFiles,
                    Command = new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.CreateFilesBackup))
                });
            }

            vm.Alternatives = alternatives;
        }

        /// <summary>
        /// Card footer: the failed-run report link, the unreachable destination
        /// line, the run-now line, or at no backups the suggested destination /
        /// choose-a-destination pointer.
        /// </summary>
        private void ApplyMeta(
            ProtectionStatusCardViewModel vm,
            ProtectionFacts facts,
            BackupSetCollection? backupSets)
        {
            // Footer precedence is failed run, then unreachable destination, then the run-now
            // line, then the suggested destination. The first match returns.
            if (facts.LastRunFailed)
            {
                vm.MetaActionText = Properties.Resources.Home_Concern_LastRunFailed_Action;
                // With a known failed set, the link tries the failed-run report and opens that
                // set's detail view when the report does not open. Without a failed set, it goes
                // to manage backups.
                vm.MetaCommand = facts.FailedSet != null
                    ? new RelayCommand(_ =>
                    {
                        if (!Reports.FailedRunReport.TryOpen(facts))
                            ManageOneBackupSet(new BackupSetViewModel(facts.FailedSet!));
                    })
                    : new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.ManageBackups));
                return;
            }

            // Reached only without a failed run. A null here means there is no missing-root line
            // to show.
            string? unreachableText = UnreachableDestinationText(facts);
            if (unreachableText != null)
            {
                vm.MetaText = unreachableText;
                return;
            }

            // The run-now line may still set nothing, and then the footer stays empty.
            if (facts.HasAnyBackup)
            {
                ApplyRunNowMeta(vm, facts, backupSets);
                return;
            }

            // No backups at all: suggest where a first backup could go, or link to the destination
            // chooser.
            ApplySuggestedDestinationMeta(vm, () => OpenBackupDestinationsRequested?.Invoke());
        }

        /// <summary>
        /// Static, with the navigation passed in as a delegate, so it can fill a card without a
        /// control instance.
        /// </summary>
        internal static void ApplySuggestedDestinationMeta(
            ProtectionStatusCardViewModel vm,
            Action openBackupDestinations)
        {
            // Only the root of the suggestion is shown. For example, a suggested F:\Backups reads
            // as F:\.
            string? root = PathRootOrNull(GetSuggestedFirstBackupDestination());

            if (root != null)
            {
                vm.MetaText = string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.Home_Hero_Meta_SuggestedDestination, root);
                return;
            }

            // Nothing to suggest: point to the destination chooser instead.
            vm.MetaText = Properties.Resources.Home_Hero_Meta_NoDestinationOffWindowsDisk;
            // The chooser link is labeled with the destinations dialog title and runs the supplied
            // navigation delegate.
            vm.MetaActionText = Properties.Resources.BackupDestinations_DialogTitle;
            vm.MetaCommand = new RelayCommand(_ => openBackupDestinations());
        }

        /// <summary>
        /// The saved destination to suggest off the Windows disk that is currently
        /// reachable, or null when none is worth suggesting.
        /// </summary>
        private static string? GetSuggestedFirstBackupDestination()
        {
            // Passes the saved target paths to the suggester with IsDestinationReachable as the
            // probe. Without settings the suggester receives null.
            return MelsaRa.DiskImage.Shared.Logic.Info.TargetPath.SuggestDestinationOffWindowsDisk(
                SharedConfig.UserSettings?.BackupSettings?.GetTargetFoldersSave
                    ?.Select(tp => tp.Path),
                IsDestinationReachable);
        }

        /// <summary>
        /// Turns empty roots into null and swallows GetPathRoot exceptions, so a malformed
        /// suggestion leads to the chooser link instead of an exception.
        /// </summary>
        private static string? PathRootOrNull(string? path)
        {
            try
            {
                var root = string.IsNullOrEmpty(path) ? null : Path.GetPathRoot(path);
                return string.IsNullOrEmpty(root) ? null : root;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names the backup set that runs now and its destination root, unless
        /// the destination is unreachable.
        /// </summary>
        internal static void ApplyRunNowMeta(
            ProtectionStatusCardViewModel vm,
            ProtectionFacts facts,
            BackupSetCollection? backupSets)
        {
            // No run-now line while the destination is flagged unreachable.
            if (facts.DestinationUnreachable)
                return;

            // The same pick as ApplyPrimaryAction, so the footer and the primary button name the
            // same set.
            var target = HeroBackupTarget.Pick(backupSets, facts);
            // A set without a description gives no line, because the text names the set.
            if (target == null || string.IsNullOrWhiteSpace(target.Description))
                return;

            // For example, a description Daily with TargetFolder E:\Backup fills the runs-now text
            // with Daily and E:\. An empty or rootless folder gives no line.
            string? root = !string.IsNullOrEmpty(target.TargetFolder)
                ? Path.GetPathRoot(target.TargetFolder)
                : null;
            if (string.IsNullOrEmpty(root))
                return;

            vm.MetaText = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.Home_Hero_Meta_RunsNow, target.Description, root);
        }

        /// <summary>
        /// Persists the dismissal at once and then rebuilds only the protection card. Does nothing
        /// when no user settings are loaded.
        /// </summary>
        private void DismissRecommendation(string dismissKey)
        {
            var settings = SharedConfig.UserSettings;
            if (settings == null)
                return;

            settings.SetSetupStepSkipped(dismissKey);
            settings.Save(false);

            PopulateProtectionStatus();
        }

        /// <summary>
        /// Wires the status card's primary action and its full-backup command
        /// for the hero backup set.
        /// </summary>
        private void ApplyPrimaryAction(
            ProtectionStatusCardViewModel vm,
            ProtectionFacts facts,
            BackupSetCollection? backupSets)
        {
            // The same pick as ApplyRunNowMeta, so the button and the footer refer to the same
            // set.
            var state = HeroBackupTarget.Pick(backupSets, facts);

            // With no eligible set, the button starts a new PC backup and no full-backup command
            // is offered.
            if (state == null)
            {
                vm.PrimaryActionText = Properties.Resources.ActionsControl_BackupPC;
                vm.PrimaryCommand = new RelayCommand(_ =>
                    DashboardEventCallback?.Invoke(ActionEventEnum.CreatePCBackup));
                vm.FullBackupNowCommand = null;
                return;
            }

            var targetVm = new BackupSetViewModel(state);

            // An unreachable destination runs the backup with the task view;
            // otherwise the backup is started in place.
            vm.PrimaryActionText = facts.LastRunFailed
                ? Properties.Resources.Home_Hero_Action_TryAgain
                : Properties.Resources.Dashboard_ProtectionStatus_Action_RunBackupNow;
            // The failure flag changes only the label; the destination flag alone decides which
            // command runs.
            vm.PrimaryCommand = facts.DestinationUnreachable
                ? new RelayCommand(_ => RunBackupAgain(targetVm))
                : new RelayCommand(_ => RunBackupNow(targetVm));
            // A full backup is offered only when the set already has accessible backup files. Like
            // the primary command, it goes through the plan page when the destination is
            // unreachable.
            vm.FullBackupNowCommand = state.BackupFiles?.HasAccessibleBackupFiles() == true
                ? new RelayCommand(_ => RunFullBackupNow(targetVm,
                    viaPlanPage: facts.DestinationUnreachable))
                : null;
        }

        /// <summary>
        /// Builds the protection journey card: backup versions, storage locations
        /// and an offsite copy.
        /// </summary>
        private void PopulateProtectionJourney()
        {
            if (_dashboardViewModel == null)
                return;

            // Same simulation rule as EvaluateProtectionFacts.
            var backupSets = SharedConfig.SimulateNoBackups
                ? null
                : SharedConfig.GlobalSettings?.BackupSets;

            bool destinationReachable = IsDestinationReachable(GetPrimaryDestinationFolder(backupSets));
            var evaluation = ProtectionStatusEvaluator.Evaluate(backupSets, !destinationReachable);

            // Total number of backups across all sets. More than one counts as having versions;
            // for example, two sets with one backup each give 2.
            long totalBackups = backupSets?.Sum(bs => bs.BackupFiles?.CountOfBackups ?? 0L) ?? 0L;
            bool hasVersions = totalBackups > 1;
            bool hasLocations = evaluation.StorageTypes > 1;
            bool hasOffsite = evaluation.OffsiteCopies > 0;

            // Each milestone is complete when its own condition holds, independently of the
            // others.
            var milestones = new ObservableCollection<ProtectionMilestoneViewModel>
            {
                new ProtectionMilestoneViewModel
                {
                    Number = "3",
                    Title = Properties.Resources.Dashboard_Journey_Copies,
                    Description = Properties.Resources.Dashboard_Journey_Copies_Desc,
                    StatusText = hasVersions
                        ? string.Format(Properties.Resources.Dashboard_Journey_BackupVersions, totalBackups)
                        : Properties.Resources.Dashboard_Journey_NotConfigured,
                    IsCompleted = hasVersions
                },
                new ProtectionMilestoneViewModel
                {
                    Number = "2",
                    Title = Properties.Resources.Dashboard_Journey_Locations,
                    Description = Properties.Resources.Dashboard_Journey_Locations_Desc,
                    StatusText = hasLocations
                        ? string.Format(Properties.Resources.Dashboard_Journey_Destinations, evaluation.StorageTypes)
                        : Properties.Resources.Dashboard_Journey_NotConfigured,
                    IsCompleted = hasLocations
                },
                new ProtectionMilestoneViewModel
                {
                    Number = "1",
                    Title = Properties.Resources.Dashboard_Journey_Offsite,
                    Description = Properties.Resources.Dashboard_Journey_Offsite_Desc,
                    StatusText = hasOffsite
                        ? Properties.Resources.Dashboard_Journey_Completed
                        : Properties.Resources.Dashboard_Journey_NotConfigured,
                    IsCompleted = hasOffsite
                }
            };

            var journey = new ProtectionJourneyCardViewModel
            {
                HasOffsiteMilestone = hasOffsite,
                SetupOffsiteCommand = new RelayCommand(_ =>
                    DashboardEventCallback?.Invoke(ActionEventEnum.ManageBackups))
            };

            foreach (var milestone in milestones)
                journey.Milestones.Add(milestone);

            _dashboardViewModel.ProtectionJourney = journey;
        }

        [Obsolete("Home no longer shows a suggestion row. Kept for reference.")]
        private NextStepCardViewModel? BuildNextStep()
        {
            if (SharedConfig.IsFortressMode)
                return null;

            var facts = EvaluateProtectionFacts(out var backupSets);
            return BuildRecommendationStep(facts) ?? BuildSetupStep(facts, backupSets);
        }

        /// <summary>
        /// The Schedule setup step, offered once a first backup exists but no
        /// automatic backups run. Dismisses the checklist once it is complete.
        /// </summary>
        private NextStepCardViewModel? BuildSetupStep(ProtectionFacts facts, BackupSetCollection? backupSets)
        {
            // A static switch; the checklist step is offered only while it is true.
            if (!SetupChecklistEnabled)
                return null;

            bool simulate = SharedConfig.SimulateNoBackups;
            var settings = SharedConfig.UserSettings;
            // A dismissed checklist hides the step, except in simulation, where saved settings are
            // ignored.
            if (!simulate && settings?.SetupChecklistDismissed == true)
                return null;

            var setupState = ProtectionSetupEvaluator.Evaluate(backupSets, facts.HasStartupMedia, facts.HasFortressMode, true);
            // The Schedule step counts as done when the user skipped it, but never in simulation.
            bool scheduleSkipped = !simulate && (settings?.IsSetupStepSkipped("Schedule") ?? false);

            // The checklist is complete when a first backup exists and backups either run
            // automatically or scheduling was skipped. Dismissal is saved once, so later calls
            // return at the earlier check.
            if (setupState.HasFirstBackup && (setupState.HasAutomaticBackups || scheduleSkipped))
            {
                if (!simulate && settings != null && !settings.SetupChecklistDismissed)
                {
                    settings.SetupChecklistDismissed = true;
                    settings.Save(false);
                }
                return null;
            }

            // Before a first backup exists there is nothing to schedule, so no step is shown.
            if (!setupState.HasFirstBackup)
                return null;

            // The action target is decided when clicked: manage backups if any set exists at that
            // moment, otherwise create a PC backup. Skipping persists the Schedule key outside
            // simulation.
            return new NextStepCardViewModel
            {
                Title = Properties.Resources.Dashboard_SetupChecklist_Schedule_Title,
                Description = Properties.Resources.Dashboard_SetupChecklist_Schedule_Desc,
                ActionText = Properties.Resources.Dashboard_SetupChecklist_Schedule_Action,
                ActionCommand = new RelayCommand(_ =>
                    DashboardEventCallback?.Invoke((backupSets?.Count ?? 0) > 0
                        ? ActionEventEnum.ManageBackups
                        : ActionEventEnum.CreatePCBackup)),
                CanSkip = true,
                SkipCommand = new RelayCommand(_ => SkipSetupStep("Schedule", simulate))
            };
        }

        [Obsolete("Retired from Home: a validation chore the user cannot interpret. Kept for reference.")]
        private NextStepCardViewModel BuildVerifyStep(bool simulate)
        {
            return new NextStepCardViewModel
            {
                Title = Properties.Resources.Dashboard_SetupChecklist_Verify_Title,
                Description = Properties.Resources.Dashboard_SetupChecklist_Verify_Desc,
                ActionText = Properties.Resources.Dashboard_SetupChecklist_Verify_Action,
                ActionCommand = new RelayCommand(_ =>
                    DashboardEventCallback?.Invoke(ActionEventEnum.ValidateBackup)),
                CanSkip = true,
                SkipCommand = new RelayCommand(_ => SkipSetupStep("Verify", simulate))
            };
        }

        /// <summary>
        /// The worst undismissed concern as a next-step card, or null when there
        /// is none to show.
        /// </summary>
        private NextStepCardViewModel? BuildRecommendationStep(ProtectionFacts facts)
        {
            // dismissKey belongs to the chosen concern, which decides below whether the card can
            // be skipped.
            var concern = FirstUndismissedConcern(facts);
            string? dismissKey = DismissKeyFor(concern);

            // Startup media has a second skip key besides the one from DismissKeyFor, and either
            // key hides the card.
            if (concern == ProtectionConcern.NoStartupMedia
                && (SharedConfig.UserSettings?.IsSetupStepSkipped("StartupMedia") ?? false))
                return null;

            string title;
            ICommand command;

            switch (concern)
            {
                case ProtectionConcern.SystemNotCovered:
                    title = Properties.Resources.Home_Concern_SystemNotCovered;
                    command = new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.CreatePCBackup));
                    break;

                // The recovery concerns produce a card only when recovery preparation is
                // available. Otherwise they fall to default, and no card is built for this call.
                case ProtectionConcern.NoFortressMode when MainWindow.RecoveryPreparationAvailable:
                    title = Properties.Resources.Home_Concern_NoFortressMode;
                    command = new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.FortressMode));
                    break;

                case ProtectionConcern.NoStartupMedia when MainWindow.RecoveryPreparationAvailable:
                    title = Properties.Resources.Home_Concern_NoStartupMedia;
                    command = new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.StartupMedia));
                    break;

                case ProtectionConcern.Stale:
                    // A missed scheduled run takes priority over the age wording. Otherwise the
                    // day count fills the stale text; for example, 12 days puts 12 into it.
                    title = facts.MissedScheduledRun
                        ? Properties.Resources.Home_Concern_StaleMissedRun
                        : string.Format(CultureInfo.CurrentCulture,
                            Properties.Resources.Home_Concern_StaleAge, facts.DaysSinceLastBackup);
                    command = new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.ManageBackups));
                    break;

                default:
                    return null;
            }

            // Cards are skippable only when the concern has a dismiss key, and skipping persists
            // that key through DismissRecommendation.
            return new NextStepCardViewModel
            {
                Title = title,
                ActionText = ConcernActionTextFor(concern),
                ActionCommand = command,
                IsAttention = true,
                CanSkip = dismissKey != null,
                SkipCommand = dismissKey != null
                    ? new RelayCommand(_ => DismissRecommendation(dismissKey))
                    : null
            };
        }

        /// <summary>
        /// Button text for each concern that can become a card; empty for any other concern.
        /// </summary>
        private static string ConcernActionTextFor(ProtectionConcern concern) => concern switch
        {
            ProtectionConcern.SystemNotCovered => Properties.Resources.Home_Concern_SystemNotCovered_Action,
            ProtectionConcern.NoFortressMode => Properties.Resources.Home_Concern_NoFortressMode_Action,
            ProtectionConcern.NoStartupMedia => Properties.Resources.Home_Concern_NoStartupMedia_Action,
            ProtectionConcern.Stale => Properties.Resources.Home_Concern_Stale_Action,
            _ => string.Empty
        };

        /// <summary>
        /// Simulation never persists a skip, but the protection card is still rebuilt.
        /// </summary>
        private void SkipSetupStep(string stepName, bool simulate)
        {
            if (!simulate && SharedConfig.UserSettings != null)
            {
                SharedConfig.UserSettings.SetSetupStepSkipped(stepName);
                SharedConfig.UserSettings.Save(false);
            }

            PopulateProtectionStatus();
        }

        private void PopulateQuickActions()
        {
            if (_dashboardViewModel == null)
                return;

            // Four tiles in a fixed order: PC, drives and files backups, then start recovery.
            var actions = new ObservableCollection<ActionItemViewModel>();

            actions.Add(new ActionItemViewModel(
                Properties.Resources.ActionsControl_BackupPC,
                Properties.Resources.ActionsControl_BackupPC_Info,
                new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/pc-56.png")),
                new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreatePCBackup))));

            actions.Add(new ActionItemViewModel(
                Properties.Resources.ActionsControl_BackupDrives,
                Properties.Resources.ActionsControl_BackupDrives_Info,
                new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/drive-56.png")),
                new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreateDrivesBackup))));

            actions.Add(new ActionItemViewModel(
                Properties.Resources.ActionsControl_BackupFiles,
                Properties.Resources.ActionsControl_BackupFiles_Info,
                new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/files-56.png")),
                new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreateFilesBackup))));

            // The recovery tile goes through ActionClickEventCallback with RestoreDrives and no
            // payload, unlike the other tiles.
            actions.Add(new ActionItemViewModel(
                Properties.Resources.QuickAction_StartRecovery,
                Properties.Resources.QuickAction_StartRecovery_Info,
                new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/restore-56.png")),
                new RelayCommand(_ => ActionClickEventCallback?.Invoke(BackupSetEventEnum.RestoreDrives, null))));

            var exploreAllCommand = new RelayCommand(_ =>
                DashboardEventCallback?.Invoke(ActionEventEnum.ManageBackups));

            // A new card instance replaces the previous one on each call.
            _dashboardViewModel.QuickActions = new QuickActionsCardViewModel(actions, exploreAllCommand);

            // The action cards are rebuilt as well, so the trial flag is read again.
            PopulateActionCards();
        }

        private void PopulateActionCards()
        {
            if (_dashboardViewModel == null)
                return;

            // The card collections belong to the view model and are cleared and refilled, not
            // replaced, so bindings keep the same collection objects.
            var quickCards = _dashboardViewModel.QuickActionCards;
            quickCards.Clear();
            var secondaryCards = _dashboardViewModel.SecondaryActionCards;
            secondaryCards.Clear();
            // Footer links are cleared and left empty.
            _dashboardViewModel.HomeFooterLinks.Clear();

            // Three quick cards for PC, drives and files backups, each with collapsed benefits and
            // no benefit list.
            quickCards.Add(new ActionCardViewModel
            {
                Icon = ActionIcon("pc-56.png"),
                Title = Properties.Resources.ActionsControl_BackupPC,
                Description = Properties.Resources.ActionsControl_BackupPC_Info,
                CollapseBenefits = true,
                Command = new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreatePCBackup))
            });

            quickCards.Add(new ActionCardViewModel
            {
                Icon = ActionIcon("drive-56.png"),
                Title = Properties.Resources.ActionsControl_BackupDrives,
                Description = Properties.Resources.ActionsControl_BackupDrives_Info,
                CollapseBenefits = true,
                Command = new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreateDrivesBackup))
            });

            quickCards.Add(new ActionCardViewModel
            {
                Icon = ActionIcon("files-56.png"),
                Title = Properties.Resources.ActionsControl_BackupFiles,
                Description = Properties.Resources.ActionsControl_BackupFiles_Info,
                CollapseBenefits = true,
                Command = new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreateFilesBackup))
            });

            // The clone card is marked restricted in trial mode, and its click is routed through
            // TrialGate.RunOrPromptBuy with the clone navigation as its action.
            secondaryCards.Add(new ActionCardViewModel
            {
                Icon = ActionIcon("clone-56.png"),
                Title = Properties.Resources.Nav_CloneMigrate,
                Description = Properties.Resources.Dashboard_SystemTools_CloneDisk_Description,
                Benefits = new[]
                {
                    Properties.Resources.ActionCard_Clone_Benefit1,
                    Properties.Resources.ActionCard_Clone_Benefit2,
                    Properties.Resources.ActionCard_Clone_Benefit3
                },
                IsTrialRestricted = SharedConfig.IsTrial,
                CollapseBenefits = true,
                Command = new RelayCommand(_ =>
                    TrialGate.RunOrPromptBuy(() => DashboardEventCallback?.Invoke(ActionEventEnum.CloneMigrate)))
            });

            // The recovery preparation card appears only when the main window reports recovery
            // preparation as available.
            if (MainWindow.RecoveryPreparationAvailable)
            {
                secondaryCards.Add(new ActionCardViewModel
                {
                    Icon = ActionIcon("boot-medium-56.png"),
                    Title = Properties.Resources.ActionCard_PrepareRecovery_Title,
                    Description = Properties.Resources.RecoveryOverview_Explanation,
                    Benefits = new[]
                    {
                        Properties.Resources.ActionCard_RescueMedia_Benefit1,
                        Properties.Resources.ActionCard_RescueMedia_Benefit2,
                        Properties.Resources.ActionCard_RescueMedia_Benefit3
                    },
                    CollapseBenefits = true,
                    Command = new RelayCommand(_ =>
                        DashboardEventCallback?.Invoke(ActionEventEnum.Recovery))
                });
            }

            // This start-recovery card opens manage backups, whereas the quick-action tile with
            // the same title raises RestoreDrives.
            secondaryCards.Add(new ActionCardViewModel
            {
                Icon = ActionIcon("restore-56.png"),
                Title = Properties.Resources.QuickAction_StartRecovery,
                Description = Properties.Resources.QuickAction_StartRecovery_Info,
                Benefits = new[]
                {
                    Properties.Resources.ActionCard_Recovery_Benefit1,
                    Properties.Resources.ActionCard_Recovery_Benefit2,
                    Properties.Resources.ActionCard_Recovery_Benefit3
                },
                CollapseBenefits = true,
                Command = new RelayCommand(_ =>
                    DashboardEventCallback?.Invoke(ActionEventEnum.ManageBackups))
            });
        }

        /// <summary>
        /// Builds a pack URI into the tiles folder of the shared images assembly; for example,
        /// clone-56.png resolves inside that folder.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage ActionIcon(string artworkPath)
        {
            return new System.Windows.Media.Imaging.BitmapImage(
                new Uri($"pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/{artworkPath}"));
        }

        private void PopulateNextScheduledBackups()
        {
            if (_dashboardViewModel == null)
                return;

            // All three collections are cleared first, so an early return leaves them empty.
            // NextScheduledBackups is not refilled here.
            _dashboardViewModel.UpcomingBackupCards.Clear();
            _dashboardViewModel.RecentBackupCards.Clear();
            _dashboardViewModel.NextScheduledBackups.Clear();

            var backupSets = SharedConfig.GlobalSettings?.BackupSets;
            if (backupSets == null)
            {
                // Change notifications are raised even on the empty path, so bound views update.
                _dashboardViewModel.NotifyUpcomingBackupCardsChanged();
                _dashboardViewModel.NotifyRecentBackupCardsChanged();
                return;
            }

            // Fortress mode shows no upcoming cards. Otherwise it takes up to five planned sets
            // with an enabled schedule and a known next run, soonest first.
            var commonBackups = SharedConfig.IsFortressMode
                ? new List<MelsaRa.DiskImage.Shared.Logic.Backup.BackupSet>()
                : backupSets
                    .Where(bs => bs.HasBackupPlan
                              && bs.Schedule?.TaskEnabled == true
                              && bs.Schedule.NextScheduledRunTime.HasValue)
                    .OrderBy(bs => bs.Schedule.NextScheduledRunTime)
                    .Take(5)
                    .ToList();

            foreach (var set in commonBackups)
            {
                var vm = new BackupSetViewModel(set);
                // Both run commands of an upcoming card go through RunBackupAgain. Details open
                // with isTaskView true.
                var commands = new MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards.BackupSetCardCommands
                {
                    EditScheduleCommand = new RelayCommand(_ => EditSchedule(vm)),
                    RunTaskNowCommand = new RelayCommand(_ => RunBackupAgain(vm)),
                    RunBackupNowCommand = new RelayCommand(_ => RunBackupAgain(vm)),
                    ViewDetailsCommand = new RelayCommand(_ => this.RequestManageBackupSet(vm, true))
                };
                _dashboardViewModel.UpcomingBackupCards.Add(
                    MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards.BackupSetCardViewModel.FromBackupSet(vm, commands));
            }

            // Up to three sets with a completed backup, newest first.
            var currentBackups = backupSets
                .Where(bs => bs.LastBackupDate.HasValue)
                .OrderByDescending(bs => bs.LastBackupDate)
                .Take(3)
                .ToList();

            // Without any completed backup, the upcoming ones stand in.
            if (currentBackups.Count == 0)
                currentBackups = commonBackups.Take(3).ToList();

            // When none has completed, the first three upcoming sets stand in; in fortress mode
            // that list is empty too.
            foreach (var set in currentBackups)
            {
                var vm = new BackupSetViewModel(set);
                // Recent cards have no edit-schedule command, unlike upcoming cards.
                var commands = new MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards.BackupSetCardCommands
                {
                    ViewDetailsCommand = new RelayCommand(_ => RequestManageBackupSet(vm, isTaskView: true)),
                    RunTaskNowCommand = new RelayCommand(_ => RunBackupAgain(vm)),
                    RunBackupNowCommand = new RelayCommand(_ => RunBackupAgain(vm))
                };
                _dashboardViewModel.RecentBackupCards.Add(
                    MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards.BackupSetCardViewModel.FromBackupSet(vm, commands));
            }

            // Notified after the loops so the views see the filled collections.
            _dashboardViewModel.NotifyUpcomingBackupCardsChanged();
            _dashboardViewModel.NotifyRecentBackupCardsChanged();
        }

        /// <summary>
        /// Runs the backup set immediately and navigates to the task log view.
        /// Used for destination-offline retries where the user wants to see progress.
        /// </summary>
        private void RunBackupAgain(BackupSetViewModel backupSetViewModel)
        {
            // RunImmediately is set on the shared BackupSet object itself before the host handles
            // the event.
            backupSetViewModel.BackupSet.RunImmediately = true;
            ActionClickEventCallback?.Invoke(BackupSetEventEnum.Backup, backupSetViewModel.BackupSet);
        }

        /// <summary>
        /// Runs the backup set immediately but stays on the current page.
        /// Used for successful-backup retries where the user just wants a fresh run started.
        /// </summary>
        private void RunBackupNow(BackupSetViewModel backupSetViewModel)
        {
            backupSetViewModel.BackupSet.RunImmediately = true;
            // Differs from RunBackupAgain only in the event value, BackupNow instead of Backup,
            // and the host acts on that value.
            ActionClickEventCallback?.Invoke(BackupSetEventEnum.BackupNow, backupSetViewModel.BackupSet);
        }

        /// <summary>
        /// Runs the backup set immediately for a full (non-incremental) backup.
        /// </summary>
        private void RunFullBackupNow(BackupSetViewModel backupSetViewModel, bool viaPlanPage)
        {
            backupSetViewModel.BackupSet.RunImmediately = true;
            // For example, viaPlanPage true sends FullBackup and false sends FullBackupNow.
            ActionClickEventCallback?.Invoke(
                viaPlanPage ? BackupSetEventEnum.FullBackup : BackupSetEventEnum.FullBackupNow,
                backupSetViewModel.BackupSet);
        }

        private void EditSchedule(BackupSetViewModel vm)
        {
            // The view model and the main window are updated only when the schedule editor returns
            // true.
            if (SchedulingHelper.EditScheduleForTask(vm.BackupSet, nameof(DashboardControl)))
            {
                vm.UpdateSchedule();
                MainWindow.Instance?.BackupsChanged();
            }
        }

        private void RequestManageBackupSet(BackupSetViewModel vm, bool isTaskView)
        {
            // A host handler takes precedence. Without one, the set opens in this control's own
            // detail tab and isTaskView is not used.
            if (ManageBackupSetRequested != null)
            {
                ManageBackupSetRequested(vm, isTaskView);
                return;
            }

            ManageOneBackupSet(vm);
        }

        private void PopulateRecentBackups()
        {
            if (_dashboardViewModel == null)
                return;

            _dashboardViewModel.RecentBackups.Clear();

            var backupSets = SharedConfig.GlobalSettings?.BackupSets;
            if (backupSets == null)
                return;

            // Up to five sets with a completed backup, newest first. Each becomes a list item
            // marked successful, with its size.
            var recentBackups = backupSets
                .Where(bs => bs.LastBackupDate.HasValue)
                .OrderByDescending(bs => bs.LastBackupDate)
                .Take(5)
                .ToList();

            foreach (var set in recentBackups)
            {
                var vm = new BackupSetViewModel(set);
                // A total of 0 or no file list leaves the size text empty.
                var backupSize = set.BackupFiles?.SizeOfBackups ?? 0;

                var item = new ManageBackups.Controls.BackupJobListItemViewModel
                {
                    JobName = vm.DisplayName,
                    LastRunTimeText = ScheduleViewModel.DisplayLastRun(set.LastBackupDate),
                    Status = Properties.Resources.BackupStatus_Successful,
                    StatusBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)),
                    BackupSizeText = backupSize > 0 ? string.Format(Properties.Resources.BackupSize_Format, MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(backupSize, 2, useUiThread: true)) : string.Empty,
                    OpenDetailsCommand = new RelayCommand(_ => ManageOneBackupSet(vm))
                };

                _dashboardViewModel.RecentBackups.Add(item);
            }
        }

        private void PopulateRestoreBackupSets()
        {
            if (_dashboardViewModel == null)
                return;

            _dashboardViewModel.RestoreBackupSets.Clear();

            var backupSets = SharedConfig.GlobalSettings?.BackupSets;
            if (backupSets == null)
                return;

            // Same selection as the recent cards but up to five. Both the restore and the
            // restore-points commands open the detail view.
            var restoreCandidates = backupSets
                .Where(bs => bs.LastBackupDate.HasValue)
                .OrderByDescending(bs => bs.LastBackupDate)
                .Take(5)
                .ToList();

            foreach (var set in restoreCandidates)
            {
                var vm = new BackupSetViewModel(set);
                var commands = new MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards.BackupSetCardCommands
                {
                    RestoreCommand = new RelayCommand(_ => ManageOneBackupSet(vm)),
                    ViewRestorePointsCommand = new RelayCommand(_ => ManageOneBackupSet(vm))
                };
                _dashboardViewModel.RestoreBackupSets.Add(
                    MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards.BackupSetCardViewModel.FromBackupSet(vm, commands));
            }
        }

        private void PopulateBackupDestination()
        {
            if (_dashboardViewModel == null)
                return;

            // The delegate reads OpenBackupDestinationsRequested when clicked, so a handler
            // assigned after the refresh still fires.
            _dashboardViewModel.BackupDestination = BuildBackupDestinationCard(
                () => OpenBackupDestinationsRequested?.Invoke());
        }

        /// <summary>
        /// Builds the Storage summary for the primary destination: how many
        /// backup files live on its drive and how many elsewhere, and how many
        /// backup sets target it.
        /// </summary>
        internal static MelsaRa.DiskImage.Shared.ViewModel.BackupDestinationCardViewModel BuildBackupDestinationCard(
            Action? onNavigate)
        {
            var backupSets = SharedConfig.GlobalSettings?.BackupSets;

            // The configured/primary destination, not the newest set's folder:
            // after switching drives the previous drive's latest set must not
            // make the primary drive read as unused.
            var backupFolder = GetPrimaryDestinationFolder(backupSets);
            // For example, E:\Backups\PC gives E:\. It is null when no folder is known, which
            // skips the counting below.
            string? destinationRoot = string.IsNullOrEmpty(backupFolder)
                ? null
                : Path.GetPathRoot(backupFolder);

            // File counts on and off the primary root, bytes on it, and the number of sets with at
            // least one file on it.
            long localBackupsCount = 0;
            long otherBackupsCount = 0;
            long localBackupsBytes = 0;
            long backupSetsTargetingDestination = 0;

            if (backupSets != null && destinationRoot != null)
            {
                foreach (var set in backupSets)
                {
                    // Sets without a file list contribute nothing.
                    if (set.BackupFiles is not { } files)
                        continue;

                    bool targetsPrimaryDrive = false;

                    foreach (var file in files)
                    {
                        // Only files presumed accessible are counted, in either bucket.
                        if (!file.IsPresumedAccessible)
                            continue;

                        // Roots are compared case-insensitively, so e:\ matches E:\.
                        if (string.Equals(
                                Path.GetPathRoot(file.Filename),
                                destinationRoot,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            localBackupsCount++;
                            // Bytes are summed only for files on the primary root and later feed
                            // UsedByBackupsPercentage.
                            localBackupsBytes += (long)file.Size;
                            targetsPrimaryDrive = true;
                        }
                        else
                        {
                            otherBackupsCount++;
                        }
                    }

                    // A set counts once if any of its files sits on the primary root. For example,
                    // a set with three files on E:\ and one on F:\ adds 1 set, 3 local files and 1
                    // other file.
                    if (targetsPrimaryDrive)
                        backupSetsTargetingDestination++;
                }
            }

            // IsReachable starts true and the space texts start unset; the background check
            // corrects them.
            var cardViewModel = new MelsaRa.DiskImage.Shared.ViewModel.BackupDestinationCardViewModel
            {
                Title = Properties.Resources.Dashboard_BackupDestination_Title,
                // A drive-letter root is the primary text; otherwise the folder,
                // or the not-configured label.
                DestinationName = destinationRoot
                    ?? (!string.IsNullOrEmpty(backupFolder)
                        ? backupFolder
                        : Properties.Resources.BackupDestination_NotConfigured),
                BackupCountText = string.Format(Properties.Resources.BackupDestination_Count, localBackupsCount),
                OtherBackupCountText = otherBackupsCount > 0
                    ? string.Format(Properties.Resources.BackupDestination_OtherCount, otherBackupsCount)
                    : string.Empty,
                OpenText = Properties.Resources.Dashboard_BackupDestination_Action_Open,
                ChangeSettingsText = Properties.Resources.Dashboard_BackupDestination_Action_Change,
                IsReachable = true,
                BackupSetsCountText = backupSetsTargetingDestination.ToString(CultureInfo.CurrentCulture),
                RestorePointsTotalText = localBackupsCount.ToString(CultureInfo.CurrentCulture),
                NavigateCommand = new RelayCommand(_ => onNavigate?.Invoke())
            };

            // Reachability and capacity are filled in the background, and the card is returned at
            // once.
            if (!string.IsNullOrEmpty(backupFolder))
                FillDestinationDetailsAsync(cardViewModel, backupFolder, localBackupsBytes);

            return cardViewModel;
        }

        /// <summary>
        /// Off-thread half of the Storage read: reports reachability (an
        /// unreachable destination must never crash the Home page) and
        /// publishes total/free space and the used percentages on the
        /// captured UI dispatcher.
        /// </summary>
        private static void FillDestinationDetailsAsync(
            MelsaRa.DiskImage.Shared.ViewModel.BackupDestinationCardViewModel destinationVm,
            string backupFolder,
            long backupsBytesInDestination)
        {
            // Captured on the calling thread before Task.Run, because the worker must marshal its
            // results back. It is null outside a running WPF application.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // Reachability and capacity are both probed on a thread-pool thread.
                bool reachable = IsDestinationReachable(backupFolder);

                long totalSize = 0;
                long freeSpace = 0;

                if (reachable)
                {
                    try
                    {
                        var fsProperties = new MelsaRa.Shared.Lib.Support.DriveInfoEx(backupFolder).FSProperties;
                        // Only a positive total is used; otherwise the space fields stay unset.
                        if (fsProperties.HasValue
                            && fsProperties.Value.TotalBytes is long fileSystemTotalBytes
                            && fileSystemTotalBytes > 0)
                        {
                            totalSize = fileSystemTotalBytes;
                            // Unknown free bytes count as 0, which makes the used bar read full.
                            freeSpace = fsProperties.Value.FreeBytes ?? 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Capacity is decorative; an unreadable volume keeps
                        // the reachable flag (the folder exists) with no bar.
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(
                            $"Destination capacity unavailable for '{backupFolder}': {ex.Message}");
                    }
                }

                // A local function, so the same update can run directly or through the dispatcher.
                void publish()
                {
                    destinationVm.IsReachable = reachable;
                    destinationVm.StatusText = reachable ? string.Empty : Properties.Resources.BackupDestination_NotReachable;
                    destinationVm.StatusDetailText = reachable ? string.Empty : Properties.Resources.BackupDestination_NotReachable_Detail;
                    // When the destination is unreachable or its capacity is unknown, only the
                    // status fields change.
                    if (totalSize <= 0)
                        return;

                    destinationVm.TotalSpaceText = string.Format(
                        Properties.Resources.BackupDestination_TotalSpace,
                        MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes((ulong)totalSize, 2, useUiThread: true));
                    destinationVm.FreeSpaceText = string.Format(
                        Properties.Resources.BackupDestination_FreeSpace,
                        MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes((ulong)freeSpace, 2, useUiThread: true));
                    // For example, a total of 1000 GB with 250 GB free gives 75, and 100 GB of
                    // backups gives 10 for the backups share.
                    destinationVm.UsedSpacePercentage = (double)(totalSize - freeSpace) / totalSize * 100;
                    destinationVm.UsedByBackupsPercentage =
                        (double)backupsBytesInDestination / totalSize * 100;
                }

                // Invoke is synchronous, so the worker waits until the UI thread applies the
                // values. Without a dispatcher the values are set on the worker thread.
                if (dispatcher == null)
                    publish();
                else
                    dispatcher.Invoke(publish);
            });
        }

        private void PopulateSystemTools()
        {
            if (_dashboardViewModel == null)
                return;

            // Two tools, rescue media and disk cloning. This clone tool raises CloneDisks
            // directly, without the trial gate used by the clone card.
            var tools = new SystemToolsCardViewModel();

            tools.Tools.Add(new ActionItemViewModel(
                Properties.Resources.Dashboard_SystemTools_RescueMedia_Title,
                Properties.Resources.Dashboard_SystemTools_RescueMedia_Description,
                new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/boot-medium-56.png")),
                new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CreateBootMedium))));

            tools.Tools.Add(new ActionItemViewModel(
                Properties.Resources.Dashboard_SystemTools_CloneDisk_Title,
                Properties.Resources.Dashboard_SystemTools_CloneDisk_Description,
                new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/clone-56.png")),
                new RelayCommand(_ => DashboardEventCallback?.Invoke(ActionEventEnum.CloneDisks))));

            _dashboardViewModel.SystemTools = tools;
        }

        private void BackupSetSelectedCallback(BackupSetEventEnum backupSetEventEnum, object? obj)
        {
            // Manage events carrying a view model open the detail view here, and Manage events
            // carrying anything else are dropped. Every other event passes to
            // ActionClickEventCallback.
            if (backupSetEventEnum == BackupSetEventEnum.Manage)
            {
                if (obj is BackupSetViewModel backupSetViewModel)
                    ManageOneBackupSet(backupSetViewModel);
                return;
            }

            ActionClickEventCallback?.Invoke(backupSetEventEnum, obj!);
        }

        /// <summary>
        /// Navigates to the single-backup-set management view.
        /// </summary>
        /// <param name="backupSetViewModel">View model bound to the backup set.</param>
        /// <param name="selectedBackupFileID">Optional id of a specific backup file to focus.</param>
        public void ManageOneBackupSet(BackupSetViewModel backupSetViewModel, Guid? selectedBackupFileID = null)
        {
            // DataContext, callback and selected file are assigned before SetStage, because
            // SetStage calls Init on the detail control, which then reads them.
            ManageBackupSetControl.DataContext = backupSetViewModel;
            ManageBackupSetControl.ActionClickEventCallback = ActionClickEventCallback;
            // A null value leaves no backup file preselected.
            ManageBackupSetControl.SelectedBackupFileID = selectedBackupFileID;
            SetStage(DashboardStage.ManageOneBackup);
        }


    }
}

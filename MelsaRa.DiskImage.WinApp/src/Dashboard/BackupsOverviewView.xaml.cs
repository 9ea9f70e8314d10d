using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Reports;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Contracts.Retention;
using Properties = MelsaRa.DiskImage.Resources.Properties;
using TabItemContentControl = MelsaRa.DiskImage.Shared.Controls.TabItemContentControl;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

/// <summary>
/// The Back up area of the dashboard: the protection status hero on top and the
/// list of backup tasks beneath it, each row showing how the task is scheduled.
/// The hero is published through <see cref="DashboardViewModel.BackupHero"/>.
/// </summary>
public partial class BackupsOverviewView : UserControl
{
    /// <summary>
    /// The number of per-set rows shown before the list points to the full Task
    /// List for the rest.
    /// </summary>
    private const int TaskRowCount = 5;

    public BackupsOverviewView()
    {
        InitializeComponent();

        // The Back up page is short (hero plus a handful of task rows), so it
        // lays out in full and lets the tab's own scrollviewer handle any
        // overflow instead of growing its own nested scrollbar.
        TabItemContentControl.SetHostsOwnScrollViewer(this, true);
    }

    /// <summary>
    /// Invoked when one of the view's command buttons is clicked, with the
    /// action to perform.
    /// </summary>
    public Action<ActionEventEnum>? ActionEventCallback { get; set; }

    /// <summary>
    /// Invoked when the user asks to see the full list of backup tasks.
    /// </summary>
    public Action? ViewAllTasksCallback { get; set; }

    /// <summary>
    /// Invoked when the user asks to manage one of the backup sets listed on
    /// this view.
    /// </summary>
    public Action<BackupSetViewModel>? ManageBackupSetCallback { get; set; }

    /// <summary>
    /// Invoked when the user asks to run one of the backup sets, with whether
    /// the run may start at once because its destination is reachable.
    /// </summary>
    public Action<BackupSetViewModel, bool>? BackupNowCallback { get; set; }

    /// <summary>
    /// Invoked when the user asks to manage the backup destinations.
    /// </summary>
    public Action? OpenBackupDestinationsCallback { get; set; }

    /// <summary>
    /// Rebuilds the hero and the task list from the current settings.
    /// </summary>
    public void RefreshCards()
    {
        if (DataContext is not DashboardViewModel vm)
            return;

        // Deleted tasks are dropped before anything else, so neither the hero nor the task list
        // counts them; with no settings or no sets the list is empty and the page shows its empty
        // state.
        List<BackupSet> sets = [.. SharedConfig.GlobalSettings?.BackupSets?.Where(bs => !bs.TaskDeleted) ?? []];
        // Only sets with a backup plan feed the hero's plan count; the task list below uses every
        // undeleted set.
        List<BackupSet> plans = [.. sets.Where(bs => bs.HasBackupPlan)];

        // The destination card is built first so the hero can describe it.
        vm.BackupDestination = DashboardControl.BuildBackupDestinationCard(
            () => OpenBackupDestinationsCallback?.Invoke());

        // The hero is built before the task rows, but both read the same snapshot of sets taken
        // above, so one refresh never mixes two different configurations.
        BuildHero(vm, plans, vm.BackupDestination);
        BuildTaskRows(vm, sets);

        // Back up has no recent task cards.
        vm.RecentTaskCards.Clear();
        // The list is cleared and then announced, so a view bound to it drops cards left over from
        // another page.
        vm.NotifyRecentTaskCardsChanged();
    }

    /// <summary>
    /// Builds the protection hero card: the grade's copy, the level facts, the
    /// colours and the primary action.
    /// </summary>
    private void BuildHero(
        DashboardViewModel vm,
        List<BackupSet> plans,
        BackupDestinationCardViewModel destination)
    {
        // The facts and the effective set come from one evaluation, so the headline, the colours
        // and the primary action all describe the same state.
        var facts = DashboardControl.EvaluateProtectionFacts(out var effective);
        var health = ProtectionGradePresenter.HealthFor(facts);

        var card = new ProtectionStatusCardViewModel
        {
            Health = health,
            Symbol = ProtectionGradePresenter.ToStatusCardSymbol(ProtectionGradePresenter.SymbolFor(facts)),
            SymbolToolTip = Properties.Resources.Home_Hero_Grade_ToolTip,
            Headline = ProtectionGradePresenter.Headline(facts),
            BodyText = DashboardControl.BuildBody(facts),
            Rows = DashboardControl.BuildLevelRows(facts, true),
            Facts = facts.HasAnyBackupDefinition
                ? BuildHeroFacts(facts, plans, destination)
                : Array.Empty<StatusCardFactViewModel>()
        };

        // With a backup to run, the primary action runs it; without one it
        // offers to back up the whole PC.
        var target = HeroBackupTarget.Pick(effective, facts);
        // No target means there is nothing to run, so the primary action falls back to creating a
        // whole-PC backup rather than doing nothing.
        if (target is null)
        {
            card.PrimaryActionText = Properties.Resources.ActionsControl_BackupPC;
            card.PrimaryCommand = new RelayCommand(_ =>
                ActionEventCallback?.Invoke(ActionEventEnum.CreatePCBackup));
        }
        else
        {
            // The view model is created once here and captured, so each click passes the same
            // instance to the callback.
            var targetVm = new BackupSetViewModel(target);
            card.PrimaryActionText = facts.LastRunFailed
                ? Properties.Resources.Home_Hero_Action_TryAgain
                : Properties.Resources.Dashboard_ProtectionStatus_Action_RunBackupNow;

            // Captured when the card is built, not when it is clicked: a destination that comes
            // back online later still starts in the waiting mode until the next refresh.
            bool startImmediately = !facts.DestinationUnreachable;
            card.PrimaryCommand = new RelayCommand(_ =>
                BackupNowCallback?.Invoke(targetVm, startImmediately));
        }

        // The alternatives offer a new backup plan and the destinations, or,
        // with no backup defined yet, the drive and file backups.
        var alternatives = new List<StatusCardActionViewModel>(2);
        if (facts.HasAnyBackupDefinition)
        {
            // Creating a new plan is offered only in an installed copy outside WinRE; the
            // destinations action below is offered either way.
            if (SharedConfig.IsInstalledAndNotInWinRE)
            {
                alternatives.Add(new StatusCardActionViewModel
                {
                    Text = Properties.Resources.BackupOverview_Section_Automatic_Action,
                    Command = new RelayCommand(anchor =>
                        NewBackupPlanMenu.Show(anchor as UIElement,
                            scope => ActionEventCallback?.Invoke(CreateActionFor(scope))))
                });
            }

            alternatives.Add(new StatusCardActionViewModel
            {
                Text = Properties.Resources.BackupDestinations_DialogTitle,
                Command = new RelayCommand(_ => OpenBackupDestinationsCallback?.Invoke())
            });
        }
        else
        {
            alternatives.Add(new StatusCardActionViewModel
            {
                Text = Properties.Resources.ActionsControl_BackupDrives,
                Command = new RelayCommand(_ => ActionEventCallback?.Invoke(
                    ActionEventEnum.CreateDrivesBackup))
            });
            alternatives.Add(new StatusCardActionViewModel
            {
                Text = Properties.Resources.ActionsControl_BackupFiles,
                Command = new RelayCommand(_ => ActionEventCallback?.Invoke(
                    ActionEventEnum.CreateFilesBackup))
            });
        }

        // At most two alternatives are added on either branch, matching the list's initial
        // capacity.
        card.Alternatives = alternatives;

        // The bottom line of the hero card. After a failed run it opens the
        // failure report, or the failed set when no report opens, or the task
        // list when no set is known. With no backup yet it suggests a
        // destination, and otherwise it offers to run now.
        if (facts.LastRunFailed)
        {
            // The failed set comes first; the hero's target stands in only when the facts name no
            // failed set, and when both are null the link falls back to the task list.
            var failed = facts.FailedSet ?? target;

            card.MetaActionText = Properties.Resources.Home_Concern_LastRunFailed_Action;
            card.MetaCommand = failed is null
                ? ViewAllTasksCommand()
                : new RelayCommand(_ =>
                {
                    // The report is tried first, and the set is opened only when no report opens,
                    // so the user never gets both.
                    if (!FailedRunReport.TryOpen(facts))
                        ManageBackupSetCallback?.Invoke(new BackupSetViewModel(failed));
                });
        }
        else if (!facts.HasAnyBackup)
        {
            // The suggestion opens the destinations window.
            DashboardControl.ApplySuggestedDestinationMeta(
                card,
                () => OpenBackupDestinationsCallback?.Invoke());
        }
        else
        {
            // Reached only when the last run did not fail and at least one backup exists.
            DashboardControl.ApplyRunNowMeta(card, facts, effective);
        }

        // Assigned last, after every field is set, so bindings see the finished card rather than a
        // half-built one.
        vm.BackupHero = card;
    }

    /// <summary>
    /// The hero's fact line: the destination, how many backup plans exist and
    /// how many of them run automatically, and how many backups exist and how
    /// far back they reach.
    /// </summary>
    private static IReadOnlyList<StatusCardFactViewModel> BuildHeroFacts(
        ProtectionFacts facts,
        List<BackupSet> plans,
        BackupDestinationCardViewModel destination)
    {
        var result = new List<StatusCardFactViewModel>(3);

        // The destination's name and summary; it refreshes whenever the
        // destination card changes.
        if (destination is not null && !string.IsNullOrEmpty(destination.DestinationName))
        {
            var destinationFact = new StatusCardFactViewModel
            {
                Label = Properties.Resources.Home_Hero_Fact_Label_Destination,
                Value = DescribeDestination(destination)
            };

            // Keeps the fact's text current as the destination card later reports its space or
            // reachability. The handler stays on the destination card, so every rebuild of the
            // hero adds one more handler to whichever destination card it is given.
            destination.PropertyChanged += (_, _) =>
                destinationFact.Value = DescribeDestination(destination);

            result.Add(destinationFact);
        }

        // Formats as total plans and automatic ones; with three plans of which two are scheduled,
        // the arguments are 3 and 2.
        if (plans.Count > 0)
        {
            result.Add(new StatusCardFactViewModel
            {
                Label = Properties.Resources.BackupHero_Fact_Plans,
                Value = string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.BackupHero_Fact_Plans_Value,
                    plans.Count,
                    plans.Count(IsAutomatic))
            });
        }

        // With no date for the oldest backup, only the bare count is shown, for example "4"
        // instead of the count with a date.
        if (facts.TotalVersions > 0)
        {
            result.Add(new StatusCardFactViewModel
            {
                Label = Properties.Resources.BackupHero_Fact_Versions,
                Value = facts.OldestBackupTime is { } oldest
                    ? string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.BackupHero_Fact_Versions_Value, facts.TotalVersions,
                        oldest.ToString("d", CultureInfo.CurrentCulture))
                    : facts.TotalVersions.ToString(CultureInfo.CurrentCulture)
            });
        }

        return result;
    }

    /// <summary>
    /// The destination's name, then either its offline status or how large
    /// the drive is and how much space it has right now.
    /// </summary>
    private static string DescribeDestination(BackupDestinationCardViewModel destination)
    {
        var parts = new List<string> { destination.DestinationName };

        // An unreachable destination with no status text falls through to the space figures, so
        // the fact never shows only the name when space figures exist.
        if (!destination.IsReachable && !string.IsNullOrEmpty(destination.StatusText))
        {
            parts.Add(destination.StatusText);
        }
        else
        {
            if (!string.IsNullOrEmpty(destination.TotalSpaceText))
                parts.Add(destination.TotalSpaceText);
            if (!string.IsNullOrEmpty(destination.FreeSpaceText))
                parts.Add(destination.FreeSpaceText);
        }

        // A name alone yields just the name, because the separator appears only between parts.
        return string.Join(Properties.Resources.Home_Hero_Fact_Separator, parts);
    }

    /// <summary>
    /// The flat task list: one row per backup set, the five most recently run,
    /// with a view-all link beneath.
    /// </summary>
    private void BuildTaskRows(DashboardViewModel vm, List<BackupSet> sets)
    {
        vm.BackupPlanSections.Clear();
        vm.BackupTaskRows.Clear();

        vm.BackupPlanSections.Add(new BackupPlanSectionViewModel
        {
            Header = Properties.Resources.RestoreOverview_Sources_Title,
            Rows = [.. ByRecency(sets).Take(TaskRowCount)
                .Select(bs => BuildTaskRow(bs, IsAutomatic(bs)))],
            TotalCount = sets.Count,
            EmptyText = Properties.Resources.Dashboard_RecentBackups_Empty,
            FooterText = Properties.Resources.BackupOverview_AllBackups,
            FooterCommand = ViewAllTasksCommand()
        });

        // The flat row list is rebuilt from the sections so both collections hold the same row
        // instances.
        foreach (var section in vm.BackupPlanSections)
        {
            foreach (var row in section.Rows)
            {
                vm.BackupTaskRows.Add(row);
            }
        }

        vm.NotifyBackupTaskRowsChanged();
    }

    /// <summary>
    /// True when the set runs itself: it has a schedule, and that schedule is
    /// enabled.
    /// </summary>
    private static bool IsAutomatic(BackupSet set) =>
        set.Schedule?.TaskEnabled ?? false;

    /// <summary>
    /// The most recently run sets first; a set that has never run sorts last, so a
    /// backup setup that has not started yet does not take up the list above every
    /// backup that exists.
    /// </summary>
    private static List<BackupSet> ByRecency(IEnumerable<BackupSet> sets) =>
        [.. sets.OrderByDescending(bs => bs.LastBackupDate ?? DateTime.MinValue)];

    /// <summary>
    /// A new command is made per call, so each card or section gets its own instance.
    /// </summary>
    private ICommand ViewAllTasksCommand() =>
        new RelayCommand(_ => ViewAllTasksCallback?.Invoke());

    /// <summary>
    /// Maps a scope picked from the new-backup menu to the same action the Backup
    /// Drives and Backup Files buttons fire, so the two entry points produce one
    /// and the same backup plan.
    /// </summary>
    private static ActionEventEnum CreateActionFor(BackupScope scope) => scope switch
    {
        BackupScope.Drives => ActionEventEnum.CreateDrivesBackup,
        BackupScope.Files => ActionEventEnum.CreateFilesBackup,
        _ => ActionEventEnum.CreatePCBackup
    };

    private BackupTaskRowViewModel BuildTaskRow(BackupSet representative, bool automatic)
    {
        var representativeVm = new BackupSetViewModel(representative);

        // What the task holds today.
        var versions = representative.GetRestorableVersions();
        // Count and size are taken from the same list of versions, so the two figures always
        // agree.
        long count = versions.Count;
        ulong size = BackupSet.SizeOfVersions(versions);

        var lastRun = representative.LastBackupDate;
        bool disconnected = representativeVm.IsStorageDisconnected;

        // Taken before the vanished check below, which may raise Ok to Warning but never lowers a
        // status.
        var status = WorstStatus(representative);

        // A task that has run but has nothing left to restore is never shown as
        // fine: make sure its dot is coloured.
        bool vanished = count == 0 && lastRun is not null;
        // Only an Ok status is raised; an Error stays an Error.
        if (vanished && status == StatusEnum.Ok)
            status = StatusEnum.Warning;

        var parts = new List<string>(6);

        // What the task holds, so the user sees at a glance whether there is
        // anything to restore from it at all, and roughly how much.
        if (count > 0)
        {
            parts.Add(count == 1
                ? Properties.Resources.BackupOverview_Task_Versions_One
                : string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.BackupOverview_Task_Versions, count));

            // The size is added only when there is at least one version, so an empty task never
            // shows "0 bytes".
            string sizeText = MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(size, 2, true);
            if (!string.IsNullOrEmpty(sizeText))
                parts.Add(sizeText);
        }

        // Surfaced only where it says something other than the default: a task
        // that caps the number of versions it keeps.
        if (representative.BackupSettings.RetentionPolicy.EffectiveMode == RetentionMode.FixedNumber)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.BackupOverview_Task_History,
                HistoryOptions.Describe(representative.BackupSettings).Description));
        }

        if (automatic)
        {
            string nextRun = ScheduleViewModel.DisplayNextRun(representative.Schedule);
            // A blank text or the not-planned text would add noise to the row, so neither is
            // shown.
            if (!string.IsNullOrWhiteSpace(nextRun) &&
                nextRun != Properties.Scheduling.DisplayNextRun_NotPlanned)
            {
                // The "next run" wording wraps the text only when a concrete next run time exists;
                // otherwise the schedule's own text is shown as it is.
                parts.Add(representative.Schedule?.NextScheduledRunTime.HasValue is true
                    ? string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.BackupOverview_Task_NextRun, nextRun)
                    : nextRun);
            }
        }

        if (lastRun is not null)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.BackupOverview_Task_LastRun,
                ScheduleViewModel.DisplayLastRun(lastRun)));
            // An Error status here may come from the last scheduled run or from any file's result,
            // not only the latest run.
            parts.Add(status == StatusEnum.Error
                ? Properties.Resources.BackupOverview_Task_RunFailed
                : Properties.Resources.BackupOverview_Task_RunSucceeded);
        }
        else
        {
            parts.Add(Properties.Resources.BackupOverview_Task_NeverRun);
        }

        // In order: an unplugged task, then one whose versions are all gone,
        // and only then does a read failure surface.
        if (disconnected)
        {
            parts.Add(Properties.Resources.BackupOverview_Task_NotConnected);
        }
        else if (vanished)
        {
            parts.Add(Properties.Resources.BackupOverview_Task_NoVersionsLeft);
        }
        else
        {
            // Counted only on this branch, so an unplugged task, whose versions would all look
            // unreachable, is reported once as not connected.
            long inaccessible = CountUnreachableVersions(versions);
            if (inaccessible > 0)
            {
                parts.Add(string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.BackupOverview_Task_SomeUnreachable,
                    inaccessible, count));
            }
            else if (status != StatusEnum.Ok)
            {
                // Reached for a Warning or Error with no unreachable versions, so a bad status is
                // never left without any text.
                parts.Add(Properties.Resources.BackupOverview_Task_NeedsAttention);
            }
        }

        return new BackupTaskRowViewModel
        {
            // What the task is called: the whole PC for a PC-wide set,
            // otherwise its source.
            Title = DescribeSource(representative),
            ScheduleTag = ScheduleTagFor(representative, automatic),
            IsScheduled = automatic,
            Detail = string.Join(Properties.Resources.Home_Hero_Fact_Separator, parts),
            Status = status,
            IsDisconnected = disconnected,
            MergedTaskCount = 1,
            OpenCommand = new RelayCommand(_ => ManageBackupSetCallback?.Invoke(representativeVm))
        };
    }

    /// <summary>
    /// The small hint in the corner of the row, saying how the task runs: its
    /// recurrence for an automatic set, "schedule off" for a set whose schedule
    /// is switched off, and empty for everything else, so the corner stays clear.
    /// </summary>
    private static string ScheduleTagFor(BackupSet set, bool automatic)
    {
        // Reached with automatic false either when there is no schedule or when its task is
        // disabled.
        var schedule = set.Schedule;

        if (!automatic)
            // A set with a schedule that is switched off says "schedule off";
            // sets without a schedule say "" here.
            return schedule is not null && schedule.Recurrence != Schedule.RecurrencePattern.None
                ? Properties.Resources.BackupOverview_Task_ScheduleOff
                : string.Empty;

        // A recurrence not listed here, or no schedule at all, leaves the tag empty.
        return schedule?.Recurrence switch
        {
            Schedule.RecurrencePattern.Once => Properties.Scheduling.Schedule_Run_Once,
            Schedule.RecurrencePattern.Daily => Properties.Scheduling.Schedule_Run_Daily,
            Schedule.RecurrencePattern.Weekly => Properties.Scheduling.Schedule_Run_Weekly,
            Schedule.RecurrencePattern.Monthly => Properties.Scheduling.Schedule_Run_Monthly,
            Schedule.RecurrencePattern.Hourly => Properties.Scheduling.Schedule_Run_Hourly,
            Schedule.RecurrencePattern.Continuous => Properties.Scheduling.Schedule_Run_Continuous,
            Schedule.RecurrencePattern.Hotplug => Properties.Resources.BackupOverview_Tag_Hotplug,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The versions that are listed but cannot be reached right now. A listed
    /// version that is not reachable is not there to restore from.
    /// </summary>
    private static long CountUnreachableVersions(List<BackupFile> versions)
    {
        long count = 0;
        foreach (var version in versions)
        {
            if (!version.IsPresumedAccessible)
                count++;
        }
        return count;
    }

    /// <summary>
    /// The worst of a set's own most recent scheduled run and every file's
    /// remembered result.
    /// </summary>
    private static StatusEnum WorstStatus(BackupSet set)
    {
        var worst = StatusEnum.Ok;

        // A failed scheduled run outranks anything the files say, so the file loop is skipped.
        if (set.Schedule?.LastScheduledRunFailed == true)
            return StatusEnum.Error;

        if (set.BackupFiles is null)
            return worst;

        foreach (var file in set.BackupFiles)
        {
            // Deleted files are skipped, so a result kept on a removed file never colours the row.
            if (file.FileDeleted)
                continue;

            // Error is the worst status, so the loop stops at the first one; Warning has to keep
            // scanning in case an Error follows.
            if (file.FileStatus == StatusEnum.Error)
                return StatusEnum.Error;

            if (file.FileStatus == StatusEnum.Warning)
                worst = StatusEnum.Warning;
        }

        return worst;
    }

    /// <summary>
    /// What a set backs up: "the whole PC" for a computer-wide set, and
    /// otherwise its display source, falling back to its name.
    /// </summary>
    private static string DescribeSource(BackupSet set)
    {
        if (set is null)
            return string.Empty;

        if (set.IsBackupScopeComputer)
            return Properties.Resources.Nav_EntirePC;

        var vm = new BackupSetViewModel(set);
        // Blank or whitespace-only source text falls back to the set's display name.
        return string.IsNullOrWhiteSpace(vm.DisplaySource) ? vm.DisplayName : vm.DisplaySource;
    }
}

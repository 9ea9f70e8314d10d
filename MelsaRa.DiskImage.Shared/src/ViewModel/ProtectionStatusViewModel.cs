/*
 * Turns rated protection facts into what the Home card shows: headline, symbol, badge, row tone,
 * health, and the explanatory sentences. It also holds the small view models those results are
 * bound through. ProtectionGradePresenter does this with static mappings that keep no state: each
 * method checks for no backup, a failed run, or unreachable copies before it looks at the overall
 * grade, so these conditions override any grade. LastRunTimingParts adds timing lines only for a
 * run that started within a minute of the form being shown. ProtectionSetupTracker writes the
 * verified-restore flag into the shared user settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    /// <summary>
    /// The last four members are aliases that share values with earlier ones. For example, Setup is
    /// NoBackups, so a switch cannot have separate cases for both names.
    /// </summary>
    public enum ProtectionStatusState
    {
        NoBackups,
        LastRunFailed,
        DestinationMissing,
        ChangedSincePreviousBackup,
        GoodProtection,
        ExcellentProtection,
        LastBackup,
        FullBackupNow,
        Critical,
        Basic,
        Setup = NoBackups,
        AttentionRequired = LastRunFailed,
        Good = GoodProtection,
        Excellent = ExcellentProtection
    }

    /// <summary>
    /// Settable bag that carries counts, flags, texts and recommendations. Recommendations is
    /// created here and filled in place.
    /// </summary>
    public class ProtectionEvaluationResult
    {
        public ProtectionStatusState State { get; set; }
        
        public int Copies { get; set; }
        public int StorageTypes { get; set; }
        public int OffsiteCopies { get; set; }
        public int DaysSinceLastBackup { get; set; }
        public bool HasFailedBackup { get; set; }
        public bool HasUnreachableDestination { get; set; }
        
        public bool HasFirstBackup { get; set; }
        public bool HasAdditionalDestination { get; set; }
        public bool HasOffsiteBackup { get; set; }

        public string Headline { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public List<string> Recommendations { get; } = new();
        
        public string PrimaryActionText { get; set; } = "";
        public string SecondaryActionText { get; set; } = "";
    }

    /// <summary>
    /// Status card for protection. The constructor sets the more-actions tooltip, and MoreActions
    /// is rebuilt from whatever command is assigned.
    /// </summary>
    public class ProtectionStatusCardViewModel : StatusCardViewModel
    {
        private ProtectionHealth _health;
        public ProtectionHealth Health
        {
            get => _health;
            set => SetProperty(ref _health, value);
        }

        private System.Windows.Input.ICommand? _fullBackupNowCommand;

        public ProtectionStatusCardViewModel()
        {
            MoreActionsToolTip = MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_MoreActions;
        }

        /// <summary>
        /// Each assignment replaces MoreActions with a new list. A non-null command gives one
        /// full-backup item that runs it, and null gives an empty list, which hides the menu's
        /// entries.
        /// </summary>
        public System.Windows.Input.ICommand? FullBackupNowCommand
        {
            get => _fullBackupNowCommand;
            set
            {
                _fullBackupNowCommand = value;
                MoreActions = value != null
                    ? new List<StatusCardMenuItemViewModel>
                    {
                        new StatusCardMenuItemViewModel
                        {
                            Text = MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_FullBackupNow,
                            ToolTip = MelsaRa.DiskImage.Resources.Properties.Resources.When_FullBackupNow_Tooltip,
                            Command = value
                        }
                    }
                    : new List<StatusCardMenuItemViewModel>();
            }
        }
    }

    public static class ProtectionGradePresenter
    {
        // Below this the miss is too small to be worth a line; above it we name when it was due.
        internal static readonly TimeSpan LateStartThreshold = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Order matters. No backups comes first, then a failed last run, then copies that cannot
        /// be reached. Only after those does the overall grade pick the text. So a failed run keeps
        /// the failure headline even when the grade is Excellent. Any grade outside the five named
        /// ones falls back to the no-backups text.
        /// </summary>
        public static string Headline(ProtectionFacts facts)
        {
            if (!facts.HasAnyBackup)
                return MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_NoBackups;
            if (facts.LastRunFailed)
                return MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_Failed;
            if (!facts.AnyBackupAccessible)
                return MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_Unavailable;

            return facts.Overall switch
            {
                ProtectionGrade.Excellent => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_Excellent,
                ProtectionGrade.VeryGood => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_VeryGood,
                ProtectionGrade.Good => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_Good,
                ProtectionGrade.Fair => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_Fair,
                ProtectionGrade.Poor => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_Poor,
                _ => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Guide_NoBackups,
            };
        }

        /// <summary>
        /// Only unreachable existing copies override the grade here; a failed run does not. The
        /// symbol scale has one step fewer than the grades: Excellent shows VeryGood, and both
        /// VeryGood and Good show Good.
        /// </summary>
        public static ProtectionSymbol SymbolFor(ProtectionFacts facts)
        {
            if (facts.HasAnyBackup && !facts.AnyBackupAccessible)
                return ProtectionSymbol.Unknown;

            return facts.Overall switch
            {
                ProtectionGrade.Excellent => ProtectionSymbol.VeryGood,
                ProtectionGrade.VeryGood => ProtectionSymbol.Good,
                ProtectionGrade.Good => ProtectionSymbol.Good,
                ProtectionGrade.Fair => ProtectionSymbol.Warning,
                ProtectionGrade.Poor => ProtectionSymbol.Error,
                _ => ProtectionSymbol.None,
            };
        }

        /// <summary>
        /// Any grade that is not one of the five named ones, None included, gets the "none"
        /// wording.
        /// </summary>
        public static string GradeWord(ProtectionGrade grade)
        {
            return grade switch
            {
                ProtectionGrade.Excellent => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Grade_Excellent,
                ProtectionGrade.VeryGood => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Grade_VeryGood,
                ProtectionGrade.Good => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Grade_Good,
                ProtectionGrade.Fair => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Grade_Fair,
                ProtectionGrade.Poor => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Grade_Poor,
                _ => MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Grade_None,
            };
        }

        /// <summary>
        /// Every grade from Good upward shares the check badge, and only Fair, Poor and None get
        /// their own.
        /// </summary>
        public static ProtectionBadge BadgeFor(ProtectionGrade grade)
        {
            return grade switch
            {
                ProtectionGrade.Fair => ProtectionBadge.Wave,
                ProtectionGrade.Poor => ProtectionBadge.Exclamation,
                ProtectionGrade.None => ProtectionBadge.Minus,
                _ => ProtectionBadge.Check,
            };
        }

        /// <summary>
        /// This method only ever returns Warning or Ok. None is treated as a warning, the same as
        /// Fair and Poor.
        /// </summary>
        public static ProtectionRowTone ToneFor(ProtectionGrade grade)
        {
            return grade switch
            {
                ProtectionGrade.Fair => ProtectionRowTone.Warning,
                ProtectionGrade.Poor => ProtectionRowTone.Warning,
                ProtectionGrade.None => ProtectionRowTone.Warning,
                _ => ProtectionRowTone.Ok,
            };
        }

        public static MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol ToStatusCardSymbol(ProtectionSymbol symbol)
        {
            return symbol switch
            {
                ProtectionSymbol.VeryGood => MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol.VeryGood,
                ProtectionSymbol.Good => MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol.Good,
                ProtectionSymbol.Warning => MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol.Warning,
                ProtectionSymbol.Error => MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol.Error,
                ProtectionSymbol.Unknown => MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol.Unknown,
                _ => MelsaRa.Shared.Lib.UI.Controls.StatusCardSymbol.None,
            };
        }

        /// <summary>
        /// Any tone not listed, Ok included, maps to Success.
        /// </summary>
        public static MelsaRa.Shared.Lib.UI.Controls.PillTone ToPillTone(ProtectionRowTone tone)
        {
            return tone switch
            {
                ProtectionRowTone.Warning => MelsaRa.Shared.Lib.UI.Controls.PillTone.Warning,
                ProtectionRowTone.Error => MelsaRa.Shared.Lib.UI.Controls.PillTone.Error,
                ProtectionRowTone.Muted => MelsaRa.Shared.Lib.UI.Controls.PillTone.Muted,
                _ => MelsaRa.Shared.Lib.UI.Controls.PillTone.Success,
            };
        }

        /// <summary>
        /// Returns null instead of an empty string when there is no backup time, so the caller can
        /// leave the line out.
        /// </summary>
        public static string? LastBackupLine(DateTime? lastBackup)
        {
            if (!lastBackup.HasValue)
                return null;
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_StatusBar_BackupsScheduleLastRun_Template,
                ScheduleViewModel.DisplayLastRun(lastBackup));
        }

        // The line that proves a run that just started is still running. Only the gap between the due
        // time and the form being up is reported: the run's start and its first copy line describe the
        // same instant here, so a third time would repeat the second. The completion row says the run
        // actually finished, and arrives a second or two later as "Last backup" overtakes it.
        public static IReadOnlyList<string> LastRunTimingParts(DateTime? shownLocal, ScheduleStatus? status)
        {
            var parts = new List<string>(2);
            // Returns an empty list unless a shown time and a last start both exist, the run has
            // finished, and it ended in Success or Warning. A run still in progress or a failed
            // run adds nothing.
            if (!shownLocal.HasValue || status is not { LastRunUtc: { } lastRun } current || current.LastRunInProgress
                || current.LastResult is not (MelsaRa.DiskImage.Contracts.Enums.ScheduleRunResult.Success
                    or MelsaRa.DiskImage.Contracts.Enums.ScheduleRunResult.Warning))
                return parts;

            var started = lastRun.ToLocalTime();
            // Duration makes the one-minute window work in both directions. For example, shown at
            // 10:00:30 with a start at 09:59:50 is a 40-second gap and passes, while a start at
            // 09:58 is 2.5 minutes off and returns nothing.
            if ((shownLocal.Value - started).Duration() > TimeSpan.FromMinutes(1))
                return parts;   // an old run: says nothing about this launch

            // A late start is named only when it passes LateStartThreshold. If the run was due at
            // 09:00 and started at 09:05, the 5-minute gap adds the scheduled-for line. A start at
            // 09:01 stays silent.
            if (current.LastRunScheduledForUtc is { } scheduledForUtc &&
                started - scheduledForUtc.ToLocalTime() > LateStartThreshold)
            {
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_LastBackup_ScheduledFor,
                    ClockBeside(scheduledForUtc.ToLocalTime(), started)));
            }

            if (current.LastRunCompletedUtc is { } completedUtc)
            {
                var completed = completedUtc.ToLocalTime();
                // The times are compared in UTC before any local conversion. A completion stamp
                // older than the start belongs to an earlier run and is skipped.
                if (completedUtc >= lastRun)
                {
                    parts.Add(string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_LastBackup_FinishedAt,
                        ClockBeside(completed, started)));
                }
            }

            return parts;
        }

        // Hours and minutes only when both times fall on the same day; otherwise give the full date as
        // well, because the two bits can be days apart.
        private static string ClockBeside(DateTime time, DateTime start)
        {
            return time.Date == start.Date
                ? time.ToString("t", System.Globalization.CultureInfo.CurrentCulture)
                : ScheduleViewModel.DisplayLastRun(time);
        }

        /// <summary>
        /// A failed run, or existing copies that cannot be reached, makes the health Critical
        /// whatever the grade. Otherwise Fair and Poor both count as Warning, and every grade from
        /// Good up counts as Protected.
        /// </summary>
        public static ProtectionHealth HealthFor(ProtectionFacts facts)
        {
            if (facts.LastRunFailed || (facts.HasAnyBackup && !facts.AnyBackupAccessible))
                return ProtectionHealth.Critical;

            return facts.Overall switch
            {
                ProtectionGrade.None => ProtectionHealth.NoBackups,
                ProtectionGrade.Poor => ProtectionHealth.Warning,
                ProtectionGrade.Fair => ProtectionHealth.Warning,
                _ => ProtectionHealth.Protected,
            };
        }

        /// <summary>
        /// Ages of 0 or 1 day give the fresh sentence. From 2 days on, the count is put into the
        /// template; for example, 3 gives the days sentence with 3.
        /// </summary>
        public static string DataCostSentence(ProtectionFacts facts)
        {
            return facts.DataLevel.DaysSinceNewest > 1
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Body_Grade_Days,
                    facts.DataLevel.DaysSinceNewest)
                : MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Body_Grade_Fresh;
        }

        // Only reported when the system pair is weaker than Good; a missing or old system copy
        // otherwise just lowers the composite and is explained by the System row itself.
        public static string? SystemGapSentence(ProtectionFacts facts)
        {
            // The sentence is held back when the system level is not rated or has reached Good or
            // better. Below that, it says how old the copy is if one exists, and that it is
            // missing otherwise.
            if (!facts.SystemRated || facts.SystemLevel.Grade > ProtectionGrade.Fair)
                return null;

            return facts.SystemLevel.HasBackup
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Body_Grade_SystemOld,
                    facts.SystemLevel.DaysSinceNewest)
                : MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Body_Grade_SystemMissing;
        }

        // The word for how the level is kept current, supplied by the form from the fact the copies
        // themselves do not carry: whether the destination is a drive that arrives on its own.
        public static string CadenceWord(ProtectionLevelFacts level)
        {
            // A missed scheduled run takes precedence, so an automatic level that is overdue shows
            // the missed-run word and not the automatic one.
            if (level.MissedScheduledRun)
                return MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Level_MissedRun;

            return level.IsAutomatic
                ? MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Level_Automatic
                : MelsaRa.DiskImage.Resources.Properties.Resources.Home_Hero_Level_Manual;
        }
    }

    public sealed class ProtectionLevelRowViewModel
    {
        public string Label { get; init; } = string.Empty;
        public ProtectionBadge Badge { get; init; }
        public ProtectionRowTone Tone { get; init; }
        public string GradeText { get; init; } = string.Empty;
        public string DetailText { get; init; } = string.Empty;
        public string HintText { get; init; } = string.Empty;

        /// <summary>
        /// Both flags are false for null as well as empty text, so rows without a detail or hint
        /// can hide that part.
        /// </summary>
        public bool HasDetail => !string.IsNullOrEmpty(DetailText);
        public bool HasHint => !string.IsNullOrEmpty(HintText);
    }

    public class ProtectionJourneyCardViewModel : ObservableObject
    {
        /// <summary>
        /// The collection is created once and has no setter, so milestones are added or removed in
        /// place and never replaced.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ProtectionMilestoneViewModel> Milestones { get; }
            = new System.Collections.ObjectModel.ObservableCollection<ProtectionMilestoneViewModel>();

        public System.Windows.Input.ICommand? SetupOffsiteCommand { get; init; }
        public bool HasOffsiteMilestone { get; init; }
    }

    public static class ProtectionSetupTracker
    {
        /// <summary>
        /// The flag is written and saved only when settings exist and it is not yet set, so
        /// repeated calls do not save again. Once set, nothing here clears it.
        /// </summary>
        public static void MarkRestoreVerified()
        {
            var settings = MelsaRa.DiskImage.Shared.Configuration.SharedConfig.UserSettings;
            if (settings != null && !settings.HasVerifiedBackupRestore)
            {
                settings.HasVerifiedBackupRestore = true;
                settings.Save(false);
            }
        }
    }
}

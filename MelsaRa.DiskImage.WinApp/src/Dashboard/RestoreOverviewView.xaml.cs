/*
 * Builds the Restore dashboard page from the global settings. RefreshCards reads the backup sets
 * and drops those whose task is deleted. It then fills the view model's hero card and source rows,
 * and empties the recent-cards collection. The hero is chosen by an ordered chain of checks over
 * protection facts, which come from destination reachability and from the states of the recovery
 * environment and the startup medium. Source rows list up to five sets that hold backups, newest
 * first. Every user action leaves through a callback property that the host sets, invoked with ?.
 * so that an unset callback does nothing.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Recovery;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Resx = global::MelsaRa.DiskImage.Resources.Properties.Resources;
using Tools = global::MelsaRa.DiskImage.Resources.Properties.Tools;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    using Tools = MelsaRa.DiskImage.Resources.Properties.Tools;
    using TabItemContentControl = MelsaRa.DiskImage.Shared.Controls.TabItemContentControl;

    /// <summary>
    /// The Restore page: a hero card that states how ready the computer is to be restored,
    /// the recovery state below it, and the newest backup sources.
    /// </summary>
    public partial class RestoreOverviewView : UserControl
    {
        /// <summary>The newest sources are listed directly; the rest live on the page they name.</summary>
        private const int SourceRowCount = 5;

        /// <summary>Every backup source, behind "view all backups".</summary>
        public Action ViewAllBackupsCallback { get; set; }

        /// <summary>A source row opens that source's restore points.</summary>
        public Action<BackupSetViewModel> RestorePointsCallback { get; set; }
        /// <summary>
        /// Each action built below calls these hooks through ?., so a hook left null gives a button
        /// that does nothing. The one exception is restart-into-recovery, which RecoveryRemedies
        /// only offers when its hook is set.
        /// </summary>
        public Action RestoreFilesCallback { get; set; }
        public Action RestoreEntirePCCallback { get; set; }
        public Action PrepareRecoveryCallback { get; set; }
        public Action RestartIntoRecoveryCallback { get; set; }
        public Action ImportBackupCallback { get; set; }

        public RestoreOverviewView()
        {
            InitializeComponent();
            // Sets the TabItemContentControl attached value HostsOwnScrollViewer to true on this
            // view.
            TabItemContentControl.SetHostsOwnScrollViewer(this, true);
        }

        /// <summary>
        /// Raised from the row in the markup; does nothing when no callback is set.
        /// </summary>
        private void ViewAllBackupsRow_Click(object sender, MouseButtonEventArgs e) => ViewAllBackupsCallback?.Invoke();

        /// <summary>
        /// Recomputes the hero and the source rows from current settings.
        /// </summary>
        public void RefreshCards()
        {
            // Until the DataContext is a DashboardViewModel this returns without touching
            // anything, so a call made before binding does no harm.
            if (!(DataContext is DashboardViewModel vm)) return;

            // Null settings or a null collection flow through as null here and end up as an empty
            // list on the next line.
            var backupSets = SharedConfig.GlobalSettings?.BackupSets;
            // Two collections go forward. The raw settings collection is used for the destination
            // and for ProtectionFactsEvaluator. The filtered list, without deleted tasks, is used
            // for the hero facts and the source rows.
            var sets = backupSets?.Where(bs => bs.TaskDeleted == false).ToList() ?? new List<BackupSet>();
            BuildHero(vm, backupSets, sets);
            BuildSourceRows(vm, sets);
            // This page never fills the recent cards, so each refresh leaves that collection empty
            // and tells bindings so.
            vm.RestoreRecentCards.Clear();
            vm.NotifyRestoreRecentCardsChanged();
        }

        private void BuildHero(DashboardViewModel vm, BackupSetCollection backupSets, List<BackupSet> sets)
        {
            // Reachability of the primary destination folder reaches the evaluator inverted, as
            // !isReachable.
            bool isReachable = DashboardControl.IsDestinationReachable(DashboardControl.GetPrimaryDestinationFolder(backupSets));

            // A new RecoveryStateService is made on every refresh, so both states are read fresh
            // each time.
            var recoveryState = new RecoveryStateService();
            var fortress  = recoveryState.GetFortressModeState();
            var media     = recoveryState.GetStartupMediaState();
            // The fortress and media IsConfigured flags feed the facts, and the last two arguments
            // are always passed as null and true.
            var facts = ProtectionFactsEvaluator.Evaluate(
                backupSets,
                fortress.IsConfigured, media.IsConfigured, !isReachable, null, true);

            // Inside the recovery environment the recovery-level rows and remedies are left out.
            bool isPipePC = SharedConfig.IsFortressMode || SharedConfig.IsBlueCon;

            var hero = new ProtectionStatusCardViewModel { SymbolToolTip = Resx.RestoreHero_Symbol_ToolTip };
            // Inside the recovery environment the hero gets an empty row array rather than null.
            hero.Rows = isPipePC ? Array.Empty<StatusCardRowViewModel>() : BuildRecoveryRows(fortress, media);

            // In the recovery environment remedies is empty, so the first two branches attach no
            // alternatives there.
            var remedies = isPipePC ? new List<StatusCardActionViewModel>() : RecoveryRemedies(fortress, media);
            var restoreFilesAction = Action(Resx.ManageOneBackup_Action_RestoreFiles, () => RestoreFilesCallback?.Invoke());
            var restoreComputerAction = Action(Resx.SummaryRestoreControl_Computer_Title, () => RestoreEntirePCCallback?.Invoke());

            // Order matters: the first branch that matches wins.
            if (!facts.HasAnyBackup)
            {
                // No backup at all is the only critical case. It shows no facts and offers import
                // as the way forward.
                hero.Health = ProtectionHealth.Critical;
                hero.Symbol = StatusCardSymbol.Alert;
                hero.Headline = Resx.RestoreHero_Headline_Nothing;
                hero.BodyText = Resx.RestoreHero_Body_Nothing;
                SetPrimary(hero, Tools.ImportBackups_Title, () => ImportBackupCallback?.Invoke());
                hero.Alternatives = remedies;
            }
            else if (!facts.AnyBackupAccessible)
            {
                // Backups exist but none can be reached, so the health is Unknown and import is
                // again the primary action.
                hero.Health = ProtectionHealth.Unknown;
                hero.Symbol = StatusCardSymbol.Info;
                hero.Headline = Resx.Home_Hero_Guide_Unavailable;
                hero.BodyText = Resx.Home_Hero_Body_Unavailable;
                hero.Facts = BuildFacts(facts, sets);
                SetPrimary(hero, Tools.ImportBackups_Title, () => ImportBackupCallback?.Invoke());
                hero.Alternatives = remedies;
            }
            else if (isPipePC)
            {
                // In the recovery environment with an accessible backup the health stays Warning.
                // If the system is covered, whole-PC restore is primary and file restore is the
                // only alternative. Otherwise file restore is primary and Alternatives is left
                // unset.
                hero.Health = ProtectionHealth.Warning;
                hero.Symbol = facts.SystemCovered ? StatusCardSymbol.Shield : StatusCardSymbol.Partial;
                hero.Headline = Resx.RestoreHero_Headline_InRecovery;
                hero.BodyText = Resx.RestoreHero_Body_InRecovery;
                hero.Facts = BuildFacts(facts, sets);
                if (facts.SystemCovered)
                {
                    SetPrimary(hero, restoreComputerAction.Text, () => RestoreEntirePCCallback?.Invoke());
                    hero.Alternatives = new[] { restoreFilesAction };
                }
                else
                {
                    SetRestoreFilesPrimary(hero, restoreFilesAction.Text);
                }
            }
            else if (!facts.SystemCovered)
            {
                // Outside recovery, the backups do not cover the system, so only file restore is
                // offered as primary, with the recovery remedies beside it.
                hero.Health = ProtectionHealth.Warning;
                hero.Symbol = StatusCardSymbol.Partial;
                hero.Headline = Resx.RestoreHero_Headline_SystemNotCovered;
                hero.BodyText = Resx.RestoreHero_Body_SystemNotCovered;
                hero.Facts = BuildFacts(facts, sets);
                SetRestoreFilesPrimary(hero, restoreFilesAction.Text);
                hero.Alternatives = remedies;
            }
            else if (!facts.HasRecoveryMedia)
            {
                // The system is covered but no recovery medium is present.
                hero.Health = ProtectionHealth.Warning;
                hero.Symbol = StatusCardSymbol.Partial;
                hero.Headline = Resx.RestoreHero_Headline_NoRecoveryStart;
                hero.BodyText = Resx.RestoreHero_Body_NoRecoveryStart;
                hero.Facts = BuildFacts(facts, sets);
                SetRestoreFilesPrimary(hero, restoreFilesAction.Text);
                hero.Alternatives = remedies;
            }
            else
            {
                // Every earlier check passed. For example, with both recovery parts installed and
                // a restart hook set, Alternatives becomes restore computer followed by restart
                // into recovery.
                hero.Health = ProtectionHealth.Protected;
                hero.Symbol = StatusCardSymbol.Shield;
                hero.Headline = Resx.RestoreHero_Headline_Ready;
                hero.BodyText = Resx.RestoreHero_Body_Ready;
                hero.Facts = BuildFacts(facts, sets);
                SetRestoreFilesPrimary(hero, restoreFilesAction.Text);
                hero.Alternatives = new[] { restoreComputerAction }.Concat(remedies).ToList();
            }

            // The view model receives the hero only once it is fully built.
            vm.RestoreHero = hero;
        }

        /// <summary>The hero's single primary action.</summary>
        private static void SetPrimary(ProtectionStatusCardViewModel hero, string text, Action action)
        {
            hero.PrimaryActionText = text;
            // The command ignores its parameter and runs the given action.
            hero.PrimaryCommand = new RelayCommand(_ => action());
        }

        /// <summary>The file restore as primary action, captioned with the newest backup when it has a description.</summary>
        private void SetRestoreFilesPrimary(ProtectionStatusCardViewModel hero, string text)
        {
            // The primary action is set first, so the file restore is in place even when no
            // caption follows.
            SetPrimary(hero, text, () => RestoreFilesCallback?.Invoke());

            // Reads the settings collection directly, not the list filtered in RefreshCards.
            var newest = NewestBackupPicker.Pick(SharedConfig.GlobalSettings?.BackupSets);
            // With no pick or a blank description, MetaText is left as the new hero has it.
            if (newest is null || string.IsNullOrWhiteSpace(newest.Value.Set.Description)) return;
            hero.MetaText = string.Format(CultureInfo.CurrentCulture, Resx.RestoreHero_Meta_FromBackup,
                newest.Value.Set.Description, ScheduleViewModel.DisplayLastRun(newest.Value.File.BackupTime));
        }

        private static StatusCardActionViewModel Action(string text, Action action)
            => new StatusCardActionViewModel { Text = text, Command = new RelayCommand(_ => action()) };

        private static IReadOnlyList<StatusCardFactViewModel> BuildFacts(ProtectionFacts facts, List<BackupSet> sets)
        {
            // The capacity of three matches the most facts this method can add: newest, go back
            // to, and reachable.
            var list = new List<StatusCardFactViewModel>(3)
            {
                new StatusCardFactViewModel { Label = Resx.RestoreOverview_Summary_Newest, Value = ScheduleViewModel.DisplayLastRun(facts.LastBackupTime) }
            };
            // The go-back fact appears only when an oldest backup time is known. Its value is that
            // date, the separator, and the total version count.
            if (facts.OldestBackupTime is { } oldest)
            {
                list.Add(new StatusCardFactViewModel
                {
                    Label = Resx.RestoreOverview_Summary_GoBackTo,
                    Value = oldest.ToString("d", CultureInfo.CurrentCulture) + Resx.Home_Hero_Fact_Separator
                            + string.Format(CultureInfo.CurrentCulture, Resx.RestoreOverview_Summary_History_Short, facts.TotalVersions)
                });
            }

            // Only sets with at least one backup count here; a null BackupFiles counts as zero.
            var withFiles = sets.Where(bs => (bs.BackupFiles?.CountOfBackups ?? 0) > 0).ToList();
            int reachable = withFiles.Count(bs => !new BackupSetViewModel(bs).IsStorageDisconnected);
            // The reachable fact appears only when some set's storage is disconnected. For
            // example, three sets with backups of which two are connected formats 2 and 3 into the
            // value.
            if (reachable < withFiles.Count)
            {
                list.Add(new StatusCardFactViewModel
                {
                    Label = Resx.RestoreHero_Fact_Reachable,
                    Value = string.Format(CultureInfo.CurrentCulture, Resx.RestoreHero_Fact_Reachable_Value, reachable, withFiles.Count)
                });
            }

            return list;
        }

        /// <summary>
        /// Both recovery technologies as named rows, each with its status and one detail.
        /// </summary>
        private static IReadOnlyList<StatusCardRowViewModel> BuildRecoveryRows(FortressModeState fortress, StartupMediaState media)
        {
            string fortressStatusWord = FortressStatusWord(fortress.Status);

            // Installed shows the version, or the unknown text when the version is empty. Outdated
            // shows a reason-specific text. Any other status leaves the detail empty.
            string fortressLevel = fortress.Status switch
            {
                RecoveryStatus.Installed => string.Format(CultureInfo.CurrentCulture, Resx.RestoreHero_Level_Fortress_Installed,
                    string.IsNullOrEmpty(fortress.Version) ? Resx.Recovery_Value_Unknown : fortress.Version),
                RecoveryStatus.Outdated => fortress.UpdateReason switch
                {
                    FortressModeUpdateReason.VersionNotKnownToHelper => Resx.RestoreHero_Level_VersionUnknown,
                    FortressModeUpdateReason.LicenseChanged          => Resx.RestoreHero_Level_LicenseChanged,
                    _                                                => Resx.RestoreHero_Level_Outdated
                },
                _ => string.Empty
            };

            string mediaStatusWord = MediaStatusWord(media.Status);

            string mediaLevel = string.Empty;
            if (media.Status == RecoveryStatus.Installed)
            {
                // The detail is built from the media type, the target device and the local date of
                // the last update, and each missing piece is skipped. For example, USB with device
                // E: and a known date gives those three joined by the separator.
                var bits = new List<string>(3);
                if (media.MediaType == StartupMediaType.Usb) bits.Add("USB");
                else if (media.MediaType == StartupMediaType.Iso) bits.Add("ISO");
                if (!string.IsNullOrEmpty(media.TargetDevice)) bits.Add(media.TargetDevice);
                if (media.LastUpdatedUtc is { } created) bits.Add(created.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
                mediaLevel = string.Join(Resx.Home_Hero_Fact_Separator, bits);
            }
            else if (media.Status == RecoveryStatus.Outdated)
            {
                // An outdated medium shows only the generic outdated text, with no device or date.
                mediaLevel = Resx.RestoreHero_Level_Outdated;
            }

            // Always exactly two rows, the recovery environment first and the startup medium
            // second.
            return new List<StatusCardRowViewModel>(2)
            {
                RecoveryRow(Resx.RestoreHero_Level_RecoveryEnvironment, fortressStatusWord, fortress.Status, fortressLevel),
                RecoveryRow(Resx.RestoreHero_Level_StartupMedium, mediaStatusWord, media.Status, mediaLevel)
            };
        }

        /// <summary>
        /// The recovery-level fixes: restart into recovery, configure the recovery environment,
        /// create a startup medium, or build again what is outdated.
        /// </summary>
        private List<StatusCardActionViewModel> RecoveryRemedies(FortressModeState fortress, StartupMediaState media)
        {
            // At most three remedies come out: one fortress action, one medium action, and a
            // build-again action.
            var remedies = new List<StatusCardActionViewModel>(3);
            // Configure, create-medium and build-again all share this one command, so each of them
            // runs PrepareRecoveryCallback.
            var configure = new RelayCommand(_ => PrepareRecoveryCallback?.Invoke());
            bool recreate = false;

            switch (fortress.Status)
            {
                case RecoveryStatus.Installed:
                    // The restart action is added only when its hook is set; an installed
                    // environment otherwise adds nothing.
                    if (RestartIntoRecoveryCallback is not null)
                        remedies.Add(new StatusCardActionViewModel { Text = Resx.RestartIntoRecovery_Button,
                            Command = new RelayCommand(_ => RestartIntoRecoveryCallback?.Invoke()) });
                    break;
                // An outdated part only sets the flag here, so that build-again is added once, at
                // the end, even when both parts are outdated.
                case RecoveryStatus.Outdated: recreate = true; break;
                case RecoveryStatus.NotInstalled: remedies.Add(new StatusCardActionViewModel { Text = Resx.FortressModeOverview_Configure_Button, Command = configure }); break;
            }
            switch (media.Status)
            {
                case RecoveryStatus.NotInstalled: remedies.Add(new StatusCardActionViewModel { Text = Resx.RecoveryOverview_StartupMedia_Button, Command = configure }); break;
                case RecoveryStatus.Outdated:  recreate = true; break;
            }
            // For example, an outdated fortress with no startup medium yields create-medium first
            // and build-again second.
            if (recreate) remedies.Add(new StatusCardActionViewModel { Text = Resx.RecoveryOverview_BuildAgain_Button, Command = configure });

            return remedies;
        }

        /// <summary>
        /// Outdated and NotInstalled both get the warning tone, and any other status falls to
        /// neutral. A null detail becomes an empty string.
        /// </summary>
        private static StatusCardRowViewModel RecoveryRow(string label, string statusWord, RecoveryStatus status, string detail) => new StatusCardRowViewModel
        {
            Label = label,
            PillText = statusWord,
            DetailText = detail ?? string.Empty,
            Tone = status switch
            {
                RecoveryStatus.Installed => PillTone.Ok,
                RecoveryStatus.Outdated => PillTone.Warn,
                RecoveryStatus.NotInstalled => PillTone.Warn,
                _ => PillTone.Neutral
            }
        };

        /// <summary>
        /// A status not named here shows the unknown text.
        /// </summary>
        private static string FortressStatusWord(RecoveryStatus status) => status switch
        {
            RecoveryStatus.Installed => Resx.FortressModeOverview_Status_Installed,
            RecoveryStatus.Outdated => Resx.FortressModeOverview_Status_UpdateRecommended,
            RecoveryStatus.NotInstalled => Resx.FortressModeOverview_Status_NotInstalled,
            _ => Resx.Recovery_Value_Unknown,
        };

        /// <summary>
        /// Uses the startup-media wording for the same statuses; anything else is unknown.
        /// </summary>
        private static string MediaStatusWord(RecoveryStatus status) => status switch
        {
            RecoveryStatus.Installed => Resx.StartupMediaOverview_Status_Created,
            RecoveryStatus.Outdated => Resx.StartupMediaOverview_Status_RecreateRecommended,
            RecoveryStatus.NotInstalled => Resx.StartupMediaOverview_Status_NotCreated,
            _ => Resx.Recovery_Value_Unknown,
        };

        private void BuildSourceRows(DashboardViewModel vm, List<BackupSet> sets)
        {
            // The collection is cleared first so that repeated refreshes do not pile up rows.
            vm.RestoreSourceRows.Clear();

            var withFiles = sets.Where(bs => (bs.BackupFiles?.CountOfBackups ?? 0) > 0).ToList();
            // The total counts every set with backups, not only the listed ones. For example,
            // eight sets give a total of 8 and five rows.
            vm.RestoreSourceTotalCount = withFiles.Count;

            // A set without LastBackupDate sorts last by way of MinValue, and the sort is stable,
            // so ties keep settings order.
            var ordered = withFiles.OrderByDescending(bs => bs.LastBackupDate ?? DateTime.MinValue).Take(SourceRowCount).ToList();
            // Only the first row, the most recent one, is flagged as newest.
            for (int i = 0; i < ordered.Count; i++)
                vm.RestoreSourceRows.Add(BuildSourceRow(ordered[i], isNewest: i == 0));

            // Bindings are told of the change once, after all rows are in.
            vm.NotifyRestoreSourceRowsChanged();
        }

        private RestoreSourceRowViewModel BuildSourceRow(BackupSet representative, bool isNewest)
        {
            var representativeVm = new BackupSetViewModel(representative);
            // The version count and the oldest time come from the restorable versions, while the
            // newest time comes from LastBackupDate.
            var versions = representative.GetRestorableVersions();
            long versionCount = versions.Count;
            var newest = representative.LastBackupDate;
            // Versions without a time are ignored, and when none has one the result is null.
            var oldest = versions.Select(f => f.BackupTime).Where(t => t.HasValue).OrderBy(t => t).FirstOrDefault();
            bool isAvailable = !representativeVm.IsStorageDisconnected;

            var detailParts = new List<string>(4);
            // Exactly one version takes the singular text; every other count, zero included, is
            // formatted into the plural text.
            detailParts.Add(versionCount == 1
                ? Resx.BackupOverview_Task_Versions_One
                : string.Format(CultureInfo.CurrentCulture, Resx.BackupOverview_Task_Versions, versionCount));
            // A single day's run is one time, not a span dressed as a range.
            if (newest is { } last && oldest is { } first && last.Date != first.Date)
            {
                // Newest and oldest on different days show as a range, newest date first.
                detailParts.Add(string.Format(CultureInfo.CurrentCulture, Resx.RestoreOverview_Source_Range,
                    last.ToString("d", CultureInfo.CurrentCulture), first.ToString("d", CultureInfo.CurrentCulture)));
            }
            else if (newest is { } only)
            {
                // Reached when the oldest is unknown or falls on the newest's day, so only the
                // newest date is shown.
                detailParts.Add(only.ToString("d", CultureInfo.CurrentCulture));
            }
            // The latest size appears only when the most recent backup file exists and its size is
            // positive.
            if ((representative.BackupFiles?.MostRecentBackupFile?.Size ?? 0) > 0)
                detailParts.Add(string.Format(CultureInfo.CurrentCulture, Resx.RestoreOverview_Source_Latest,
                    MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(representative.BackupFiles.MostRecentBackupFile.Size, 2, true)));
            // Only the drive root of the last backup folder is shown, tagged available or
            // unavailable from the storage state; a null or empty folder adds nothing.
            if (representative.LastBackupFolder is { Length: > 0 } lastBackupFolder)
                detailParts.Add(string.Format(CultureInfo.CurrentCulture, Resx.RestoreOverview_Source_On, Path.GetPathRoot(lastBackupFolder))
                    + " (" + (isAvailable ? Resx.RestoreOverview_Source_Available : Resx.RestoreOverview_Source_Unavailable) + ")");

            return new RestoreSourceRowViewModel
            {
                Title = DescribeSource(representative),
                Detail = string.Join(Resx.Home_Hero_Fact_Separator, detailParts),
                IsAvailable = isAvailable,
                IsNewest = isNewest,
                OpenCommand = new RelayCommand(_ => RestorePointsCallback?.Invoke(representativeVm))
            };
        }

        /// <summary>What a source holds: the entire PC, or its source or name.</summary>
        private static string DescribeSource(BackupSet set)
        {
            // Null gives an empty title, and a whole-computer scope gives the entire-PC label.
            // Otherwise DisplaySource is used, falling back to DisplayName when it is blank.
            if (set is null) return string.Empty;
            if (set.IsBackupScopeComputer) return Resx.Nav_EntirePC;
            var setVm = new BackupSetViewModel(set);
            return string.IsNullOrWhiteSpace(setVm.DisplaySource) ? setVm.DisplayName : setVm.DisplaySource;
        }
    }
}

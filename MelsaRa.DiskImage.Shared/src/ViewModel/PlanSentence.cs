namespace MelsaRa.DiskImage.Shared.ViewModel;

using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;

/// <summary>
/// The one sentence that describes a plan, given its three independent sub-questions.
/// </summary>
public static class PlanSentence
{
    /// <summary>
    /// Up to four named drives read naturally; past that the count is what carries the point.
    /// </summary>
    private const int MaxNamedDrives = 4;

    /// <param name="set">The plan, as it stands (a destination may not have been picked yet).</param>
    /// <param name="destinationName">A friendly name for the media, when the caller holds one;
    /// otherwise the root of the target folder is used.</param>
    public static string For(BackupSet set, string? destinationName)
    {
        return Format(FactsOf(set, destinationName));
    }

    /// <summary>
    /// The same sentence from the facts, so what the dashboard says can be checked exhaustively
    /// without building plans.
    /// </summary>
    public static string Format(PlanFacts facts)
    {
        var the = "DiskImage"; // the product, never translated

        var what = What(facts);
        var where = string.IsNullOrWhiteSpace(facts.Destination)
            ? Resources.History_Destination_Fallback
            : facts.Destination;
        var how = History(facts.Settings);

        var schedule = facts.Schedule;
        // Hotplug is checked before planned, so a schedule flagged both ways is described as
        // running on attach.
        if (schedule?.IsHotplug == true)
        {
            return string.Format(Resources.PlanSentence_Hotplug, where, the, what, how);
        }

        if (schedule?.IsPlanned == true)
        {
            return string.Format(Resources.PlanSentence_Scheduled, When(schedule), the, what, where, how);
        }

        // A null schedule, or one neither hotplug nor planned, is described as a manual plan.
        return string.Format(Resources.PlanSentence_Manual, the, what, where, how);
    }

    /// <summary>
    /// When it runs, with the clock spelled locally.
    /// </summary>
    private static string When(Schedule schedule)
    {
        // Only a plain every-day schedule gets the short form; RecurEvery of 0 is treated like 1,
        // and every two or more days goes to the recurrence line.
        if (schedule.Recurrence == Schedule.RecurrencePattern.Daily
            && schedule.RecurEvery <= 1)
        {
            return string.Format(
                Resources.When_Summary_Daily,
                schedule.StartBoundary.ToString(
                    "t",
                    System.Globalization.CultureInfo.CurrentCulture));
        }

        // Weekly, monthly, every-N-days: the schedule's own recurrence line already names the
        // cadence and the weekday, which is exactly what belongs in the sentence.
        return ScheduleViewModel.ReccurencePattern(schedule, false, null, true);
    }

    private static string What(PlanFacts facts)
    {
        switch (facts.Scope)
        {
            case BackupScope.Drives:
            {
                var count = facts.DriveNames.Count;
                // The zero case is listed first so an empty list reads as a count instead of
                // indexing DriveNames[0]; more than MaxNamedDrives names also falls back to the
                // count.
                return count switch
                {
                    0 => string.Format(Resources.PlanSentence_What_DrivesCount, count),
                    <= MaxNamedDrives when count == 1 => string.Format(Resources.PlanSentence_What_Drive, facts.DriveNames[0]),
                    <= MaxNamedDrives => string.Format(
                        Resources.PlanSentence_What_Drives,
                        HistoryOptions.JoinList(facts.DriveNames)),
                    _ => string.Format(Resources.PlanSentence_What_DrivesCount, count),
                };
            }

            case BackupScope.Files:
            {
                var folders = facts.FolderCount;
                var filesOnly = facts.FileCount;

                if (folders > 0 && filesOnly > 0)
                {
                    // A mix of folders and files is reported as one item total, since naming both
                    // kinds would crowd the sentence, e.g. 2 folders and 3 files read as 5 items.
                    return string.Format(Resources.PlanSentence_What_Items, folders + filesOnly);
                }

                if (filesOnly > 0)
                {
                    return filesOnly == 1
                        ? Resources.PlanSentence_What_File_1
                        : string.Format(Resources.PlanSentence_What_Files, filesOnly);
                }

                // Reached with no files at all, so zero folders also lands here and uses the
                // plural format with 0.
                return folders == 1
                    ? Resources.PlanSentence_What_Folder_1
                    : string.Format(Resources.PlanSentence_What_Folders, folders);
            }

            default:
                return Resources.PlanSentence_What_Computer;
        }
    }

    /// <summary>The plain-English version of what the plan keeps, per <c>HistoryOptions</c>.</summary>
    private static string History(BackupSettings settings)
    {
        var policy = settings.RetentionPolicy;
        var choice = HistoryChoices.Of(settings);

        return choice switch
        {
            HistoryChoice.Week => Resources.PlanSentence_History_Week,
            HistoryChoice.Month => Resources.PlanSentence_History_Month,
            HistoryChoice.Quarter => Resources.PlanSentence_History_Quarter,
            HistoryChoice.Year => Resources.PlanSentence_History_Year,
            HistoryChoice.KeepEverything => Resources.PlanSentence_History_Everything,
            _ => policy.EffectiveMode switch
            {
                RetentionMode.FixedNumber => string.Format(
                    Resources.PlanSentence_History_LastN,
                    policy.MaxBackupsToRetain),
                RetentionMode.History => Tiers(policy),
                _ => Resources.PlanSentence_History_Everything,
            },
        };
    }

    /// <summary>The tier description, lower-cased at its start to sit inside the sentence.</summary>
    private static string Tiers(RetentionPolicy policy)
    {
        var tiers = HistoryOptions.DescribeTiers(policy.GetHistoryRules());
        return string.Format(
            Resources.PlanSentence_History_Tiers,
            char.ToLower(tiers[0], System.Globalization.CultureInfo.CurrentCulture) + tiers[1..]);
    }

    /// <summary>The plan as the sentence's questions, read off the set the way editing reads it.</summary>
    private static PlanFacts FactsOf(BackupSet set, string? destinationName)
    {
        var driveNames = set.IsBackupScopeDrives ? DriveNamesOf(set) : Array.Empty<string>();

        var folders = 0;
        var filesOnly = 0;
        if (set.IsBackupScopeFiles)
        {
            if (set.SelectedFoldersAndFiles?.Count > 0)
            {
                foreach (var item in set.SelectedFoldersAndFiles)
                {
                    // File.Exists is false for a directory and for a path that is missing or
                    // unreadable right now, so anything that is not an existing file is counted as
                    // a folder.
                    _ = System.IO.File.Exists(item.SourcePath) ? filesOnly++ : folders++;
                }
            }
            else
            {
                // With no explicit selection, the user-defined folder list stands in, and every
                // entry counts as a folder without touching the disk.
                folders = set.BackupSettings.UserDefinedFoldersToBackup.Count;
            }
        }

        return new PlanFacts(
            set.BackupScope,
            driveNames,
            folders,
            filesOnly,
            string.IsNullOrWhiteSpace(destinationName) ? DestinationOf(set) : destinationName!,
            set.Schedule,
            set.BackupSettings);
    }

    /// <remarks>
    /// Names of the selected volumes, and of selected drives that have no selected volume on them.
    /// </remarks>
    private static IReadOnlyList<string> DriveNamesOf(BackupSet set)
    {
        try
        {
            var selected = set.SelectedDrivesAndPartitions?.Count > 0
                ? SharedGlobals.DiskImageControl.DiskImagePartitionList.GetSelectedPartitions(set.SelectedDrivesAndPartitions)
                : null;
            if (selected == null)
            {
                return Array.Empty<string>();
            }

            // If a drive is selected, only show the drive, not the volumes on it; otherwise the
            // count and naming would double up.
            var items = selected
                .Where(p => !p.IsEmptyRegion && !p.IsRegionAlwaysToIgnore)
                .ToList();
            var volumes = items.Where(p => p.IsVolume).ToList();
            // Disk indexes that already have a named volume, so the drive pass below skips those
            // disks and each disk is named once.
            var disksWithVolumes = new HashSet<long>(volumes.Select(v => v.DiskIndex));

            var names = new List<string>();
            foreach (var partition in volumes)
            {
                // A volume without a name falls back to its display name.
                var selectedPartition = new DiskImagePartitionViewModel(partition, null, false);
                names.Add(string.IsNullOrEmpty(selectedPartition.Name) ? selectedPartition.DisplayName : selectedPartition.Name);
            }

            foreach (var drive in items.Where(p => p.IsDrive && !disksWithVolumes.Contains(p.DiskIndex)))
            {
                names.Add(new DiskImagePartitionViewModel(drive, null, false).DisplayName);
            }

            // Blank names are dropped and names differing only in case are merged, so the count in
            // the sentence matches what is listed.
            return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The destination, down to its root (<c>C:</c>, not <c>C:\Backups</c>).</summary>
    /// <remarks>
    /// Where the root cannot be determined the folder as typed is used.
    /// </remarks>
    private static string? DestinationOf(BackupSet set)
    {
        var target = set.TargetFolder;
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        try
        {
            // For "C:\Backups" the root is "C:\" and trimming gives "C:"; a relative path has an
            // empty root, which stays empty, and a null root falls back to the path as typed.
            return System.IO.Path.GetPathRoot(target)?.TrimEnd('\\') ?? target;
        }
        catch
        {
            return target;
        }
    }
}

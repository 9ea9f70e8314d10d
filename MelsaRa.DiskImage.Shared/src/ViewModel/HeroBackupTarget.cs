using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Welcher gespeicherte <see cref="BackupSet"/> die Titelzeile des Laufwerks bestimmt — reine Logik ohne WPF, auf Basis
/// von <see cref="ProtectionFacts"/>.
/// </summary>
public static class HeroBackupTarget
{
    public static BackupSet? Pick(BackupSetCollection? backupSets, ProtectionFacts facts)
    {
        if (backupSets is null)
        {
            return null;
        }

        // A failed run always wins over warnings and schedules.
        if (facts.FailedSet is not null)
        {
            return facts.FailedSet;
        }

        // Sets whose scheduled task was deleted are ignored for the problem and fallback picks,
        // though the scheduled and last sets from the facts are not filtered.
        var visible = backupSets.Where(bs => !bs.TaskDeleted).ToList();

        // Vorrang hat ein Set mit Warnung oder mit aktivem, aber ungültigem Zeitplan.
        var problem = visible.FirstOrDefault(bs =>
            bs.BackupFiles?.Any(f => f.FileStatus == StatusEnum.Warning) == true ||
            (bs.Schedule?.TaskEnabled == true && !bs.IsScheduleValidCached));
        if (problem is not null)
        {
            return problem;
        }

        return facts.NextScheduledSet ?? facts.LastBackupSet ?? visible.FirstOrDefault();
    }

    /// <summary>Der Laufwerksstamm des fehlgeschlagenen Laufs aus dessen Zielangabe.</summary>
    public static string? FailedRunDestinationRoot(ProtectionFacts facts)
    {
        // TargetFolder is preferred, and the last backup folder is used when no target folder is
        // set.
        var target = facts.FailedSet?.TargetFolder ?? facts.FailedSet?.LastBackupFolder;
        if (string.IsNullOrEmpty(target))
        {
            return null;
        }

        try
        {
            var root = Path.GetPathRoot(target);
            // A relative path yields an empty root, which is reported as null.
            return string.IsNullOrEmpty(root) ? null : root;
        }
        catch
        {
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel;

public static class ProtectionStatusEvaluator
{
    public const int CriticalThresholdDays = 30;

    public static ProtectionEvaluationResult Evaluate(BackupSetCollection backupSets, bool? primaryDestinationUnreachable = null)
    {
        var result = new ProtectionEvaluationResult();

        if (backupSets == null || backupSets.Count == 0)
        {
            result.State = ProtectionStatusState.Setup;
            return result;
        }

        var hasAnyBackup = backupSets.AtLeastOneBackup;
        var lastBackupDate = backupSets.LastBackupDate;

        if (!hasAnyBackup)
        {
            result.State = ProtectionStatusState.Setup;
            return result;
        }

        Calculate321Metrics(backupSets, result);

        if (lastBackupDate.HasValue)
            result.DaysSinceLastBackup = (int)(DateTime.Now - lastBackupDate.Value).TotalDays;

        EvaluateFailureConditions(backupSets, result, primaryDestinationUnreachable);

        result.State = DetermineState(result);
        GenerateRecommendations(result);

        return result;
    }

    /// <summary>
    /// A destination copy counts only if it is configured and not currently failing.
    /// </summary>
    private static bool HasWorkingSecondCopy(BackupSet backupSet) =>
        (backupSet.SecondCopy?.IsConfigured ?? false) && backupSet.IsSecondCopyFailing == false;

    /// <summary>
    /// 3-2-1 maps onto the backup model as: copies = protection points (primary backup plus every
    /// working configured destination copy, capped at 3); storage types = distinct destination
    /// kinds across those copies, capped at 2; offsite = at least one cloud copy.
    /// </summary>
    private static void Calculate321Metrics(BackupSetCollection backupSets, ProtectionEvaluationResult result)
    {
        var withBackup = backupSets
            .Where(bs => (bs.BackupFiles?.CountOfBackups ?? 0) > 0)
            .ToList();

        // Each set with a backup counts once, plus once more if its second copy works. Two sets
        // where one has a working copy give 3.
        var protectionPointCount = withBackup.Count + withBackup.Count(HasWorkingSecondCopy);
        // Capped at 3 because the 3-2-1 rule needs no more, which keeps DetermineState and the
        // recommendations on fixed thresholds.
        result.Copies = Math.Min(protectionPointCount, 3);

        var distinctKinds = new HashSet<DestinationKind>();
        foreach (var bs in withBackup)
        {
            // A blank location yields no kind and adds nothing, so StorageTypes can be lower than
            // the number of copies.
            var kind = ClassifyDestination(BackupLocationOf(bs));
            if (kind.HasValue) distinctKinds.Add(kind.Value);

            if (HasWorkingSecondCopy(bs))
            {
                kind = ClassifyDestination(bs.SecondCopy.TargetFolder);
                if (kind.HasValue) distinctKinds.Add(kind.Value);
            }
        }

        var hasCloudCopy = distinctKinds.Contains(DestinationKind.Cloud);
        result.StorageTypes = Math.Min(distinctKinds.Count, 2);
        result.OffsiteCopies = hasCloudCopy ? 1 : 0;

        result.HasFirstBackup = withBackup.Count > 0;
        // Two protection points count as an extra destination even when they share one storage
        // kind.
        result.HasAdditionalDestination = distinctKinds.Count >= 2 || protectionPointCount >= 2;

        result.HasOffsiteBackup = hasCloudCopy;
    }

    /// <summary>
    /// For a remote destination the configured target folder is the backup location; otherwise the
    /// last resolved backup folder is used.
    /// </summary>
    private static string BackupLocationOf(BackupSet bs) =>
        BackupDestinationUri.IsRemoteUri(bs.TargetFolder) ? bs.TargetFolder : bs.LastBackupFolder;

    /// <summary>
    /// Classifies a backup destination string into a <see cref="DestinationKind"/>, using the
    /// <see cref="BackupDestinationUri"/> type, mapped-drive resolution (a mapped drive letter and a
    /// UNC path refer to the same share) and <see cref="DriveInfo"/> drive-type detection. Returns
    /// <c>null</c> for blank input. Anything else that is not recognized falls back to
    /// <see cref="DestinationKind.Fixed"/>.
    ///
    /// <paramref name="driveTypeOf"/> and <paramref name="resolveMappedDrive"/> replace the default
    /// drive-type probe and mapped-drive resolver when given.
    /// </summary>
    public static DestinationKind? ClassifyDestination(
        string location,
        Func<string, DriveType> driveTypeOf = null,
        Func<string, string> resolveMappedDrive = null)
    {
        if (string.IsNullOrWhiteSpace(location))
            return null;

        // Remote URIs are checked before DetermineType so they always classify as Cloud.
        if (BackupDestinationUri.IsRemoteUri(location))
            return DestinationKind.Cloud;

        switch (BackupDestinationUri.DetermineType(location))
        {
            case BackupDestinationType.Unc:
                return DestinationKind.Network;
            // SMB shares and FTP servers count as Cloud here, which makes them satisfy the offsite
            // rule.
            case BackupDestinationType.SmbShare:
            case BackupDestinationType.FtpServer:
                return DestinationKind.Cloud;
        }

        var resolver = resolveMappedDrive ?? NetworkDrivePathResolver.ResolveMappedDriveToUnc;
        var resolvedUnc = resolver(location);
        // Only a result starting with two backslashes counts as a mapped network drive. Null or
        // any other result falls through to the drive-type probe.
        if (resolvedUnc != null && resolvedUnc.StartsWith(@"\\", StringComparison.Ordinal))
            return DestinationKind.Network;

        var probe = driveTypeOf ?? DriveTypeOf;
        // Unknown, Fixed, CDRom and every other drive type fall back to Fixed.
        return probe(location) switch
        {
            DriveType.Removable => DestinationKind.Removable,
            DriveType.Network => DestinationKind.Network,
            _ => DestinationKind.Fixed
        };
    }

    /// <summary>
    /// Probes only drive-letter roots. Any exception, or a root that is not a drive letter, gives
    /// Unknown.
    /// </summary>
    private static DriveType DriveTypeOf(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root) && root.Length >= 2 && char.IsLetter(root[0]))
                return new DriveInfo(root).DriveType;
        }
        catch
        {
        }

        return DriveType.Unknown;
    }

    private static void EvaluateFailureConditions(BackupSetCollection backupSets, ProtectionEvaluationResult result, bool? primaryDestinationUnreachable = null)
    {
        var lastBackupDate = backupSets.LastBackupDate;
        foreach (var bs in backupSets)
        {
            // A failure older than the most recent completed backup is resolved, so don't mark as failed
            if (bs.Schedule?.LastTaskResult != null && bs.Schedule.LastTaskResult != 0)
            {
                var lastBackupTime = bs.LastBackupDate;
                // If either date is missing, the failure is kept rather than treated as resolved.
                if (lastBackupDate != null && lastBackupTime != null && lastBackupTime < lastBackupDate)
                    continue;

                result.HasFailedBackup = true;
                break;
            }
        }

        // A caller that already knows whether the primary destination is reachable passes it directly;
        // otherwise the root of the most recent backup's folder is probed.
        if (primaryDestinationUnreachable.HasValue)
        {
            result.HasUnreachableDestination = primaryDestinationUnreachable.Value;
            return;
        }

        // Sets without a backup folder are left out, so the root probed is that of the newest set
        // that actually has a folder.
        var mostRecent = backupSets
            .Where(bs => !string.IsNullOrEmpty(bs.LastBackupFolder))
            .OrderByDescending(bs => bs.LastBackupDate)
            .Select(bs => bs.LastBackupFolder)
            .FirstOrDefault();

        if (!string.IsNullOrEmpty(mostRecent))
        {
            try
            {
                var root = Path.GetPathRoot(mostRecent);
                // A root that cannot be found counts as unreachable. A root-relative path with no
                // drive is still probed.
                if (!string.IsNullOrEmpty(root) && !Directory.Exists(root))
                    result.HasUnreachableDestination = true;
            }
            catch
            {
                // A path that cannot be parsed counts as unreachable.
                result.HasUnreachableDestination = true;
            }
        }
    }

    private static ProtectionStatusState DetermineState(ProtectionEvaluationResult result)
    {
        // Staleness is checked first, so a backup 30 or more days old reads Critical even with
        // failures or full 3-2-1 coverage. Days are truncated, so 29.9 days is still 29.
        if (result.DaysSinceLastBackup >= CriticalThresholdDays)
            return ProtectionStatusState.Critical;

        // A failure or unreachable destination outranks the 3-2-1 score.
        if (result.HasFailedBackup || result.HasUnreachableDestination)
            return ProtectionStatusState.AttentionRequired;

        if (result.Copies >= 3 && result.StorageTypes >= 2 && result.OffsiteCopies >= 1)
            return ProtectionStatusState.Excellent;

        var metCount = 0;
        if (result.Copies >= 3) metCount++;
        if (result.StorageTypes >= 2) metCount++;
        if (result.OffsiteCopies >= 1) metCount++;

        // Two of the three rules met gives Good, for example 3 copies and 2 storage kinds but no
        // cloud copy.
        if (metCount >= 2)
            return ProtectionStatusState.Good;

        return ProtectionStatusState.Basic;
    }

    private static void GenerateRecommendations(ProtectionEvaluationResult result)
    {
        // Only Excellent skips recommendations. Critical and AttentionRequired states still get
        // 3-2-1 suggestions. The strings are keys, not display text.
        if (result.State == ProtectionStatusState.Excellent)
            return;

        if (result.Copies < 3)
            result.Recommendations.Add("AddMoreCopies");

        if (result.StorageTypes < 2)
            result.Recommendations.Add("AddStorageType");

        if (result.OffsiteCopies < 1)
            result.Recommendations.Add("AddOffsiteCopy");
    }
}

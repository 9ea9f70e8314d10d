using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Physische Zielregeln für Backup und Klon: Quell-Disk/-Volume und Ziel werden über ihre physische Disk verglichen.
/// </summary>
public static class TargetPartitionRules
{
    /// <summary>Die physische Disk zu Disk oder Volumen.</summary>
    public static DiskImagePartition? DiskOf(DiskImagePartition partition) => partition.IsDrive ? partition : partition.ParentDisk;

    /// <summary>
    /// Liegt die Partition auf der aktuell laufenden Windows-Disk?
    /// </summary>
    public static bool IsOnRunningOsDisk(DiskImagePartition target, HostingDisks? runningOs)
    {
        // A volume without a parent disk cannot be tied to the running OS, so it is treated as not
        // on the OS disk.
        var disk = DiskOf(target);
        if (disk == null)
        {
            return false;
        }

        // Ein Windows- oder aktives OS-Volume auf der Disk kennzeichnet sie als laufende OS-Disk.
        if (disk.Children?.Any(p => p.IsWindowsVolume || p.IsActiveOSVolume) == true)
        {
            return true;
        }

        // Bekannte Disk-Nummern der laufenden OS-Disk gegen den physischen Pfad prüfen.
        if (runningOs is { IsUnknown: false, Numbers.Count: > 0 } && PathHostingDisks.ParsePhysicalDriveNumber(disk.PhysicalDrivePath) is >= 0)
        {
            // Known disk numbers take precedence over the system-volume flag, so an unrelated disk
            // that merely has a system volume is not excluded here.
            return runningOs.MayHost(disk.PhysicalDrivePath);
        }

        // Fallback when the OS disk numbers are unknown or the path has no parsable drive number.
        return disk.IsDriveAndHasSystemVolume;
    }

    /// <summary>Windows-/System-Volume auf der laufenden OS-Disk.</summary>
    public static bool IsRunningOsPartition(DiskImagePartition target, HostingDisks? runningOs) =>
        !target.IsDrive && (target.IsWindowsVolume || target.IsActiveOSVolume ||
                            (target.IsSystemVolume && IsOnRunningOsDisk(target, runningOs)));

    /// <summary>
    /// Die <b>laufende OS-Disk selbst</b>.
    /// </summary>
    public static bool IsRunningOsDrive(DiskImagePartition target, HostingDisks? runningOs) =>
        target.IsDrive && IsOnRunningOsDisk(target, runningOs);

    /// <summary>Kann das Ziel das Quell-<i>Image</i> enthalten? Gilt für Klon <i>und</i> Backup.</summary>
    public static bool MayHostSourceImage(HostingDisks imageDisks, DiskImagePartition target) => target.IsDrive
        ? imageDisks.MayHost(target.PhysicalDrivePath)
        : imageDisks.MayHostPartition(target.PhysicalDrivePath, target.Offset, target.Size);

    /// <summary>Partition ist Partition, Laufwerk Laufwerk.</summary>
    public static bool IsSameKind(DiskImagePartition source, DiskImagePartition target) =>
        source.IsDrive == target.IsDrive && source.IsVolume == target.IsVolume;

    /// <summary>Gehören beide Partitionen zur selben physischen Disk? (Laufwerk = selbst, Volumen = Eltern)</summary>
    public static bool IsOnSameDisk(DiskImagePartition a, DiskImagePartition b)
    {
        var diskA = DiskOf(a);
        var diskB = DiskOf(b);
        // Dieselbe Instanz oder, bei vorhandenem Pfad, dieselbe Disk-Kennung.
        return diskA != null && diskB != null &&
               (ReferenceEquals(diskA, diskB) || (!string.IsNullOrEmpty(diskA.Path) && diskA.IsSame(diskB)));
    }

    /// <summary>Enthält die Ziel-Auswahl ein Laufwerk und zugleich eine Partition derselben Disk?</summary>
    public static bool HasDiskTargetOverlap(IEnumerable<DiskImagePartition> targets)
    {
        var list = targets.ToList();
        // Quadratic over the list; a drive and one of its own partitions in the same selection is
        // the overlap, while two partitions of one disk are not.
        return list.Any(disk => disk.IsDrive && list.Any(part => !part.IsDrive && IsOnSameDisk(disk, part)));
    }

    /// <summary>
    /// Liegt das Ziel eines Quell→Ziel-Paares auf derselben physischen Disk wie die Quelle eines Paares?
    /// </summary>
    public static bool HasCloneDiskConflict(IEnumerable<(DiskImagePartition Source, DiskImagePartition Target)> pairs)
    {
        var list = pairs.ToList();
        // Every source is compared with every target, including its own pair, so a pair whose
        // target lies on its own source disk is a conflict too.
        return list.Any(p => list.Any(q => IsOnSameDisk(p.Source, q.Target)));
    }
}

/// <summary>
/// Ergebnis einer Zielwahl-Prüfung inkl. Begründung für den Nutzer.
/// </summary>
public class TargetPartitionValidationResult
{
    /// <summary>Nur dieses Ergebnis gilt als nutzbar.</summary>
    public bool IsValid => Suitability == TargetSuitability.Suitable;

    /// <summary>
    /// Defaults to NotSuitable, so a result whose Suitability is never set is never valid.
    /// </summary>
    public TargetSuitability Suitability { get; set; } = TargetSuitability.NotSuitable;

    /// <summary>Begründung für den Nutzer.</summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Gemeinsamer Kontext einer Zielwahl — VM-agnostisch, damit er ohne WPF testbar bleibt.
/// </summary>
public class TargetPartitionSelectionContext
{
    /// <summary>Quellpartition, gegen die Laufwerksart und Größe geprüft werden.</summary>
    public DiskImagePartitionBaseViewModel? SourcePartition { get; set; }

    public TargetSelectionMode Mode { get; set; }

    /// <summary>Ist die Quelle ein Laufwerk?</summary>
    public bool SourceIsDrive { get; set; }

    /// <summary>Belegter Platz der Quelle in Bytes.</summary>
    public ulong SourceUsedSpace { get; set; }

    /// <summary>Quell-Partitionsgröße in Bytes.</summary>
    public ulong SourceSize { get; set; }

    /// <summary>Bereits an <i>andere</i> Zeilen vergebene Ziele — nie zweimal dieselbe Partition.</summary>
    public HashSet<UniqueID>? AlreadyAssignedTargetIDs { get; set; }

    /// <summary>Disks, die das Quell-Image enthalten können.</summary>
    public HostingDisks? SourceImageDisks { get; set; }

    /// <summary>Läuft dieses Programm als Dienst-Instanz?</summary>
    public bool RunsInService { get; set; }

    /// <summary>Disks der laufenden OS-Installation.</summary>
    public HostingDisks? RunningOsDisks { get; set; }

    /// <summary>Die <i>anderen</i> Klon-Paare der Tabelle.</summary>
    public IReadOnlyList<(DiskImagePartition Source, DiskImagePartition Target)>? OtherClonePairs { get; set; }

    /// <summary>Ziele, die andere Backup-Zeilen dieses Entwurfs bereits belegen.</summary>
    public IReadOnlyList<DiskImagePartition>? OtherAssignedTargets { get; set; }
}

/// <summary>
/// Bewertet einen Ziel-Kandidaten vollständig.
/// </summary>
public class DefaultTargetPartitionSelectionValidator : ITargetPartitionSelectionValidator
{
    public TargetPartitionValidationResult Validate(DiskImagePartitionBaseViewModel candidate, TargetPartitionSelectionContext context)
    {
        // Only real partition rows can be checked; unused-volume or other rows are always
        // rejected.
        if (candidate is not DiskImagePartitionViewModel p)
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.NotSuitable,
                Reason = Properties.Resources.SelectTargetPartitionDialog_NotSuitable
            };
        }

        if (p.DiskImagePartition.IsOptical || p.DiskImagePartition.IsRAMDISK)
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.NotSuitable,
                Reason = Properties.Resources.SelectTargetPartitionDialog_NotSuitable
            };
        }

        // A volume inside a mounted image counts as mounted through its parent disk.
        if (p.DiskImagePartition.IsMounted || p.DiskImagePartition.ParentDisk?.IsMounted == true)
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.MountedImage,
                Reason = Properties.Resources.SelectTargetPartitionDialog_MountedImage
            };
        }

        // Checked against the candidate row rather than the partition so a drive source only ever
        // matches drive rows.
        if (context.SourceIsDrive != candidate.IsDrive)
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.TypeMismatch,
                Reason = Properties.Resources.SelectTargetPartitionDialog_NotSuitable
            };
        }

        if (context.SourcePartition is DiskImagePartitionViewModel src &&
            !TargetPartitionRules.IsSameKind(src.DiskImagePartition, p.DiskImagePartition))
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.TypeMismatch,
                Reason = Properties.Resources.SelectTargetPartitionDialog_KindMismatch
            };
        }

        // Only in clone mode; a backup may still go to the source partition itself when the other
        // rules allow it.
        if (context.Mode == TargetSelectionMode.CloneTargetSelection &&
            context.SourcePartition is DiskImagePartitionViewModel src2 && src2.DiskImagePartition.IsSame(p.DiskImagePartition))
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.SourcePartition,
                Reason = Properties.Resources.SelectTargetPartitionDialog_SourcePartition
            };
        }

        // Im Klon-Fall darf kein Ziel auf der Disk einer Klon-Quelle liegen.
        if (context.Mode == TargetSelectionMode.CloneTargetSelection &&
            context.SourcePartition is DiskImagePartitionViewModel src3 && TargetPartitionRules.HasCloneDiskConflict(
                (context.OtherClonePairs ?? []).Append((src3.DiskImagePartition, p.DiskImagePartition))))
        {
            // The candidate is appended as a pair with the current source, so it is tested against
            // every other source and its target against every other target.
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.CloneSourceDisk,
                Reason = Properties.Resources.SelectTargetPartitionDialog_CloneSourceDisk
            };
        }

        // Mehrere Backup-Zeilen desselben Entwurfs dürfen sich nicht überschneiden.
        if (context.OtherAssignedTargets is { Count: > 0 } others &&
            TargetPartitionRules.HasDiskTargetOverlap(others.Append(p.DiskImagePartition)))
        {
            // The check runs only when other rows exist, since a single target cannot overlap
            // itself.
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.DiskTargetOverlap,
                Reason = Properties.Resources.SelectTargetPartitionDialog_DiskTargetOverlap
            };
        }

        // Runs only after the type checks, so the size comparison is always between a drive and a
        // drive or a volume and a volume.
        if (context.SourcePartition is DiskImagePartitionViewModel sv && !sv.DiskImagePartition.IsTargetFitting(p.DiskImagePartition))
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.TooSmall,
                Reason = Properties.Resources.SelectTargetPartitionDialog_TooSmall
            };
        }

        // Nie auf die Disk schreiben, die das Quell-Image enthält.
        var srcImg = context.SourceImageDisks;
        // When the image disks are unknown, RestrictsTargets may still apply, and the reason text
        // then says the image disk is unknown.
        if (srcImg is { RestrictsTargets: true } && TargetPartitionRules.MayHostSourceImage(srcImg, p.DiskImagePartition))
        {
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.HostsSourceImage,
                Reason = srcImg.IsUnknown
                    ? Properties.Resources.SelectTargetPartitionDialog_SourceImageDiskUnknown
                    : Properties.Resources.SelectTargetPartitionDialog_HostsSourceImage
            };
        }

        // Laufende OS-Disk nie als Ziel — außer im Fortress-Modus.
        if (!SharedConfig.IsFortressMode)
        {
            // Fortress mode skips all three OS-disk exclusions.
            if (TargetPartitionRules.IsRunningOsPartition(p.DiskImagePartition, context.RunningOsDisks))
            {
                return new TargetPartitionValidationResult
                {
                    Suitability = TargetSuitability.SystemVolume,
                    Reason = Properties.Resources.SelectTargetPartitionDialog_SystemVolume
                };
            }

            // Die laufende OS-Disk als ganzes Laufwerk.
            else if (TargetPartitionRules.IsRunningOsDrive(p.DiskImagePartition, context.RunningOsDisks))
            {
                return new TargetPartitionValidationResult
                {
                    Suitability = TargetSuitability.SystemVolume,
                    Reason = Properties.Resources.SelectTargetPartitionDialog_SystemVolume
                };
            }

            // Als Dienst: jede Partition der laufenden OS-Disk ist ausgeschlossen.
            else if (context.RunsInService && TargetPartitionRules.IsOnRunningOsDisk(p.DiskImagePartition, context.RunningOsDisks))
            {
                // Same Suitability as the other two cases but a different reason text, so the UI
                // can tell the whole-disk exclusion apart.
                return new TargetPartitionValidationResult
                {
                    Suitability = TargetSuitability.SystemVolume,
                    Reason = Properties.Resources.SelectTargetPartitionDialog_RunningOsDisk
                };
            }
        }

        // Ein Ziel darf nicht zwei Zeilen zugleich zugewiesen sein.
        if (context.AlreadyAssignedTargetIDs is not null && candidate.UniqueID is not null &&
            context.AlreadyAssignedTargetIDs.Contains(candidate.UniqueID))
        {
            // Checked last, so a target that fails another rule reports that rule rather than
            // being already assigned.
            return new TargetPartitionValidationResult
            {
                Suitability = TargetSuitability.AlreadyAssigned,
                Reason = Properties.Resources.SelectTargetPartitionDialog_AlreadyAssigned
            };
        }

        return new TargetPartitionValidationResult
        {
            Suitability = TargetSuitability.Suitable,
            Reason = Properties.Resources.SelectTargetPartitionDialog_Suitable
        };
    }
}

/// <summary>
/// Markiert im Ziel-Browser die geeigneten Zeilen; bei Partitions-Quelle gilt ein Laufwerk als geeignet, wenn es eine
/// geeignete Partition enthält.
/// </summary>
public static class TargetSuitabilityMarking
{
    /// <summary>Überträgt die Prüfergebnisse auf die Zeilen.</summary>
    public static void Apply(IEnumerable<(DiskImagePartitionBaseViewModel Row, TargetPartitionValidationResult Verdict)> verdicts,
        TargetPartitionSelectionContext context)
    {
        // Materialised because the rows are walked twice, once per verdict and once per drive.
        var list = verdicts.ToList();
        foreach (var (row, verdict) in list)
        {
            row.SuitabilityText = verdict.Reason;
            row.IsSuitableTarget = verdict.IsValid;
        }

        // Bei einer Laufwerks-Quelle bleibt das Ergebnis der Einzelprüfung.
        if (context.SourceIsDrive)
        {
            return;
        }

        var partitions = list.Select(r => r.Row).OfType<DiskImagePartitionViewModel>().ToList();
        // Disks are matched by DiskIndex; a drive row with no suitable partition becomes
        // unsuitable even if its own verdict was suitable.
        var diskIdsWithSuitablePart = partitions.Where(p => !p.IsDrive && p.IsSuitableTarget)
                                                .Select(p => p.DiskIndex).ToHashSet();
        foreach (var disk in partitions.Where(p => p.IsDrive))
        {
            disk.IsSuitableTarget = diskIdsWithSuitablePart.Contains(disk.DiskIndex);
        }
    }
}

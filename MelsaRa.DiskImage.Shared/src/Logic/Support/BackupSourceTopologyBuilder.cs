using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Which physical disks a backup sources ordinary file-level content from — the disks
/// the pre-backup trust probe re-asks of the OS (Backing-Up.md §3.1 FR-14): a bad-block
/// scan running on such a disk reads exactly those blocks.
///
/// Two operations by tier, both pure and framework-free so they test without a disk probe
/// or a live OS:
/// <list type="bullet">
/// <item><description><b>Folder tier</b> — the probed disks of the selected file-level
/// volume roots (partition entries and plain-volume rows the categorizer surfaced, skipping
/// optical/RAM-disk/OODI-mounted entries exactly as the walker and categorizer do).</description></item>
/// <item><description><b>Disk tier</b> — the probed disks of all the disk's lettered children
/// (its partition entries).</description></item>
/// </list>
/// The system partition's disks are returned as a set of their own.
///
/// <b>Absence of information is never refusal.</b> A volume path the probe cannot resolve
/// (unstamped network share, SUBST junction) contributes no disks; this builder only ever
/// names what it knows.
/// </summary>
public static class BackupSourceTopologyBuilder {
    /// <summary>
    /// Builds the topology. <paramref name="probe"/> maps one volume path to its physical
    /// disk numbers (see <see cref="DiskExtentsProbe.GetPhysicalDiskNumbers"/>); the caller
    /// injects it so this stays testable off the OS.
    /// </summary>
    public static BackupSourceTopology Build(
        IEnumerable<DiskImagePartition> selectedPartitions,
        IEnumerable<string> fileVolumeRoots,
        string systemRoot,
        Func<string, IReadOnlySet<int>> probe) {
        // A set, so a disk reached through several partitions or roots is counted once.
        HashSet<int> sourceDisks = [];
        if (selectedPartitions is not null) {
            foreach (DiskImagePartition partition in selectedPartitions)
                AddPartitionDisks(partition, sourceDisks, probe);
        }

        if (fileVolumeRoots is not null) {
            foreach (string root in fileVolumeRoots)
                AddProbedDisks(NormalizeVolumeRoot(root), sourceDisks, probe);
        }

        // A null system root yields an empty set rather than null, so the topology's system disks
        // are never null.
        IReadOnlySet<int> systemDisks = systemRoot is null
            ? new HashSet<int>()
            : SafeProbe(systemRoot, probe) ?? new HashSet<int>();

        return new BackupSourceTopology(sourceDisks, systemDisks);
    }

    /// <summary>
    /// A plain volume row contributes its own probe; a disk entry or a partition entry
    /// contributes one probe for each lettered child of its disk — the disk-tier units.
    /// Optical, RAM-disk and OODI-mounted entries are skipped as the walker and categorizer
    /// skip them.
    /// </summary>
    private static void AddPartitionDisks(DiskImagePartition partition,
        HashSet<int> sourceDisks, Func<string, IReadOnlySet<int>> probe) {
        // Skipped before the drive-or-volume split, so a skipped entry contributes nothing even
        // through its parent disk.
        if (partition.IsOptical || partition.IsRAMDISK || partition.IsMounted)
            return;

        // A lettered non-drive row is a plain volume and probes only itself, never its siblings.
        if (!partition.IsDrive && IsLetteredVolume(partition.Name)) {
            AddProbedDisks(NormalizeVolumeRoot(partition.Name), sourceDisks, probe);
            return;
        }

        // A partition entry widens to its whole disk: every lettered child of that disk is probed,
        // not just the selected one.
        DiskImagePartition disk = partition.IsDrive ? partition : partition.ParentDisk;
        if (disk?.Children is null)
            return;

        foreach (DiskImagePartition child in disk.Children) {
            // Mounted children are not filtered here, only optical and RAM-disk ones.
            if (!child.IsOptical && !child.IsRAMDISK && IsLetteredVolume(child.Name))
                AddProbedDisks(NormalizeVolumeRoot(child.Name), sourceDisks, probe);
        }
    }

    /// <summary>A <c>X:</c> name — as volume rows carry it, with or without a trailing backslash.</summary>
    private static bool IsLetteredVolume(string name) =>
        !string.IsNullOrEmpty(name) && name.Length >= 2 && name[1] == ':' && char.IsLetter(name[0]);

    /// <summary>
    /// The probe is a file-path probe: a bare <c>X:</c> is the drive-CWD form, so the root
    /// is always handed over with its trailing backslash. A UNC or weird shape simply
    /// fails the probe soft and contributes nothing.
    /// </summary>
    private static string NormalizeVolumeRoot(string volume) {
        // "e:" becomes "e:\" and "E:\" is left as is; the letter's case is not changed.
        string normalized = volume.Trim();
        if (!normalized.EndsWith("\\", StringComparison.Ordinal))
            normalized += "\\";
        return normalized;
    }

    private static void AddProbedDisks(string path, HashSet<int> sourceDisks,
        Func<string, IReadOnlySet<int>> probe) {
        IReadOnlySet<int> disks = SafeProbe(path, probe);
        // A null probe result, whether from the probe itself or from a thrown exception, adds
        // nothing.
        if (disks is not null)
            sourceDisks.UnionWith(disks);
    }

    /// <summary>A probe defeat here is absence of disks, never an exception: topology only adds evidence.</summary>
    private static IReadOnlySet<int> SafeProbe(string path, Func<string, IReadOnlySet<int>> probe) {
        try {
            return probe(path);
        } catch {
            return null;
        }
    }
}

using System.Globalization;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// One partition of a disk, as the storage stack describes it.
/// </summary>
public sealed record DiskPartitionEntry(int PartitionNumber, long Offset, long Size, char? DriveLetter);

/// <summary>
/// The outcome of preparing a disk for a direct boot: either a boot volume was cut
/// off the data volume, or nothing was done and the attempt stops there.
/// </summary>
public sealed record BootPartitionPreparation(bool Succeeded, char? BootVolumeLetter, string? Failure)
{
    /// <summary>A preparation that did not happen, and why.</summary>
    public static BootPartitionPreparation Failed(string reason)
    {
        return new BootPartitionPreparation(Succeeded: false, BootVolumeLetter: null, Failure: reason);
    }
}

/// <summary>
/// Prepares the disk a restore landed on: shrinks the data volume by the boot
/// partition's planned size, lays a FAT32 boot partition into the space that
/// frees, and then checks the disk again for the new partition.
/// </summary>
/// <remarks>
/// The tool stands in for the user: it does what the user would do with
/// diskpart. If the new partition does not check out, the disk is put back
/// — the partition diskpart created is deleted again and the volume extended —
/// and the attempt fails. The disk side (shrink, create, format, rollback) goes
/// through diskpart; the partition records come from the Windows storage
/// management provider (WMI).
/// </remarks>
public static class BootPartitionPreparer
{
    /// <summary>Runs a diskpart script, returning its exit code and output.</summary>
    public delegate (int ExitCode, string Output) DiskpartRunner(string script);

    /// <summary>
    /// Sizes go to diskpart in whole MiB; 16 MiB of tolerance absorbs the rounding and alignment
    /// that diskpart applies.
    /// </summary>
    const long MiB = 1024L * 1024L;

    /// <summary>
    /// What the data volume shrank by and the new partition grew to is not an
    /// exact match — the tolerance that finds the partition diskpart created.
    /// </summary>
    const long SizeTolerance = 16L * MiB;

    /// <summary>
    /// Prepares the disk of <paramref name="dataVolumeLetter"/> for a boot
    /// partition of <paramref name="plannedBytes"/>: the data volume is cut
    /// below its partition's end, and a FAT32 boot partition labelled "OODI"
    /// takes the freed space. If that does not check out, the disk is put back
    /// into its old state and a failed preparation comes back instead.
    /// </summary>
    /// <param name="dataVolumeLetter">The volume whose partition gets cut.</param>
    /// <param name="diskNumber">The disk it belongs to (Windows' numbering = diskpart's).</param>
    /// <param name="style">The disk's partition style — decides whether the new partition gets the MBR ID 0C.</param>
    /// <param name="plannedBytes">The boot partition's planned on-disk size.</param>
    /// <param name="runDiskpart">Test seam — the diskpart call; tests fake it.</param>
    /// <param name="listPartitions">Test seam — the storage stack's partition records of a disk; tests fake it.</param>
    /// <param name="isOodiFat32">Test seam — whether a volume is the OODI-formatted FAT32 partition just created.</param>
    /// <returns>The preparation's outcome: the boot volume's letter, or why nothing changed.</returns>
    public static BootPartitionPreparation Prepare(
        char dataVolumeLetter,
        int diskNumber,
        DiskPartitionStyle style,
        long plannedBytes,
        DiskpartRunner? runDiskpart = null,
        Func<int, IReadOnlyList<DiskPartitionEntry>>? listPartitions = null,
        Func<char, bool>? isOodiFat32 = null)
    {
        runDiskpart ??= RunDiskpart;
        listPartitions ??= ListPartitions;
        isOodiFat32 ??= IsOodiFat32;

        char letter = char.ToUpperInvariant(dataVolumeLetter);
        if (style == DiskPartitionStyle.Unknown) return BootPartitionPreparation.Failed("unknown partition style");
        // The boot partition must be at least 3 GiB (3 * 1024 MiB); smaller plans fail before the
        // disk is touched.
        if (plannedBytes < 3L * 1024L * MiB)
            return BootPartitionPreparation.Failed("planned size below the minimum");

        IReadOnlyList<DiskPartitionEntry> before;
        try { before = listPartitions(diskNumber); }
        catch (Exception e) { return BootPartitionPreparation.Failed($"partitions of disk {diskNumber} could not be read ({e.Message})"); }

        // The data partition is found by its drive letter, which was upper-cased above because the
        // listing stores upper-case letters.
        DiskPartitionEntry? data = before.FirstOrDefault(p => p.DriveLetter == letter);
        if (data is null) return BootPartitionPreparation.Failed($"volume {letter}: is not on disk {diskNumber}");

        string script = BuildPrepareScript(letter, style, plannedBytes);
        // The exit code is not checked yet: even a failed script may have shrunk or created
        // something, so the disk is always re-read first.
        var result = Run(runDiskpart, script, "prepare");

        // what the disk looks like now: the unchanged partitions plus the new partition
        IReadOnlyList<DiskPartitionEntry> after;
        try { after = listPartitions(diskNumber); }
        catch (Exception e)
        {
            // diskpart may have shrunk the data partition. The rollback cannot
            // be told what to delete without the listing. The data is intact
            // either way; what may remain is a smaller volume the user has to
            // extend again.
            Logging.Internals.Log?.Error($"BootPartitionPreparer: disk {diskNumber} could not be re-read after diskpart ({e.Message}); NOT rolled back.");
            return BootPartitionPreparation.Failed("the result could not be checked");
        }

        // Success needs all three checks: a zero exit code, exactly one matching new partition,
        // and that partition really being an OODI-labelled FAT32 volume.
        if (result.ExitCode == 0)
        {
            DiskPartitionEntry? created = FindCreatedPartition(before, after, data, plannedBytes);
            // A created partition without a drive letter counts as failure too, since the caller
            // needs the letter to use the boot volume.
            if (created?.DriveLetter is char bootLetter && isOodiFat32(bootLetter))
            {
                Logging.Internals.Log?.Info($"BootPartitionPreparer: {letter}: now carries boot partition {bootLetter}: ({created.Size} bytes) on disk {diskNumber}.");
                return new BootPartitionPreparation(Succeeded: true, BootVolumeLetter: bootLetter, Failure: null);
            }
        }

        Logging.Internals.Log?.Warning($"BootPartitionPreparer: preparing {letter}: failed (diskpart {result.ExitCode}); rolling back.");
        // Rollback compares against the listing from before diskpart ran; whatever it finds new on
        // the disk gets deleted.
        RollBack(runDiskpart, listPartitions, diskNumber, letter, before, data);
        return BootPartitionPreparation.Failed(result.ExitCode != 0 ? $"diskpart returned {result.ExitCode}" : "the new partition did not check out");
    }

    /// <summary>
    /// The diskpart script that cuts the boot partition off the data volume:
    /// shrink it below its partition's end, then create, format and assign the
    /// new FAT32 partition in the space that frees. The script selects the
    /// volume by its letter rather than a numbered partition.
    /// </summary>
    /// <param name="dataVolumeLetter">The volume to shrink.</param>
    /// <param name="style">The disk's partition style — decides whether the new partition gets the MBR ID 0C and is made active.</param>
    /// <param name="plannedBytes">The new partition's size in bytes.</param>
    public static string BuildPrepareScript(char dataVolumeLetter, DiskPartitionStyle style, long plannedBytes)
    {
        // Integer division rounds down, so 3.5 GiB plus 100 bytes becomes 3584 MiB;
        // FindCreatedPartition's tolerance covers the lost remainder.
        long sizeMb = plannedBytes / MiB;
        string names = sizeMb.ToString(CultureInfo.InvariantCulture);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"SELECT VOLUME {char.ToUpperInvariant(dataVolumeLetter)}");

        // The volume gives up one MiB more than the new partition takes, so the
        // partition created afterwards fits into the freed space.
        long shrinkToMb = sizeMb + 1L;
        string shrinkNames = shrinkToMb.ToString(CultureInfo.InvariantCulture);
        // DESIRED and MINIMUM are equal, so diskpart either frees the full amount or does not
        // shrink at all.
        sb.AppendLine($"SHRINK DESIRED={shrinkNames} MINIMUM={shrinkNames}");

        sb.AppendLine(style == DiskPartitionStyle.Mbr
        ? "CREATE PARTITION PRIMARY SIZE=" + names + " ID=0C"
        : "CREATE PARTITION PRIMARY SIZE=" + names);
        // The label must stay "OODI" because IsOodiFat32 checks for exactly this label to confirm
        // the result.
        sb.AppendLine("FORMAT FS=FAT32 LABEL=\"OODI\" QUICK");
        // Only MBR disks get the active flag; GPT has no active partition.
        if (style == DiskPartitionStyle.Mbr) sb.AppendLine("ACTIVE");
        sb.AppendLine("ASSIGN"); // next free letter
        return sb.ToString();
    }

    /// <summary>
    /// The partition diskpart created: new since <paramref name="before"/>, behind
    /// the data partition, and within the size tolerance of the planned size.
    /// <c>null</c> unless exactly one partition matches — ambiguity is a failure.
    /// </summary>
    public static DiskPartitionEntry? FindCreatedPartition(
        IReadOnlyList<DiskPartitionEntry> before,
        IReadOnlyList<DiskPartitionEntry> after,
        DiskPartitionEntry data,
        long plannedBytes)
    {
        // Only partitions behind the data partition count, because the shrink frees space at the
        // data partition's end.
        var candidates = NewPartitions(before, after)
            .Where(p => p.Offset > data.Offset && Math.Abs(p.Size - plannedBytes) <= SizeTolerance)
            .ToList();
        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// The diskpart script that puts the disk back how it was: the partitions
    /// that did not exist before are deleted, and the volume is extended over
    /// the space they left. <c>null</c> when there is nothing to undo — no
    /// partition is new and the data partition did not shrink.
    /// </summary>
    public static string? BuildRollbackScript(
        int diskNumber,
        char dataVolumeLetter,
        IReadOnlyList<DiskPartitionEntry> before,
        IReadOnlyList<DiskPartitionEntry> after,
        DiskPartitionEntry dataBefore)
    {
        var added = NewPartitions(before, after).ToList();
        // The data partition is matched by offset, since its start does not move while its size
        // and drive letter may change.
        DiskPartitionEntry? dataNow = after.FirstOrDefault(p => p.Offset == dataBefore.Offset);
        bool dataShrank = dataNow is not null && dataNow.Size < dataBefore.Size;
        // Returning null lets RollBack skip diskpart entirely when the failed attempt left the
        // disk untouched.
        if (added.Count == 0 && !dataShrank) return null; // nothing changed

        var sb = new System.Text.StringBuilder();
        if (added.Count > 0)
        {
            // Partitions are worked on through their disk in diskpart's terms.
            // The storage stack's PartitionNumber equals diskpart's.
            sb.AppendLine($"SELECT DISK {diskNumber.ToString(CultureInfo.InvariantCulture)}");
            foreach (var part in added)
            {
                // This relies on the storage stack's PartitionNumber matching diskpart's
                // numbering; if they differ, the wrong partition would be selected.
                sb.AppendLine($"SELECT PARTITION {part.PartitionNumber.ToString(CultureInfo.InvariantCulture)}");
                sb.AppendLine("DELETE PARTITION OVERRIDE"); // also removes protected partitions
            }
        }
        sb.AppendLine($"SELECT VOLUME {char.ToUpperInvariant(dataVolumeLetter)}");
        // EXTEND runs even when no partition was added, taking back space that a shrink alone had
        // freed.
        sb.AppendLine("EXTEND");
        return sb.ToString();
    }

    /// <summary>Partitions of <paramref name="after"/> the disk did not have before.</summary>
    static IEnumerable<DiskPartitionEntry> NewPartitions(
        IReadOnlyList<DiskPartitionEntry> before,
        IReadOnlyList<DiskPartitionEntry> after)
    {
        // Partitions are told apart by offset, not number, because numbers can shift when
        // partitions are created or deleted.
        var knownOffsets = new HashSet<long>(before.Select(p => p.Offset));
        return after.Where(p => !knownOffsets.Contains(p.Offset));
    }

    static void RollBack(
        DiskpartRunner runDiskpart,
        Func<int, IReadOnlyList<DiskPartitionEntry>> listPartitions,
        int diskNumber,
        char letter,
        IReadOnlyList<DiskPartitionEntry> before,
        DiskPartitionEntry dataBefore)
    {
        try
        {
            // The disk is listed again here rather than reusing Prepare's listing, so the rollback
            // works from the disk's current state.
            string? script = BuildRollbackScript(diskNumber, letter, before, listPartitions(diskNumber), dataBefore);
            if (script is null)
            {
                Logging.Internals.Log?.Info("BootPartitionPreparer: nothing had changed; no rollback needed.");
                return;
            }
            var result = Run(runDiskpart, script, "rollback");
            DiskPartitionEntry? restored = listPartitions(diskNumber).FirstOrDefault(p => p.Offset == dataBefore.Offset);
            // The restored size may fall short by up to the tolerance and still count as restored,
            // since extending does not land on the exact byte.
            if (result.ExitCode != 0 || restored is null || restored.Size < dataBefore.Size - SizeTolerance)
                Logging.Internals.Log?.Error($"BootPartitionPreparer: rollback on disk {diskNumber} did not restore {letter}: to {dataBefore.Size} bytes (now {restored?.Size}). The data is intact; the volume is smaller.");
        }
        catch (Exception e)
        {
            Logging.Internals.Log?.Error($"BootPartitionPreparer: rollback on disk {diskNumber} failed ({e.Message}).");
        }
    }

    /// <summary>Runs one diskpart script through the runner, logging the script and its output.</summary>
    static (int ExitCode, string Output) Run(DiskpartRunner runDiskpart, string script, string purpose)
    {
        Logging.Internals.Log?.Info($"BootPartitionPreparer: diskpart {purpose} script:{Environment.NewLine}{script}");
        var result = runDiskpart(script);
        Logging.Internals.Log?.Info($"BootPartitionPreparer: diskpart {purpose} returned {result.ExitCode}:{Environment.NewLine}{result.Output}");
        return result;
    }

    /// <summary>Whether a volume is the OODI-labelled FAT32 partition this just created.</summary>
    static bool IsOodiFat32(char letter)
    {
        try
        {
            var drive = new System.IO.DriveInfo($"{letter}:\\");
            return drive.IsReady
                && string.Equals(drive.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase)
                && string.Equals(drive.VolumeLabel, "OODI", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Runs a diskpart script through a temp file — diskpart's real interface.</summary>
    static (int ExitCode, string Output) RunDiskpart(string script)
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"oodi-bootpartition-{Guid.NewGuid():N}.txt");
        System.IO.File.WriteAllText(path, script);
        try
        {
            using var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = System.IO.Path.Combine(Environment.SystemDirectory, "diskpart.exe");
            process.StartInfo.Arguments = "/S \"" + path + "\"";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            // The output is read to the end before WaitForExit, so a full output pipe cannot stall
            // diskpart while this process waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        finally
        {
            try { System.IO.File.Delete(path); }
            catch { /* a leftover temp file is noise, not a failure */ }
        }
    }

    /// <summary>
    /// The partitions of one disk as the Windows storage management provider
    /// sees them — offsets and sizes in bytes, with Windows' own
    /// <c>PartitionNumber</c>, which diskpart's partition numbering equals.
    /// </summary>
    static IReadOnlyList<DiskPartitionEntry> ListPartitions(int diskNumber)
    {
        var scope = new System.Management.ManagementScope(@"root\Microsoft\Windows\Storage");
        var query = new System.Management.SelectQuery("MSFT_Partition", $"DiskNumber = {diskNumber}");
        using var searcher = new System.Management.ManagementObjectSearcher(scope, query);

        var result = new List<DiskPartitionEntry>();
        foreach (System.Management.ManagementObject item in searcher.Get())
        {
            using (item)
            {
                // WMI gives '\0' for a partition without a letter, and that is mapped to null.
                char? letter = item["DriveLetter"] is char c && c != '\0' ? char.ToUpperInvariant(c) : null;
                result.Add(new DiskPartitionEntry(
                    Convert.ToInt32(item["PartitionNumber"]),
                    Convert.ToInt64(item["Offset"]),
                    Convert.ToInt64(item["Size"]),
                    letter));
            }
        }
        return result;
    }
}

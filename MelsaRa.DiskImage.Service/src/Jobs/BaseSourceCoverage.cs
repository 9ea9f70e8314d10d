using System.Linq;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// The pure decision core of the backup-coverage guard for dump jobs.
///
/// This type holds only the decision rule, isolated from the engine adapter,
/// the filesystem and the dump pipeline so it is unit-testable: the caller
/// gathers a plan's <see cref="Source">sources</see> (resolved offsets) and the
/// base image's <see cref="ImageDisk">image disks</see>, and receives a
/// verdict. Disk metadata is an input, never probed here.
/// </summary>
public static class BaseSourceCoverage
{
    /// <summary>
    /// Shared because Unknown carries no names; the empty array is never handed out for writing.
    /// </summary>
    private static readonly Result UnknownResult = new(Verdict.Unknown, Array.Empty<string>());

    /// <summary>
    /// Reads the <see cref="ImageDisk">image disks</see> of the image at a path
    /// through the imaging engine, or <c>null</c> when the engine refuses or
    /// the path holds a virtual image. Replaceable so the guard core can be
    /// exercised without a real engine image on disk.
    /// </summary>
    public static Func<string, IReadOnlyList<ImageDisk>?> ReadImageDisks { get; set; } =
        ReadImageDisksFromEngine;

    /// <summary>
    /// Decides whether the plan's sources are fully covered by the base image's
    /// captured disks.
    /// </summary>
    /// <param name="sources">
    /// Every disk/volume/region the plan captures, with its engine offsets.
    /// </param>
    /// <param name="imageDisks">
    /// The disks of the base image, each with the offsets of its completely
    /// captured volumes and regions.
    /// </param>
    public static Result Decide(IReadOnlyList<Source> sources, IReadOnlyList<ImageDisk> imageDisks)
    {
        // An empty plan or an image with no readable disks yields Unknown rather than Covered, so
        // missing metadata is never read as full coverage.
        if (sources is null || sources.Count == 0 || imageDisks is null || imageDisks.Count == 0)
        {
            return UnknownResult;
        }

        // A source counts as covered only when one single image disk holds all of its offsets;
        // offsets spread across two disks do not cover it. A source with no required offsets is
        // always reported missing.
        var missing = sources
            .Where(source => !imageDisks.Any(disk =>
                source.RequiredOffsets.Count > 0
                && source.RequiredOffsets.All(offset => disk.CompleteOffsets.Contains(offset))))
            .Select(source => source.Name)
            .ToList();

        // Missing keeps plan order, and a name appears once per uncovered source, so duplicates in
        // the plan stay duplicated here.
        return missing.Count == 0
            ? new Result(Verdict.Covered, Array.Empty<string>())
            : new Result(Verdict.Missing, missing);
    }

    /// <summary>
    /// Whether the coverage guard applies to a dump's destination path: dump
    /// images are written as {baseName}_{yyyyMMdd_HHmmss}.vhd. Any other name
    /// is always guarded, as is a dump without a known chain root.
    ///
    /// A dump whose chain root (<paramref name="chainRootFileName"/>) has the
    /// same run stem as the destination is not guarded.
    /// </summary>
    public static bool AppliesTo(string destinationPath, string? chainRootFileName)
    {
        var stem = RunStem(destinationPath);
        // A name without a run stamp, or an unknown chain root, falls back to guarding, so doubt
        // never skips the check.
        if (stem is null || string.IsNullOrEmpty(chainRootFileName))
        {
            return true;
        }

        // Stems compare case-insensitively, so "Data_20240101_120000" and "data_20240102_080000"
        // share the stem "Data" and skip the guard.
        return !string.Equals(RunStem(chainRootFileName), stem, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file name of the chain root of a base image: the image itself when it
    /// is not incremental, otherwise its first named parent, or <c>null</c> when
    /// the header cannot be read or names no parent.
    /// </summary>
    public static string? ChainRootFileName(
        string baseImagePath,
        Func<string, ImageHeaderReader.ImageHeader?>? readHeader = null)
    {
        readHeader ??= ImageHeaderReader.TryReadHeader;
        var header = readHeader(baseImagePath);
        if (header is null)
        {
            return null;
        }

        if (!header.IsIncremental)
        {
            return Path.GetFileName(baseImagePath);
        }

        // Blank parent entries are passed over; the first non-blank one names the root.
        var parent = header.Parents.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        return parent is null ? null : Path.GetFileName(parent);
    }

    /// <summary>
    /// The run stem of a reservation-named image: its file name (path and
    /// extension ignored) with the trailing {yyyyMMdd_HHmmss} run stamp cut
    /// off, or <c>null</c> for any other name.
    /// </summary>
    internal static string? RunStem(string destinationPath)
    {
        var name = Path.GetFileNameWithoutExtension(destinationPath);
        const string runStampFormat = "yyyyMMdd_HHmmss";
        // The stamp is 15 characters; for "Sys_20240101_120000" stampStart is 4, the '_' sits at
        // index 3, and the stem is "Sys".
        var stampStart = name.Length - runStampFormat.Length;
        // At least two characters must precede the stamp, the underscore plus a one-character
        // stem, so a bare stamp or "_stamp" gives null.
        if (stampStart < 2
            || name[stampStart - 1] != '_'
            || !DateTime.TryParseExact(
                name[stampStart..],
                runStampFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _))
        {
            return null;
        }

        return name[..(stampStart - 1)];
    }

    /// <summary>The classification of a job's planned sources against its base image.</summary>
    public enum Verdict
    {
        /// <summary>The disk metadata could not be probed; not evidence either way.</summary>
        Unknown,

        /// <summary>Every source of the job is fully covered by one image disk.</summary>
        Covered,

        /// <summary>At least one source is not fully covered by any image disk.</summary>
        Missing,
    }

    /// <summary>The verdict of a coverage decision.</summary>
    /// <param name="Verdict">The classification of the plan.</param>
    /// <param name="Missing">The names of the sources that are not covered.</param>
    public sealed record Result(Verdict Verdict, IReadOnlyList<string> Missing);

    /// <summary>One physical source of a dump plan.</summary>
    /// <param name="Name">Human-readable description, e.g. a drive or partition path.</param>
    /// <param name="RequiredOffsets">
    /// The engine offsets a single image disk must hold as complete to fully
    /// cover this source.
    /// </param>
    public sealed record Source(string Name, IReadOnlyList<ulong> RequiredOffsets);

    /// <summary>One disk of the base image.</summary>
    /// <param name="CompleteOffsets">
    /// The offsets of the disk's volumes and regions that the image captured
    /// completely.
    /// </param>
    public sealed record ImageDisk(IReadOnlyCollection<ulong> CompleteOffsets);

    private static IReadOnlyList<ImageDisk>? ReadImageDisksFromEngine(string? path)
    {
        try
        {
            using var image = DiskImage.EAL.Lib.ImageInformation.Create(path);
            // A virtual image is treated like an unreadable one, so the caller sees no disk list
            // at all.
            if (image is null || image.IsVirtualDisk)
            {
                return null;
            }

            var disks = new List<ImageDisk>();
            var driveList = image.GetDriveList();
            for (uint index = 0, count = driveList.GetCount(); index < count; index++)
            {
                var drive = driveList.Get(index);
                // A set, because a volume and a region may report the same offset and Decide only
                // tests membership.
                var offsets = new HashSet<ulong>();
                var volumeList = drive.GetVolumeList();
                for (uint volumeIndex = 0, volumeCount = volumeList.GetCount(); volumeIndex < volumeCount; volumeIndex++)
                {
                    var volume = volumeList.Get(volumeIndex);
                    // Only completely captured volumes and regions count; a partial one leaves its
                    // offset out, and a source needing it is then missing.
                    if (volume.IsCompleteImageVolume())
                    {
                        offsets.Add(volume.GetOffset());
                    }
                }
                var regionList = drive.GetRegionList();
                for (uint regionIndex = 0, regionCount = regionList.GetCount(); regionIndex < regionCount; regionIndex++)
                {
                    var region = regionList.Get(regionIndex);
                    if (region.IsCompleteImageRegion())
                    {
                        offsets.Add(region.GetOffset());
                    }
                }

                disks.Add(new ImageDisk(offsets));
            }

            return disks;
        }
        catch
        {
            return null;
        }
    }
}

/*
 * Resolves the source identifiers of an imaging request into EAL drive, volume and region lists.
 * Resolve parses every identifier first, and only when at least one parses does it rescan disks
 * and snapshot each local drive's volumes and regions into private entry records holding GUID,
 * offset, size and letter. Whole-disk tokens are matched in a first pass so that later partition,
 * region and drive-letter tokens on an already selected disk can be skipped, and a shared set of
 * formatted tokens drops duplicates. Matching falls back from GUID to offset and size, and returns
 * nothing when the choice stays ambiguous. Getter failures become zero or empty values instead of
 * exceptions.
 */
using System.Runtime.Versioning;

using Microsoft.Extensions.Logging;

using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Service.Hosting;

namespace MelsaRa.DiskImage.Service.Jobs;

[SupportedOSPlatform("windows")]
public sealed class ServiceStorageResolver
{
    /// <summary>
    /// Used here only to trigger the disk rescan; the drive lists themselves come from the static
    /// DriveList.GetLocalDrives call.
    /// </summary>
    private readonly EalHost _ealHost;
    private readonly ILogger<ServiceStorageResolver> _logger;

    public ServiceStorageResolver(EalHost ealHost, ILogger<ServiceStorageResolver> logger)
    {
        _ealHost = ealHost;
        _logger  = logger;
    }

    /// <summary>
    /// ResolvedSources and Sources stay null only on the early return where no identifier parsed;
    /// otherwise both are set, possibly empty, and each Sources entry pairs a raw identifier with
    /// the offsets it covers.
    /// </summary>
    public sealed record ResolvedSelection(
        DriveList Drives,
        VolumeList Volumes,
        RegionList Regions,
        IReadOnlyList<string> Unresolved,
        IReadOnlyList<string>? ResolvedSources = null,
        IReadOnlyList<BaseSourceCoverage.Source>? Sources = null);

    /// <summary>
    /// Turns the parsed <c>sourceVolumes</c> identifiers of an <c>image</c> request into
    /// the typed EAL lists the image flow consumes.  Disks are rescanned once per request
    /// and every token is matched against the local disks, volumes and regions found then.
    /// Identifiers that cannot be parsed or matched are logged or left in
    /// <see cref="ResolvedSelection.Unresolved"/> so the caller can report them.  Each
    /// resolved selection is paired with the byte offsets it covers.
    /// </summary>
    public ResolvedSelection Resolve(IEnumerable<string> sourceVolumes)
    {
        DriveList drives = new();
        VolumeList volumes = new();
        RegionList regions = new();
        // Holds unparseable identifiers first, then unmatched ones in the order the two passes
        // meet them.
        List<string> unresolved = [];

        var tokens = new List<(string Raw, SourceVolumeToken Token)>();
        foreach (String raw in sourceVolumes)
        {
            if (SourceVolumeToken.TryParse(raw, out SourceVolumeToken token))
            {
                tokens.Add((raw, token));
                continue;
            }

            _logger.LogWarning("Unparseable source identifier: {Source}", raw);
            unresolved.Add(raw);
        }

        // With nothing parseable the rescan is skipped and all three lists come back empty.
        if (tokens.Count == 0)
        {
            return new ResolvedSelection(drives, volumes, regions, unresolved);
        }

        // One RescanDisks for the whole request, then a single in-memory catalogue of every
        // local disk with its volumes and regions, built once up front.
        _ealHost.Engine.RescanDisks();
        List<DriveEntry> driveEntries = [];
        List<VolumeEntry> volumeEntries = [];
        List<RegionEntry> regionEntries = [];
        DriveList localDrives = DriveList.GetLocalDrives();
        UInt64 driveCount = localDrives.GetCount();
        for (UInt32 i = 0; i < driveCount; i++)
        {
            Drive drive = localDrives.Get(i);
            String guid = SafeGuid(drive);
            // Size goes through SafeCall, so a drive whose size cannot be read is catalogued with
            // size 0 and can still match a token by GUID.
            var driveEntry = new DriveEntry(drive, guid, SafeCall(drive.GetSize), []);
            driveEntries.Add(driveEntry);

            VolumeList volList = drive.GetVolumeList();
            UInt64 volCount = volList.GetCount();
            for (UInt32 j = 0; j < volCount; j++)
            {
                Volume volume = volList.Get(j);
                UInt64 offset = SafeCall(volume.GetOffset);
                // Only nonzero offsets are recorded for whole-disk coverage, so a volume at offset
                // 0, or one whose offset read failed and became 0, adds nothing to the drive's
                // covered list.
                if (offset != 0UL)
                {
                    driveEntry.VolumeOffsets.Add(offset);
                }
                // Each volume is keyed by its drive's GUID, which is empty when the GUID could not
                // be read, and its letter is reduced to one uppercase character or null.
                volumeEntries.Add(new VolumeEntry(volume, guid, offset,
                    SafeCall(volume.GetSize), NormalizeLetter(volume.GetVolumeLetter().ToString())));
            }

            RegionList regList = drive.GetRegionList();
            UInt64 regCount = regList.GetCount();
            for (UInt32 k = 0; k < regCount; k++)
            {
                Region region = regList.Get(k);
                regionEntries.Add(new RegionEntry(region, guid,
                    SafeCall(region.GetOffset), SafeCall(region.GetSize)));
            }
        }

        // driveSources holds the Format() text of every token already taken, ignoring case, so a
        // repeated identifier is processed once and its repeats are dropped without being reported
        // as unresolved.
        var driveSources = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        // Only non-empty disk GUIDs are added, so tokens on a disk without a readable GUID are
        // never skipped as covered.
        var diskCovered = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        List<String> resolvedSources = [];
        List<BaseSourceCoverage.Source> sources = [];

        // Disk tokens first: a whole-disk selection covers its volumes and regions, so
        // matching them ahead of the others lets those be skipped as already covered.
        foreach ((String raw, SourceVolumeToken token) in tokens)
        {
            // Tokens of other kinds short-circuit before Add, leaving their formatted text
            // unclaimed for the second pass.
            if (token.Kind != SourceVolumeToken.SelectionKind.WholeDisk ||
                !driveSources.Add(token.Format()))
            {
                continue;
            }

            DriveEntry? entry = MatchDrive(driveEntries, token);
            if (entry is null)
            {
                unresolved.Add(raw);
                continue;
            }

            drives.Add(entry.Drive);
            resolvedSources.Add($"{raw} -> disk:{entry.Guid};size:{entry.Size}");
            // Whole disk: the volume offsets gathered for the drive count as covered.
            sources.Add(new BaseSourceCoverage.Source(raw, entry.VolumeOffsets));
            if (entry.Guid.Length > 0)
            {
                diskCovered.Add(entry.Guid);
            }
            _logger.LogInformation("Resolved whole disk {Guid} ({Size} bytes) for imaging.",
                entry.Guid, entry.Size);
        }

        // Second pass over the same tokens in their original order; whole-disk tokens have no case
        // in the switch and pass through untouched.
        foreach ((String raw, SourceVolumeToken token) in tokens)
        {
            switch (token.Kind)
            {
                case SourceVolumeToken.SelectionKind.Partition:
                    // Already covered by a whole-disk selection: the disk token carries the
                    // image for both, and a duplicate would snapshot the volume a second time.
                    if (token.DiskId.Length > 0 && diskCovered.Contains(token.DiskId))
                    {
                        _logger.LogDebug("Volume {Raw} already covered by a whole-disk selection; skipping.",
                            raw);
                        break;
                    }
                    // The format is claimed only after the coverage check, so a covered token
                    // skipped above never enters driveSources.
                    if (!driveSources.Add(token.Format()))
                    {
                        break;
                    }
                    VolumeEntry? volume = MatchVolume(volumeEntries, token);
                    if (volume is null)
                    {
                        unresolved.Add(raw);
                        break;
                    }

                    volumes.AddVolume(volume.Volume);
                    resolvedSources.Add(
                        $"{raw} -> volume disk:{volume.Guid};offset:{volume.Offset};size:{volume.Size}");
                    sources.Add(new BaseSourceCoverage.Source(raw, [volume.Offset]));
                    _logger.LogInformation(
                        "Resolved volume {Raw} to disk:{Guid} offset:{Offset} size:{Size} for imaging.",
                        raw, volume.Guid, volume.Offset, volume.Size);
                    break;

                case SourceVolumeToken.SelectionKind.Region:
                    if (token.DiskId.Length > 0 && diskCovered.Contains(token.DiskId))
                    {
                        _logger.LogDebug("Region {Raw} already covered by a whole-disk selection; skipping.",
                            raw);
                        break;
                    }
                    if (!driveSources.Add(token.Format()))
                    {
                        break;
                    }
                    // Regions use the same on-disk matching as volumes, against the catalogue
                    // built from each drive's region list.
                    RegionEntry? region = MatchRegion(regionEntries, token);
                    if (region is null)
                    {
                        unresolved.Add(raw);
                        break;
                    }

                    regions.Add(region.Region);
                    resolvedSources.Add(
                        $"{raw} -> region disk:{region.Guid};offset:{region.Offset};size:{region.Size}");
                    sources.Add(new BaseSourceCoverage.Source(raw, [region.Offset]));
                    _logger.LogInformation(
                        "Resolved region {Raw} to disk:{Guid} offset:{Offset} size:{Size} for imaging.",
                        raw, region.Guid, region.Offset, region.Size);
                    break;

                case SourceVolumeToken.SelectionKind.DriveLetter:
                    if (!driveSources.Add(token.Format()))
                    {
                        break;
                    }
                    // Takes the first volume on any disk whose normalized letter equals the
                    // token's letter; coverage is then judged by that volume's disk GUID rather
                    // than by the token.
                    VolumeEntry? rootVolume = volumeEntries.Find(v => v.Letter == token.Letter);
                    if (rootVolume is null)
                    {
                        unresolved.Add(raw);
                        break;
                    }
                    // A volume whose drive GUID is empty is never in diskCovered, so it is
                    // selected here even if its drive was also chosen whole.
                    if (diskCovered.Contains(rootVolume.Guid))
                    {
                        _logger.LogDebug("Volume {Raw} already covered by a whole-disk selection; skipping.",
                            raw);
                        break;
                    }

                    volumes.AddVolume(rootVolume.Volume);
                    resolvedSources.Add(
                        $"{raw} -> volume disk:{rootVolume.Guid};offset:{rootVolume.Offset};size:{rootVolume.Size}");
                    sources.Add(new BaseSourceCoverage.Source(raw, [rootVolume.Offset]));
                    _logger.LogInformation("Resolved source volume {Letter}: for imaging.",
                        token.Letter);
                    break;
            }
        }

        return new ResolvedSelection(drives, volumes, regions, unresolved, resolvedSources, sources);
    }

    private static DriveEntry? MatchDrive(List<DriveEntry> drives, SourceVolumeToken token)
    {
        // Without a GUID the whole-disk selection is matched by disk size alone.
        List<DriveEntry> candidates = token.DiskId.Length > 0
            ? drives.FindAll(d => String.Equals(d.Guid, token.DiskId, StringComparison.OrdinalIgnoreCase))
            : drives.FindAll(d => d.Size == token.Size);
        // With a GUID, a lone match is returned whatever its size; without one, every candidate
        // already has the wanted size, so two drives of equal size stay two after filtering and
        // yield null.
        return DisambiguateBySize(candidates, token.Size, d => d.Size);
    }

    private static VolumeEntry? MatchVolume(List<VolumeEntry> volumes, SourceVolumeToken token) =>
        MatchOnDisk(volumes, token, v => v.Guid, v => v.Offset, v => v.Size);

    private static RegionEntry? MatchRegion(List<RegionEntry> regions, SourceVolumeToken token) =>
        MatchOnDisk(regions, token, r => r.Guid, r => r.Offset, r => r.Size);

    /// <summary>
    /// Matches a volume/region token against its resolved disk.  With a GUID the disk
    /// identity is exact and only ambiguity-by-offset-alone is disambiguated by size; an
    /// identifier without a GUID must match offset AND size uniquely, otherwise nothing
    /// is matched.
    /// </summary>
    internal static T? MatchOnDisk<T>(
        IReadOnlyList<T> entries,
        SourceVolumeToken token,
        Func<T, String> guidOf,
        Func<T, UInt64> offsetOf,
        Func<T, UInt64> sizeOf)
        where T : class
    {
        Boolean haveGuid = token.DiskId.Length > 0;
        List<T> candidates = entries
            .Where(e => offsetOf(e) == token.Offset
                        && (!haveGuid || String.Equals(guidOf(e), token.DiskId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (!haveGuid)
        {
            // Offsets are compared across all disks when the token has no GUID, so identical
            // layouts collide: a volume at offset 1048576 with equal size on two disks gives two
            // size matches and null.
            List<T> bySize = candidates.FindAll(e => sizeOf(e) == token.Size);
            return bySize.Count == 1 ? bySize[0] : null;
        }

        return DisambiguateBySize(candidates, token.Size, sizeOf);
    }

    /// <summary>
    /// Returns a lone candidate as is, null for none, and otherwise the unique candidate of the
    /// wanted size; candidates of sizes 500 and 1000 with 1000 wanted return the second, while two
    /// of size 1000 return null.
    /// </summary>
    private static T? DisambiguateBySize<T>(List<T> candidates, UInt64 wantedSize, Func<T, UInt64> sizeOf)
        where T : class
    {
        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        List<T> bySize = candidates.FindAll(c => sizeOf(c) == wantedSize);
        return bySize.Count == 1 ? bySize[0] : null;
    }

    /// <summary>
    /// Any exception or null GUID becomes the empty string, which no GUID token can equal and which
    /// keeps the disk out of diskCovered.
    /// </summary>
    private static String SafeGuid(Drive drive)
    {
        try
        {
            return drive.GetGuid() ?? String.Empty;
        }
        catch
        {
            return String.Empty;
        }
    }

    /// <summary>
    /// Maps any exception from the getter to 0, so an unreadable offset or size is stored as 0 and
    /// only a token giving 0 can match it.
    /// </summary>
    private static UInt64 SafeCall(Func<UInt64> getter)
    {
        try
        {
            return getter();
        }
        catch
        {
            return 0UL;
        }
    }

    /// <summary>
    /// Takes the first non-space character upper-cased with the invariant culture; " d" gives "D",
    /// while "1" or whitespace-only input gives null.
    /// </summary>
    private static String? NormalizeLetter(String? value)
    {
        if (String.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        Char letter = Char.ToUpperInvariant(value.Trim()[0]);
        return letter is >= 'A' and <= 'Z' ? letter.ToString() : null;
    }

    /// <summary>
    /// VolumeOffsets starts empty and is filled while the drive's volumes are scanned, then passed
    /// to the coverage Source when the drive is selected whole.
    /// </summary>
    private sealed record DriveEntry(Drive Drive, string Guid, UInt64 Size, List<UInt64> VolumeOffsets);

    /// <summary>
    /// Guid is the owning drive's GUID, compared by MatchOnDisk and by the drive-letter coverage
    /// check.
    /// </summary>
    private sealed record VolumeEntry(Volume Volume, string Guid, UInt64 Offset, UInt64 Size, string? Letter);

    /// <summary>
    /// Carries no letter; regions are reachable only through region tokens matched by offset, size
    /// and GUID.
    /// </summary>
    private sealed record RegionEntry(Region Region, string Guid, UInt64 Offset, UInt64 Size);
}

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// A byte range on one physical drive, so a partition can be matched to the range it lies in.
/// </summary>
public readonly record struct DiskExtent(int DiskNumber, ulong Offset, ulong Length)
{
    /// <summary>Whether the half-open ranges [Offset, Offset+Length) and [offset, offset+length) share a byte.</summary>
    public bool Overlaps(ulong offset, ulong length) => offset < Offset + Length && Offset < offset + length;
}

/// <summary>
/// The disks, and optionally the byte ranges on them, that may be offered as targets -- or an
/// unknown scope when they could not be determined. Ranges given also name their disks.
/// </summary>
public sealed class HostingDisks
{
    /// <summary>
    /// An empty known scope: RestrictsTargets is false for it, so targets are not narrowed.
    /// </summary>
    public static readonly HostingDisks None = new(new HashSet<int>(), Array.Empty<DiskExtent>(), unknownReason: null);

    private HostingDisks(IReadOnlySet<int> numbers, IReadOnlyList<DiskExtent> extents, string? unknownReason)
    {
        Numbers = numbers;
        Extents = extents;
        UnknownReason = unknownReason;
    }

    /// <summary>Exactly this set of disks.</summary>
    public static HostingDisks Of(IEnumerable<int> numbers) =>
        new(new HashSet<int>(numbers), Array.Empty<DiskExtent>(), unknownReason: null);

    /// <summary>A scope given by byte ranges; the disks are those the ranges lie on.</summary>
    public static HostingDisks Of(IEnumerable<DiskExtent> extents)
    {
        var list = extents.ToList();
        // Disk numbers come from the ranges, so a disk appears once however many ranges lie on it.
        return new HostingDisks(new HashSet<int>(list.Select(e => e.DiskNumber)), list, unknownReason: null);
    }

    /// <summary>The enumeration failed; the scope is unknown, so no drive is ruled out.</summary>
    public static HostingDisks Unknown(string reason) => new(new HashSet<int>(), Array.Empty<DiskExtent>(), reason);

    public IReadOnlySet<int> Numbers { get; }
    public IReadOnlyList<DiskExtent> Extents { get; }

    /// <summary>True when the facts could not be gathered, as opposed to "no drive can host".</summary>
    public bool IsUnknown => UnknownReason is not null;

    public string? UnknownReason { get; }

    /// <summary>False when the scope is known and names no disk, so targets are not narrowed.</summary>
    public bool RestrictsTargets => IsUnknown || Numbers.Count > 0;

    /// <summary>
    /// An unknown scope rules out no drive, so every path may host.
    /// </summary>
    public bool MayHost(string physicalDrivePath) => IsUnknown || PathHostingDisks.Contains(Numbers, physicalDrivePath);

    /// <summary>As <see cref="MayHost"/>, and the partition must overlap a range given for its drive, if any.</summary>
    public bool MayHostPartition(string physicalDrivePath, ulong offset, ulong length)
    {
        if (!MayHost(physicalDrivePath))
        {
            return false;
        }
        // A zero-length partition cannot overlap any range, so it is accepted instead of always
        // being refused.
        if (IsUnknown || length == 0)
        {
            return true;
        }

        int number = PathHostingDisks.ParsePhysicalDriveNumber(physicalDrivePath);
        var geometryOnDrive = Extents.Where(e => e.DiskNumber == number).ToList();
        // A drive with no range given accepts every partition; only drives with ranges are checked
        // by overlap.
        return geometryOnDrive.Count == 0 || geometryOnDrive.Any(e => e.Overlaps(offset, length));
    }

    public override string ToString() => IsUnknown
        ? $"unknown ({UnknownReason})"
        : Numbers.Count == 0
            ? "none"
            : Extents.Count > 0
                ? string.Join(", ", Extents.Select(e => $"PhysicalDrive{e.DiskNumber} @{e.Offset}+{e.Length}"))
                : "PhysicalDrive " + string.Join(", ", Numbers);
}

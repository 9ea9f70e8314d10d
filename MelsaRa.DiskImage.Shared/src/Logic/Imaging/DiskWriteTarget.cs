namespace MelsaRa.DiskImage.Shared.Logic.Imaging;

/// <summary>
/// Describes a disk area that is about to be written to: either the whole drive or a
/// single area inside it.
/// </summary>
/// <param name="DiskNumber">The number of the disk being written to.</param>
/// <param name="Offset">Byte offset of the written area; <c>0</c> for a whole-disk write.</param>
/// <param name="Length">Length in bytes of the written area; <c>0</c> signals that the whole disk is written.</param>
public readonly record struct DiskWriteTarget(int DiskNumber, ulong Offset, ulong Length)
{
    /// <summary>
    /// Whether this write targets the whole drive rather than a single area (<see cref="Length"/> is <c>0</c>).
    /// </summary>
    public bool IsWholeDisk => Length == 0;

    /// <summary>Creates a target describing a write of the entire disk <paramref name="diskNumber"/>.</summary>
    public static DiskWriteTarget WholeDisk(int diskNumber) =>
        new(diskNumber, 0, 0);

    /// <summary>Creates a target describing a write of the <paramref name="length"/> bytes at <paramref name="offset"/> on disk <paramref name="diskNumber"/>.</summary>
    public static DiskWriteTarget Area(int diskNumber, ulong offset, ulong length) =>
        new(diskNumber, offset, length);
}

/*
 * Cylinder, head and sector layout of a disk whose Capacity is the product of all four fields.
 */
namespace MelsaRa.DiskImage.EAL.Lib;

public readonly record struct Geometry(int Cylinders, int HeadsPerCylinder, int SectorsPerTrack, int BytesPerSector = 512)
{
    public long Capacity =>
        checked((long) Cylinders * HeadsPerCylinder * SectorsPerTrack * BytesPerSector);

    public static Geometry FromCapacity(long capacity, int bytesPerSector = 512)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        if (bytesPerSector is not (512 or 4096))
            throw new ArgumentOutOfRangeException(nameof(bytesPerSector));

        // Caps the count at 255 × 16 × 65,535 sectors.
        long sectors = Math.Min(capacity / bytesPerSector, 255L * 16 * 65_535);

        int heads = 16;
        // Heads stay at 16; for 1 GiB at 512 bytes there are 2,097,152 sectors, so 63 sectors per
        // track gives 2,080 cylinders. Leftover sectors are dropped, making Capacity less than or
        // equal to the input.
        int sectorsPerTrack = sectors < 63L * 16 * 65_535 ? 63 : 255;
        long cylinders = sectors / (heads * sectorsPerTrack);

        return new Geometry((int) cylinders, heads, sectorsPerTrack, bytesPerSector);
    }
}

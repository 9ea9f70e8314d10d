namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
    /// <summary>
    /// Geometry of a source physical disk as reported by Windows. <see cref="Length"/>
    /// is the total addressable size in bytes; <see cref="LogicalSectorSize"/> is the
    /// logical sector size the OS reports for the device; <see cref="PhysicalSectorSize"/>
    /// is the underlying media sector size.
    /// </summary>
    public readonly struct PhysicalDiskGeometry
    {
        /// <summary>
        /// Total size in bytes, always positive when built by PhysicalDiskGeometryReader.
        /// </summary>
        public ulong Length { get; }

        /// <summary>
        /// Logical sector size in bytes (from <c>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX</c>).
        /// </summary>
        public uint LogicalSectorSize { get; }

        /// <summary>
        /// Physical sector size in bytes (from <c>StorageAccessAlignmentProperty</c>).
        /// Falls back to <see cref="LogicalSectorSize"/> when the device does not expose
        /// the storage access alignment descriptor.
        /// </summary>
        public uint PhysicalSectorSize { get; }

        /// <summary>
        /// No validation happens here; the reader rejects a zero size or zero logical sector size
        /// before constructing.
        /// </summary>
        public PhysicalDiskGeometry(ulong length, uint logicalSectorSize, uint physicalSectorSize)
        {
            Length = length;
            LogicalSectorSize = logicalSectorSize;
            PhysicalSectorSize = physicalSectorSize;
        }
    }
}

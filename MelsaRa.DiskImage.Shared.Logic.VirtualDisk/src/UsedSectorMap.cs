using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>
/// Builds a <see cref="DiskCopyPlan"/> for a source disk by asking each of its locked NTFS
/// volumes for its allocation bitmap and mapping the allocated clusters back to disk offsets.
/// Everything outside those ranges — MBR/GPT, ESP, MSR, recovery — is copied in full, and so
/// is a volume whose layout the map cannot establish; the plan is only an optimisation.
/// </summary>
internal static class UsedSectorMap
{
    /// <summary>
    /// Gap between two used clusters that is still copied as one range: re-reading that
    /// little is cheaper than splitting the volume into many tiny reads.
    /// </summary>
    public const ulong MergeGapBytes = 64 << 10;

    /// <summary>
    /// FSCTL_GET_VOLUME_BITMAP fails with this code when the buffer holds only part of the bitmap;
    /// the loop treats it as "continue", not as an error.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;
    /// <summary>
    /// VOLUME_BITMAP_BUFFER starts with two 64-bit fields, StartingLcn and BitmapSize, before the
    /// bitmap bytes.
    /// </summary>
    private const int BitmapHeaderSize = 16;
    /// <summary>
    /// Header plus 1 MiB of bitmap, so each call covers up to 8,388,608 clusters; at 4 KiB clusters
    /// that is 32 GiB of volume per round.
    /// </summary>
    private const int BitmapBufferSize = 16 + (1 << 20);

    // FSCTL_GET_NTFS_VOLUME_DATA -> NTFS_VOLUME_DATA_BUFFER.
    private const int NtfsVolumeDataSize = 0x60;

    private const uint GenericRead = 0x80000000;
    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const uint FileAttributeNormal = 0x80;

    /// <summary>
    /// Plans the copy of <paramref name="sourcePhysicalPath"/>. Without locked volumes — or
    /// if no volume could be mapped — the plan copies the whole device.
    /// </summary>
    public static DiskCopyPlan Build(
        string sourcePhysicalPath,
        int physicalDriveNumber,
        PhysicalDiskGeometry geometry,
        DiskVolumeLock sourceLock)
    {
        List<MappedVolume> mapped = new();
        int unmapped = 0;

        // A zero sector size would make the alignment checks in TryMapVolume divide by zero.
        if (geometry.LogicalSectorSize == 0)
        {
            VirtualDiskLog.Warning($"UsedSectorMap: '{sourcePhysicalPath}' reports no sector size; the whole disk is copied.");
            return DiskCopyPlan.WholeDisk(geometry.Length);
        }

        using SafeFileHandle rawDisk = VirtDiskNativeMethods.CreateFile(
            sourcePhysicalPath,
            GenericRead,
            FileShareReadWrite,
            IntPtr.Zero,
            OpenExisting,
            FileAttributeNormal,
            IntPtr.Zero);
        // Any failure here only costs speed, so the plan falls back to a full copy instead of
        // throwing.
        if (rawDisk.IsInvalid)
        {
            VirtualDiskLog.Warning($"UsedSectorMap: cannot open '{sourcePhysicalPath}' (0x{Marshal.GetLastPInvokeError():X8}); the whole disk is copied.");
            return DiskCopyPlan.WholeDisk(geometry.Length);
        }

        using FileStream disk = new(rawDisk, FileAccess.Read, 1, false);

        foreach ((string volume, SafeFileHandle handle) in sourceLock.LockedHandles)
        {
            if (TryMapVolume(volume, handle, physicalDriveNumber, geometry, disk) is { } mappedVolume)
            {
                mapped.Add(mappedVolume);
            }
            else
            {
                // Counted only for reporting; an unmapped volume needs no range of its own because
                // Compose copies everything outside mapped volumes.
                unmapped++;
            }
        }

        return Compose(geometry.Length, mapped, unmapped);
    }

    /// <summary>
    /// Combines the mapped <paramref name="volumes"/> into one ordered, non-overlapping list
    /// of disk ranges covering the whole device: allocated clusters and unmapped volumes are
    /// used ranges, everything else — and free space inside mapped volumes — is skipped.
    /// </summary>
    internal static DiskCopyPlan Compose(
        ulong diskLength,
        IReadOnlyList<MappedVolume> volumes,
        int unmappedVolumes)
    {
        List<MappedVolume> ordered = new(volumes);
        // Compose walks volumes left to right and relies on ascending offsets to find overlaps and
        // gaps.
        ordered.Sort((a, b) => a.Offset.CompareTo(b.Offset));

        List<DiskRange> ranges = new();
        ulong position = 0;
        ulong allocated = 0;

        foreach (MappedVolume volume in ordered)
        {
            // Clipped so a volume that claims to run past the disk end cannot produce ranges
            // beyond diskLength.
            ulong end = Math.Min(volume.Offset + volume.Length, diskLength);
            // position is the end of the previous volume, so an offset below it means two volumes
            // overlap.
            if (volume.Offset < position || volume.Offset >= diskLength)
            {
                // Overlapping or out-of-range volumes mean the geometry is untrustworthy.
                VirtualDiskLog.Warning($"UsedSectorMap: volume at offset {volume.Offset} overlaps another or lies past the disk end; the whole disk is copied.");
                return DiskCopyPlan.WholeDisk(diskLength);
            }

            // Space before the volume (partition tables, other partitions, unmapped volumes) is
            // copied in full.
            Append(ranges, position, volume.Offset - position);
            foreach (DiskRange used in volume.UsedRanges)
            {
                // UsedRanges are relative to the volume start; this makes them disk offsets.
                ulong from = volume.Offset + used.Offset;
                ulong to = Math.Min(from + used.Length, end);
                if (from < to)
                {
                    Append(ranges, from, to - from);
                }
            }

            // Only clusters the bitmap marks allocated are counted; the merged gaps and the volume
            // tail are copied but not added here.
            allocated += volume.AllocatedBytes;
            // The free space left in the volume between used ranges is skipped because position
            // jumps to the volume end.
            position = end;
        }

        // Whatever follows the last volume, such as a backup GPT, is copied in full.
        Append(ranges, position, diskLength - position);
        return new DiskCopyPlan(ranges, allocated, ordered.Count, unmappedVolumes);
    }

    private static void Append(List<DiskRange> ranges, ulong offset, ulong length)
    {
        if (length == 0)
        {
            return;
        }

        if (ranges.Count > 0)
        {
            DiskRange last = ranges[^1];
            // Requires ranges to arrive in ascending order; an offset before the last range's
            // start is added as a new range instead.
            if (offset >= last.Offset && offset <= last.End + MergeGapBytes)
            {
                // Absorb the gap (or the overlap) between the two ranges.
                ulong merged = Math.Max(last.End, offset + length);
                ranges[^1] = new DiskRange(last.Offset, merged - last.Offset);
                return;
            }
        }

        ranges.Add(new DiskRange(offset, length));
    }

    /// <summary>
    /// Maps one NTFS volume to its allocated ranges, or null when the map has to fall back to
    /// copying the whole volume: not a single extent on the source disk, not NTFS, an unusable
    /// cluster geometry, no NTFS boot sector on the raw disk, or a bitmap that cannot be read.
    /// </summary>
    private static MappedVolume? TryMapVolume(
        string volume,
        SafeFileHandle handle,
        int physicalDriveNumber,
        PhysicalDiskGeometry geometry,
        FileStream disk)
    {
        IReadOnlyList<VOLUME_DISK_EXTENT>? extents = VolumeTopology.GetExtents(handle);
        // Only a single extent on this very disk can be turned into disk offsets by adding one
        // start offset.
        if (extents is not { Count: 1 }
            || extents[0].DiskNumber != physicalDriveNumber
            || extents[0].StartingOffset < 0
            || extents[0].ExtentLength <= 0)
        {
            // Spanned, striped or foreign-disk volumes: their clusters are not laid out
            // contiguously on this device, so they are copied whole.
            VirtualDiskLog.Info($"UsedSectorMap: '{volume}' is not one extent on PhysicalDrive{physicalDriveNumber}; copied whole.");
            return null;
        }

        ulong start = (ulong)extents[0].StartingOffset;
        ulong length = (ulong)extents[0].ExtentLength;

        if (QueryNtfsVolumeData(handle) is not { } data)
        {
            VirtualDiskLog.Info($"UsedSectorMap: '{volume}' is not NTFS (0x{Marshal.GetLastPInvokeError():X8}); copied whole.");
            return null;
        }

        ulong totalClusters = data.TotalClusters;
        uint clusterSize = data.BytesPerCluster;
        // Clusters must be whole sectors and the volume sector-aligned, and the reported clusters
        // must fit in the extent, otherwise cluster offsets would not map onto disk bytes.
        if (clusterSize == 0
            || clusterSize % geometry.LogicalSectorSize != 0
            || start % geometry.LogicalSectorSize != 0
            || totalClusters * clusterSize > length)
        {
            VirtualDiskLog.Info($"UsedSectorMap: '{volume}' has a layout the map cannot use (cluster {clusterSize}, sector {data.BytesPerSector}, " +
                $"clusters {totalClusters}, length {length}); copied whole.");
            return null;
        }

        if (!HasRawNtfsBootSector(disk, start, geometry.LogicalSectorSize))
        {
            // The volume reports NTFS, but the raw disk at the volume's offset does not;
            // encrypted volumes report their logical contents.
            VirtualDiskLog.Info($"UsedSectorMap: '{volume}' has no NTFS boot sector on the disk itself (BitLocker?); copied whole.");
            return null;
        }

        // The byte gap is converted to clusters; with 4 KiB clusters a 64 KiB gap allows 16 free
        // clusters to be bridged.
        ClusterRunBuilder runs = new(totalClusters, MergeGapBytes / clusterSize);
        if (!TryReadBitmap(handle, totalClusters, runs))
        {
            VirtualDiskLog.Info($"UsedSectorMap: cluster bitmap of '{volume}' cannot be read (0x{Marshal.GetLastPInvokeError():X8}); copied whole.");
            return null;
        }

        List<DiskRange> used = new();
        foreach ((ulong firstLcn, ulong clusters) in runs.Finish())
        {
            used.Add(new DiskRange(firstLcn * clusterSize, clusters * clusterSize));
        }

        // The bytes past the last cluster, up to the end of the extent, are copied as well.
        ulong clusteriseLimit = totalClusters * clusterSize;
        if (clusteriseLimit < length)
        {
            used.Add(new DiskRange(clusteriseLimit, length - clusteriseLimit));
        }

        ulong allocatedBytes = runs.AllocatedClusters * clusterSize;
        VirtualDiskLog.Info($"UsedSectorMap: '{volume}' at {start}, {length} bytes: {allocatedBytes} bytes in use " +
            $"({runs.AllocatedClusters} of {totalClusters} clusters of {clusterSize} bytes), {used.Count} range(s).");
        return new MappedVolume(start, length, used, allocatedBytes);
    }

    internal readonly record struct MappedVolume(
        ulong Offset,
        ulong Length,
        IReadOnlyList<DiskRange> UsedRanges,
        ulong AllocatedBytes);

    /// <summary>The subset of <c>FSCTL_GET_NTFS_VOLUME_DATA</c> the map needs.</summary>
    internal readonly record struct NtfsVolumeData(
        ulong TotalClusters,
        ulong FreeClusters,
        uint BytesPerSector,
        uint BytesPerCluster);

    /// <summary>
    /// Queries NTFS geometry; null when the filesystem is something else or reports no
    /// clusters.
    /// </summary>
    internal static NtfsVolumeData? QueryNtfsVolumeData(SafeFileHandle handle)
    {
        IntPtr buffer = Marshal.AllocHGlobal(NtfsVolumeDataSize);
        try
        {
            if (!VirtDiskNativeMethods.DeviceIoControl(
                    handle,
                    VirtDiskNativeMethods.FSCTL_GET_NTFS_VOLUME_DATA,
                    IntPtr.Zero,
                    0,
                    buffer,
                    NtfsVolumeDataSize,
                    out uint returned,
                    IntPtr.Zero) || returned < NtfsVolumeDataSize / 2)
            {
                return null;
            }

            NtfsVolumeData data = new(
                (ulong)Marshal.ReadInt64(buffer, 16),
                (ulong)Marshal.ReadInt64(buffer, 24),
                (uint)Marshal.ReadInt32(buffer, 40),
                (uint)Marshal.ReadInt32(buffer, 44));
            // Zero clusters would give a map with nothing used, so the volume is treated as
            // unmappable instead.
            return data.TotalClusters > 0 ? data : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads the first sector of the volume straight from the raw disk and checks it for the
    /// NTFS signature. False when it cannot be read in full.
    /// </summary>
    private static bool HasRawNtfsBootSector(FileStream disk, ulong volumeOffset, uint sectorSize)
    {
        try
        {
            byte[] sector = new byte[sectorSize];
            // The stream offset must be sector-aligned for raw device reads; TryMapVolume checks
            // this alignment before calling.
            disk.Position = (long)volumeOffset;
            if (disk.ReadAtLeast(sector, sector.Length, throwOnEndOfStream: false) < sector.Length)
            {
                return false;
            }

            return IsNtfsBootSector(sector);
        }
        catch (IOException readEx)
        {
            VirtualDiskLog.Info($"UsedSectorMap: boot sector at {volumeOffset} cannot be read: {readEx.Message}");
            return false;
        }
    }

    /// <summary>True when <paramref name="sector"/> carries the NTFS OEM id at offset 3.</summary>
    internal static bool IsNtfsBootSector(ReadOnlySpan<byte> sector)
    {
        // The check needs bytes 3 to 10, so a shorter span counts as no signature.
        return sector.Length >= 11 && sector.Slice(3, 8).SequenceEqual("NTFS    "u8);
    }

    /// <summary>
    /// Reads the cluster bitmap in chunks from cluster 0, feeding each piece to
    /// <paramref name="runs"/>. False when the filesystem refuses the query or returns an
    /// unexpected piece.
    /// </summary>
    internal static bool TryReadBitmap(SafeFileHandle handle, ulong totalClusters, ClusterRunBuilder runs)
    {
        IntPtr input = Marshal.AllocHGlobal(sizeof(long));
        IntPtr output = Marshal.AllocHGlobal(BitmapBufferSize);
        byte[] piece = new byte[BitmapBufferSize - BitmapHeaderSize];

        try
        {
            long startingLcn = 0;
            while ((ulong)startingLcn < totalClusters)
            {
                Marshal.WriteInt64(input, startingLcn);

                bool complete = VirtDiskNativeMethods.DeviceIoControl(
                    handle,
                    VirtDiskNativeMethods.FSCTL_GET_VOLUME_BITMAP,
                    input,
                    sizeof(long),
                    output,
                    BitmapBufferSize,
                    out uint returned,
                    IntPtr.Zero);

                // With ERROR_MORE_DATA the output still holds a valid partial bitmap, so only
                // other errors abort.
                if (!complete && Marshal.GetLastPInvokeError() != ERROR_MORE_DATA)
                {
                    return false;
                }

                long startingBit = Marshal.ReadInt64(output, 0);
                long bitmapSize = Marshal.ReadInt64(output, 8);
                // returned counts the header too; a short reply gives zero bytes and fails the
                // check below.
                long pieceBytes = Math.Max(0L, (long)returned - BitmapHeaderSize);
                // BitmapSize is the count of clusters from StartingLcn to the volume end, so the
                // last piece may hold fewer valid bits than its bytes.
                long pieceBits = Math.Min(bitmapSize, pieceBytes * 8);
                // A piece that starts elsewhere or is empty would break consecutive feeding and
                // could loop forever.
                if (startingBit != startingLcn || pieceBits <= 0)
                {
                    return false;
                }

                Marshal.Copy(IntPtr.Add(output, BitmapHeaderSize), piece, 0, (int)pieceBytes);
                runs.Add(piece, (ulong)startingBit, (ulong)pieceBits);

                // The next request starts right after the bits just consumed.
                startingLcn = startingBit + pieceBits;

                // A successful call returned the rest of the bitmap; ERROR_MORE_DATA asks
                // for another round from the next cluster.
                if (complete)
                {
                    break;
                }
            }

            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(input);
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// Groups a least-significant-bit-first cluster bitmap into maximal runs of allocated
    /// clusters. Feed successive, non-overlapping bitmap pieces via
    /// <see cref="Add(byte[], ulong, ulong)"/>, then call <see cref="Finish"/>. Allocated runs
    /// separated by no more than the configured cluster gap are merged.
    /// </summary>
    internal sealed class ClusterRunBuilder
    {
        private readonly ulong _totalClusters;
        private readonly ulong _maxGapClusters;
        private readonly List<(ulong FirstLcn, ulong Clusters)> _runs = new();
        private ulong _runStart;
        private bool _inRun;
        private ulong _next;

        public ClusterRunBuilder(ulong totalClusters, ulong maxGapClusters)
        {
            _totalClusters = totalClusters;
            _maxGapClusters = maxGapClusters;
        }

        public ulong AllocatedClusters { get; private set; }

        /// <summary>
        /// Adds a bitmap piece of <paramref name="bitCount"/> consecutive clusters,
        /// starting at cluster <paramref name="firstLcn"/>. Bits past the end of the volume
        /// are ignored.
        /// </summary>
        public void Add(byte[] bitmap, ulong firstLcn, ulong bitCount)
        {
            // Runs are built in one pass, so a gap or repeat in the pieces would give wrong
            // offsets; this is a caller error, not a data error.
            if (firstLcn != _next)
            {
                throw new ArgumentException($"Bitmap pieces must be consecutive (expected cluster {_next}, got {firstLcn}).", nameof(firstLcn));
            }

            if (firstLcn >= _totalClusters)
            {
                return;
            }

            // Bits past the volume end are padding and must not count as allocated.
            bitCount = Math.Min(bitCount, _totalClusters - firstLcn);
            ulong i = 0;
            while (i < bitCount)
            {
                byte current = bitmap[i >> 3];
                // Whole-byte shortcut only when the byte is aligned and fully inside the valid bit
                // count.
                if ((i & 7) == 0 && i + 8 <= bitCount)
                {
                    // Fast-forward entire bytes: 0xFF is one allocated run, zero a free gap.
                    if (current == 0 || current == 0xFF)
                    {
                        if (current == 0xFF)
                        {
                            Open(firstLcn + i);
                            AllocatedClusters += 8;
                        }
                        else
                        {
                            Close(firstLcn + i);
                        }

                        i += 8;
                        continue;
                    }
                }

                // Bit 0 of each byte is the lowest-numbered cluster in it.
                if ((current & (1 << (int)(i & 7))) != 0)
                {
                    Open(firstLcn + i);
                    AllocatedClusters++;
                }
                else
                {
                    Close(firstLcn + i);
                }

                i++;
            }

            _next = firstLcn + bitCount;
        }

        public IReadOnlyList<(ulong FirstLcn, ulong Clusters)> Finish()
        {
            // Closes a run still open at the end of the last piece, ending it at the first cluster
            // not fed.
            Close(_next);
            return _runs;
        }

        private void Open(ulong lcn)
        {
            if (_inRun)
            {
                return;
            }

            if (_runs.Count > 0)
            {
                (ulong previousStart, ulong previousClusters) = _runs[^1];
                ulong previousEnd = previousStart + previousClusters;
                // lcn is never below previousEnd here, because runs close before a new one opens,
                // so the subtraction cannot wrap.
                if (lcn - previousEnd <= _maxGapClusters)
                {
                    // Bridge across the free clusters between the two used runs.
                    _runs.RemoveAt(_runs.Count - 1);
                    _runStart = previousStart;
                    _inRun = true;
                    return;
                }
            }

            _runStart = lcn;
            _inRun = true;
        }

        private void Close(ulong lcn)
        {
            if (!_inRun)
            {
                return;
            }

            _runs.Add((_runStart, lcn - _runStart));
            _inRun = false;
        }
    }
}

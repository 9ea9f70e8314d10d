using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// Writes the volume structures: a zeroed metadata area, the boot sector (and backup), FSInfo
/// (and backup), the root directory and two FATs. Pure bytes, all I/O in an
/// <see cref="IBlockTarget"/>, so it can be tested against a file stream.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>The reserved area, both FATs and the root directory cluster are zeroed first, so nothing
/// from an earlier file system is inherited.</item>
/// <item>The root directory is one cluster; with no label it stays empty. With a label, the
/// 32-byte volume-label entry goes in the first root directory entry.</item>
/// <item>The boot sector is written last, after everything else has been flushed.</item>
/// </list>
///
/// Everything is recomputed from <see cref="Fat32Layout"/>. FAT entries are 32-bit with the top
/// four bits reserved.
/// </remarks>
internal static class Fat32Formatter
{
    /// <summary>Metadata is zeroed in chunks of this many bytes.</summary>
    private const int ZeroChunkBytes = 1 << 20; // 1 MiB

    /// <summary>The volume label that means none (space padded to 11 bytes).</summary>
    public const string NoName = "NO NAME";

    /// <summary>The media descriptor of a fixed disk (and the first FAT entry's low byte).</summary>
    public const byte Media = 0xF8;

    /// <summary>Characters FAT will not accept in a volume label.</summary>
    public const string InvalidLabelChars = "\"*+,./:;<=>?[\\]|";

    /// <summary>Format the volume described by <paramref name="layout"/>.</summary>
    public static void Format(
        IBlockTarget target, Fat32Layout layout, string label, uint volumeId, DateTime created,
        CancellationToken ct = default)
    {
        // A null label is allowed and becomes NO NAME; only the target and layout must be
        // non-null.
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(layout);

        // The label is validated before anything is written, so an invalid label throws with the
        // disk untouched.
        var labelBytes = LabelBytes(label);
        var sector = (int)layout.BytesPerSector;

        // 1. Every metadata sector (reserved area + both FATs + the root directory cluster).
        long metadataBytes = ((long)layout.DataStartSector + layout.SectorsPerCluster) * sector;
        // One buffer is reused for every chunk; the last chunk is cut to the bytes left, so
        // nothing past the root directory cluster is written.
        var zeros = new byte[ZeroChunkBytes];
        for (long at = 0; at < metadataBytes; at += ZeroChunkBytes)
        {
            // Cancellation is honoured only while zeroing; once the metadata writes below begin,
            // they run to the end.
            ct.ThrowIfCancellationRequested();
            target.Write(at, zeros.AsSpan(0, (int)Math.Min(ZeroChunkBytes, metadataBytes - at)));
        }

        // 2. First sector of each FAT: cluster 0 = media descriptor, cluster 1 = all bits set
        //    (volume clean, no I/O errors), cluster 2 = root directory (end of chain).
        var fat = new byte[sector];
        var span = fat.AsSpan();
        // The top four bits stay clear in entry 0 and entry 2 because FAT32 reserves them, but
        // entry 1 writes all 32 bits set.
        BinaryPrimitives.WriteUInt32LittleEndian(span[..], 0x0FFFFF00u | Media);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 0xFFFFFFFFu);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], 0x0FFFFFFFu);
        // Both FAT copies get the same first sector, so they match from the start.
        for (var fatIndex = 0; fatIndex < Fat32Layout.FatCount; fatIndex++)
        {
            target.Write(layout.FatStartSector(fatIndex) * sector, span);
        }

        // 3. The volume-label directory entry (labelled volumes only).
        if (!IsNoName(labelBytes))
        {
            // Only the first sector of the root cluster is rewritten; the rest stays zero from
            // step 1, and a zero first byte ends the directory.
            var root = new byte[sector];
            WriteLabelEntry(root, labelBytes, created);
            target.Write(layout.DataStartSector * sector, root);
        }

        // 4. FSInfo (offset 0 "RRaA", 0x1E4 "rrAa", free count + next free, trailer).
        var fsInfo = BuildFsInfo(layout);
        // This sector sits between FSInfo and the backup boot sector and carries only the 0x55AA
        // signature.
        var reserved = new byte[sector];   // reserved sector with boot signature
        reserved[510] = 0x55;
        reserved[511] = 0xAA;

        // 5. The boot sector; it goes down last.
        var boot = BuildBootSector(layout, labelBytes, volumeId);

        // This is the last cancellation point; past it, the backups, FSInfo and boot sector all go
        // down together.
        ct.ThrowIfCancellationRequested();

        // Backups go first and the primary boot sector goes last after a flush. If the process is
        // interrupted earlier, sector 0 still lacks a FAT32 boot sector and the volume is not
        // recognised half-built.
        target.Write(7 * sector, fsInfo);                    // backup FSInfo
        target.Write(8 * sector, reserved);                  // backup reserved sector
        target.Write(6 * sector, boot);                      // backup boot sector
        target.Write(1 * sector, fsInfo);                    // FSInfo
        target.Write(2 * sector, reserved);                  // reserved sector
        target.Flush();
        // The second flush makes sure sector 0 has reached the target before Format returns.
        target.Write(0, boot);                               // ← FAT32 begins here
        target.Flush();
    }

    /// <summary>A fresh, random 32-bit volume serial number.</summary>
    public static uint NewVolumeId() =>
        BinaryPrimitives.ReadUInt32LittleEndian(RandomNumberGenerator.GetBytes(sizeof(uint)));

    /// <summary>The boot sector with the BIOS parameter block of a FAT32 volume.</summary>
    internal static byte[] BuildBootSector(Fat32Layout l, byte[] labelBytes, uint volumeId)
    {
        var sector = new byte[l.BytesPerSector];
        var b = sector.AsSpan();

        // Jump 0x58 from offset 2 lands at 0x5A = 90, which is the boot stub below, past the
        // 90-byte BPB.
        b[0] = 0xEB; b[1] = 0x58; b[2] = 0x90;            // JMP $+0x5A ; NOP ("EB 58 90" - convention)
        Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(b[3..]); // the familiar OEM name

        // BIOS Parameter Block.
        BinaryPrimitives.WriteUInt16LittleEndian(b[11..], (ushort)l.BytesPerSector);
        b[13] = (byte)l.SectorsPerCluster;
        BinaryPrimitives.WriteUInt16LittleEndian(b[14..], l.ReservedSectors);
        // The bytes not set here (root entries at 17, 16-bit total sectors at 19, 16-bit FAT size
        // at 22) stay zero, as FAT32 requires.
        b[16] = Fat32Layout.FatCount;
        b[21] = Media;
        BinaryPrimitives.WriteUInt16LittleEndian(b[24..], l.SectorsPerTrack);
        BinaryPrimitives.WriteUInt16LittleEndian(b[26..], l.Heads);
        BinaryPrimitives.WriteUInt32LittleEndian(b[28..], l.HiddenSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(b[32..], l.TotalSectors);

        // FAT32 extended BPB.
        BinaryPrimitives.WriteUInt32LittleEndian(b[36..], l.FatSizeSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(b[44..], Fat32Layout.RootCluster);
        // These sector numbers must match where Format writes FSInfo (1) and the backup boot
        // sector (6).
        BinaryPrimitives.WriteUInt16LittleEndian(b[48..], 1);    // FSInfo sector
        BinaryPrimitives.WriteUInt16LittleEndian(b[50..], 6);    // backup boot sector
        b[64] = 0x80;                                            // FIXED DISK drive number
        // 0x29 declares that the serial, label and type fields at 67, 71 and 82 are present.
        b[66] = 0x29;                                            // boot signature ⇒ next three valid
        BinaryPrimitives.WriteUInt32LittleEndian(b[67..], volumeId);
        // labelBytes must be exactly 11 bytes, which LabelBytes guarantees; a longer array would
        // overrun into the type field.
        labelBytes.CopyTo(b[71..]);                              // same label as the root entry
        Encoding.ASCII.GetBytes("FAT32   ").CopyTo(b[82..]);

        // A minimal boot stub: INT 18h (no bootable volume), then loop forever.
        b[90] = 0xCD; b[91] = 0x18;
        b[92] = 0xEB; b[93] = 0xFE;

        // In little-endian this stores 0x55 at 510 and 0xAA at 511.
        BinaryPrimitives.WriteUInt16LittleEndian(b[510..], 0xAA55);
        return sector;
    }

    /// <summary>
    /// The FSInfo sector with the hints kept correct: free count = clusters - 1 (the root needs
    /// one), next free = 3 (the root is at 2).
    /// </summary>
    internal static byte[] BuildFsInfo(Fat32Layout l)
    {
        var sector = new byte[l.BytesPerSector];
        var b = sector.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(b[0..],   0x41615252);                // "RRaA"
        BinaryPrimitives.WriteUInt32LittleEndian(b[484..], 0x61417272);                // "rrAa"
        // The root directory takes cluster 2, so one cluster fewer than ClusterCount is free; for
        // example, 1,000,000 clusters gives 999,999.
        BinaryPrimitives.WriteUInt32LittleEndian(b[488..], l.ClusterCount - 1);        // free cluster count
        BinaryPrimitives.WriteUInt32LittleEndian(b[492..], 3);                         // next free cluster
        // In little-endian the trailer ends the sector with 00 00 55 AA, at bytes 508 to 511.
        BinaryPrimitives.WriteUInt32LittleEndian(b[508..], 0xAA550000);                // trailer
        return sector;
    }

    /// <summary>Normalise a volume label to exactly 11 bytes.</summary>
    /// <exception cref="ArgumentException">The label is not representable as a FAT volume label.</exception>
    internal static byte[] LabelBytes(string? label)
    {
        // Blank or whitespace input maps to NO NAME. Surrounding spaces are trimmed, so the
        // padding later is always trailing.
        var trimmed = string.IsNullOrWhiteSpace(label) ? NoName : label.Trim();

        // The rule keeps only printable ASCII with no lower case, so every character encodes to a
        // single ASCII byte and the padded result is exactly 11 bytes.
        if (trimmed.Length > 11
            || trimmed.Any(c => c < 0x20 || c > 0x7E || char.IsLower(c) || InvalidLabelChars.Contains(c)))
        {
            throw new ArgumentException(
                $"'{label}' is not a valid FAT volume label (11 characters, upper case, no \" * + , . / : ; < = > ? [ \\ ] |).",
                nameof(label));
        }

        return Encoding.ASCII.GetBytes(trimmed.PadRight(11));
    }

    /// <summary>
    /// An explicit label of "NO NAME" is treated as no label, so it gets no root directory entry.
    /// </summary>
    private static bool IsNoName(byte[] labelBytes) => Encoding.ASCII.GetString(labelBytes).TrimEnd() == NoName;

    private static void WriteLabelEntry(byte[] root, byte[] labelBytes, DateTime created)
    {
        var entry = root.AsSpan(0, 32);
        labelBytes.CopyTo(entry);                                 // name + ext ARE the label
        // Attribute 0x08 marks the volume label; the entry has no cluster, so the root chain is
        // still the one cluster marked at FAT entry 2.
        entry[11] = 0x08;                                         // volume label, no other attributes
        BinaryPrimitives.WriteUInt16LittleEndian(entry[22..], FatTime(created));
        BinaryPrimitives.WriteUInt16LittleEndian(entry[24..], FatDate(created));
        // cluster, size and NT case flags are zero / default
    }

    /// <summary>FAT time word: hour:5 bits 11-15, minute:6 bits 5-10, second/2:5 bits 0-4.</summary>
    internal static ushort FatTime(DateTime t) =>
        (ushort)((t.Hour << 11) | (t.Minute << 5) | (t.Second / 2));

    /// <summary>FAT date word: year-1980:7 bits 9-15, month:4 bits 5-8, day:5 bits 0-4.</summary>
    internal static ushort FatDate(DateTime t) =>
        (ushort)((Math.Clamp(t.Year - 1980, 0, 127) << 9) | (t.Month << 5) | t.Day);
}

/*
 * Writes a minimal NTFS volume straight onto an unpartitioned VHDX, opens it through
 * AbstractVolumes, and checks that Reset lets go of the image file. The final open with
 * FileShare.None succeeds only when no other handle to the file is open, so that open is the
 * test's assertion.
 */
using System.Buffers.Binary;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.Tests.FileSystem;

using VirtualDisk = MelsaRa.DiskImage.EAL.Lib.VirtualDisk;

[Collection("EAL engine")]
public sealed class VhdImageVolumesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vhdvolumes").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ResetReleasesTheVhdxOfAnOpenedVolume()
    {
        string path = Path.Combine(_folder, "backup.vhdx");
        VirtualDiskCreator.Create(path, 8 * 1024 * 1024, fixedSize: false);
        // An unpartitioned disk: an NTFS boot sector and, at cluster 8, an MFT record without attributes.
        var boot = new byte[512];
        "NTFS    "u8.CopyTo(boot.AsSpan(3));
        // Sets 512-byte sectors, one sector per cluster, 8192 sectors in total and the MFT at
        // cluster 8, which is byte 4096. The -10 at offset 64 means 2^10 = 1024-byte records.
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(11), 512);
        boot[13] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(40), 8192);
        BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(48), 8);
        boot[64] = unchecked((byte)-10);
        var mft = new byte[1024];
        "FILE"u8.CopyTo(mft);
        // The update sequence sits at 48 with 3 entries (1024 / 512 + 1), the first attribute at
        // 56 where the 0xFFFFFFFF end marker sits, and 64 bytes are in use.
        mft[4] = 48; mft[6] = 3; mft[20] = 56; mft[24] = 64;
        BinaryPrimitives.WriteUInt32LittleEndian(mft.AsSpan(56), 0xFFFFFFFF);
        using (var disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite))
        {
            disk.Content.Write(boot);
            disk.Content.Position = 4096;
            disk.Content.Write(mft);
            disk.Content.Flush();
        }

        using var volumes = new AbstractVolumes();
        volumes.InitDiskImageFiles([path]);
        Assert.Contains(volumes, v => v.IsVolume);
        volumes.Reset();

        using var exclusive = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }
}

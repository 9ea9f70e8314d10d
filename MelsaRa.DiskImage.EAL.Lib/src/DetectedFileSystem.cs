/*
 * Recognises NTFS by reading the volume's first 512 bytes and matching bytes 3 to 10 against "NTFS
 * "; a match yields one DetectedFileSystem, whose Open wraps a freshly opened content stream.
 */
using System.Collections.ObjectModel;

namespace MelsaRa.DiskImage.EAL.Lib;

internal sealed class DetectedFileSystem
{
    internal string Name => "NTFS";

    internal VirtualFileSystem Open(LogicalVolumeInfo volume)
        => new(volume.OpenContent());
}

internal static class FileSystemManager
{
    internal static ReadOnlyCollection<DetectedFileSystem> DetectFileSystems(LogicalVolumeInfo volume)
    {
        using var source = volume.OpenContent();
        Span<byte> boot = stackalloc byte[512];
        // A volume shorter than 512 bytes makes ReadExactly throw EndOfStreamException.
        DiskBytes.ReadExactly(source, 0, boot);
        return Array.AsReadOnly(boot[3..11].SequenceEqual("NTFS    "u8)
            ? new DetectedFileSystem[] { new DetectedFileSystem() }
            : Array.Empty<DetectedFileSystem>());
    }
}

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>One extent of a volume on a physical disk: disk number, byte offset and byte length.</summary>
internal readonly record struct VolumeExtent(uint DiskNumber, ulong Offset, ulong Length);

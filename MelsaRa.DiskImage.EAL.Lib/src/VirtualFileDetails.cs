/*
 * Immutable record of a file's length, UTC times and attributes.
 */
namespace MelsaRa.DiskImage.EAL.Lib;

internal sealed record VirtualFileDetails(
    long Length,
    DateTime CreationTimeUtc,
    DateTime LastWriteTimeUtc,
    DateTime LastAccessTimeUtc,
    FileAttributes Attributes);

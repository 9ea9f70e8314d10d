/*
 * Provides the public VirtualDisk over a chain of image streams, plus the shared base that VHD and
 * VHDX streams build on. OpenDisk starts a case-insensitive set of visited paths; Open normalizes
 * each path, rejects cycles and chains deeper than 64, picks the format and constructs the stream.
 * A child stream's constructor calls OpenParent, which reopens through Open read-only, so one
 * ancestors set guards the whole chain. The base supplies bounds-checked positional file I/O,
 * parent fallback reads, request clamping, a Gate lock and disposal down the chain.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.DiskImage.EAL.Lib;

/// <summary>
/// A view of a supported virtual disk and its parent chain.
/// </summary>
public sealed class VirtualDisk : IDisposable
{
    /// <summary>
    /// Opens a VHD or VHDX file with the given access, together with the
    /// parent chain of a differencing disk.
    /// </summary>
    public static VirtualDisk OpenDisk(string path, FileAccess access)
        => new(ImageContentStream.Open(path, access, new(StringComparer.OrdinalIgnoreCase)));

    private readonly ImageContentStream _content;

    internal VirtualDisk(ImageContentStream content) => _content = content;

    public long Capacity => _content.Length;

    public Geometry? Geometry => _content.Geometry;

    /// <summary>
    /// Readable and, where the format supports it, writable capacity.
    /// </summary>
    public Stream Content => _content;

    /// <summary>
    /// Lists the layers from the opened image down to the base, each carrying the path of its own
    /// parent.
    /// </summary>
    public IReadOnlyList<VirtualDiskLayer> Layers =>
        [.. _content.GetLayers()];

    /// <summary>
    /// Reads the detected partition layout from the virtual contents.
    /// </summary>
    public PartitionTable Partitions =>
        PartitionTable.Read(_content, _content.Geometry.BytesPerSector);

    internal DiskContentStream ContentStream => _content;

    internal VirtualDiskType DiskType => _content.DiskType;

    /// <summary>
    /// The "B" format puts the GUID in braces.
    /// </summary>
    internal string Identity => _content.Identifier.ToString("B");

    public void Dispose() => _content.Dispose();
}

public sealed class VirtualDiskLayer
{
    private readonly string? _parent;

    internal VirtualDiskLayer(string? parent) => _parent = parent;

    /// <summary>
    /// The base layer has no parent path and returns an empty sequence.
    /// </summary>
    public IEnumerable<string> GetParentLocations()
        => _parent is null ? [] : [_parent];
}

internal abstract class ImageContentStream : DiskContentStream
{
    protected readonly FileStream File;
    protected readonly object Gate = new();
    protected ImageContentStream? Parent;
    protected string? ParentPath;

    protected ImageContentStream(FileStream file)
    {
        File = file;
    }

    public abstract Geometry Geometry { get; }

    public override bool CanWrite => !Disposed && File.CanWrite;

    internal abstract Guid Identifier { get; }

    internal abstract VirtualDiskType DiskType { get; }

    /// <summary>
    /// Yields this layer first, then recurses into the parent, so order follows the chain from
    /// child to base.
    /// </summary>
    internal IEnumerable<VirtualDiskLayer> GetLayers()
    {
        yield return new VirtualDiskLayer(ParentPath);
        if (Parent is not null)
            foreach (var layer in Parent.GetLayers())
                yield return layer;
    }

    internal static ImageContentStream Open(
        string path,
        FileAccess access,
        HashSet<string> ancestors)
    {
        // Resolve once so cycle detection is insensitive to relative
        // paths.
        path = Path.GetFullPath(path);
        // Paths are never removed from the set, so a path seen anywhere earlier in the chain fails
        // as a cycle.
        if (ancestors.Count >= 64 || !ancestors.Add(path))
            throw new InvalidDataException(
                "The virtual disk parent chain contains a cycle or is too deep.");
        // Other handles may read the file but not write it while it is open.
        var file = new FileStream(path, FileMode.Open, access, FileShare.Read);
        try
        {
            return VirtualDiskHandler.DetectFormat(path) == DiskImageEAL.ImageFormat.VHDImage
                ? new VhdContentStream(file, path, ancestors)
                : new VhdxContentStream(file, path, ancestors);
        }
        catch
        {
            // Releases the handle if format detection or the stream constructor throws, because no
            // stream took ownership.
            file.Dispose();
            throw;
        }
    }

    protected byte[] ReadFile(long position, int count)
    {
        // Written as position > Length - count so the bound check does not overflow on large
        // positions.
        if (position < 0 || count < 0 || position > File.Length - count)
            throw new InvalidDataException("A disk structure points outside its image.");
        var buffer = new byte[count];
        ReadFile(position, buffer);
        return buffer;
    }

    // Positional access avoids sharing the handle's seek pointer.
    protected void ReadFile(long position, Span<byte> bytes)
    {
        if (position < 0 || position > File.Length - bytes.Length)
            throw new InvalidDataException("A disk extent points outside its image.");
        while (!bytes.IsEmpty)
        {
            // RandomAccess.Read may return fewer bytes than asked, so the loop continues; zero
            // bytes means the file ended early.
            int n = RandomAccess.Read(File.SafeFileHandle, bytes, position);
            if (n == 0) throw new EndOfStreamException();
            position += n;
            bytes = bytes[n..];
        }
    }

    protected void WriteFile(long position, ReadOnlySpan<byte> bytes)
        => RandomAccess.Write(File.SafeFileHandle, bytes, position);

    protected void OpenParent(string imagePath, IEnumerable<string> candidates, HashSet<string> ancestors)
    {
        foreach (var candidate in candidates)
        {
            // Relative locators are resolved against the child's directory, and the result is made
            // absolute for the ancestors check.
            string resolved = Path.GetFullPath(Path.IsPathRooted(candidate)
                ? candidate
                : Path.Combine(Path.GetDirectoryName(imagePath) ?? "", candidate));
            if (!System.IO.File.Exists(resolved)) continue;
            // If an existing candidate fails to open, the exception propagates and later
            // candidates are not tried.
            var parent = Open(resolved, FileAccess.Read, ancestors);
            // The parent must match the child's capacity and sector size, because reads fall
            // through to it at the same offsets.
            if (parent.Length != Length || parent.Geometry.BytesPerSector != Geometry.BytesPerSector)
            {
                parent.Dispose();
                throw new InvalidDataException(
                    "Parent capacity or sector size does not match the child.");
            }
            Parent = parent; ParentPath = resolved;
            return;
        }
        throw new FileNotFoundException("The parent of the differencing disk could not be found.");
    }

    protected int ReadParent(long position, Span<byte> bytes)
    {
        // Without a parent, deferred ranges read as zeros.
        if (Parent is null) { bytes.Clear(); return bytes.Length; }
        DiskBytes.ReadExactly(Parent, position, bytes);
        return bytes.Length;
    }

    protected int Limit(long position, int count)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        if (position < 0) throw new ArgumentOutOfRangeException(nameof(position));
        // For example, with a 10 MiB disk, position 10 MiB - 100 and count 4096 give 100.
        return position >= Length ? 0 : (int)Math.Min(count, Length - position);
    }

    protected void ValidateWrite(long position, int count)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        if (!CanWrite) throw new NotSupportedException("The disk was opened read-only.");
        if (position < 0 || position > Length - count)
            throw new IOException("Write extends beyond the virtual disk.");
    }

    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        // Taking Gate keeps the flush from running during a block allocation, and true also
        // flushes to disk.
        lock (Gate) File.Flush(true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !Disposed)
        {
            // The finally block disposes the parent even if closing this file throws, and the
            // parent's Dispose continues down the chain.
            try { File.Dispose(); }
            finally { Parent?.Dispose(); }
        }
        base.Dispose(disposing);
    }
}

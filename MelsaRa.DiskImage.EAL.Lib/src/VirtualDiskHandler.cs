/*
 * Holds at most one open virtual disk image at a time. It can open an existing image or create a
 * fixed, dynamic or differencing one. Each open or create first validates the path and picks the
 * format from the file extension. Only then does it close any current disk and record the new
 * disk, format and path together. Failures other than VirtualDiskException are wrapped in one,
 * except for a read-only VHD, which is retried once through a footer-normalizing stream. The query
 * methods need an open disk, and Close resets all recorded state.
 */
using System;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.EAL.Lib;

public sealed class VirtualDiskHandler : IDisposable
{
    /// <summary>
    /// Null whenever no image is open; IsOpen, Close and every query method test it.
    /// </summary>
    private VirtualDisk _disk;
    private bool _disposed;

    public VirtualDiskHandler()
    {
    }

    public VirtualDisk Disk => _disk;

    public bool IsOpen => _disk != null;

    /// <summary>
    /// Set only together with FilePath after a successful open or create, and reset to
    /// UndefinedImage by Close.
    /// </summary>
    public DiskImageEAL.ImageFormat DiskFormat { get; private set; }

    public void Open(string path)
    {
        Open(path, FileAccess.Read);
    }

    /// <summary>
    /// The format is checked before Close runs, so a rejected path leaves the current disk open. A
    /// failure after Close leaves the handler with no disk.
    /// </summary>
    public void Open(string path, FileAccess access)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Disk image path must not be empty.", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Disk image file not found.", path);
        }

        var format = DetectFormat(path);

        if (format == DiskImageEAL.ImageFormat.UndefinedImage)
        {
            throw new ArgumentException("Unsupported disk image extension: " + Path.GetExtension(path), nameof(path));
        }

        // Closing here means the previous disk is released even if the open below fails.
        Close();

        try
        {
            _disk = VirtualDisk.OpenDisk(path, access);
            DiskFormat = format;
            FilePath = path;
        }
        catch (Exception ex) when (ex is not VirtualDiskException)
        {
            // The fallback applies only to a VHD opened for reading; a VHDX, or any write access,
            // goes straight to the wrapped exception.
            _disk = format == DiskImageEAL.ImageFormat.VHDImage
                && access == FileAccess.Read
                    ? TryOpenWithNormalizedFooter(path)
                    : null;

            if (_disk == null)
            {
                throw new VirtualDiskException(
                "Failed to open disk image '" + path + "'.", ex);
            }

            DiskFormat = format;
            FilePath = path;
        }
    }

    /// <summary>
    /// Reports failure by returning null rather than throwing, so Open can wrap the original
    /// exception instead.
    /// </summary>
    private static VirtualDisk TryOpenWithNormalizedFooter(string path)
    {
        FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        try
        {
            // A null result means the stream could not be normalized, and the file stream opened
            // above is disposed here.
            VhdFooterNormalizingStream normalized = VhdFooterNormalizingStream.TryCreate(file, true);

            if (normalized == null)
            {
                file.Dispose();

                return null;
            }

            try
            {
                // The disk takes over the stream, so the stream is not disposed on success.
                return new VirtualDisk(normalized);
            }
            catch
            {
                normalized.Dispose();

                return null;
            }
        }
        catch
        {
            file.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Creates a fixed-size image, then reopens it read-write so the handler holds it. Capacity
    /// must be greater than zero.
    /// </summary>
    public void CreateDisk(string path, long capacity)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Disk image path must not be empty.", nameof(path));
        }

        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
        }

        DiskImageEAL.ImageFormat format = DetectFormat(path);

        if (format == DiskImageEAL.ImageFormat.UndefinedImage)
        {
            throw new ArgumentException("Unsupported disk image extension: " + Path.GetExtension(path), nameof(path));
        }

        Close();

        try
        {
            // The creator is given only the path, so the extension check above is what limits
            // creation to the two known formats.
            VirtualDiskCreator.Create(path, capacity, fixedSize: true);
            _disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite);

            DiskFormat = format;
            FilePath = path;
        }
        catch (Exception ex) when (ex is not VirtualDiskException)
        {
            throw new VirtualDiskException("Failed to create disk image '" + path + "'.", ex);
        }
    }

    /// <summary>
    /// Follows the same flow as CreateDisk, but asks the creator for an image that is not
    /// fixed-size.
    /// </summary>
    public void CreateDynamicDisk(string path, long capacity)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Disk image path must not be empty.", nameof(path));
        }

        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
        }

        DiskImageEAL.ImageFormat format = DetectFormat(path);

        if (format == DiskImageEAL.ImageFormat.UndefinedImage)
        {
            throw new ArgumentException("Unsupported disk image extension: " + Path.GetExtension(path), nameof(path));
        }

        Close();

        try
        {
            VirtualDiskCreator.Create(path, capacity, fixedSize: false);
            _disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite);

            DiskFormat = format;
            FilePath = path;
        }
        catch (Exception ex) when (ex is not VirtualDiskException)
        {
            throw new VirtualDiskException("Failed to create dynamic disk image '" + path + "'.", ex);
        }
    }

    /// <summary>
    /// The child's size comes from the parent, hence the zero capacity. Only the child's extension
    /// is checked here, and the parent must already exist.
    /// </summary>
    public void CreateDifferencingDisk(string path, string parentPath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Disk image path must not be empty.", nameof(path));
        }

        if (string.IsNullOrWhiteSpace(parentPath))
        {
            throw new ArgumentException("Parent disk image path must not be empty.", nameof(parentPath));
        }

        if (!File.Exists(parentPath))
        {
            throw new FileNotFoundException("Parent disk image file not found.", parentPath);
        }

        DiskImageEAL.ImageFormat format = DetectFormat(path);

        if (format == DiskImageEAL.ImageFormat.UndefinedImage)
        {
            throw new ArgumentException("Unsupported disk image extension: " + Path.GetExtension(path), nameof(path));
        }

        Close();

        try
        {
            // The creator refuses a parent of the other format.
            VirtualDiskCreator.Create(path, 0, fixedSize: false, parentPath);
            _disk = VirtualDisk.OpenDisk(path, FileAccess.ReadWrite);

            DiskFormat = format;
            FilePath = path;
        }
        catch (Exception ex) when (ex is not VirtualDiskException)
        {
            throw new VirtualDiskException($"Failed to create differencing disk '{path}' with parent '{parentPath}'.", ex);
        }
    }

    /// <summary>
    /// Classifies the disk by a heuristic. More than one layer means Differencing. Otherwise the
    /// image file is Fixed if it is at least 90% of the capacity, else Dynamic. Any exception, or a
    /// missing file, gives Unknown.
    /// </summary>
    public VirtualDiskType GetDiskType()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_disk == null)
        {
            throw new InvalidOperationException("No disk image is currently open.");
        }

        try
        {
            var layers = _disk.Layers;

            if (layers != null && layers.Count() > 1)
            {
                return VirtualDiskType.Differencing;
            }

            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                var fileInfo = new FileInfo(FilePath);

                // For example, a 10 GiB capacity (10,737,418,240 bytes) gives a threshold of
                // 9,663,676,416 bytes. A 10 GiB file plus footer counts as Fixed, while a 200 MB
                // file counts as Dynamic.
                if (fileInfo.Length >= _disk.Capacity * 0.9)
                {
                    return VirtualDiskType.Fixed;
                }

                return VirtualDiskType.Dynamic;
            }
        }
        catch
        {
            // If detection fails, return unknown
        }

        return VirtualDiskType.Unknown;
    }

    public int GetSectorSize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_disk == null)
        {
            throw new InvalidOperationException("No disk image is currently open.");
        }

        // Falls back to 512 bytes when the disk reports no geometry.
        return _disk.Geometry?.BytesPerSector ?? 512;
    }

    public VolumeManager GetVolumeManager()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_disk == null)
        {
            throw new InvalidOperationException("No disk image is currently open.");
        }

        // Each call builds a new VolumeManager over the disk that is open now.
        return new VolumeManager(_disk);
    }

    /// <summary>
    /// Does nothing when no disk is open, and it does not check _disposed, so it can still be
    /// called after Dispose.
    /// </summary>
    public void Close()
    {
        if (_disk != null)
        {
            _disk.Dispose();
            _disk = null;
            DiskFormat = DiskImageEAL.ImageFormat.UndefinedImage;
            FilePath = string.Empty;
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Afterwards the Open, Create and Get methods throw
    /// ObjectDisposedException, while the properties still read the cleared state.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            Close();
            _disposed = true;
        }
    }

    /// <summary>
    /// An object exposed for callers to lock on; nothing in this class locks it.
    /// </summary>
    public object SyncRoot { get; } = new object();

    public string FilePath { get; private set; } = string.Empty;

    /// <summary>
    /// Looks only at the extension, ignoring case, and never at the file's content. For example,
    /// "disk.AVHDX" gives VHDXImage, while "disk.img" or a path with no extension gives
    /// UndefinedImage.
    /// </summary>
    public static DiskImageEAL.ImageFormat DetectFormat(string path)
    {
        string extension = Path.GetExtension(path);

        if (string.Equals(extension, ".vhd", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".avhd", StringComparison.OrdinalIgnoreCase))
        {
            return DiskImageEAL.ImageFormat.VHDImage;
        }

        if (string.Equals(extension, ".vhdx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".avhdx", StringComparison.OrdinalIgnoreCase))
        {
            return DiskImageEAL.ImageFormat.VHDXImage;
        }

        return DiskImageEAL.ImageFormat.UndefinedImage;
    }
}

/// <summary>
/// The values that GetDiskType returns.
/// </summary>
public enum VirtualDiskType
{
    Unknown,
    Fixed,
    Dynamic,
    Differencing
}

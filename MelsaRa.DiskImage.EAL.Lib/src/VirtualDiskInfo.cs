/*
 * A read-only view of a virtual disk image built on VirtualDiskHandler. It either opens and owns
 * its own handler from a path, or borrows a handler the caller has already opened. Every member
 * first checks disposal and then forwards to the handler or its disk. Queries about layers catch
 * failures and return a fallback value. Volume listing walks the logical volumes and tries to
 * detect each one's file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EAL.Lib;

public sealed class VirtualDiskInfo : IDisposable
{
    private readonly VirtualDiskHandler _handler;
    /// <summary>
    /// True only for the path constructor; Dispose disposes the handler only in that case.
    /// </summary>
    private readonly bool _ownsHandler;
    private bool _disposed;

    /// <summary>
    /// Opens the image read-only; any exception from Open propagates to the caller.
    /// </summary>
    public VirtualDiskInfo(string path)
    {
        _handler = new VirtualDiskHandler();
        _ownsHandler = true;
        _handler.Open(path, FileAccess.Read);
    }

    /// <summary>
    /// The handler must stay open for the life of this object, because the properties read
    /// handler.Disk directly.
    /// </summary>
    public VirtualDiskInfo(VirtualDiskHandler handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _ownsHandler = false;

        if (!_handler.IsOpen)
        {
            throw new InvalidOperationException("The handler must have an open disk image.");
        }
    }

    public long Capacity
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return _handler.Disk.Capacity;
        }
    }

    public Geometry? Geometry
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return _handler.Disk.Geometry;
        }
    }

    public DiskImageEAL.ImageFormat Format
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return _handler.DiskFormat;
        }
    }

    public string FilePath
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return _handler.FilePath;
        }
    }

    /// <summary>
    /// Uses the same more-than-one-layer rule as GetDiskType, but gives false when reading the
    /// layers fails.
    /// </summary>
    public bool IsDifferencing
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            try
            {
                var layers = _handler.Disk.Layers;

                return layers != null && layers.Count() > 1;
            }
            catch
            {
                return false;
            }
        }
    }

    public int SectorSize
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return _handler.GetSectorSize();
        }
    }

    public VirtualDiskType DiskType
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return _handler.GetDiskType();
        }
    }

    /// <summary>
    /// Gives 1 on any failure. That includes null Layers, where Count throws and the catch returns
    /// the fallback.
    /// </summary>
    public int LayerCount
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            try
            {
                return _handler.Disk.Layers.Count();
            }
            catch
            {
                return 1;
            }
        }
    }

    /// <summary>
    /// Collects the non-empty parent locations of every layer in layer order, without removing
    /// duplicates. A layer that throws is skipped, so the list can be partial, and a disk with no
    /// layers gives an empty list.
    /// </summary>
    public IReadOnlyList<string> GetParentPaths()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        List<string> parents = [];

        try
        {
            var layers = _handler.Disk.Layers;

            if (layers == null)
            {
                return parents;
            }

            foreach (var layer in layers)
            {
                try
                {
                    foreach (var parentLocation in layer.GetParentLocations())
                    {
                        if (!string.IsNullOrEmpty(parentLocation))
                        {
                            parents.Add(parentLocation);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return parents;
    }

    /// <summary>
    /// Produces one entry per logical volume, in the order the volume manager returns them.
    /// Failures from the volume manager itself propagate.
    /// </summary>
    public IReadOnlyList<VirtualDiskVolumeInfo> GetVolumes()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var manager = _handler.GetVolumeManager();
        var volumes = manager.GetLogicalVolumes();
        var result = new List<VirtualDiskVolumeInfo>(volumes.Length);

        foreach (var volume in volumes)
        {
            var info = new VirtualDiskVolumeInfo
            {
                Identity = volume.Identity,
                Length = volume.Length,
                PhysicalStartSector = volume.PhysicalStartSector
            };

            try
            {
                var fileSystems = FileSystemManager.DetectFileSystems(volume);

                if (fileSystems.Count > 0)
                {
                    // Takes the first file system detected; FileSystemType stays empty when none
                    // is found or detection throws.
                    info.FileSystemType = fileSystems[0].Name;
                }
            }
            catch
            {
            }

            result.Add(info);
        }

        return result;
    }

    /// <summary>
    /// A borrowed handler is left open for its owner.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            if (_ownsHandler)
            {
                _handler.Dispose();
            }

            _disposed = true;
        }
    }
}

/// <summary>
/// A plain data holder filled by GetVolumes; its strings default to empty rather than null.
/// </summary>
public class VirtualDiskVolumeInfo
{
    public string Identity { get; set; } = string.Empty;
    public string FileSystemType { get; set; } = string.Empty;
    public long Length { get; set; }
    public long PhysicalStartSector { get; set; }
}

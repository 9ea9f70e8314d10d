namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;

/// <summary>
/// Platform-agnostic view of a virtual-disk image's header, independent of any backend generation or SDK.
/// </summary>
public sealed class VirtualDiskInfo
{
    /// <summary>The on-disk container format (VHD or VHDX).</summary>
    public VirtualDiskFormat    Format                  { get; init; }
    /// <summary>The format-specific geometric subtype (fixed, dynamic, or differencing).</summary>
    public VirtualDiskSubtype   Subtype                 { get; init; }
    /// <summary>Guest-visible virtual size in bytes: what a restore has to fill on the target.</summary>
    public ulong                VirtualSize             { get; init; }
    /// <summary>Current size of the backing file in bytes, as the header reports it.</summary>
    public ulong                PhysicalSize            { get; init; }
    /// <summary>The virtual disk's logical sector size in bytes, 0 if not reported.</summary>
    public uint                 LogicalSectorSize       { get; init; }
    /// <summary>The virtual disk's physical sector size in bytes, 0 if not reported.</summary>
    public uint                 PhysicalSectorSize      { get; init; }
    /// <summary>VHDX block size in bytes (0 for VHD, which has no block attribute).</summary>
    public uint                 BlockSize               { get; init; }
    /// <summary>VHDX unique identifier (<see cref="Guid.Empty"/> for VHD).</summary>
    public Guid                 Identifier              { get; init; }
    /// <summary>Parent image path for a differencing disk, otherwise <c>null</c>.</summary>
    public string?              ParentPath              { get; init; }
}

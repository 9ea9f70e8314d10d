namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;
using System.Collections.Generic;

/// <summary>
/// Result of mounting a virtual-disk image for browsing (Windows backend).
/// </summary>
public sealed class MountedVirtualDisk
{
    /// <summary>Path to the mounted VHD or VHDX file.</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>\\.\PhysicalDriveN path of the disk the container was attached as.</summary>
    public string PhysicalPath { get; init; } = string.Empty;

    /// <summary>Disk number of the attached container (-1 if it could not be determined).</summary>
    public int DiskNumber { get; init; } = -1;

    /// <summary>True when the container was attached read-only (no write access).</summary>
    public bool ReadOnly { get; init; }

    /// <summary>Drive letters revealed by the attach (e.g. C, D); may be empty if files are not letter-addressable.</summary>
    public IReadOnlyList<string> DriveLetters { get; init; } = [];

    /// <summary>
    /// The differencing disk a read-only mount actually attached when the parent came up offline because
    /// its disk identity collides with an online disk; otherwise null. The parent file is never written.
    /// </summary>
    public string? OverlayPath { get; init; }

    /// <summary>
    /// True when Windows kept the attached disk offline. Differs from <see cref="ReadOnly"/>, which is the
    /// requested access mode.
    /// </summary>
    public bool IsOffline { get; init; }
}

/// <summary>
/// Thrown by <see cref="VirtualDiskMounter.Mount"/> when the container is already attached, instead of
/// silently attaching it a second time.
/// </summary>
public sealed class VirtualDiskAlreadyMountedException : InvalidOperationException
{
    /// <summary>Initializes the exception.</summary>
    public VirtualDiskAlreadyMountedException(string filePath, string physicalPath, IReadOnlyList<string> driveLetters)
        : base($"'{filePath}' is already attached as {physicalPath}.")
    {
        FilePath = filePath;
        PhysicalPath = physicalPath;
        // A null letter list is stored as empty, so DriveLetters is never null.
        DriveLetters = driveLetters ?? [];
    }

    /// <summary>Container path that was asked to be attached again.</summary>
    public string FilePath { get; }

    /// <summary>\\.\PhysicalDriveN path of the existing attachment.</summary>
    public string PhysicalPath { get; }

    /// <summary>Drive letters of the existing attachment; may be empty.</summary>
    public IReadOnlyList<string> DriveLetters { get; }
}

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;
using System.IO;
using System.Threading;

/// <summary>Outcome of a successful restore.</summary>
public readonly struct VirtualDiskRestoreResult
{
    /// <summary>Disk number that originally claimed the same identifier, or -1 when none was found.</summary>
    public int  CollidingDriveNumber        { get; }
    /// <summary>True when a new identifier was rolled on the target.</summary>
    public bool DiskIdentifierRegenerated   { get; }

    /// <summary>Initializes the result.</summary>
    public VirtualDiskRestoreResult(int collidingDriveNumber, bool diskIdentifierRegenerated)
        => (CollidingDriveNumber, DiskIdentifierRegenerated) = (collidingDriveNumber, diskIdentifierRegenerated);
}

/// <summary>
/// Restores a VHD or VHDX container back onto a physical disk: the inverse of the backup path.
/// Sector-copies the container onto the target device and, when asked, mutates the disk identifier
/// so the restored disk does not collide with a sibling claiming the same one.
/// </summary>
public static class VirtualDiskRestorer
{
    private static readonly Win32VirtualDiskProvider _provider = new();

    /// <summary>
    /// Restores <paramref name="sourcePath"/> onto the physical disk identified by
    /// <paramref name="targetPhysicalPath"/>.
    /// </summary>
    public static VirtualDiskRestoreResult RestoreToPhysicalDisk(
        string sourcePath,
        string targetPhysicalPath,
        bool regenerateDiskId,
        IProgress<(int percent, bool? diskIdChangedOnTargetDrive)>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("Source path must not be null or empty.", nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(targetPhysicalPath))
            throw new ArgumentException("Target physical path must not be null or empty.", nameof(targetPhysicalPath));

        // Only \\.\PhysicalDriveN targets are accepted; the number is needed for the system-disk
        // and collision checks.
        int targetDriveNumber = DriveLayoutOps.ParsePhysicalDriveNumber(targetPhysicalPath);
        if (targetDriveNumber < 0)
            throw new ArgumentException($"Only \\\\.\\PhysicalDriveN paths are accepted (got '{targetPhysicalPath}').",
                                        nameof(targetPhysicalPath));

        // The system disk must never be a restore target. Checked before the source is even opened,
        // so a failed guard leaves both the source and the target untouched.
        int systemDriveNumber = DriveLayoutOps.GetSystemPhysicalDriveNumber();
        // An unknown system disk is refused outright, so the guard never passes by default.
        if (systemDriveNumber < 0)
            throw new InvalidOperationException(
                "System-disk guard could not determine which physical drive hosts the running OS. " +
                "Refusing the restore to avoid overwriting the live system disk.");
        if (systemDriveNumber == targetDriveNumber)
            throw new InvalidOperationException(
                $"Target '{targetPhysicalPath}' (PhysicalDrive{targetDriveNumber}) hosts the running operating system. " +
                "Restoring onto the system disk is not supported.");

        Win32VirtualDiskProvider provider = _provider;

        // Query source size + target size up-front, before opening anything for write.
        VirtualDiskInfo info = provider.GetInfo(sourcePath);
        // A zero virtual size is refused, since there would be nothing to copy and the size check
        // below would pass for any target.
        if (info.VirtualSize == 0)
            throw new IOException($"Source virtual disk reports zero virtual size: '{sourcePath}'.");

        // Refuse well before any destructive step: the target must be at least as large as the virtual disk.
        PhysicalDiskGeometry geometry = PhysicalDiskGeometryReader.Query(targetPhysicalPath);
        // Only the virtual size has to fit; a larger target keeps its trailing bytes beyond the
        // copied range.
        if (geometry.Length < info.VirtualSize)
            throw new InvalidOperationException(
                $"Target '{targetPhysicalPath}' is too small ({geometry.Length} bytes) " +
                $"for source virtual disk ({info.VirtualSize} bytes).");

        // Sector sizes are checked before the attach, so a mismatch leaves the source and the
        // target untouched.
        EnsureSectorSizesMatch(info, sourcePath, geometry, targetDriveNumber);

        VirtualDiskLog.Info(
            $"VirtualDiskRestorer: source='{sourcePath}' ({info.Format}, {info.VirtualSize} bytes) " +
            $"-> target='{targetPhysicalPath}' (drive={targetDriveNumber}, {geometry.Length} bytes), " +
            $"regenerateDiskId={regenerateDiskId}");

        Win32InternalAttachment? srcAttach = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The source is attached read-only, so the restore never writes to the image file.
            srcAttach = provider.AttachInternal(
                sourcePath,
                true,
                cancellationToken);

            // Partition layout of the attached source.
            byte[] rawLayout = DriveLayoutOps.ReadDriveLayoutRaw(srcAttach.PhysicalPath);

            // Collision detection applies only when the caller did NOT opt into regenerating an id:
            // an opted-in restore rolls a fresh id on the target, which clears any possible clash by construction.
            int collidingDriveNumber = -1;
            if (!regenerateDiskId)
            {
                // The source's own attached disk carries the same identifier, so it is excluded
                // from the collision search.
                int ownDrive = DriveLayoutOps.ParsePhysicalDriveNumber(srcAttach.PhysicalPath);
                collidingDriveNumber = DriveLayoutOps.DetectIdentifierCollision(rawLayout, ownDrive);

                // The target is about to be overwritten, so a match on it is not a collision.
                if (collidingDriveNumber == targetDriveNumber)
                    collidingDriveNumber = -1;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The target's volumes are held for the copy and the layout write.
            using DiskVolumeLock volumeLock = DiskVolumeLock.ForRestoreTarget(targetDriveNumber);

            // Sector copy of the whole virtual disk onto the target physical device.
            SectorCopy.Copy(srcAttach.PhysicalPath, targetPhysicalPath, info.VirtualSize,
                            progress, cancellationToken, false);

            cancellationToken.ThrowIfCancellationRequested();

            // The source layout is written to the target, with a fresh disk identifier when asked.
            byte[] desired = (byte[])rawLayout.Clone();
            DriveLayoutOps.MutateDiskIdentifier(desired, regenerateDiskId);
            DriveLayoutOps.WriteDriveLayout(targetPhysicalPath, desired);

            VirtualDiskLog.Info(
                $"VirtualDiskRestorer: restore succeeded: '{sourcePath}' -> '{targetPhysicalPath}' " +
                $"(regenerateDiskId={regenerateDiskId}, collidingDrive={collidingDriveNumber})");

            // DiskIdentifierRegenerated simply echoes the request; it is not read back from the
            // target.
            return new VirtualDiskRestoreResult(collidingDriveNumber, regenerateDiskId);
        }
        finally
        {
            // The source attachment is released on every path, including cancellation and copy
            // failure.
            TryDispose(srcAttach, sourcePath);
        }
    }

    /// <summary>True when the source image can be copied sector-by-sector onto the target device.</summary>
    /// <remarks>
    /// Sector data is not self-describing, so a mismatch would shift every following sector;
    /// an unknown size on either side is a mismatch, never a silent pass.
    /// </remarks>
    public static bool SectorSizesMatch(uint sourceLogicalSectorSize, uint targetLogicalSectorSize)
        => sourceLogicalSectorSize != 0 && sourceLogicalSectorSize == targetLogicalSectorSize;

    /// <summary>
    /// Probes whether restoring <paramref name="sourcePath"/> onto <paramref name="targetPhysicalPath"/> would be refused
    /// for incompatible logical sector sizes.
    /// </summary>
    /// <returns>The refusal, or null when the restore may proceed or the sizes cannot be read.</returns>
    /// <remarks>
    /// Side-effect free: it inspects the container header and the device geometry only.
    /// </remarks>
    public static VirtualDiskSectorSizeMismatchException? FindSectorSizeMismatch(string sourcePath, string targetPhysicalPath)
    {
        int targetDriveNumber = DriveLayoutOps.ParsePhysicalDriveNumber(targetPhysicalPath);
        // Invalid input yields null (no refusal); the restore itself then raises the argument
        // error.
        if (string.IsNullOrWhiteSpace(sourcePath) || targetDriveNumber < 0)
            return null;

        try
        {
            VirtualDiskInfo info = _provider.GetInfo(sourcePath);
            PhysicalDiskGeometry geometry = PhysicalDiskGeometryReader.Query(targetPhysicalPath);
            EnsureSectorSizesMatch(info, sourcePath, geometry, targetDriveNumber);
            return null;
        }
        catch (VirtualDiskSectorSizeMismatchException ex)
        {
            // The refusal is returned, not thrown, so a caller can show it before starting the
            // restore.
            return ex;
        }
        catch (Exception ex)
        {
            // Size or device could not be read: let the restore itself produce the error, with its own message.
            VirtualDiskLog.Warning(
                $"VirtualDiskRestorer: sector-size pre-check of '{sourcePath}' -> '{targetPhysicalPath}' skipped: {ex.Message}");
            return null;
        }
    }

    /// <summary>Refuses a copy whose logical sector sizes differ (an unknown size counts as a mismatch).</summary>
    private static void EnsureSectorSizesMatch(
        VirtualDiskInfo sourceInfo,
        string sourcePath,
        PhysicalDiskGeometry targetGeometry,
        int targetDriveNumber)
    {
        // This runs on the restore path and in the probe, so both refuse in exactly the same
        // cases.
        if (SectorSizesMatch(sourceInfo.LogicalSectorSize, targetGeometry.LogicalSectorSize))
            return;

        VirtualDiskLog.Warning(
            $"VirtualDiskRestorer: refused '{sourcePath}' ({sourceInfo.LogicalSectorSize}-byte sectors) -> " +
            $"PhysicalDrive{targetDriveNumber} ({targetGeometry.LogicalSectorSize}-byte sectors): logical sector sizes differ.");

        throw new VirtualDiskSectorSizeMismatchException(
            sourcePath, sourceInfo.LogicalSectorSize, targetDriveNumber, targetGeometry.LogicalSectorSize);
    }

    private static void TryDispose(Win32InternalAttachment? attach, string filePath)
    {
        if (attach is null)
            return;

        try { attach.Dispose(); }
        catch (Exception ex) { VirtualDiskLog.Warning("VirtualDiskRestorer: detach of '" + filePath + "' threw during teardown: " + ex.Message); }
    }
}

/// <summary>
/// Raised before any destructive step when the source and the target of a restore disagree on the
/// logical sector size.
/// </summary>
/// <remarks>
/// Prevented up front instead of being left to a sector-by-sector copy that fails once the target is
/// already half-written. An unknown size (0) on either side is refused too.
/// </remarks>
public sealed class VirtualDiskSectorSizeMismatchException : IOException
{
    /// <summary>Initializes the exception and pins down the user-facing message.</summary>
    public VirtualDiskSectorSizeMismatchException(
        string sourcePath,
        uint sourceSectorSize,
        int targetDriveNumber,
        uint targetSectorSize)
        : base(
            $"The virtual disk '{sourcePath}' uses {Describe(sourceSectorSize)} sectors, the target PhysicalDrive{targetDriveNumber} " +
            $"uses {Describe(targetSectorSize)} sectors. A sector copy needs equal logical sector sizes; nothing was written.")
    {
        SourcePath = sourcePath;
        SourceSectorSize = sourceSectorSize;
        TargetDriveNumber = targetDriveNumber;
        TargetSectorSize = targetSectorSize;
    }

    /// <summary>The virtual disk that was about to be restored.</summary>
    public string SourcePath { get; }

    /// <summary>The container's logical sector size in bytes, 0 when the header does not report one.</summary>
    public uint SourceSectorSize { get; }

    /// <summary>Number of the physical disk the restore targeted.</summary>
    public int TargetDriveNumber { get; }

    /// <summary>The target's logical sector size in bytes, 0 when it cannot be queried.</summary>
    public uint TargetSectorSize { get; }

    /// <summary>
    /// True when the mismatch is "size unknown" rather than a known difference.
    /// </summary>
    public bool IsSizeUnknown => SourceSectorSize == 0 || TargetSectorSize == 0;

    private static string Describe(uint sectorSize)
        => sectorSize == 0 ? "unknown-size" : $"{sectorSize}-byte";
}

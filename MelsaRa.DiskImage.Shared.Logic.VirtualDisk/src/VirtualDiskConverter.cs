namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>
/// Converts a virtual disk image between formats by attaching the source read-only and a
/// newly created target read-write, then copying the source's raw sectors into the target.
/// The destination image receives identical content.
/// </summary>
public static class VirtualDiskConverter
{
    private static readonly Win32VirtualDiskProvider _provider = new();

    /// <summary>
    /// Converts the virtual disk image at <paramref name="sourcePath"/> into the virtual
    /// disk image at <paramref name="targetPath"/>.
    /// <paramref name="dynamic"/> selects a dynamically expanding target (false = fully
    /// allocated). The target format follows the target file's extension
    /// (<c>.vhd</c> / <c>.vhdx</c>).
    /// </summary>
    /// <param name="sourcePath">Local file path of the source virtual disk image.</param>
    /// <param name="targetPath">Local file path where the converted virtual disk image will be created.</param>
    /// <param name="dynamic">
    /// True for a dynamically expanding disk (actually used space only),
    /// false for a fully allocated disk (full virtual size).
    /// </param>
    public static void Convert(string sourcePath, string targetPath, IProgress<(int Percent, bool? CanCancel)>? progress, CancellationToken cancellationToken, bool dynamic = true)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("Source path must not be null or empty.", nameof(sourcePath));

        if (string.IsNullOrWhiteSpace(targetPath))
            throw new ArgumentException("Target path must not be null or empty.", nameof(targetPath));

        // Writing the target over the source would destroy the source before it is read; paths are
        // compared case-insensitively as on Windows.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Source and target paths must differ.", nameof(targetPath));

        Win32VirtualDiskProvider provider = _provider;

        VirtualDiskInfo sourceInfo = provider.GetInfo(sourcePath);
        // A zero size would create an empty target and copy nothing.
        if (sourceInfo.VirtualSize == 0)
        {
            throw new IOException($"Source virtual disk reports zero virtual size: '{sourcePath}'.");
        }

        // Checked before Create, so a bad extension fails without leaving a file behind.
        VirtualDiskFormat targetFormat = DetermineTargetFormat(targetPath);

        // The target takes over the source's logical and physical sector sizes.
        VirtualDiskLog.Info($"VirtualDiskConverter: source='{sourcePath}' ({sourceInfo.Format}, {sourceInfo.VirtualSize} bytes, " +
            $"logical={sourceInfo.LogicalSectorSize}, physical={sourceInfo.PhysicalSectorSize}) " +
            $"-> target='{targetPath}' ({targetFormat}, {(dynamic ? "dynamic" : "fixed")})");

        // Create the empty target.
        provider.Create(targetPath, targetFormat, sourceInfo.VirtualSize, dynamic, sourceInfo.LogicalSectorSize, sourceInfo.PhysicalSectorSize);

        bool success = false;
        Win32InternalAttachment? sourceAttach = null;
        Win32InternalAttachment? targetAttach = null;
        try
        {
            // Read-only attach of the source virtual disk.
            sourceAttach = provider.AttachInternal(sourcePath, readOnly: true, cancellationToken);
            // Checked before the target attach so a cancel arriving during the source attach stops
            // early; cleanup still runs in finally.
            cancellationToken.ThrowIfCancellationRequested();

            // Read-write attach of the newly created targetFormat virtual disk.
            targetAttach = provider.AttachInternal(targetPath, readOnly: false, cancellationToken);

            // Whole-device physical path of the source attachment.
            string sourcePhysical = sourceAttach.PhysicalPath;

            // Whole-device physical path of the target attachment.
            string targetPhysical = targetAttach.PhysicalPath;

            // Copies exactly the source virtual size, which is also the size the target was
            // created with.
            SectorCopy.Copy(sourcePhysical, targetPhysical, sourceInfo.VirtualSize, progress, cancellationToken, true);

            success = true;
        }
        finally
        {
            // Always detach both images in reverse order, even on failure.
            TryDispose(targetAttach, targetPath);
            // The target is detached first so its writes are finished before the source is
            // released.
            TryDispose(sourceAttach, sourcePath);

            // Remove a partially written / half-created target so the caller never sees an
            // existing-but-bogus image. Only runs on failure (success leaves the file).
            if (!success)
            {
                // The file is only deleted after both detaches, since an attached image may not be
                // deletable.
                TryDeletePartialTarget(targetPath);
            }
        }

        // Reached only when no exception escaped, since a failure rethrows from the try after
        // cleanup.
        VirtualDiskLog.Info($"VirtualDiskConverter: conversion succeeded: '{sourcePath}' -> '{targetPath}'");
    }

    /// <summary>
    /// Resolves the output format from the target path extension. Only .vhd and .vhdx are
    /// supported targets; anything else is rejected with a clear error.
    /// </summary>
    private static VirtualDiskFormat DetermineTargetFormat(string targetPath)
    {
        // GetExtension keeps the leading dot, so comparisons include it.
        string extension = Path.GetExtension(targetPath);

        if (string.Equals(extension, ".vhdx", StringComparison.OrdinalIgnoreCase))
            return VirtualDiskFormat.VHDX;

        if (string.Equals(extension, ".vhd", StringComparison.OrdinalIgnoreCase))
            return VirtualDiskFormat.VHD;

        throw new ArgumentException(
            $"Target path must end in .vhd or .vhdx (got '{extension}').", nameof(targetPath));
    }

    private static void TryDispose(Win32InternalAttachment? attach, string filePath)
    {
        if (attach is null)
            return;

        try
        {
            attach.Dispose();
        }
        catch (Exception detachEx)
        {
            VirtualDiskLog.Warning($"VirtualDiskConverter: detach of '{filePath}' threw during teardown: {detachEx.Message}");
        }
    }

    private static void TryDeletePartialTarget(string targetPath)
    {
        try
        {
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
                VirtualDiskLog.Info($"VirtualDiskConverter: deleted partial target file '{targetPath}'.");
            }
        }
        catch (Exception cleanupEx)
        {
            VirtualDiskLog.Warning($"VirtualDiskConverter: failed to delete partial target '{targetPath}': {cleanupEx.Message}");
        }
    }
}

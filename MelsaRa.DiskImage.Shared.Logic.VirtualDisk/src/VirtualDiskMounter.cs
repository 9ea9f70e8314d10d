namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaRa.DiskImage.Shared.Native.VirtDisk;

/// <summary>
/// Mounts already-populated virtual disks (Windows backend): attaching the container file makes its
/// volumes visible to the host.
/// </summary>
public static class VirtualDiskMounter
{
    private static readonly Win32VirtualDiskProvider _provider = new();

    /// <summary>Default upper bound for waiting on the drive letters of a mounted disk.</summary>
    public static readonly TimeSpan DefaultDriveLetterWait = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Provider of the directory overlay disks are created in. Under
    /// <c>%TEMP%/RalleTor-MountOverlays</c> by default; tests can redirect it.
    /// </summary>
    internal static Func<string> OverlayFolderProvider { get; set; } = () =>
        Path.Combine(Path.GetTempPath(), "RalleTor-MountOverlays");

    /// <summary>Mounts like the overload below, waiting up to <see cref="DefaultDriveLetterWait"/> for drive letters.</summary>
    public static MountedVirtualDisk Mount(string filePath, bool readOnly, CancellationToken cancellationToken = default)
        => Mount(filePath, readOnly, DefaultDriveLetterWait, cancellationToken);

    /// <summary>
    /// Attaches the container file so its contents are visible to the host and returns the mounted handle.
    /// Waits up to <paramref name="driveLetterWait"/> for the disk's volumes to settle (see
    /// <see cref="WaitForDriveLetters"/>).
    /// </summary>
    /// <param name="filePath">Virtual-disk container file to attach.</param>
    /// <param name="readOnly">True for a browse-only attachment; false for write-mode.</param>
    /// <param name="driveLetterWait">Upper bound for waiting on drive letters; 0 to return immediately.</param>
    /// <param name="cancellationToken">Cancels the wait and the attach.</param>
    /// <param name="registry">Registry to record into; null selects the process-wide default.</param>
    /// <exception cref="ArgumentException"><paramref name="filePath"/> is null or empty.</exception>
    /// <exception cref="VirtualDiskAlreadyMountedException">
    /// The container is already attached.
    /// </exception>
    /// <remarks>
    /// When a read-only attachment stays offline, it is redone through an overlay differencing disk.
    /// </remarks>
    public static MountedVirtualDisk Mount(string filePath, bool readOnly, TimeSpan driveLetterWait, CancellationToken cancellationToken,
        MountedVirtualDiskRegistry? registry = null)
    {
        // Whitespace-only paths are refused too, not just null or empty ones, although the message
        // names only those two.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path must not be null or empty.", nameof(filePath));

        // The path is made absolute before any lookup, so a relative and an absolute spelling of
        // the same file meet the same duplicate guard and registry entry.
        registry ??= MountedVirtualDiskRegistry.Default;
        string path = Path.GetFullPath(filePath);

        // An already attached container is reported instead of attached a second time.
        if (FindAttachedPhysicalPath(path, registry, _provider.TryGetAttachedPhysicalPath) is { } alreadyAttached)
        {
            IReadOnlyList<string> alreadyAttachedLetters = [];
            // A negative number means the physical path could not be parsed; the letters then stay
            // empty instead of querying a bogus disk.
            int alreadyAttachedDiskNumber = DriveLayoutOps.ParsePhysicalDriveNumber(alreadyAttached);
            if (alreadyAttachedDiskNumber >= 0)
            {
                // Letters are only decoration for the exception, so a failing query is logged and
                // the duplicate is still refused.
                try { alreadyAttachedLetters = VolumeTopology.GetDriveLettersOnDisk(alreadyAttachedDiskNumber); }
                catch (Exception ex) { VirtualDiskLog.Debug("VirtualDiskMounter: drive letters of " + alreadyAttached + " unavailable: " + ex.Message); }
            }

            VirtualDiskLog.Warning($"VirtualDiskMounter: '{path}' is already attached as {alreadyAttached} " +
                                   $"(letters=[{string.Join(", ", alreadyAttachedLetters)}]); not mounting it a second time.");
            throw new VirtualDiskAlreadyMountedException(path, alreadyAttached, alreadyAttachedLetters);
        }

        // The size is best effort; a header that cannot be read leaves 0 in the registry entry
        // rather than blocking the mount.
        ulong preSize = 0;
        try { preSize = _provider.GetInfo(path).VirtualSize; }
        catch (Exception ex) { VirtualDiskLog.Debug("VirtualDiskMounter: size of '" + path + "' unavailable: " + ex.Message); }

        VirtualDiskAttachment attach = _provider.Attach(path, readOnly, true, cancellationToken);
        int diskNumber = DriveLayoutOps.ParsePhysicalDriveNumber(attach.PhysicalPath);
        string? overlayPath = null;

        // Registered right after the attach, so a later unmount finds the attachment.
        var entry = new MountedVirtualDiskEntry
        {
            FilePath   = path,
            PhysicalPath  = attach.PhysicalPath,
            ReadOnly      = readOnly,
            MountedAtUtc = DateTime.UtcNow,
            SizeBytes     = preSize
        };
        // Nothing between the attach and this Add may throw, or the attachment would be left
        // without a registry entry to unmount it by.
        registry.Add(entry);

        // Without a parsable disk number the disk is treated as online, and no letters are waited
        // for.
        bool offline = diskNumber >= 0 && DiskAttributes.IsOffline(attach.PhysicalPath);
        IReadOnlyList<string> letters = [];
        if (!offline && diskNumber >= 0)
        {
            letters = WaitForDriveLetters(diskNumber, driveLetterWait, cancellationToken);

            // Re-checked once no letters appeared: the attach-time query may answer before the disk is up.
            offline = letters.Count == 0 && DiskAttributes.IsOffline(attach.PhysicalPath);
        }

        // Only read-only mounts take the overlay route, because only there a new differencing disk
        // leaves the parent file as it is.
        if (offline && readOnly)
        {
            // The disk stayed offline because its identity collides with an online disk. Redo the attach
            // through an overlay differencing disk with a fresh identity; the original file is never written.
            VirtualDiskLog.Warning(
                $"VirtualDiskMounter: '{path}' attached as {attach.PhysicalPath} but Windows keeps it offline " +
                $"(its disk identity collides with an online disk); mounting it through an overlay instead.");

            // The parent attachment and its registry entry go before the overlay is attached, so
            // the registry never holds two live attachments for one entry.
            _provider.Detach(path, true);
            registry.RemoveAttached(path);

            (attach, overlayPath) = AttachThroughOverlay(path, cancellationToken);
            diskNumber = DriveLayoutOps.ParsePhysicalDriveNumber(attach.PhysicalPath);
            // The same entry object is re-added with the overlay's device and path, so Unmount
            // detaches and deletes the overlay rather than the parent.
            entry.PhysicalPath = attach.PhysicalPath;
            entry.OverlayPath  = overlayPath;
            registry.Add(entry);

            // The overlay can itself stay offline; then letters stay empty and the result reports
            // it through IsOffline.
            offline = diskNumber >= 0 && DiskAttributes.IsOffline(attach.PhysicalPath);
            letters = diskNumber < 0 || offline
                ? []
                : WaitForDriveLetters(diskNumber, driveLetterWait, cancellationToken);
        }
        else if (offline)
        {
            // A writable mount must not rewrite the user's file to fix its identity, so it is only reported.
            VirtualDiskLog.Warning(
                $"VirtualDiskMounter: '{path}' attached read-write as {attach.PhysicalPath} but Windows keeps it " +
                $"offline (its disk identity collides with an online disk); not changing the identity of the file.");
        }

        VirtualDiskLog.Info($"VirtualDiskMounter: mounted '{path}' as {attach.PhysicalPath} (readOnly={readOnly}, " +
                            $"overlay={overlayPath ?? "-"}, offline={offline}), letters=[{string.Join(", ", letters)}]");

        return new MountedVirtualDisk
        {
            FilePath    = path,
            PhysicalPath   = attach.PhysicalPath,
            DiskNumber     = diskNumber,
            ReadOnly       = readOnly,
            DriveLetters   = letters,
            OverlayPath    = overlayPath,
            IsOffline      = offline
        };
    }

    /// <summary>
    /// Attaches a new differencing disk over <paramref name="parentPath"/> and gives it its own identity.
    /// Returns the attachment and the overlay's path.
    /// </summary>
    private static (VirtualDiskAttachment Attachment, string OverlayPath) AttachThroughOverlay(string parentPath, CancellationToken cancellationToken)
    {
        // The overlay file is created before the try, so a failure in creating it leaves nothing
        // to clean up here.
        string overlayPath = NewOverlayPath(parentPath);
        _provider.CreateDifferencing(overlayPath, parentPath);

        VirtualDiskAttachment? overlayAttachment = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The overlay is attached writable even for a read-only mount: its identity has to be
            // rewritten, and writes land in the overlay, never in the parent.
            overlayAttachment = _provider.Attach(overlayPath, false, true, cancellationToken);
            GiveOwnIdentity(overlayAttachment.PhysicalPath);
            return (overlayAttachment, overlayPath);
        }
        catch
        {
            // Detach runs only if the attach succeeded; the overlay file is deleted in every
            // failure case, including cancellation, before rethrowing.
            if (overlayAttachment is not null)
            {
                try { _provider.Detach(overlayPath, true); }
                catch (Exception ex) { VirtualDiskLog.Warning("VirtualDiskMounter: detach of overlay '" + overlayPath + "' failed: " + ex.Message); }
            }
            MountedVirtualDiskRegistry.DeleteOverlay(new MountedVirtualDiskEntry { FilePath = parentPath, OverlayPath = overlayPath });
            throw;
        }
    }

    /// <summary>
    /// Gives the overlay disk its own identity (a fresh disk id plus regenerated partition ids inside) and
    /// then resets its disk attributes.
    /// </summary>
    /// <remarks>
    /// Internal and static so the service harness can exercise the round trip against a real attached
    /// container without going through the overlay plumbing of <see cref="Mount"/>.
    /// </remarks>
    internal static void GiveOwnIdentity(string physicalPath)
    {
        // Without write access the layout rewrite below cannot succeed. Failure here is survivable,
        // so it is logged instead of aborting the mount.
        try { DiskAttributes.Set(physicalPath, 0, 2, false); }
        catch (VirtDiskException ex) { VirtualDiskLog.Warning("VirtualDiskMounter: cannot clear the read-only state of " + physicalPath + ": " + ex.Message); }

        // Rewrite the layout with a new disk id and new partition ids; a layout without a disk
        // identifier is left as it is.
        try
        {
            byte[] layout = DriveLayoutOps.ReadDriveLayoutRaw(physicalPath);
            // Only a layout with a disk identifier is rewritten; otherwise the partition ids are
            // left as they are too.
            if (DriveLayoutOps.ExtractDiskIdentifier(layout) is not null)
            {
                DriveLayoutOps.MutateDiskIdentifier(layout, true);
                DriveLayoutOps.RegeneratePartitionIds(layout);
                DriveLayoutOps.WriteDriveLayout(physicalPath, layout);
            }
        }
        catch (Exception ex) when (ex is VirtDiskException or IOException or InvalidOperationException)
        {
            VirtualDiskLog.Warning("VirtualDiskMounter: cannot write a new identity to " + physicalPath + ": " + ex.Message);
        }

        // This last call is not guarded, so a failure here aborts the overlay mount.
        DiskAttributes.Set(physicalPath, 2, 3, false);
    }

    /// <summary>
    /// A path for a new overlay of <paramref name="parentPath"/>, next to the others in
    /// <see cref="OverlayFolderProvider"/>. The GUID keeps mounts of the same parent apart; it is not the
    /// disk identity anything relies on - that one is regenerated once Windows has the disk.
    /// </summary>
    internal static string NewOverlayPath(string parentPath)
    {
        string folder = OverlayFolderProvider();
        Directory.CreateDirectory(folder);

        // The overlay extension follows the parent's format: a VHD parent gets .avhd, anything
        // else .avhdx.
        string extension = _provider.GetInfo(parentPath).Format == VirtualDiskFormat.VHD ? ".avhd" : ".avhdx";
        return Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(parentPath)}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Detaches and removes the registry entry/entries for <paramref name="filePath"/>.
    /// Detach of an already-removed file is tolerated (logged, entry dropped).
    /// </summary>
    /// <remarks>
    /// Every entry for the path is detached and removed, not just the first one.
    /// </remarks>
    public static void Unmount(string filePath, MountedVirtualDiskRegistry? registry = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path must not be null or empty.", nameof(filePath));

        registry ??= MountedVirtualDiskRegistry.Default;
        // Every registry entry for the path is handled, so repeated or overlay-based mounts are
        // all released by one call.
        IReadOnlyList<MountedVirtualDiskEntry> entries = registry.FindAll(filePath);

        // An attachment that never made it into the registry must still go away.
        if (entries.Count == 0)
        {
            // With no entries the file itself is detached directly, covering an attach whose
            // registration never happened.
            DetachIfAttached(filePath);
            registry.Remove(filePath);
        }

        foreach (MountedVirtualDiskEntry entry in entries)
        {
            // AttachedFilePath is what was actually attached: the overlay when one was used, else
            // the container.
            DetachIfAttached(entry.AttachedFilePath);
            registry.RemoveAttached(entry.AttachedFilePath);
            // The overlay is deleted only after its detach, since an attached overlay file cannot
            // be removed.
            DeleteOverlayAfterDetach(entry);
        }

        // The count is reported as at least 1 because the no-entry branch still tried one detach.
        VirtualDiskLog.Info($"VirtualDiskMounter: unmounted '{filePath}' ({Math.Max(entries.Count, 1)} attachment(s)).");
    }

    /// <summary>
    /// Detaches <paramref name="attachedFile"/> (the parent, or an overlay a mount went through)
    /// tolerating an already-detached target.
    /// </summary>
    private static void DetachIfAttached(string attachedFile)
    {
        try { _provider.Detach(attachedFile, true); }
        catch (FileNotFoundException) { VirtualDiskLog.Info("VirtualDiskMounter: '" + attachedFile + "' no longer exists; nothing to detach."); }
        catch (VirtDiskException ex) when (_provider.TryGetAttachedPhysicalPath(attachedFile) is null)
        {
            // Already detached (e.g. removed externally or by a prior cleanup).
            VirtualDiskLog.Info($"VirtualDiskMounter: '{attachedFile}' was already detached (0x{ex.NativeErrorCode:X8}).");
        }
    }

    /// <summary>True when the container is currently attached; throwing queries report not-attached.</summary>
    public static bool IsAttached(
        string filePath,
        MountedVirtualDiskRegistry? registry = null)
        => FindAttachedPhysicalPath(filePath, registry ?? MountedVirtualDiskRegistry.Default, _provider.TryGetAttachedPhysicalPath) is not null;

    /// <summary>
    /// The physical device <paramref name="filePath"/> is attached as, or null. Besides the container
    /// itself this follows the registry if a mount of it went through an overlay, so the next mount of the
    /// same path does not slip past the duplicate guard.
    /// </summary>
    internal static string? FindAttachedPhysicalPath(
        string filePath,
        MountedVirtualDiskRegistry registry,
        Func<string, string?> attachedPathResolver)
    {
        try
        {
            // The container is checked directly first; overlays are only consulted through the
            // registry when the file itself is not attached.
            if (attachedPathResolver(filePath) is { } physicalPath)
                return physicalPath;

            foreach (MountedVirtualDiskEntry entry in registry.FindAll(filePath))
            {
                if (string.IsNullOrEmpty(entry.OverlayPath))
                    continue;

                if (attachedPathResolver(entry.OverlayPath) is { } overlayPhysicalPath)
                    return overlayPhysicalPath;
            }

            return null;
        }
        catch (Exception ex)
        {
            VirtualDiskLog.Debug("VirtualDiskMounter: attach state of '" + filePath + "' unknown: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Best-effort removal of an overlay right after its detach. Windows can keep the file locked for a
    /// moment, so a few retries are tried here; an overlay that is still there afterwards is left behind.
    /// </summary>
    private static void DeleteOverlayAfterDetach(MountedVirtualDiskEntry entry)
    {
        if (string.IsNullOrEmpty(entry.OverlayPath))
            return;

        // At most five delete attempts with 200 ms between retries, about 0.8 s of waiting in
        // total; the loop stops early once the file is gone.
        for (int attempt = 0; attempt < 5 && File.Exists(entry.OverlayPath); ++attempt)
        {
            if (attempt > 0)
                Thread.Sleep(200);

            MountedVirtualDiskRegistry.DeleteOverlay(entry);
        }
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the drives on <paramref name="diskNumber"/> to be stable.
    /// Stability means: at least one letter is published and three consecutive polls returned the same set.
    /// Leaves as soon as the set is stable or the deadline elapses. Polls at a 250 ms cadence.
    /// </summary>
    public static IReadOnlyList<string> WaitForDriveLetters(
        int diskNumber,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // A negative disk number is the unparsed-path marker, so no polling happens.
        if (diskNumber < 0)
            return [];

        var stopwatch = Stopwatch.StartNew();
        IReadOnlyList<string> lastSeen = [];
        int stableCount = 0;

        while (true)
        {
            IReadOnlyList<string> current;
            try { current = VolumeTopology.GetDriveLettersOnDisk(diskNumber); }
            catch (Exception ex)
            {
                VirtualDiskLog.Warning($"VirtualDiskMounter: drive-letter query for disk {diskNumber} failed: {ex.Message}");
                // A failing query ends the wait with the last good set rather than throwing, so a
                // mount still returns.
                return lastSeen;
            }

            // Empty results neither reset nor advance the stability count, so a momentary empty
            // poll does not undo progress.
            if (current.Count > 0)
            {
                if (current.SequenceEqual(lastSeen))
                {
                    // Two matching repeats after the first sighting mean three equal polls; e.g.
                    // [E] at 0, 250 and 500 ms returns at 500 ms.
                    if (++stableCount >= 2)
                        return current;
                }
                else
                {
                    stableCount = 0;
                }

                lastSeen = current;
            }

            // The deadline is checked after each poll, so a zero timeout still polls once before
            // returning.
            if (stopwatch.Elapsed >= timeout || cancellationToken.IsCancellationRequested)
                return lastSeen;

            Thread.Sleep(250);
        }
    }
}

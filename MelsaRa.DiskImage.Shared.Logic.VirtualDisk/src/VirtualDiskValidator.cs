namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;
using System.Threading;

/// <summary>
/// Platform-agnostic result of validating a VHD or VHDX container file before it is entered into
/// the catalog or mounted for browsing.
/// </summary>
public sealed class VirtualDiskValidationResult
{
    /// <summary>True when the container's disk header could be read and its geometry is sane.</summary>
    public bool                 HeaderValid         { get; init; }
    /// <summary>True when the container could be attached to this host.</summary>
    public bool                 AttachValid         { get; init; }
    /// <summary>True when the container's exposed partition table could be read.</summary>
    public bool                 LayoutValid         { get; init; }
    /// <summary>Container header of the validated disk, <c>null</c> when it could not be read.</summary>
    public VirtualDiskInfo?     Info                { get; init; }
    /// <summary>Partition style reported by the layout probe (0 = MBR, 1 = GPT, -1 = unknown/not probed).</summary>
    public int                  PartitionStyle      { get; init; } = -1;
    /// <summary>Number of partitions found when the layout probe ran.</summary>
    public int                  PartitionCount      { get; init; }
    /// <summary>Human-readable reason the disk is not valid; null when it is valid.</summary>
    public string?              FailureReason       { get; init; }

    /// <summary>All three legs of the validation passed.</summary>
    public bool IsValid => HeaderValid && AttachValid && LayoutValid;
}

/// <summary>
/// Validates a VHD or VHDX container file before it is allowed into the catalog: reads the disk header,
/// verifies it can be attached to this host, and probes the layout of its partition table.
/// </summary>
public static class VirtualDiskValidator
{
    private static readonly Win32VirtualDiskProvider _provider = new();

    /// <summary>
    /// Validates the container file at <paramref name="path"/>. Cancellable at every leg boundary;
    /// cancellation propagates as <see cref="OperationCanceledException"/> after a deterministic
    /// detach of whatever was attached so far.
    /// </summary>
    public static VirtualDiskValidationResult Validate(string path, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // A blank path produces a failed result with no legs passed rather than an exception.
        if (string.IsNullOrWhiteSpace(path))
            return new VirtualDiskValidationResult { FailureReason = "path is null or empty" };

        progress?.Report(0);
        // Cancellation is checked between legs; each leg's catch excludes
        // OperationCanceledException so cancellation is never turned into a failure result.
        cancellationToken.ThrowIfCancellationRequested();

        // 1) Container header.
        VirtualDiskInfo info;
        try { info = _provider.GetInfo(path); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VirtualDiskLog.Warning("VirtualDiskValidator: '" + path + "' header check failed: " + ex.Message);
            return new VirtualDiskValidationResult { FailureReason = "header: " + ex.Message };
        }

        // A zero virtual size fails the header leg but still returns Info for the caller to
        // display.
        if (info.VirtualSize == 0)
        {
            VirtualDiskLog.Warning("VirtualDiskValidator: '" + path + "' reports a virtual size of zero.");
            return new VirtualDiskValidationResult { Info = info, FailureReason = "header: virtual size is zero" };
        }

        progress?.Report(20);
        cancellationToken.ThrowIfCancellationRequested();

        // 2) Attach read-only, 3) probe layout, 4) deterministic detach on every exit path.
        Win32InternalAttachment? attach = null;
        try
        {
            // The attach is read-only, so validating never changes the container.
            try { attach = _provider.AttachInternal(path, true, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                VirtualDiskLog.Warning("VirtualDiskValidator: '" + path + "' cannot be attached: " + ex.Message);
                return new VirtualDiskValidationResult { HeaderValid = true, Info = info, FailureReason = "attach: " + ex.Message };
            }

            progress?.Report(60);
            cancellationToken.ThrowIfCancellationRequested();

            byte[] rawLayout;
            try { rawLayout = DriveLayoutOps.ReadDriveLayoutRaw(attach.PhysicalPath); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                VirtualDiskLog.Warning("VirtualDiskValidator: '" + path + "' has no readable partition table: " + ex.Message);
                return new VirtualDiskValidationResult { HeaderValid = true, AttachValid = true, Info = info, FailureReason = "layout: " + ex.Message };
            }

            // The first two 32-bit values of the raw layout are read as partition style and
            // partition count.
            int partitionStyle = System.BitConverter.ToInt32(rawLayout, 0);
            int partitionCount = System.BitConverter.ToInt32(rawLayout, 4);

            progress?.Report(100);
            VirtualDiskLog.Info($"VirtualDiskValidator: '{path}' OK ({info.Format}, {info.Subtype}, {info.VirtualSize} bytes, " +
                                $"partitionStyle={partitionStyle}, partitions={partitionCount}).");
            return new VirtualDiskValidationResult
            {
                HeaderValid = true,
                AttachValid = true,
                LayoutValid = true,
                Info = info,
                PartitionStyle = partitionStyle,
                PartitionCount = partitionCount
            };
        }
        finally
        {
            if (attach is not null)
            {
                // The detach failure is only logged, so it can never hide the result or the
                // exception the body produced.
                try { attach.Dispose(); }
                catch (Exception ex) { VirtualDiskLog.Warning("VirtualDiskValidator: detach of '" + path + "' threw during teardown: " + ex.Message); }
            }
        }
    }
}

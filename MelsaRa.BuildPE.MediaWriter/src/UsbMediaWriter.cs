using System.Security.Principal;
using MelsaRa.BuildPE.MediaWriter.Image;
using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;
using MelsaRa.BuildPE.MediaWriter.Storage;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// Writes BuildPe's Windows installer onto a <see cref="MediaTarget.Usb"/> device.
/// </summary>
/// <remarks>
/// Core writes ONE canonical ISO. This writer reads the ISO it is given, partitions and formats the stick,
/// copies the image's files, splits install.wim when the file system needs it, and installs BIOS boot code
/// when the layout calls for it.
/// </remarks>
public sealed class UsbMediaWriter : IMediaWriter
{
    private readonly IWimSplitter _splitter;

    /// <inheritdoc />
    public MediaTarget Target => MediaTarget.Usb;

    /// <param name="splitter">
    /// Splits install.wim into <c>.swm</c> parts when needed. Defaults to the one backed by the installed
    /// <c>wimgapi.dll</c>; injected so another splitter, or a test double, can be substituted.
    /// </param>
    public UsbMediaWriter(IWimSplitter? splitter = null)
    {
        // With no splitter supplied, every instance uses the wimgapi-backed one.
        _splitter = splitter ?? new WimgApiSplitter();
    }

    /// <summary>Whether the process holds the elevation formatting requires.</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Writes the ISO at <paramref name="isoPath"/> to <paramref name="target"/> with explicit options.</summary>
    public void Write(
        string isoPath,
        TargetDisk target,
        UsbWriteOptions options,
        IProgress<WriteProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(isoPath);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(options);
        // Options are validated before Preflight, so bad options are refused before any
        // confirmation or elevation check.
        options.Validate();

        // Runs before the ISO is mounted, so an unconfirmed or unelevated write never touches the
        // image or the disk.
        Preflight(isoPath, target, options.ConfirmEraseCode);

        Report(progress, WriteStage.Initializing, $"Preparing to write {Path.GetFileName(isoPath)} to {target.Describe()}", 0);

        using IsoMount iso = IsoMount.Mount(isoPath);

        Report(progress, WriteStage.AnalyzingImage, "Inspecting the image", 0.02);
        MediaInfo info = MediaAnalyzer.Analyze(iso.RootPath);

        WriteMounted(iso, info, target, options, progress, ct);
    }

    /// <summary>
    /// The <see cref="IMediaWriter"/> surface: picks a profile with <see cref="ProfileSelector"/> from
    /// the request's ISO, the device's facts and its CHOSEN medium (<c>MediaRequest.Disk</c>, from
    /// <c>ListRemovableDrives</c>), then writes the stick.
    /// </summary>
    /// <remarks>
    /// <b>Preflight runs BEFORE the ISO mounts.</b> Formatting is destructive, so the confirmation code and
    /// elevation are checked first.
    /// </remarks>
    public MediaWriteResult Write(MediaRequest request, IProgress<WriteProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This writer serves only the Usb target; a request meant for another target is refused
        // before anything else.
        if (request.Target != MediaTarget.Usb)
            throw new ArgumentException($"UsbMediaWriter writes MediaTarget.Usb, not {request.Target}.", nameof(request));
        if (request.Disk is null)
            throw new ArgumentException("A USB write needs the stick (MediaRequest.Disk, from ListRemovableDrives).", nameof(request));
        if (string.IsNullOrWhiteSpace(request.IsoPath))
            throw new ArgumentException("A USB write needs the canonical ISO (MediaRequest.IsoPath).", nameof(request));

        // Preflight comes after the argument checks, so a missing disk is reported as such rather
        // than as a confirmation failure.
        Preflight(request.IsoPath, request.Disk, request.ConfirmEraseCode);

        Report(progress, WriteStage.Initializing, $"Preparing to write {Path.GetFileName(request.IsoPath)} to {request.Disk.Describe()}", 0);

        using IsoMount iso = IsoMount.Mount(request.IsoPath);

        Report(progress, WriteStage.AnalyzingImage, "Inspecting the image", 0.02);
        MediaInfo info = MediaAnalyzer.Analyze(iso.RootPath);

        // The plan is built from the mounted image's contents, not from the ISO's name, so its
        // boot capabilities come from what the image actually holds.
        UsbWritePlan plan = ProfileSelector.Select(info, request.Disk.Facts, request.Profile, request.VolumeLabel);
        // The plan's options carry the confirmation code too.
        plan.Options.ConfirmEraseCode = request.ConfirmEraseCode;
        Report(progress, WriteStage.AnalyzingImage, $"Layout: {plan}", 0.03);

        // The USB volume root is returned so the caller can find the prepared stick.
        PreparedVolume prepared = WriteMounted(iso, info, request.Disk, plan.Options, progress, ct);
        return new MediaWriteResult { Target = MediaTarget.Usb, UsbPlan = plan, UsbVolumeRoot = prepared.RootPath, Notes = plan.Notes };
    }

    private static void Preflight(string isoPath, TargetDisk target, string? confirmEraseCode)
    {
        // The user's confirmation first, then the elevation a write needs, then the image itself.
        TargetVerifier.RequireConfirmation(target, confirmEraseCode);
        // Confirmation is checked before elevation, so a user who has not confirmed is told that
        // first.
        if (!IsElevated())
            throw new UnauthorizedAccessException("Administrator privileges are required to partition and format a disk. Run the process elevated.");
        if (!File.Exists(isoPath))
            throw new FileNotFoundException("Image not found.", isoPath);
    }

    private PreparedVolume WriteMounted(
        IsoMount iso,
        MediaInfo info,
        TargetDisk target,
        UsbWriteOptions options,
        IProgress<WriteProgress>? progress,
        CancellationToken ct)
    {
        options.Validate();

        // Decided once, so the copy and the split agree on what happens to install.wim.
        bool splitInstall = MediaAnalyzer.MustSplitInstallImage(info, options);

        // Resolved BEFORE the destructive steps so a medium that cannot be made bootable is refused
        // without having erased anything.
        string? biosBootCode = options.NeedsBiosBootCode ? Boot.BiosBootCode.Locate(iso.RootPath) : null;

        ct.ThrowIfCancellationRequested();
        Report(progress, WriteStage.VerifyingTarget, $"Re-checking {target.Describe()}", 0.04);

        Report(progress, WriteStage.CleaningDisk, $"Erasing {target.Describe()}", 0.05);
        // From here on the stick is erased. Everything that can be refused without harm was
        // decided above.
        PreparedVolume prepared = new DiskPreparer().Prepare(target, options, ct);
        Report(progress, WriteStage.Formatting, $"Formatted {prepared.RootPath} as {prepared.FileSystem}" +
            (prepared.Fat32 is { } layout ? $" by the managed formatter ({layout})" : ""), 0.15);

        var expectedRelative = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The excluded set is matched case-insensitively, like the paths it is compared with.
        if (splitInstall && info.InstallImageRelativePath is not null)
            expectedRelative.Add(info.InstallImageRelativePath);

        TreeCopier.CopyTree(iso.RootPath, prepared.RootPath, info.TotalContentSize, expectedRelative, progress, ct);

        if (splitInstall && info.InstallImageRelativePath is not null)
        {
            string sourceWim = Path.Combine(iso.RootPath, info.InstallImageRelativePath);
            // The chunk size is in MiB; for example 3800 MiB becomes 3984588800 bytes per part.
            long chunkBytes = options.WimSplitChunkSizeMiB * 1024L * 1024L;

            Report(progress, WriteStage.SplittingWim, $"Splitting {info.InstallImageRelativePath} into .swm parts", 0.90);
            _splitter.Split(sourceWim, Path.Combine(prepared.RootPath, "sources", "install.swm"), chunkBytes, ct);
        }

        if (biosBootCode is not null)
        {
            Report(progress, WriteStage.InstallingBootCode, $"Installing BIOS boot code ({biosBootCode})", 0.97);
            // Boot code goes in last, after all files are on the volume.
            Boot.BiosBootCode.Install(biosBootCode, prepared.DriveLetter);
        }

        Report(progress, WriteStage.Completed, $"Done: {target.Model} boots via {options.Firmware}.", 1.0);
        return prepared;
    }

    private static void Report(IProgress<WriteProgress>? progress, WriteStage stage, string message, double fraction)
    {
        progress?.Report(new WriteProgress { Stage = stage, Message = message, OverallFraction = fraction });
    }
}

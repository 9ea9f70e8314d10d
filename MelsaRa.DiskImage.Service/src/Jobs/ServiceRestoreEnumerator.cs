using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using System.Runtime.Versioning;

namespace MelsaRa.DiskImage.Service.Jobs;

[SupportedOSPlatform("windows")]
public sealed class ServiceRestoreEnumerator

{
    private readonly EalHost _ealHost;
    private readonly ILogger<ServiceRestoreEnumerator> _logger;

    public ServiceRestoreEnumerator(EalHost ealHost, ILogger<ServiceRestoreEnumerator> logger)
    {
        _ealHost = ealHost;
        _logger = logger;
    }

    /// <summary>
    /// What the enumeration produces: the image itself, its partition, volume and region descriptors, and whether it is encrypted.
    /// </summary>
    public sealed record ImageEnumeration(
        ImageInformation Image, IReadOnlyList<ImagePartitionDescriptor> Partitions, bool IsEncrypted);

    /// <summary>
    /// Opens <paramref name="imagePath"/> and enumerates its drives. Each disk is listed as a whole-drive descriptor, followed by every volume and then every
    /// region on it.
    /// </summary>
    public ImageEnumeration EnumerateImage(string imagePath)
    {
        var image = ImageInformation.Create(imagePath);
        if (image is null)
            throw new InvalidOperationException($"Could not read image metadata from '{imagePath}'. The file may be missing, unreadable, or not an image.");

        bool isEncrypted;
        // An encryption type that cannot be read is reported as not encrypted, so enumeration
        // still goes on.
        try { isEncrypted = image.GetEncryptionType() != DiskImageEAL.EncryptionTypes.NonEncryption; }
        catch { isEncrypted = false; }

        var partitions = new List<ImagePartitionDescriptor>();
        var driveList = image.GetDriveList();
        var diskCount = image.GetDiskCount();
        for (uint d = 0; d < diskCount; d++)
        {
            var drive = driveList.Get(d);
            // The whole-drive entry comes first and has offset 0, followed by that disk's volumes
            // and then its regions.
            partitions.Add(new ImagePartitionDescriptor(DiskIndex: (int)d, Kind: RestoreMappingKind.Disk, Offset: 0,
                Size: SafeSize(drive.GetSize), Handle: drive));

            var volumeList = new ImageDriveVolumeList(drive);
            for (uint v = 0; v < volumeList.GetCount(); v++)
            {
                var volume = volumeList.Get(v);
                partitions.Add(new ImagePartitionDescriptor(DiskIndex: (int)d, Kind: RestoreMappingKind.Volume,
                    Offset: SafeSize(volume.GetOffset), Size: SafeSize(volume.GetSize), Handle: volume));
            }

            var regionList = new ImageDriveRegionList(drive);
            for (uint r = 0; r < regionList.GetCount(); r++)
            {
                var region = regionList.Get(r);
                partitions.Add(new ImagePartitionDescriptor(DiskIndex: (int)d, Kind: RestoreMappingKind.Region,
                    Offset: SafeSize(region.GetOffset), Size: SafeSize(region.GetSize), Handle: region));
            }
        }

        _logger.LogInformation(
            "Image '{ImagePath}': {DiskCount} disk(s), {PartitionCount} partition descriptor(s), encrypted={Encrypted}.",
            imagePath, diskCount, partitions.Count, isEncrypted);

        return new ImageEnumeration(image, partitions, isEncrypted);
    }

    /// <summary>
    /// Rescans the running OS's disks and enumerates every drive, volume and region. An entry whose disk cannot host <paramref name="sourceImage"/> is marked
    /// rather than dropped, and so is every entry on a disk of the running OS.
    /// </summary>
    public IReadOnlyList<TargetPartitionDescriptor> EnumerateTargets(HostingDisks? sourceImage = null)
    {
        // The rescan comes before enumeration so the list reflects disks attached since the last
        // scan.
        _ealHost.Engine.RescanDisks();
        var partitions = new List<TargetPartitionDescriptor>();
        var driveList = DriveList.GetLocalDrives();
        var driveCount = driveList.GetCount();
        var runningOs = RunningOsDisks.Current();
        // With the running OS's disks unknown, HostsRunningOs falls back to the volume flags.
        if (runningOs.IsUnknown)
            _logger.LogWarning("The disks of the running Windows are unknown ({Reason}); every disk with an EFI, MSR or recovery partition is protected.",
                runningOs.UnknownReason);

        for (uint d = 0; d < driveCount; d++)
        {
            var drive = driveList.Get(d);
            var driveGuid = SafeGuid(drive);
            var volumeList = drive.GetVolumeList();
            var volumeCount = volumeList.GetCount();
            var physicalPath = SafePhysicalPath(drive);
            // False unless the source restricts targets and the disk's physical path resolved; the
            // whole drive is checked with MayHost, partitions by offset and size.
            var hostsSourceImage = (ulong offset, ulong size, bool wholeDisk) =>
                sourceImage is { RestrictsTargets: true } s && physicalPath is not null
                && (wholeDisk ? s.MayHost(physicalPath) : s.MayHostPartition(physicalPath, offset, size));
            // Computed once per disk and copied to every entry on it, so no volume or region of an
            // OS disk is ever left unmarked.
            var hostsRunningOs = HostsRunningOs(volumeList, volumeCount, physicalPath, runningOs);
            var signature = SafeSignature(physicalPath);
            var serial = SafeSerial(physicalPath);
            var driveSize = SafeSize(drive.GetSize);

            partitions.Add(new TargetPartitionDescriptor(RestoreMappingKind.Disk, driveGuid, Offset: 0,
                Size: driveSize, Handle: drive, HostsRunningOs: hostsRunningOs,
                HostsSourceImage: hostsSourceImage(0, driveSize, true),
                DiskOrdinal: (int)d, DiskSignature: signature, DiskSerial: serial));

            for (uint v = 0; v < volumeCount; v++)
            {
                var volume = volumeList.Get(v);
                var volumeOffset = SafeSize(volume.GetOffset);
                var volumeSize = SafeSize(volume.GetSize);
                partitions.Add(new TargetPartitionDescriptor(RestoreMappingKind.Volume, driveGuid,
                    volumeOffset, volumeSize, Handle: volume, HostsRunningOs: hostsRunningOs,
                    HostsSourceImage: hostsSourceImage(volumeOffset, volumeSize, false),
                    DiskOrdinal: (int)d, DiskSignature: signature, DiskSerial: serial));
            }

            var regionList = drive.GetRegionList();
            var regionCount = regionList.GetCount();
            for (uint r = 0; r < regionCount; r++)
            {
                var region = regionList.Get(r);
                var regionOffset = SafeSize(region.GetOffset);
                var regionSize = SafeSize(region.GetSize);
                partitions.Add(new TargetPartitionDescriptor(RestoreMappingKind.Region, driveGuid,
                    regionOffset, regionSize, Handle: region, HostsRunningOs: hostsRunningOs,
                    HostsSourceImage: hostsSourceImage(regionOffset, regionSize, false),
                    DiskOrdinal: (int)d, DiskSignature: signature, DiskSerial: serial));
            }
        }

        return partitions;
    }

    /// <summary>
    /// Whether this disk belongs to the running OS. The answer is yes when the set of the running OS's disks is known and it names this disk. Otherwise, the
    /// answer is yes when a volume on the disk is the active OS volume or, where the set cannot decide, a system volume. A volume whose flags cannot be read
    /// protects the disk.
    /// </summary>
    private bool HostsRunningOs(VolumeList volumes, ulong volumeCount, string? physicalPath, HostingDisks runningOs)
    {
        // The set decides only when it is known and the path parses to a drive number; otherwise
        // system volumes also protect the disk.
        var fromSet = !runningOs.IsUnknown && PathHostingDisks.ParsePhysicalDriveNumber(physicalPath) >= 0;
        // Only a positive answer from the set ends the check here; a disk it does not name still
        // has its volumes checked for the active OS volume.
        if (fromSet && runningOs.MayHost(physicalPath))
            return true;
        for (uint v = 0; v < volumeCount; v++)
        {
            try
            {
                var volume = volumes.Get(v);
                if (volume.IsActiveOSVolume() || !fromSet && volume.IsSystemVolume())
                    return true;
            }
            catch (Exception ex)
            {
                // A flags read that fails must not be mistaken for a reason to allow the disk: what could not be read might be the running OS.
                _logger.LogWarning(ex, "Could not determine whether a volume hosts the running OS; treating its disk as protected.");
                return true;
            }
        }
        return false;
    }

    private static string SafeGuid(Drive drive)
    {
        try { return drive.GetGuid() ?? string.Empty; }
        catch { return string.Empty; }
    }

    private ulong SafeSignature(string? physicalPath)
    {
        if (physicalPath is null) return 0;
        try
        {
            var identifier = DriveLayoutOps.ExtractDiskIdentifier(DriveLayoutOps.ReadDriveLayoutRaw(physicalPath));
            // Only a 4-byte identifier becomes a signature; any other length, or a failed read,
            // yields 0.
            return identifier is { Length: 4 } ? BitConverter.ToUInt32(identifier, 0) : 0;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not read the disk signature of {PhysicalPath}.", physicalPath); return 0; }
    }

    private string SafeSerial(string? physicalPath)
    {
        if (physicalPath is null) return string.Empty;
        try { return PhysicalDiskDescriptorReader.TryQuery(physicalPath)?.SerialNumber.Trim() ?? string.Empty; }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not read the serial number of {PhysicalPath}.", physicalPath); return string.Empty; }
    }

    private string? SafePhysicalPath(Drive drive)
    {
        try { return DriveLayoutOps.ResolvePhysicalDrivePath(drive.GetDriveDeviceName()); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not resolve a drive's device name."); return null; }
    }

    private static ulong SafeSize(Func<ulong> getter)
    {
        // A size or offset that cannot be read becomes 0, so the entry is still listed.
        try { return getter(); }
        catch { return 0; }
    }
}

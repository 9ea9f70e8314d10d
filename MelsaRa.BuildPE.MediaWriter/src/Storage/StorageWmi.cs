using System.Management;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// Reads disks and partitions from the Windows storage management provider (MSFT_Disk, MSFT_Partition).
/// </summary>
internal static class StorageWmi
{
    internal const string Namespace = @"\\.\root\Microsoft\Windows\Storage";

    internal static ManagementScope Connect()
    {
        var scope = new ManagementScope(Namespace);
        scope.Connect();
        return scope;
    }

    /// <summary>Every disk, or those <paramref name="filter"/> keeps.</summary>
    internal static IReadOnlyList<DiskFacts> ReadAllDisks(ManagementScope scope, Func<DiskFacts, bool>? filter)
    {
        var letters = ReadPartitions(scope)
            .Where(p => p.DriveLetter != '\0')
            .ToLookup(p => p.Extent.DiskNumber, p => p.DriveLetter);
        var disks = new List<DiskFacts>();
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Disk"));
        foreach (ManagementObject d in searcher.Get())
        {
            using (d)
            {
                uint number = Convert.ToUInt32(d["Number"]);
                var facts = new DiskFacts
                {
                    Number = number,
                    SizeBytes = Convert.ToUInt64(d["Size"] ?? 0UL),
                    BytesPerSector = Convert.ToUInt32(d["LogicalSectorSize"] ?? 512u),
                    Model = ((d["FriendlyName"] ?? d["Model"]) as string ?? "").Trim(),
                    SerialNumber = (d["SerialNumber"] as string ?? "").Trim(),
                    BusType = Convert.ToUInt16(d["BusType"] ?? (ushort)0),
                    RemovableMedia = DeviceDescriptor.QueryRemovableMedia($@"\\.\PhysicalDrive{number}"),
                    IsSystem = d["IsSystem"] is true,
                    IsBoot = d["IsBoot"] is true,
                    IsOffline = d["IsOffline"] is true,
                    IsReadOnly = d["IsReadOnly"] is true,
                    Location = d["Location"] as string ?? "",
                    DriveLetters = letters[number].OrderBy(l => l).ToList(),
                };
                if (filter is null || filter(facts))
                    disks.Add(facts);
            }
        }
        return disks;
    }

    /// <summary>Every partition with its drive letter ('\0' for none).</summary>
    internal static IReadOnlyList<(VolumeExtent Extent, char DriveLetter)> ReadPartitions(ManagementScope scope, uint? diskNumber = null)
    {
        var partitions = new List<(VolumeExtent, char)>();
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(
            "SELECT DiskNumber, Offset, Size, DriveLetter FROM MSFT_Partition" +
            (diskNumber is { } n ? $" WHERE DiskNumber = {n}" : "")));
        foreach (ManagementObject p in searcher.Get())
        {
            using (p)
            {
                partitions.Add((new VolumeExtent(Convert.ToUInt32(p["DiskNumber"]), Convert.ToUInt64(p["Offset"]), Convert.ToUInt64(p["Size"])),
                    p["DriveLetter"] is { } letter ? Convert.ToChar(letter) : '\0'));
            }
        }
        return partitions;
    }
}

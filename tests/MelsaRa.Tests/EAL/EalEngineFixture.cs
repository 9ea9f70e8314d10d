using System.Runtime.InteropServices;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.Tests.EAL;

/// <summary>
/// One DiskImageEAL over the engine stand-in, whose disks are two 3 MiB files. The engine's
/// callbacks are process-wide, so every test using it runs in one collection.
/// </summary>
public sealed class EalEngineFixture : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("eal-").FullName;
    public string SourceDisk => Path.Combine(Folder, "source.disk");
    public string TargetDisk => Path.Combine(Folder, "target.disk");
    public DiskImageEAL Eal { get; }

    public EalEngineFixture()
    {
        var data = new byte[3 * 1024 * 1024];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(SourceDisk, data);
        File.WriteAllBytes(TargetDisk, new byte[data.Length]);
        // The stand-in reads its disk list from the native environment.
        setenv("OODIEAL_DISKS", SourceDisk + ";" + TargetDisk, 1);
        Eal = new DiskImageEAL();
    }

    public Drive LocalDrive(string path)
    {
        var drives = DriveList.GetLocalDrives();
        for (uint i = 0; i < drives.GetCount(); i++)
            if (drives.Get(i).GetDriveDeviceName() == path)
                return drives.Get(i);
        throw new InvalidOperationException(path);
    }

    public void Dispose()
    {
        DiskImageEAL.ResetAllCallbacks();
        Directory.Delete(Folder, true);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

[CollectionDefinition("EAL engine")]
public sealed class EalEngineCollection : ICollectionFixture<EalEngineFixture>
{
}

using System.Management;
using MelsaRa.BuildPE.MediaWriter.Storage;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// An ISO attached read-only through the storage provider (MSFT_DiskImage); disposing detaches it.
/// </summary>
public sealed class IsoMount : IDisposable
{
    private const ushort ReadOnlyAccess = 3;
    private readonly ManagementObject image;

    private IsoMount(ManagementObject image, string rootPath)
    {
        this.image = image;
        RootPath = rootPath;
    }

    /// <summary>Root of the mounted image, e.g. "F:\".</summary>
    public string RootPath { get; }

    /// <summary>Attaches the ISO and waits for its drive letter.</summary>
    public static IsoMount Mount(string isoPath)
    {
        string full = Path.GetFullPath(isoPath);
        var image = new ManagementObject(StorageWmi.Connect(),
            new ManagementPath($"MSFT_DiskImage.ImagePath=\"{full.Replace("\\", "\\\\")}\",StorageType=1"), null);
        try
        {
            using (ManagementBaseObject args = image.GetMethodParameters("Mount"))
            {
                args["Access"] = ReadOnlyAccess;
                args["NoDriveLetter"] = false;
                using ManagementBaseObject result = image.InvokeMethod("Mount", args, null);
                if (Convert.ToUInt32(result["ReturnValue"]) != 0)
                    throw new IOException($"Mounting {full} failed with {result["ReturnValue"]}.");
            }

            // The letter is assigned shortly after the attach returns.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                foreach (ManagementObject volume in image.GetRelated("MSFT_Volume"))
                {
                    using (volume)
                    {
                        if (volume["DriveLetter"] is { } letter && Convert.ToChar(letter) != '\0')
                            return new IsoMount(image, Convert.ToChar(letter) + ":\\");
                    }
                }
                Thread.Sleep(100);
            }
            throw new IOException($"{full} was mounted but got no drive letter.");
        }
        catch
        {
            Detach(image);
            image.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Detach(image);
        image.Dispose();
    }

    private static void Detach(ManagementObject image)
    {
        try
        {
            image.InvokeMethod("Dismount", null);
        }
        catch (ManagementException)
        {
        }
    }
}

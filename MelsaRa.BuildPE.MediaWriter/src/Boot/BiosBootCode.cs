namespace MelsaRa.BuildPE.MediaWriter.Boot;

/// <summary>
/// BIOS boot code: the image's own bootsect.exe writes the MBR and the volume boot record for bootmgr.
/// </summary>
internal static class BiosBootCode
{
    /// <summary>The image's boot\bootsect.exe; an image without it cannot be made BIOS-bootable.</summary>
    internal static string Locate(string imageRoot)
    {
        string path = Path.Combine(imageRoot, "boot", "bootsect.exe");
        if (!File.Exists(path))
            throw new FileNotFoundException("The image has no boot\\bootsect.exe, so the medium cannot be made BIOS-bootable.", path);
        return path;
    }

    /// <summary>Writes bootmgr boot code to the volume and the disk's MBR.</summary>
    internal static void Install(string bootsect, char driveLetter) =>
        HostTool.Run(bootsect, $"/nt60 {driveLetter}: /force /mbr");
}

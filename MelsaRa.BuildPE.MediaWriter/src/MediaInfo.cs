namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// What a mounted image holds, as far as writing it to a stick is concerned.
/// </summary>
public sealed class MediaInfo
{
    /// <summary>Relative path of sources\install.wim (or .esd), or null.</summary>
    public string? InstallImageRelativePath { get; init; }

    /// <summary>Relative paths of the files of 4 GiB or more.</summary>
    public IReadOnlyList<string> FilesOver4Gb { get; init; } = [];

    /// <summary>Bytes of all files.</summary>
    public ulong TotalContentSize { get; init; }

    /// <summary>Whether \bootmgr (BIOS boot) is present.</summary>
    public bool HasBootmgr { get; init; }

    /// <summary>Whether \efi\boot\boot*.efi (UEFI boot) is present.</summary>
    public bool HasUefiBootloader { get; init; }
}

/// <summary>
/// Reads a <see cref="MediaInfo"/> from an image root.
/// </summary>
public static class MediaAnalyzer
{
    /// <summary>FAT32 holds files up to 4 GiB less one byte.</summary>
    public const ulong Fat32MaxFileBytes = uint.MaxValue;

    /// <summary>Walks the tree below <paramref name="root"/>.</summary>
    public static MediaInfo Analyze(string root)
    {
        var over = new List<string>();
        ulong total = 0;
        foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            total += (ulong)file.Length;
            if ((ulong)file.Length > Fat32MaxFileBytes)
                over.Add(Path.GetRelativePath(root, file.FullName));
        }

        string? install = new[] { "install.wim", "install.esd" }
            .Select(n => Path.Combine("sources", n))
            .FirstOrDefault(p => File.Exists(Path.Combine(root, p)));
        string efiBoot = Path.Combine(root, "efi", "boot");

        return new MediaInfo
        {
            InstallImageRelativePath = install,
            FilesOver4Gb = over,
            TotalContentSize = total,
            HasBootmgr = File.Exists(Path.Combine(root, "bootmgr")),
            HasUefiBootloader = Directory.Exists(efiBoot) && Directory.EnumerateFiles(efiBoot, "boot*.efi").Any(),
        };
    }

    /// <summary>Whether install.wim must go to the stick as .swm parts: FAT32 cannot hold it whole.</summary>
    public static bool MustSplitInstallImage(MediaInfo info, UsbWriteOptions options) =>
        options.FileSystem == Models.TargetFileSystem.Fat32
        && info.InstallImageRelativePath is { } install
        && info.FilesOver4Gb.Contains(install, StringComparer.OrdinalIgnoreCase);
}

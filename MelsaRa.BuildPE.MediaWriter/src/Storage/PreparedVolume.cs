using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// What the OS actually did with what BOTH admissions approved: the volume
/// prepared on the target, its drive letter, root path, file system and the
/// disk it lives on (VWRITE-OPERATION §4.G).
/// </summary>
public sealed record PreparedVolume(
    char DriveLetter,
    string RootPath,
    TargetFileSystem FileSystem,
    DiskFacts Disk)
{
    /// <summary>
    /// True for a formatter-built FAT32 whose cluster plan is known: files are
    /// then written on the raw transport between sync points instead of through
    /// the file system (see the wiring notes in DANGER-ASSESSMENT §8).
    /// </summary>
    public bool ManagedFat32 { get; init; }

    /// <summary>
    /// The formatter's plan when ManagedFat32.
    /// </summary>
    public Fat32Layout? Fat32 { get; init; }
}

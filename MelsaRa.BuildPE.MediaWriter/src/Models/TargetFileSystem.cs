/*
 * Chooses the file system for formatting: FAT32 or NTFS.
 */
namespace MelsaRa.BuildPE.MediaWriter.Models;

public enum TargetFileSystem
{
    Fat32,
    Ntfs
}

/*
 * Chooses between GPT and MBR partition table layouts for a disk.
 */
namespace MelsaRa.BuildPE.MediaWriter.Models;

public enum PartitionScheme
{
    Gpt,
    Mbr
}

/*
 * Three firmware targets: UEFI alone, BIOS alone, or both together.
 */
namespace MelsaRa.BuildPE.MediaWriter.Models;

public enum FirmwareTarget
{
    Uefi,
    Bios,
    BiosAndUefi
}

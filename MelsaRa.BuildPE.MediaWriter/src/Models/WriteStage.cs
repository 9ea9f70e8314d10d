/*
 * Nine named write stages, declared from Initializing through Completed; nothing here enforces
 * their order.
 */
namespace MelsaRa.BuildPE.MediaWriter.Models;

public enum WriteStage
{
    Initializing,
    AnalyzingImage,
    VerifyingTarget,
    CleaningDisk,
    Formatting,
    CopyingFiles,
    SplittingWim,
    InstallingBootCode,
    Completed
}

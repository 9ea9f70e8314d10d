using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.Report
{
    /// <summary>The report and progress texts of the operation phases (the "Phase_*" texts of the report resources).</summary>
    public static class Phase
    {
        /// <summary>The text of a phase; "#OPERATION#" in it stands for the operation.</summary>
        public static string MapPhase(PhaseEnum? phase)
        {
            if (phase is not { } value)
                return string.Empty;

            string key = value switch
            {
                PhaseEnum.Finished => nameof(PhaseEnum.Finished),
                PhaseEnum.Aborted => nameof(PhaseEnum.Cancelled),
                PhaseEnum.Failed => nameof(PhaseEnum.FinishedWithErrors),
                PhaseEnum.SecondCopy => "CopyToSecondDestination",
                PhaseEnum.SavingBackupFile => nameof(PhaseEnum.CreateBackup),
                PhaseEnum.VerifyingBackupFile or PhaseEnum.RestoreImageVerifyingBackupFile => nameof(PhaseEnum.ValidateBackupFile),
                PhaseEnum.RestoreImageRestoring => nameof(PhaseEnum.ProcessImageRestore),
                PhaseEnum.RestoreFileRestoring => nameof(PhaseEnum.RestoreCurrentFile),
                PhaseEnum.DeletionOfBackupFile => "DeleteBackup",
                PhaseEnum.ShadowCopyVolumeIncremental or PhaseEnum.ShadowCopyPartitionIncremental => nameof(PhaseEnum.ReadSectors),
                _ => value.ToString()
            };

            return Properties.Report.ResourceManager.GetString("Phase_" + key, Properties.Report.Culture) ?? value.ToString();
        }

        /// <summary>The state text of <paramref name="operation"/> in <paramref name="phase"/>, or null without a phase.</summary>
        public static string MapStatus(PhaseEnum? phase, Operation operation)
        {
            if (phase == null)
                return null;
            return MapPhase(phase).Replace("#OPERATION#", operation?.ToString() ?? string.Empty).Trim();
        }
    }
}

using System.Xml.Serialization;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// How the last second-copy run went, as kept by the backup set.
/// </summary>
[Serializable]
public class SecondCopyResult
{
    /// <summary>
    /// Read by IsProblem; Failed and Cancelled both raise the banner.
    /// </summary>
    public SecondCopyState State { get; set; }

    /// <summary>The worker's own words, see <see cref="SecondCopyOutcomeDto.Error"/>.</summary>
    public string? Error { get; set; }

    public int FilesCopied { get; set; }

    public int FilesFailed { get; set; }

    public List<string>? CopiedFiles { get; set; }

    /// <summary>When the run finished, in UTC.</summary>
    public DateTime FinishedUtc { get; set; }

    /// <summary>The run's backup file - see <see cref="SecondCopyOutcomeDto.BackupFilename"/>.</summary>
    public string? BackupFilename { get; set; }

    /// <summary>The run's backup job - <see cref="SecondCopyOutcomeDto.BackupJobId"/>.</summary>
    public string? BackupJobId { get; set; }

    /// <summary>
    /// True when the banner should be shown.
    /// </summary>
    [XmlIgnore]
    public bool IsProblem => State is SecondCopyState.Failed or SecondCopyState.Cancelled;

    /// <summary>Rebuilds the persisted form from what the worker reported.</summary>
    public static SecondCopyResult? FromOutcome(SecondCopyOutcomeDto? outcome, string? backupFilename, string? backupJobId)
    {
        // Unsettled or missing outcomes produce no result, so a running copy never overwrites the
        // last finished one.
        if (outcome == null || !outcome.IsSettled)
        {
            return null;
        }

        return new SecondCopyResult
        {
            State = outcome.State,
            Error = outcome.Error,
            FilesCopied = outcome.FilesCopied,
            FilesFailed = outcome.FilesFailed,
            CopiedFiles = outcome.CopiedFileNames?.ToList(),
            FinishedUtc = outcome.FinishedAtUtc ?? DateTime.UtcNow,
            BackupFilename = backupFilename,
            BackupJobId = backupJobId,
        };
    }
}

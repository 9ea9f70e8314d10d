using System.Text.Json.Serialization;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.DTOs;

/// <summary>One job's current second-copy outcome: state, error, and the file names the attempt put on the remote.
/// <see cref="Remote"/> snapshots the destination the outcome was dispatched to.</summary>
public sealed class SecondCopyOutcomeDto
{
    /// <summary>Published as <see cref="OperationProgressDto.CurrentPhase"/> while the copied file is verified.</summary>
    public const string VerifyingPhase = "Verifying";

    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SecondCopyState State { get; set; }

    [JsonPropertyName("remote")]
    public RemoteDestinationDto? Remote { get; set; }

    [JsonPropertyName("verify")]
    public bool Verify { get; set; }

    [JsonPropertyName("filesCopied")]
    public int FilesCopied { get; set; }

    [JsonPropertyName("filesFailed")]
    public int FilesFailed { get; set; }

    [JsonPropertyName("copiedFileNames")]
    public List<string>? CopiedFileNames { get; set; }

    [JsonPropertyName("transferJobIds")]
    public List<string>? TransferJobIds { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("progress")]
    public OperationProgressDto? Progress { get; set; }

    [JsonPropertyName("fileNumber")]
    public int? FileNumber { get; set; }

    [JsonPropertyName("fileCount")]
    public int? FileCount { get; set; }

    [JsonPropertyName("currentFileName")]
    public string? CurrentFileName { get; set; }

    [JsonPropertyName("plannedBytes")]
    public long? PlannedBytes { get; set; }

    [JsonPropertyName("completedBytes")]
    public long? CompletedBytes { get; set; }

    /// <summary>The overall progress of the whole attempt, 0–100; absent without planned bytes or once settled.</summary>
    [JsonPropertyName("overallPercent")]
    public double? OverallPercent { get; set; }

    [JsonPropertyName("estimatedRemainingSeconds")]
    public double? EstimatedRemainingSeconds { get; set; }

    [JsonPropertyName("waitingForDestination")]
    public bool WaitingForDestination { get; set; }

    /// <summary>Move-verify of the in-flight file, read off the phase.</summary>
    [JsonIgnore]
    public bool IsVerifyingFile => string.Equals(Progress?.CurrentPhase, VerifyingPhase, StringComparison.Ordinal);

    [JsonPropertyName("startedAtUtc")]
    public DateTime StartedAtUtc { get; set; }

    [JsonPropertyName("finishedAtUtc")]
    public DateTime? FinishedAtUtc { get; set; }

    /// <summary>
    /// Every state other than Running counts as settled.
    /// </summary>
    [JsonIgnore]
    public bool IsSettled => State != SecondCopyState.Running;

    /// <summary>
    /// A running outcome with no remote holds the run open; with a remote, the same running state
    /// means the upload continues in the background.
    /// </summary>
    [JsonIgnore]
    public bool HoldsRunOpen => State == SecondCopyState.Running && Remote == null;

    [JsonIgnore]
    public bool IsUploadingInBackground => State == SecondCopyState.Running && Remote != null;

    [JsonPropertyName("destinationPath")]
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>This outcome with a fresh progress snapshot, recomputing <see cref="OverallPercent"/>.</summary>
    public SecondCopyOutcomeDto WithProgress(OperationProgressDto? progress, bool waitingForDestination = false)
    {
        // Shallow clone: lists and Remote stay shared with the source outcome; only the progress
        // fields set below differ.
        var withProgress = (SecondCopyOutcomeDto)MemberwiseClone();
        withProgress.Progress = progress;
        withProgress.WaitingForDestination = waitingForDestination;
        withProgress.OverallPercent = withProgress.ComputeOverallPercent();
        return withProgress;
    }

    private double? ComputeOverallPercent()
    {
        var planned = PlannedBytes.GetValueOrDefault();
        // No percent without a positive planned size, and none once the outcome has left Running,
        // so a settled outcome never shows a stale bar.
        if (!PlannedBytes.HasValue || planned <= 0 || State != SecondCopyState.Running)
            return null;
        // A verified local copy runs the file's gauge twice: once for the copy, once for the hash check.
        var halves = Verify && Remote == null ? 2 : 1;
        var total = Progress?.TotalBytes;
        var onTotal = total.GetValueOrDefault();
        // In-file bytes are clamped to the file's own total when one is known, so an overshooting
        // progress report cannot push the bar into the next file.
        var inFile = Math.Clamp(Progress?.BytesProcessed ?? 0, 0, onTotal > 0 ? onTotal : long.MaxValue);
        // While a verified local copy is in its hash-check pass, the copy pass of this file is
        // already done, so a full file's worth is added before the bytes read so far.
        double fileOnBar = halves == 2 && IsVerifyingFile ? onTotal + inFile : inFile;
        // Example: planned 1000, completed 400, verifying with file total 200 and 50 read, two
        // passes: (400*2 + 200 + 50) / (1000*2) = 52.5%.
        var percent = 100d * ((double)CompletedBytes.GetValueOrDefault() * halves + fileOnBar) / ((double)planned * halves);
        return Math.Clamp(percent, 0d, 100d);
    }
}

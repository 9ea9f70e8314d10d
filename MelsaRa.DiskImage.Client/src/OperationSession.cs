using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;

namespace MelsaRa.DiskImage.Client;

/// <summary>How a followed job ended, as far as the session could tell.</summary>
public sealed class OperationOutcome
{
    public OperationOutcome(OperationStatus finalStatus, bool confirmed, bool serviceUnreachable, IReadOnlyList<string>? warnings = null)
    {
        FinalStatus = finalStatus;
        Confirmed = confirmed;
        ServiceUnreachable = serviceUnreachable;
        Warnings = warnings;
    }

    /// <summary>The last status read; terminal when <see cref="Confirmed"/>.</summary>
    public OperationStatus FinalStatus { get; }

    /// <summary>The terminal state was read from the engine, not assumed.</summary>
    public bool Confirmed { get; }

    /// <summary>The engine stopped answering before the job ended.</summary>
    public bool ServiceUnreachable { get; }

    public SecondCopyOutcomeDto? SecondCopy => FinalStatus.SecondCopy;

    public IReadOnlyList<string>? Warnings { get; }
}

/// <summary>
/// Follows one job of the engine until it ends: polls it, raises <see cref="StatusChanged"/> for every new
/// sample and <see cref="Completed"/> once. A backup whose folder second copy still holds the run open is
/// followed through that copy.
/// </summary>
public sealed class OperationSession
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(1);

    private readonly IDiskImageEngine _engine;
    private readonly TimeSpan _pollInterval;
    private readonly int _unreachableAfterFailures;
    private OperationStatus? _last;

    /// <param name="pollInterval">Null for one second.</param>
    /// <param name="unreachableAfterFailures">Failed polls in a row after which the service counts as gone.</param>
    public OperationSession(IDiskImageEngine engine, string jobId, OperationKind kind, TimeSpan? pollInterval = null, int unreachableAfterFailures = 3)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        JobId = jobId ?? throw new ArgumentNullException(nameof(jobId));
        Kind = kind;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        _unreachableAfterFailures = Math.Max(1, unreachableAfterFailures);
    }

    public string JobId { get; }
    public OperationKind Kind { get; }

    public event EventHandler<OperationStatus>? StatusChanged;
    public event EventHandler<OperationOutcome>? Completed;

    /// <summary>Follows the job; null when <paramref name="cancellationToken"/> stopped following it first.</summary>
    public async Task<OperationOutcome?> RunAsync(CancellationToken cancellationToken = default)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            EngineJob? job;
            try
            {
                job = await _engine.GetJobAsync(JobId, cancellationToken).ConfigureAwait(false);
                failures = 0;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception)
            {
                if (++failures >= _unreachableAfterFailures)
                    return Finish(new OperationOutcome(_last ?? Unknown(), confirmed: false, serviceUnreachable: true));
                job = null;
            }

            if (job is not null)
            {
                var status = ToStatus(job);
                if (_last is null || Differs(_last, status))
                {
                    _last = status;
                    StatusChanged?.Invoke(this, status);
                }
                if (status.IsTerminal)
                    return Finish(new OperationOutcome(status, confirmed: true, serviceUnreachable: false, job.Warnings));
            }
            else if (failures == 0)
            {
                // The engine no longer knows the job: its end cannot be read.
                return Finish(new OperationOutcome(_last ?? Unknown(), confirmed: false, serviceUnreachable: false));
            }

            try
            {
                await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        return null;
    }

    public Task CancelAsync(CancellationToken cancellationToken = default) => _engine.CancelJobAsync(JobId, cancellationToken);

    private OperationOutcome Finish(OperationOutcome outcome)
    {
        Completed?.Invoke(this, outcome);
        return outcome;
    }

    private OperationStatus Unknown() => new() { JobId = JobId, Kind = Kind, State = EngineJobState.Unknown, Phase = string.Empty, Action = string.Empty };

    private OperationStatus ToStatus(EngineJob job)
    {
        var ended = job.State is EngineJobState.Completed or EngineJobState.Failed or EngineJobState.Cancelled;
        var copying = ended && job.SecondCopy?.HoldsRunOpen == true;
        var started = job.StartedAtUtc ?? job.CreatedAtUtc;
        var end = job.CompletedAtUtc ?? DateTime.UtcNow;
        var copyProgress = copying ? job.SecondCopy!.Progress : null;
        return new OperationStatus
        {
            JobId = job.Id,
            Kind = Kind,
            State = job.State,
            SecondCopy = job.SecondCopy,
            PercentComplete = copying ? job.SecondCopy!.OverallPercent ?? copyProgress?.PercentComplete ?? 0 : job.PercentComplete ?? 0,
            ItemName = copying ? job.SecondCopy!.CurrentFileName : job.CurrentItem,
            Phase = copying ? OperationStatus.SecondCopyPhase : job.CurrentOperation ?? string.Empty,
            Action = copying ? copyProgress?.CurrentPhase ?? string.Empty : job.CurrentOperation ?? string.Empty,
            BytesProcessed = copying ? copyProgress?.BytesProcessed ?? 0 : job.BytesProcessed ?? 0,
            SpeedBytesPerSecond = copying ? copyProgress?.SpeedBytesPerSecond ?? 0 : job.SpeedBytesPerSecond ?? 0,
            ElapsedSeconds = job.StartedAtUtc is null ? 0 : (long)Math.Max(0, (end - started).TotalSeconds),
            StartedAtUtc = job.StartedAtUtc,
            CompletedAtUtc = job.CompletedAtUtc,
            EtaSeconds = (long?)(copying ? job.SecondCopy!.EstimatedRemainingSeconds : job.EstimatedRemainingSeconds),
            ErrorMessage = job.ErrorMessage,
            CompletedWithWarnings = job.CompletedWithWarnings,
            IsRunning = !ended || copying,
            IsTerminal = ended && !copying,
            SupportsDetach = true,
        };
    }

    private static bool Differs(OperationStatus a, OperationStatus b)
        => a.State != b.State || a.PercentComplete != b.PercentComplete || a.Phase != b.Phase || a.Action != b.Action
           || a.ItemName != b.ItemName || a.BytesProcessed != b.BytesProcessed || a.EtaSeconds != b.EtaSeconds
           || a.IsTerminal != b.IsTerminal || a.ElapsedSeconds != b.ElapsedSeconds;
}

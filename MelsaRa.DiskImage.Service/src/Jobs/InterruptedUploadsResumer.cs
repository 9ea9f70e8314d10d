using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Stellt die Uploads zweiter Kopien, die bei der letzten Beendigung des Dienstes unterbrochen
/// wurden, einige Zeit nach dem Start wieder ein, damit der Start selbst nicht verzögert wird.
/// </summary>
public sealed class InterruptedUploadsResumer : BackgroundService
{
    private readonly JobOrchestrator _orchestrator;
    private readonly ILogger<InterruptedUploadsResumer> _logger;

    public InterruptedUploadsResumer(JobOrchestrator orchestrator, ILogger<InterruptedUploadsResumer> logger)
    {
        _orchestrator = orchestrator;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The wait runs in ExecuteAsync, so service start returns at once; stopping during it
            // ends quietly.
            await Task.Delay(Delay, stoppingToken).ConfigureAwait(false);
            await _orchestrator.ResumeInterruptedUploadsAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown, so the service keeps running; no retry happens in
            // this run.
            _logger.LogError(ex,
                "The interrupted uploads of second copies could not be queued again; the next start tries again");
        }
    }

    /// <summary>
    /// Settable so a caller can shorten the 30 s wait; it is read once per start.
    /// </summary>
    internal static TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(30);
}

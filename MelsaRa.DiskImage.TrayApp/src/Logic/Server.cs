/*
 * Runs a background loop that receives status messages over a pipe, opening a new PipeServer for
 * each message, and passes start and update messages to the callback given to Start. Stop cancels
 * the static token source shared with that loop, which ends it. Failed or empty receives do not
 * end the loop; it waits one second and keeps listening.
 */
using MelsaRa.DiskImage.Shared.Logic.Communication;
using MelsaRa.DiskImage.Shared.Logic.Communication.Pipe;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.TrayApp.Logic;

internal class Server
{
  private static CancellationTokenSource? CancellationToken = null;

  private const int FailuresBeforeQuiet = 5;

  private static readonly TimeSpan FailureBackoff = TimeSpan.FromSeconds(1);

  public void Start(Action<StatusMessage> updateProgress)
  {
    Internals.Log?.Info("Starting server");
    CancellationToken = new CancellationTokenSource();

    // Progress<T> captures the SynchronizationContext that is current when it is created, so
    // reports are posted there, such as the UI thread when Start is called from it, or to the
    // thread pool when there is none.
    Progress<StatusMessage> progress = new(updateProgress);
    // The task is discarded because the loop catches its own exceptions and runs until cancelled.
    _ = ReceiveAndProcessMessagesAsync(progress, CancellationToken.Token);
  }

  public static void Stop()
  {
    Internals.Log?.Info("Stopping server");
    CancellationToken?.Cancel();
  }

  private async Task ReceiveAndProcessMessagesAsync(IProgress<StatusMessage> progress, CancellationToken cancellationToken)
  {
    try
    {
      int consecutiveFailures = 0;

      while (!cancellationToken.IsCancellationRequested)
      {
        // True covers handled start, update and hello messages and also ignored actions, so only
        // receive errors and null messages count as failures.
        if (await _ReceiveAndProcessMessageAsync(progress, cancellationToken).ConfigureAwait(false))
        {
          consecutiveFailures = 0;
          continue;
        }

        // Never end the listen loop here: the tray icon must keep reflecting the CLI's progress.
        // Back off briefly, noisy only once, then log further transient failures at debug level.
        if (++consecutiveFailures == FailuresBeforeQuiet)
          Internals.Log?.Warning(
              $"Tray status server: {consecutiveFailures} consecutive failures on the status pipe; " +
              "still listening, further failures are logged at debug level.");

        // The delay observes the token, so Stop during the back-off throws
        // OperationCanceledException, which the catch below treats as a normal shutdown.
        await Task.Delay(FailureBackoff, cancellationToken).ConfigureAwait(false);
      }
    }
    catch (OperationCanceledException)
    {
      // server stopped by the application
    }
    catch (Exception e)
    {
      Internals.Log?.Error($"Tray status server stopped with an exception: {e.Message}", e);
    }
  }

  /// <summary>
  /// Receives and processes a single status message from the pipe.
  /// </summary>
  private async Task<bool> _ReceiveAndProcessMessageAsync(IProgress<StatusMessage> progress, CancellationToken cancellationToken)
  {
    Internals.Log?.Debug("Waiting for message");

    StatusMessage? message;
    try
    {
      using PipeServer pipeServer = new();
      message = await pipeServer.ReceiveMessageAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      // Rethrown so that cancellation reaches the outer catch and ends the loop instead of being
      // counted as a failure.
      throw;
    }
    catch (Exception e)
    {
      Internals.Log?.Debug($"Tray status server: receive failed: {e.Message}");
      return false;
    }

    // A null message counts as a failure and leads to the one second back-off.
    if (message is null)
    {
      Internals.Log?.Debug("Tray status server: empty message");
      return false;
    }

    Internals.Log?.Debug("Message received");

    if (message.IsStart || message.IsUpdate)
    {
      progress.Report(message);
      return true;
    }

    if (message.IsHello)
    {
      Internals.Log?.Debug("Hello from client");
      return true;
    }

    Internals.Log?.Debug($"Tray status server: ignoring unsupported message action '{message.Action}'");
    return true;
  }
}

namespace MelsaRa.DiskImage.Client;

/// <summary>
/// What came back from a command aimed at the service, reduced to the part a
/// caller can act on.
/// </summary>
public enum ServiceCommandResult
{
    Success,

    Refused,

    /// <summary>
    /// The job moved on (or never existed) between the request and the
    /// service acting on it.
    /// </summary>
    NoLongerApplicable,

    Failed,

    NotScheduled,

    Declined,

    Busy,
}

/// <summary>
/// Maps the typed fault codes the UI's command call sites care about onto
/// <see cref="ServiceCommandResult"/>.
/// </summary>
public static class ServiceCommandResults
{
    /// <summary>
    /// Maps a service fault to a result. <c>JobNotCancellable</c> and
    /// <c>JobNotFound</c> both mean the job can no longer be acted on.
    /// </summary>
    public static ServiceCommandResult FromException(Exception exception)
    {
        // Any exception that is not a service fault, such as a broken pipe or cancellation, counts
        // as Failed.
        return exception is DiskImageServiceException ex
            ? ex.ErrorCode switch
            {
                "Unauthorized" => ServiceCommandResult.Refused,
                "JobNotCancellable" or "JobNotFound" => ServiceCommandResult.NoLongerApplicable,
                "ScheduleNotFound" => ServiceCommandResult.NotScheduled,
                "ValidationFailed" => ServiceCommandResult.Declined,
                "OperationInProgress" => ServiceCommandResult.Busy,
                _ => ServiceCommandResult.Failed,
            }
            : ServiceCommandResult.Failed;
    }

    /// <summary>
    /// Never throws for a failed command: every exception, cancellation included, is reported
    /// through the returned result.
    /// </summary>
    public static async Task<ServiceCommandResult> RunAsync(
        Func<Task> command,
        Action<Exception>? onError = null)
    {
        try
        {
            await command().ConfigureAwait(false);
            return ServiceCommandResult.Success;
        }
        catch (Exception ex)
        {
            // The caller owns the log entry.
            onError?.Invoke(ex);
            // onError runs before mapping, so a throwing callback escapes RunAsync instead of
            // becoming Failed.
            return FromException(ex);
        }
    }
}

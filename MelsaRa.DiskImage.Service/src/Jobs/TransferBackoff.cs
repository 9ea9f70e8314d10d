using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// How long a transfer waits before its next try under a retry policy.
/// </summary>
public static class TransferBackoff
{
    /// <summary>
    /// The interval, doubled per earlier retry when the policy backs off exponentially, and never
    /// more than the policy's maximum wait.
    /// </summary>
    public static int WaitSeconds(RetryPolicyDto policy, int retryCount)
    {
        double seconds = Math.Max(0, policy.RetryIntervalSeconds);
        if (policy.ExponentialBackoff)
            seconds *= Math.Pow(2, Math.Max(0, retryCount));
        if (policy.MaxWaitSeconds > 0)
            seconds = Math.Min(seconds, policy.MaxWaitSeconds);
        return (int)Math.Min(seconds, int.MaxValue);
    }
}

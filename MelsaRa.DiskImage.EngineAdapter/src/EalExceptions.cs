namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>Raised when the engine cannot take the work because it is busy.</summary>
public sealed class EalBusyException : Exception
{
    /// <summary>
    /// Carries only a message; the busy refusal has no result code to report.
    /// </summary>
    public EalBusyException(string message) : base(message)
    {
    }
}

/// <summary>Raised when an engine run ends with a failure result.</summary>
public sealed class EalRunException : Exception
{
    /// <summary>The result code the engine returned.</summary>
    public int ResultCode { get; }

    /// <summary>
    /// The code is kept apart from the message so callers can branch on it without parsing text.
    /// </summary>
    public EalRunException(int resultCode, string message) : base(message)
    {
        ResultCode = resultCode;
    }
}

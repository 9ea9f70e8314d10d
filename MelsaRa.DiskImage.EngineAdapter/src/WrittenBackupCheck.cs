namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// Checks that a backup file exists at its destination and holds data. Describe gives a token
/// that crosses the service pipe; TryParse reads it back for the localized message.
/// </summary>
public static class WrittenBackupCheck
{
    private const string Token = "BACKUP_FILE_NOT_WRITTEN";

    public enum Problem
    {
        None,
        Missing,
        Empty
    }

    public sealed class Result
    {
        internal Result(Problem problem, string path, string? cause)
        {
            Problem = problem;
            Path = path;
            Cause = cause;
        }

        public Problem Problem { get; }
        public string Path { get; }

        /// <summary>Why the length could not be read, when reading failed.</summary>
        public string? Cause { get; }

        public bool IsWritten => Problem == Problem.None;

        /// <summary>The engine's error text when it gave one, otherwise the own cause.</summary>
        public string? CauseWith(string? engineError) => string.IsNullOrWhiteSpace(engineError) ? Cause : engineError.Trim();

        /// <summary>Null for a written file; otherwise "BACKUP_FILE_NOT_WRITTEN|problem|path[|cause]".</summary>
        public string? Describe(string? engineError = null)
        {
            if (IsWritten)
                return null;
            string? cause = CauseWith(engineError);
            return $"{Token}|{Problem}|{Path}" + (string.IsNullOrWhiteSpace(cause) ? string.Empty : "|" + cause);
        }
    }

    /// <summary>
    /// Without a length source the file system is read; a null length means the file is missing.
    /// </summary>
    public static Result Check(string? path, Func<string, long?>? length = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new Result(Problem.Missing, path ?? string.Empty, null);
        long? bytes;
        try
        {
            bytes = length is not null ? length(path) : File.Exists(path) ? new FileInfo(path).Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Result(Problem.Missing, path, ex.Message);
        }
        return new Result(bytes is null ? Problem.Missing : bytes == 0 ? Problem.Empty : Problem.None, path, null);
    }

    /// <summary>Finds the token in a message, e.g. one the service passed on.</summary>
    public static bool TryParse(string? message, out Problem problem, out string path, out string? cause)
    {
        problem = Problem.None;
        path = string.Empty;
        cause = null;
        int start = message?.IndexOf(Token + "|", StringComparison.Ordinal) ?? -1;
        if (start < 0)
            return false;
        string[] parts = message![(start + Token.Length + 1)..].Split('|', 3);
        if (parts.Length < 2 || !Enum.TryParse(parts[0], out problem) || problem == Problem.None)
            return false;
        path = parts[1];
        cause = parts.Length > 2 ? parts[2] : null;
        return true;
    }
}

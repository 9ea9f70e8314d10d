namespace MelsaRa.DiskImage.EngineAdapter;
using EAL = MelsaRa.DiskImage.EAL.Lib;

/// <summary>
/// Removing the backup image file a failed run left behind. Kept out of the runner so the
/// removal rule is testable without running the backup stage.
/// </summary>
public static class IncompleteImageCleanup
{
    public enum Outcome
    {
        /// <summary>The run succeeded, no silent engine error was given, or there is no path -- nothing was asked for.</summary>
        NotNeeded,

        /// <summary>The image the failing run left behind was removed.</summary>
        Removed,

        /// <summary>No file is left at the path.</summary>
        NothingThere,

        /// <summary>The image was there and its removal failed; the message says why.</summary>
        Failed,
    }

    public readonly record struct Result(Outcome Outcome, string Path, string? Error = null)
    {
        /// <summary>One line for the log and the operator, or null when nothing needed saying.</summary>
        public string? Describe() => Outcome switch
        {
            Outcome.Removed => $"The incomplete backup '{Path}' was removed.",
            Outcome.Failed => $"The incomplete backup '{Path}' could not be removed ({Error}); "
                              + "delete it before the next backup of this set.",
            _ => null,
        };
    }

    /// <summary>
    /// Deletes the file <paramref name="path"/> names when the run failed and a silent engine
    /// error was given. The file checks can be replaced for tests.
    /// </summary>
    public static Result RemoveIfLeftBehind(
        int result,
        EAL.SilentEngineError silentError,
        string path,
        Func<string, bool>? fileExists = null,
        Action<string>? deleteFile = null)
    {
        // A zero result counts as success; without a silent engine error or a path nothing is
        // removed.
        if (result == 0 || silentError == null || string.IsNullOrEmpty(path))
        {
            // A null path becomes empty so Result.Path is never null.
            return new Result(Outcome.NotNeeded, path ?? string.Empty);
        }

        fileExists ??= System.IO.File.Exists;
        deleteFile ??= System.IO.File.Delete;

        // Failures of the existence check are caught too and reported as Failed, not thrown to the
        // caller.
        try
        {
            if (!fileExists(path))
            {
                return new Result(Outcome.NothingThere, path);
            }

            deleteFile(path);
            return new Result(Outcome.Removed, path);
        }
        catch (Exception ex)
        {
            // Only the message is kept; Describe shows it to the operator with a request to delete
            // the file.
            return new Result(Outcome.Failed, path, ex.Message);
        }
    }
}

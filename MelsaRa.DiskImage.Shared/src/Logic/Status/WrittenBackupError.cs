using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// Localizes the written-backup verification tokens (backup file empty or missing) reported by the execution service.
    /// The token parses through <see cref="WrittenBackupCheck"/>; the wording comes from the <c>Errors</c> resource.
    /// </summary>
    public static class WrittenBackupError
    {
        /// <summary>Combines the problem line with the optional cause detail.</summary>
        public static string Localize(WrittenBackupCheck.Problem problem, string path, string? cause)
        {
            // The resource strings take the path as format argument {0}. Any problem other than
            // Empty is reported as missing.
            string message = string.Format(
                problem == WrittenBackupCheck.Problem.Empty
                    ? Errors.ENGINE_ERROR_BACKUP_FILE_EMPTY
                    : Errors.ENGINE_ERROR_BACKUP_FILE_MISSING,
                path);

            // Whitespace-only causes are dropped, so no empty "()" suffix appears.
            return string.IsNullOrWhiteSpace(cause) ? message : message + " (" + cause + ")";
        }

        /// <summary>
        /// Localizes a service message when it carries the written-backup token; otherwise null.
        /// </summary>
        public static string? LocalizeServiceMessage(string? serviceMessage)
        {
            // Messages without the token, including null, return null so the caller keeps its own
            // wording.
            if (!WrittenBackupCheck.TryParse(serviceMessage, out WrittenBackupCheck.Problem problem, out string path, out string? cause))
            {
                return null;
            }

            return Localize(problem, path, cause);
        }
    }
}

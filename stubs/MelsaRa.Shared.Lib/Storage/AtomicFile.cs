// Stand-in for the maker's MelsaRa.Shared.Lib (not available): whole-file writes that never leave a torn file.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MelsaRa.Shared.Lib.Storage
{
    public static class AtomicFile
    {
        /// <summary>Writes the text to "path.tmp", flushes it to disk and then moves it over the file.</summary>
        public static void WriteAllText(string path, string contents)
        {
            string temp = Prepare(path);
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents ?? string.Empty);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }

        public static async Task WriteAllTextAsync(string path, string contents)
        {
            string temp = Prepare(path);
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents ?? string.Empty);
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }

        /// <summary>Moves a file that could not be read aside ("path.corrupt-UTC time"), so that it is kept for inspection and not read again.</summary>
        public static string Quarantine(string path, Exception reason, ILogger logger)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                string target = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                File.Move(path, target);
                logger?.LogWarning(reason, "Unreadable file {Path} was moved to {Target}", path, target);
                return target;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Unreadable file {Path} could not be moved aside", path);
                return null;
            }
        }

        private static string Prepare(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            return path + ".tmp";
        }
    }
}

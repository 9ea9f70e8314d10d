using System.Globalization;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.Engine;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Protokolliert die EAL-Callbacks eines Jobs (Log-Einstellung der Engine)
/// in eine Datei im Unterordner "logs" des globalen Einstellungsverzeichnisses.
///
/// Threadsicher. Eine Datei je Job, damit parallele Jobs nicht durcheinanderlaufen.
/// </summary>
internal sealed class EalTraceWriter : IDisposable
{
    /// <summary>
    /// Bei grossen Sicherungen gehen sehr viele Zeilen durch. Die Datei bleibt
    /// waehrend des gesamten Jobs offen; ein Flush je Zeile wuerde bremsen.
    /// Fuer ein Diagnoseprotokoll genuegen gelegentliche Flushes plus das Schliessen am Ende.
    /// </summary>
    private const int FlushEveryLines = 50;

    /// <summary>
    /// Writes and Dispose all take _gate, so lines from parallel callbacks never interleave and no
    /// write meets a disposed writer.
    /// </summary>
    private readonly StreamWriter _writer;
    private int _sinceFlush;
    private readonly object _gate = new();

    private EalTraceWriter(StreamWriter writer)
    {
        _writer = writer;
    }

    /// <summary>Oeffnet die Job-Datei, falls die Protokollierung in den Einstellungen aktiv ist.</summary>
    public static EalTraceWriter? CreateIfEnabled(IEngineSettingsProvider settings, string jobId, Microsoft.Extensions.Logging.ILogger logger)
    {
        if (!settings.IsEngineLoggingEnabled)
        {
            return null;
        }

        try
        {
            string directory = Path.Combine(settings.GlobalSettingsPath, "logs");
            Directory.CreateDirectory(directory);
            string fileName = Path.Combine(directory, "eal-trace-" + jobId + ".log");
            // Append keeps earlier runs of the same job id; FileShare.Read lets the log be read
            // while the job runs.
            var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
            var writer = new StreamWriter(stream) { AutoFlush = false };
            logger.LogInformation("EAL callback trace for job {JobId}: {Path}", jobId, fileName);
            return new EalTraceWriter(writer);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not open the EAL callback trace for job {JobId}.", jobId);
            // A trace that cannot be opened only costs the log; the job runs without it.
            return null;
        }
    }

    public void Write(string line)
    {
        lock (_gate)
        {
            try
            {
                // UTC, not local time, so lines keep their order across a clock change.
                _writer.Write(DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
                _writer.Write(' ');
                _writer.WriteLine(line);
                // Up to 49 lines can be lost if the process ends without Dispose.
                if (++_sinceFlush >= FlushEveryLines)
                {
                    _sinceFlush = 0;
                    _writer.Flush();
                }
            }
            catch
            {
                // Protokollieren darf den Job nie stoeren oder abbrechen.
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try
            {
                _writer.Flush();
            }
            catch
            {
                // egal - spaetestens beim Schliessen des Filestreams wird geflusht.
            }
            // Runs even when Flush failed, so the file handle is always released.
            _writer.Dispose();
        }
    }
}

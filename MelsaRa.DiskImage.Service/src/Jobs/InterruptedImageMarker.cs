using System.Text;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Eine versteckte Merkdatei, die <b>während</b> des Archivschritts neben dem Abbild liegt und
/// die Kennung des Jobs enthält. Bleibt sie nach einer Unterbrechung liegen, ist das Abbild
/// daran als unvollständig zu erkennen.
/// </summary>
public static class InterruptedImageMarker
{
    /// <summary>
    /// Endung, die an den Pfad des Abbilds angehängt wird.
    /// </summary>
    public const string Suffix = ".inprogress";

    /// <summary>
    /// Pfad der Merkdatei zu einem Abbild.
    /// </summary>
    public static string PathFor(string imagePath) => imagePath + Suffix;

    /// <summary>
    /// Liefert den Pfad des Abbilds zu einer Merkdatei; Pfade ohne die Endung
    /// werden unverändert geliefert.
    /// </summary>
    public static string ImagePathOf(string markerPath)
    {
        // Matches the suffix without regard to case, so "x.tib.INPROGRESS" maps to "x.tib".
        return markerPath.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
            ? markerPath[..^Suffix.Length]
            : markerPath;
    }

    /// <summary>
    /// Schreibt die Merkdatei. Liefert ihren Pfad, oder <c>null</c>, wenn sie sich nicht anlegen
    /// lässt.
    /// </summary>
    public static string? TryWrite(string imagePath, string jobId, Microsoft.Extensions.Logging.ILogger logger)
    {
        string path = PathFor(imagePath);
        try
        {
            // Eine Merkdatei aus einem früheren Lauf wird ersetzt.
            Remove(path, logger);

            byte[] content = Encoding.UTF8.GetBytes(jobId);
            // WriteThrough and Flush(true) put the job id on disk before the image is written, so
            // a crash still leaves a readable marker.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(content, 0, content.Length);
                stream.Flush(true);
            }

            // Versteckt, damit sie nicht in Listen erscheint. Wo das nicht geht, bleibt sie sichtbar.
            try
            {
                System.IO.File.SetAttributes(path, System.IO.File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch
            {
                // Egal - sichtbar tut sie ihren Dienst ebenso.
            }

            return path;
        }
        catch (Exception ex)
        {
            // Returns null instead of throwing; the job goes on with no marker.
            logger.LogWarning(ex,
                "Backup job {JobId}: could not write the in-progress marker {Marker}; an interruption will leave its image in place",
                jobId, path);
            return null;
        }
    }

    /// <summary>
    /// Löscht die Merkdatei.
    /// </summary>
    public static void Remove(string markerPath, Microsoft.Extensions.Logging.ILogger? logger)
    {
        try
        {
            if (!File.Exists(markerPath))
            {
                return;
            }

            // Attribute zurücksetzen, damit Delete sie löschen kann.
            File.SetAttributes(markerPath, FileAttributes.Normal);
            File.Delete(markerPath);
        }
        catch (Exception ex)
        {
            // A logger is optional; without one a failed removal passes silently.
            logger?.LogWarning(ex, "Could not remove the in-progress marker {Marker}", markerPath);
        }
    }

    /// <summary>
    /// Prüft, ob die Merkdatei die Kennung des angegebenen Jobs enthält.
    /// </summary>
    public static bool NamesJob(string markerPath, string jobId)
    {
        try
        {
            // Trim drops whitespace around the stored id; the match ignores case, and an
            // unreadable or missing file names no job.
            return File.Exists(markerPath)
                && string.Equals(File.ReadAllText(markerPath, Encoding.UTF8).Trim(), jobId, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

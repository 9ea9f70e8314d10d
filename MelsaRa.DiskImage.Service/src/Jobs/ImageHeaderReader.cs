using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Liest aus einem fertigen Abbild oder einer Dateisicherung die Kopfdaten: ob es
/// inkrementell ist, seine Eltern und den Zeitpunkt der Erstellung.
/// </summary>
public static class ImageHeaderReader
{
    internal const string FileBackupExtension = ".obk";

    /// <summary>
    /// Liest, ob das Abbild inkrementell ist. <c>null</c>, wenn es sich nicht öffnen lässt.
    /// </summary>
    public static bool? TryReadIsIncremental(string path)
    {
        // The extension decides the reader: ".obk" in any case opens as a file backup, anything
        // else as an image.
        return TryReadIsIncremental(path, OpenImage, OpenFileBackup);
    }

    /// <summary>
    /// Liest die Kopfdaten eines Abbilds in einem Zug, damit die Datei nur einmal geöffnet wird.
    /// <c>null</c>, wenn es sich nicht öffnen lässt.
    /// </summary>
    public static ImageHeader? TryReadHeader(string path)
    {
        return TryReadHeader(path, OpenImage, OpenFileBackup);
    }

    /// <summary>
    /// <see cref="TryReadIsIncremental(String)"/> mit austauschbarem Öffnen, damit der
    /// Leser getrennt prüfbar bleibt.
    /// </summary>
    internal static bool? TryReadIsIncremental(
        string path, Func<string, IHeaderSource?> openImage, Func<string, IHeaderSource?> openFileBackup)
    {
        try
        {
            using IHeaderSource? source = Open(path, openImage, openFileBackup);
            // Open failures and errors while reading both give null, so callers must treat null as
            // "unknown", not "full".
            return source is null ? null : source.IsIncremental();
        }
        catch
        {
            // Nicht zu öffnen oder beschädigt: Es wird kein Urteil gefällt.
            return null;
        }
    }

    /// <summary>
    /// <see cref="TryReadHeader(String)"/> mit austauschbarem Öffnen, wie
    /// <see cref="TryReadIsIncremental(String, Func{String, IHeaderSource}, Func{String, IHeaderSource})"/>.
    /// </summary>
    internal static ImageHeader? TryReadHeader(
        string path, Func<string, IHeaderSource?> openImage, Func<string, IHeaderSource?> openFileBackup)
    {
        try
        {
            using IHeaderSource? source = Open(path, openImage, openFileBackup);
            // A source that opens yields a header even when parents or the date cannot be read;
            // only the open or IsIncremental can make it null.
            return source is null ? null : ToHeader(source);
        }
        catch
        {
            return null;
        }
    }

    internal static bool IsFileBackup(string path)
    {
        return string.Equals(Path.GetExtension(path), FileBackupExtension, StringComparison.OrdinalIgnoreCase);
    }

    private static IHeaderSource? Open(
        string path, Func<string, IHeaderSource?> openImage, Func<string, IHeaderSource?> openFileBackup)
    {
        // Matches the extension only, never the content, so a misnamed file goes to the wrong
        // reader and comes back null.
        return IsFileBackup(path) ? openFileBackup(path) : openImage(path);
    }

    /// <summary>
    /// Die Kopfdaten einer Quelle: inkrementell oder nicht, bei inkrementellen die Eltern,
    /// dazu der Zeitpunkt der Erstellung.
    /// </summary>
    internal static ImageHeader ToHeader(IHeaderSource source)
    {
        // An exception here is not caught and propagates to the caller's catch, giving null.
        bool isIncremental = source.IsIncremental();
        IReadOnlyList<string> parents = Array.Empty<string>();
        if (isIncremental)
        {
            try
            {
                // A null parent list becomes an empty one, so Parents is never null.
                parents = source.ReadParents()?.ToList() ?? new List<string>();
            }
            catch
            {
                // Unreadable parents leave an incremental header with no parents rather than
                // failing the whole header.
                parents = Array.Empty<string>();
            }
        }

        // Parsed with the current culture and kept as local time; an unparsable date leaves null.
        DateTime? createdLocal = null;
        try
        {
            if (DateTime.TryParse(source.ReadCreationDate(), out DateTime created))
            {
                createdLocal = created;
            }
        }
        catch
        {
            // Kein lesbarer Erstellungszeitpunkt.
        }

        return new ImageHeader(isIncremental, parents, createdLocal);
    }

    private static IHeaderSource? OpenImage(string path)
    {
        ImageInformation? info = ImageInformation.Create(path);
        return info is null ? null : new ImageSource(info);
    }

    private static IHeaderSource? OpenFileBackup(string path)
    {
        BackupInformation? info = BackupInformation.Create(path);
        return info is null ? null : new FileBackupSource(info);
    }

    /// <summary>
    /// Abbild-Kopfdaten, die eine Sicherung braucht.
    /// </summary>
    public sealed record ImageHeader(
        bool IsIncremental,
        IReadOnlyList<string> Parents,
        DateTime? CreatedLocal);

    private sealed class ImageSource : IHeaderSource
    {
        private ImageInformation info;

        public ImageSource(ImageInformation info)
        {
            this.info = info;
        }

        public bool IsIncremental() => info.IsIncrementalImage();

        public IEnumerable<string> ReadParents() => info.GetParentList();

        public string ReadCreationDate() => info.GetCreationDate();

        public void Dispose() => info.Dispose();
    }

    private sealed class FileBackupSource : IHeaderSource
    {
        private BackupInformation info;

        public FileBackupSource(BackupInformation info)
        {
            this.info = info;
        }

        public bool IsIncremental() => info.IsIncrementalBackup();
        public IEnumerable<string> ReadParents() => info.GetBackupParentList();
        public string ReadCreationDate() => info.GetBackupCreationDate();
        public void Dispose() => info.Dispose();
    }

    internal interface IHeaderSource : IDisposable
    {
        bool IsIncremental();
        IEnumerable<string> ReadParents();
        string ReadCreationDate();
    }
}

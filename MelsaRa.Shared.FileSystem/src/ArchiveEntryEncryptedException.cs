using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// an archive entry cannot be extracted as it is encrypted
    /// </summary>
    public class ArchiveEntryEncryptedException : IOException
    {
        /// <summary>
        /// The full path of the entry in the browser, kept so callers can name the file without
        /// parsing the message.
        /// </summary>
        public string EntryPath { get; }

        public ArchiveEntryEncryptedException(string entryPath)
            : base("The archive entry is encrypted: " + entryPath)
        {
            EntryPath = entryPath;
        }
    }
}

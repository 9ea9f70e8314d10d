namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Numeric values may be stored or compared elsewhere, so add new members at the end.
    /// </summary>
    public enum AbstractObjectType : int
    {
        None = 0,
        Root,
        Folder,
        File,
        Volume,
        Computer,
        LocalDrives,
        NetworkDrives,
        CloudRootFolder,
        LoadedAnalyses,     // Loaded analyses
        LoadedImages,       // Loaded images (folder)
        /// <summary>
        /// An image file that is listed but not mounted, as opposed to its mounted drive.
        /// </summary>
        LoadedImagesFileObject,   // Loaded images, an image where it has not been loaded (from .omg or .vhd file for example)
        RemoteStorages,
        RemoteConnection,
    };

    /// <summary>
    /// Only the first value is pinned; the rest are numbered by position, so inserting a member
    /// shifts every later one.
    /// </summary>
    public enum AbstractType : int
    {
        Native = 0,
        Virtual,
        ImageContainer,             // Actual image file, .omg, vhd
        ImageDrive,
        BackupContainer,
        BackupDrive,
        Archive,                    // For a ZIP file for example
        Remote                      // For SFTP/FTP folders etc
    };

    /// <summary>
    /// Why the image a drive letter nominates could not be opened.
    /// </summary>
    public enum ImageOpenFailure : int
    {
        /// <summary>Not failed.</summary>
        None = 0,
        /// <summary>The password was wrong or missing.</summary>
        WrongPassword = 1,
        /// <summary>The image could not be opened.</summary>
        CannotOpen = 2
    }
}

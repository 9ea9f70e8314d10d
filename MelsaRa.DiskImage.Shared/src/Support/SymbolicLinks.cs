namespace MelsaRa.DiskImage.Shared.Support
{
    public static class SymbolicLinks
    {
        /// <summary>The target a symbolic link or junction points to, or null when the path is none.</summary>
        public static string GetTarget(string path)
        {
            try
            {
                FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
                return info.LinkTarget;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

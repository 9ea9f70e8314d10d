namespace MelsaRa.DiskImage.Shared.Support
{
    /// <summary>The user cancelled while files were read.</summary>
    public class UserCanceledException : Exception
    {
        public UserCanceledException() : base("Cancelled by the user") { }
    }

    /// <summary>A backup source that is neither a readable file nor a folder.</summary>
    public class InvalidSourceException : Exception
    {
        public InvalidSourceException(string sourcePath) : base("Invalid backup source: " + sourcePath)
        {
            SourcePath = sourcePath;
        }

        public string SourcePath { get; }
    }
}

using MelsaRa.DiskImage.Shared.Logic.Support;

namespace MelsaRa.DiskImage.Shared.Logic.Info
{
    /// <summary>
    /// The folders of cloud storage clients (OneDrive) of the current user. They are left out of
    /// backups, which would otherwise read (and download) the whole cloud store.
    /// </summary>
    [Serializable]
    public class CloudFolderCollection
    {
        private static readonly string[] CloudFolderVariables = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };

        public CloudFolderCollection()
        {
            foreach (var variable in CloudFolderVariables)
            {
                string folder = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(folder))
                    ExcludedFileObjects.AddFile(folder.TrimEnd('\\') + "\\");
            }
        }

        /// <summary>Found anew on each start, so it is not stored with the settings.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public FileFolderObjectCollection ExcludedFileObjects { get; } = new FileFolderObjectCollection();
    }
}

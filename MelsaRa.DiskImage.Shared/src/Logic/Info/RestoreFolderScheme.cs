using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.Shared.Logic.Info
{
    /// <summary>
    /// The folder restored files go to: a path template and a folder name template whose placeholders
    /// (see <see cref="TargetPath.ReplacePlaceholders"/>) are filled when the restore runs.
    /// </summary>
    public static class RestoreFolderScheme
    {
        public const string DefaultPathTemplate = "{DefaultPath}";
        public const string DefaultFolderNameTemplate = "Restore_{Day}.{Month}.{Year}-{Hours}.{Minutes}.{Seconds}";

        public static string PathTemplate => SharedConfig.UserSettings.RestoreTemplatePath;
        public static string FolderNameTemplate => SharedConfig.UserSettings.RestoreTemplateFolderName;

        /// <summary>The folder {DefaultPath} stands for: the user's documents, else the root of the system drive.</summary>
        public static string DefaultBaseFolder
        {
            get
            {
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return !string.IsNullOrEmpty(documents) ? documents : Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty;
            }
        }

        public static string Build(string pathTemplate, string folderNameTemplate, string baseFolder)
        {
            string path = TargetPath.ReplacePlaceholders(string.IsNullOrEmpty(pathTemplate) ? DefaultPathTemplate : pathTemplate, baseFolder, string.Empty);
            return Path.Combine(path, FolderName(folderNameTemplate));
        }

        public static string BuildDefaultFolder() => Build(PathTemplate, FolderNameTemplate, DefaultBaseFolder);

        /// <summary>A new generated folder inside <paramref name="folder"/>.</summary>
        public static string BuildFolderIn(string folder) => Path.Combine(folder ?? string.Empty, FolderName(FolderNameTemplate));

        /// <summary>Whether the last part of <paramref name="path"/> is a name the folder name template generates.</summary>
        public static bool IsGeneratedFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            string name = Path.GetFileName(path.TrimEnd('\\', '/'));
            return TargetPath.TemplateFileNamePattern(FolderNameTemplate).IsMatch(name)
                || TargetPath.TemplateFileNamePattern(DefaultFolderNameTemplate).IsMatch(name);
        }

        /// <summary>The same parent folder with a freshly generated folder name.</summary>
        public static string RefreshGeneratedFolder(string path)
        {
            return BuildFolderIn(Path.GetDirectoryName(path.TrimEnd('\\', '/')));
        }

        private static string FolderName(string folderNameTemplate)
        {
            return TargetPath.ReplacePlaceholders(string.IsNullOrEmpty(folderNameTemplate) ? DefaultFolderNameTemplate : folderNameTemplate, string.Empty, string.Empty);
        }
    }
}

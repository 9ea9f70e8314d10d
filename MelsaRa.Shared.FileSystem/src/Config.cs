/*
 * Keeps the database file extensions and the database folder. It lists that folder's database
 * files or tests a single name, always comparing extensions without regard to case.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.Shared.FileSystem
{
    public static class Config
    {
        public const string DatabaseFilenameExtension = "oodc";
        // Previous extension, accepted when reading database files
        public const string LegacyDatabaseFilenameExtension = "oods";
        public static readonly IReadOnlyList<string> ReadableDatabaseFilenameExtensions =
            [ DatabaseFilenameExtension, LegacyDatabaseFilenameExtension ];
        /// <summary>
        /// With the two extensions this gives "oodc;*.oods"; a leading "*." must be added to make a
        /// full filter.
        /// </summary>
        public static string DatabaseFilterExtensions => string.Join(";*.", ReadableDatabaseFilenameExtensions);
        public static string DatabasePath { get; set; } = string.Empty;
        public static List<string> DatabaseFiles
        {
            get
            {
                var files = new List<string>();
                var di = new DirectoryInfo(DatabasePath);
                // The IsDatabaseFile filter keeps only exact extension matches. The result is
                // sorted by name and holds bare names without paths.
                var databaseFiles = ReadableDatabaseFilenameExtensions
                    .SelectMany(extension => di.GetFiles($"*.{extension}"))
                    .Where(file => IsDatabaseFile(file.Name))
                    .OrderBy(p => p.Name)
                    .ToArray();

                foreach (var fi in databaseFiles)
                {
                    files.Add(fi.Name);
                }

                return files;
            }
        }

        public static bool IsDatabaseFile(string path)
        {
            string extension = Path.GetExtension(path);
            // Path.GetExtension keeps the dot, so "DATA.OODS" gives ".OODS" and matches "oods". A
            // name without an extension gives "" and matches nothing.
            return ReadableDatabaseFilenameExtensions.Any(candidate =>
                extension.Equals($".{candidate}", System.StringComparison.OrdinalIgnoreCase));
        }
    }
}

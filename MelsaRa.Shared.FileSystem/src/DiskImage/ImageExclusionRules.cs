using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    /// <summary>
    /// Decides whether entries within a mounted image are hidden, based on the image's exclusion
    /// list (volume paths, optionally drive-qualified, ending in a wildcard name part).
    /// </summary>
    /// <remarks>
    ///  - Each entry has a directory and a wildcard name part; only names matching it under the
    ///    entry's directory are excluded.  A trailing backslash or wildcard ("&lt;dir&gt;\",
    ///    "&lt;dir&gt;\*.*", "&lt;dir&gt;\*") hides the whole tree beneath the directory.
    ///  - Directories are hidden only by whole-tree entries; files are matched by parent
    ///    directory and name, case-insensitively.
    ///  - Reparse points are never hidden by file rules.
    ///  - Drive prefixes are dropped; entries for a different drive are ignored.
    /// </remarks>
    public sealed class ImageExclusionRules
    {
        /// <summary>
        /// One parsed exclusion entry: a directory prefix and a case-insensitive wildcard pattern
        /// for the name.
        /// </summary>
        private sealed class Rule
        {
            public Rule(string directoryPrefix, string namePattern)
            {
                DirectoryPrefix = directoryPrefix;
                // Only a bare "*" covers the whole tree; a pattern like "*.log" matches file names
                // alone.
                CoversWholeTree = namePattern == "*";
                NamePattern = new Regex(
                    "^" + Regex.Escape(namePattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            /// <summary>Volume-relative parent directory, always backslash-terminated (e.g. "\Users\").</summary>
            public string DirectoryPrefix { get; }
            public Regex NamePattern { get; }
            /// <summary>True when the entry was "xxxx\*" / "xxxx\*.*": the whole tree under the directory is hidden.</summary>
            public bool CoversWholeTree { get; }
        }

        private readonly List<Rule> _rules;

        public ImageExclusionRules(IEnumerable<string> entries, char volumeDriveLetter = '\0')
        {
            // A null entry list gives an empty rule set that excludes nothing.
            _rules = entries?
                .Select(entry => Parse(entry, volumeDriveLetter))
                .Where(rule => rule != null)
                .Select(rule => rule)
                .ToList() ?? new List<Rule>();
        }

        public bool IsEmpty => _rules.Count == 0;

        /// <param name="volumePath">
        /// Volume-relative, backslash-separated: "\" for the volume root, then each component
        /// preceded by a backslash, e.g. "\Users".
        /// </param>
        public bool IsExcluded(string volumePath, bool isDirectory, bool isReparsePoint = false)
        {
            if (_rules.Count == 0 || string.IsNullOrEmpty(volumePath))
                return false;

            string path = volumePath.StartsWith('\\') ? volumePath : "\\" + volumePath;

            if (isDirectory)
            {
                // A directory is itself inside the excluded tree when it sits at or under a
                // tree-covering target's directory.
                string directory = path.EndsWith('\\') ? path : path + "\\";
                // "\Temp" becomes "\Temp\", so the "\Temp\" rule matches the directory itself as
                // well as anything below it.
                return _rules.Any(rule => rule.CoversWholeTree
                    && directory.StartsWith(rule.DirectoryPrefix, StringComparison.OrdinalIgnoreCase));
            }

            // Reparse points always remain.
            if (isReparsePoint)
                return false;

            // Splits the path into parent and name: "\Users\a.txt" gives parent "\Users\" and name
            // "a.txt".
            int slash = path.LastIndexOf('\\');
            string parent = path.Substring(0, slash + 1);
            string name = path.Substring(slash + 1);

            // A rule also matches files in subfolders of its directory, because the parent is
            // compared by prefix.
            return _rules.Any(rule => parent.StartsWith(rule.DirectoryPrefix, StringComparison.OrdinalIgnoreCase)
                                      && rule.NamePattern.IsMatch(name));
        }

        private static Rule Parse(string entry, char volumeDriveLetter)
        {
            if (string.IsNullOrWhiteSpace(entry))
                return null;

            string path = entry;
            // Doubled backslashes are collapsed repeatedly until none remain.
            while (path.Contains("\\\\"))
                path = path.Replace("\\\\", "\\");  // collapse doubled backslashes

            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                // Drive-qualified entry; one for a different drive does not apply to this volume.
                if (volumeDriveLetter != '\0' && char.ToUpperInvariant(path[0]) != char.ToUpperInvariant(volumeDriveLetter))
                    return null;
                // Removes "C:", so "C:\Temp\*" becomes "\Temp\*".
                path = path.Substring(2);
            }

            if (!path.StartsWith('\\'))
                path = "\\" + path;

            int slash = path.LastIndexOf('\\');
            string name = path.Substring(slash + 1);

            string directoryPrefix;
            if (name.Length == 0)
            {
                // Trailing backslash: the whole tree beneath the directory is hidden.
                name = "*";
                directoryPrefix = path;
            }
            else
            {
                // The directory prefix keeps its trailing backslash: "\Temp\*.tmp" gives "\Temp\".
                directoryPrefix = path[..(slash + 1)];
            }

            // "*.*" is made into "*" so that it also covers names without a dot and the whole
            // tree.
            if (name == "*.*")
                name = "*";

            return new Rule(directoryPrefix, name);
        }
    }
}

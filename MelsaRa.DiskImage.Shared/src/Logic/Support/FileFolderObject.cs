using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Support;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor below. Only Path is persisted.
    /// </summary>
    [System.Serializable]
    public class FileFolderObject
    {
        public FileFolderObject()
        {
        }

        public FileFolderObject(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        /// <summary>
        /// A leading '\' gets a '*' in front and a trailing '\' gets a '*' after it. E.g. "\Temp\"
        /// becomes "*\Temp\*" and "C:\Data\" becomes "C:\Data\*".
        /// </summary>
        public string PathWithWildcard
        {
            get
            {
                if (Path == null)
                    return null;

                var pathWithWildcard = Path;
                if (Path.StartsWith('\\'))
                    pathWithWildcard = "*" + pathWithWildcard;
                if (Path.EndsWith('\\'))
                    pathWithWildcard += "*";

                return pathWithWildcard;
            }
        } //PathWithWildcard

        /// <summary>
        /// IsFolder hits the file system on every read. A folder that does not exist, or is not
        /// mounted, gets no added backslash.
        /// </summary>
        public string PathWithTrailingBackslash
        {
            get
            {
                if (Path == null)
                    return null;

                if (IsFolder && !Path.EndsWith('\\'))
                    return Path + "\\";

                return Path;
            }
        } //PathWithTrailingBackslash

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// Both are computed from the disk on each read and are never serialized.
        /// </summary>
        [XmlIgnore] public bool IsFolder => !string.IsNullOrEmpty (Path) && Directory.Exists (Path);
        [XmlIgnore] public bool IsFile => !string.IsNullOrEmpty (Path) && File.Exists (Path);

        /// <summary>Appends the folder marker if missing — idempotent: <c>"x"</c> and <c>"x\"</c> both yield <c>"x\"</c>; empty passes through.</summary>
        public static string AsFolderRule (string path) =>
            path.Length > 0 && !path.EndsWith('\\') ? path + '\\' : path;

        /// <summary>
        /// True when <paramref name="path"/> is an absolute, file-system-qualified, wildcard-free path WITHOUT a directory marker — i.e. worth
        /// checking once whether it names an existing folder. Relative paths, drive-relative forms and wildcard globs are excluded.
        /// </summary>
        public static bool MayNeedFolderRule (string path) =>
            !string.IsNullOrWhiteSpace (path)
            && !path.EndsWith ('\\')
            && !path.Contains ('*')
            && !path.Contains ('?')
            && System.IO.Path.IsPathFullyQualified (path);

        /// <summary>
        /// A folder rule ends with '\'. When <paramref name="path"/> names an existing folder without that marker, returns it with the '\'
        /// added; otherwise unchanged (wildcards, typos and unmounted targets stay untouched).
        /// </summary>
        public static string NormalizeFolderRule (string path) =>
            MayNeedFolderRule (path) && PathProbe.DirectoryExists (path)
                ? AsFolderRule (path)
                : path;
    }


    [System.Serializable]
    public class FileFolderObjectCollection : List<FileFolderObject>
    {
        public void Copy (FileFolderObjectCollection folderList)
        {
            Clear ();

            //Copy list.
            foreach (var item in folderList)
                Add (new FileFolderObject (item.Path));
        }

        /// <summary>
        /// A blank path never matches. The file path is tested against each entry's wildcard form,
        /// and entries without a path are skipped.
        /// </summary>
        public bool Exists (string filePath)
        {
            if (string.IsNullOrWhiteSpace (filePath))
                return false;

            return this.Any (p => p.PathWithWildcard != null && StringEx.IsMatch (filePath, p.PathWithWildcard));
        }

        /// <summary>
        /// Each item goes through the duplicate-skipping Add below.
        /// </summary>
        public void AddRange (FileFolderObjectCollection fileFolderObjects)
        {
            foreach (var fileFolderObject in fileFolderObjects)
                Add (fileFolderObject);
        }

        /// <summary>
        /// E.g. "C:\Data" gives "C:\Data\*".
        /// </summary>
        public static string GetPathWithWildcard (string path) => Path.Combine (path, "*");

        /// <summary>
        /// Only the first entry whose path matches is removed. The entry path serves as the pattern
        /// and the folder argument as the text.
        /// </summary>
        public void RemoveFolder (string folder)
        {
            var fileFolderObject = this.FirstOrDefault (p => p.Path != null && StringEx.IsMatch (folder, p.Path));
            if (fileFolderObject != null)
                Remove (fileFolderObject);
        } //RemoveFolder

        public void AddFile (string folder)
        {
            Add (new FileFolderObject { Path = folder });
        } //AddFile

        /// <summary>
        /// This Add hides List.Add rather than overriding it. Calls made through
        /// List&lt;FileFolderObject&gt; or IList, and List's own Insert and AddRange, skip the
        /// duplicate check. string.Compare treats two null paths as equal, so at most one null
        /// entry is kept.
        /// </summary>
        public new void Add (FileFolderObject item)
        {
            // Don't add duplicates (paths compared case-insensitively).
            if (this.Any (p => string.Compare (p.Path, item.Path, ignoreCase: true) == 0))
                return;

            base.Add (item);
        } //Add

        /// <summary>
        /// Normalizes every folder-looking entry (absolute, fully qualified, wildcard-free) by appending '\' when it names an existing folder,
        /// then removes duplicates (the first occurrence stays). Several candidates are probed in parallel first.
        /// </summary>
        /// <returns>True when any entry changed.</returns>
        public bool NormalizeFolderEntries ()
        {
            var candidates = this.Where (item => FileFolderObject.MayNeedFolderRule (item.Path)).ToList ();
            if (candidates.Count == 0)
                return false;

            // The results are discarded here. The loop below probes each path again through
            // NormalizeFolderRule.
            if (candidates.Count > 1)
                Parallel.ForEach (candidates, item => PathProbe.DirectoryExists (item.Path));

            var changed = false;
            // Paths are changed one by one on this thread, so the list is never written from the
            // parallel probes.
            foreach (var item in candidates)
            {
                var normalized = FileFolderObject.NormalizeFolderRule (item.Path);
                if (normalized != item.Path)
                {
                    item.Path = normalized;
                    changed = true;
                }
            } //foreach

            // RemoveDuplicates must come first in this expression. With changed first, a true
            // value would skip it. Normalizing can create duplicates: "C:\Data" and "C:\Data\"
            // become one entry.
            return RemoveDuplicates () || changed;
        } //NormalizeFolderEntries

        private bool RemoveDuplicates ()
        {
            var seen = new HashSet<string> (System.StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false for later copies, so the first occurrence stays. Entries
            // with a null path are never removed.
            return RemoveAll (item => item.Path != null && !seen.Add (item.Path)) > 0;
        } //RemoveDuplicates

        public List<string> AsStringList
        {
            get
            {
                var list = new List<string> ();
                foreach (var fileFolderObject in this)
                    if (fileFolderObject.Path != null)
                        list.Add (fileFolderObject.Path);

                return list;
            }
        } //AsStringList

        /// <summary>
        /// Adds up the sizes of files under the given roots that match an entry. Null roots give 0,
        /// blank or missing roots are skipped, and a failing root adds nothing.
        /// </summary>
        public ulong CalculateExcludedFileObjectsSize (IEnumerable<string> selectedVolumeRoots)
        {
            if (selectedVolumeRoots == null)
                return 0UL;

            ulong size = 0;

            // Scan each selected volume root directly instead of enumerating every fixed drive.
            foreach (var rootFolder in selectedVolumeRoots)
            {
                if (string.IsNullOrWhiteSpace (rootFolder) || !Directory.Exists (rootFolder))
                    continue;

                try
                {
                    size += CalculateDirectorySize (rootFolder);
                }
                catch
                {
                } //catch
            } //foreach

            return size;
        } //CalculateExcludedFileObjectsSize

        /// <summary>
        /// Recursive. An exception anywhere in a directory makes that whole directory count as 0,
        /// including files already summed in it.
        /// </summary>
        private ulong CalculateDirectorySize (string directoryPath)
        {
            try
            {
                ulong size = 0;
                var directoryInfo = new DirectoryInfo (directoryPath);

                // Files
                foreach (var fileInfo in directoryInfo.GetFiles())
                {
                    // Each file is tested against every entry, so the cost grows with files ×
                    // rules.
                    if (Exists (fileInfo.FullName))
                        size += (ulong)fileInfo.Length;
                } //foreach

                // Subdirectories
                foreach (var subDirectory in directoryInfo.GetDirectories())
                    size += CalculateDirectorySize (subDirectory.FullName);

                return size;
            }
            catch
            {
                return 0;
            } //catch
        } //CalculateDirectorySize
    }
}

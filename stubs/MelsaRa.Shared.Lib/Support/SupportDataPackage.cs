// Stand-in for the maker's MelsaRa.Shared.Lib (not available): packs the support data sources into one .zip file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public static class SupportDataPackage
    {
        /// <summary>Writes the sources' files below their ArchiveFolder into the zip file; returns how many files it holds.</summary>
        public static int Write(IEnumerable<SupportDataSource> sources, string zipFile)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create);
            foreach (SupportDataSource source in sources)
            {
                foreach (var (file, relative) in FilesOf(source))
                {
                    string name = ((source.ArchiveFolder ?? source.Category ?? string.Empty) + "/" + relative.Replace('\\', '/')).TrimStart('/');
                    if (!names.Add(name))
                        continue;
                    try
                    {
                        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using Stream output = archive.CreateEntry(name).Open();
                        if (source.TransformText == null)
                        {
                            input.CopyTo(output);
                            continue;
                        }
                        using var reader = new StreamReader(input);
                        byte[] text = Encoding.UTF8.GetBytes(source.TransformText(reader.ReadToEnd()));
                        output.Write(text, 0, text.Length);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        names.Remove(name);
                        Internals.Log?.Warning("Support data: " + file + " not added: " + ex.Message);
                    }
                }
            }
            return names.Count;
        }

        private static IEnumerable<(string File, string Relative)> FilesOf(SupportDataSource source)
        {
            if (string.IsNullOrEmpty(source.Path))
                return Enumerable.Empty<(string, string)>();
            if (!source.IsFolder)
                return File.Exists(source.Path) ? new[] { (source.Path, System.IO.Path.GetFileName(source.Path)) } : Enumerable.Empty<(string, string)>();
            if (!Directory.Exists(source.Path))
                return Enumerable.Empty<(string, string)>();
            return (source.Patterns is { Length: > 0 } ? source.Patterns : new[] { "*" })
                .SelectMany(pattern => Directory.EnumerateFiles(source.Path, pattern, new EnumerationOptions { RecurseSubdirectories = source.IncludeSubfolders, IgnoreInaccessible = true }))
                .Select(file => (file, System.IO.Path.GetRelativePath(source.Path, file)));
        }
    }
}

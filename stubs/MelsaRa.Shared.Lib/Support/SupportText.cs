// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the support information text and the files offered for a support request.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public class SupportText
    {
        private readonly StringBuilder _text = new StringBuilder();

        public SupportText(string productName, string version)
        {
            _text.AppendLine($"{productName} {version}");
            _text.AppendLine(DateTime.Now.ToString("u"));
            AddSeparator();
        }

        public string Text => _text.ToString();

        /// <summary>A heading line.</summary>
        public void AddText(string text) => _text.AppendLine(text);

        public void AddText(string name, string value) => _text.AppendLine($"{name}: {value}");

        public void AddSeparator() => _text.AppendLine(new string('-', 60));

        /// <summary>Adds the content of a text file, passed through the transform when given.</summary>
        public void AddFile(string name, string path, Func<string, string> transform = null)
        {
            _text.AppendLine($"{name} ({path}):");
            try
            {
                string content = File.Exists(path) ? File.ReadAllText(path) : "(missing)";
                _text.AppendLine(transform != null ? transform(content) : content);
            }
            catch (Exception ex)
            {
                _text.AppendLine("(not readable: " + ex.Message + ")");
            }
        }

        /// <summary>Empties every XML element of the name ("&lt;License&gt;...&lt;/License&gt;" keeps its tags, loses its content).</summary>
        public static string RedactElement(string text, string elementName)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string name = Regex.Escape(elementName);
            return Regex.Replace(text, $@"(<{name}(\s[^>]*)?>)(.*?)(</{name}\s*>)", "$1***$4", RegexOptions.Singleline);
        }
    }

    /// <summary>A file or folder to collect for a support request and where it goes in the archive.</summary>
    public sealed record SupportDataSource
    {
        public string Category { get; init; }
        public string Path { get; init; }
        public bool IsFolder { get; init; }
        public string ArchiveFolder { get; init; }
        public bool IncludeSubfolders { get; init; }
        public string[] Patterns { get; init; } = Array.Empty<string>();
        public string Group { get; init; }
        public bool IncludedByDefault { get; init; } = true;
        public Func<string, string> TransformText { get; init; }

        public static SupportDataSource ForFolder(string category, string folder, string archiveFolder, bool includeSubfolders, params string[] patterns)
            => new SupportDataSource
            {
                Category = category, Path = folder, IsFolder = true, ArchiveFolder = archiveFolder,
                IncludeSubfolders = includeSubfolders, Patterns = patterns is { Length: > 0 } ? patterns : new[] { "*" }
            };

        public static SupportDataSource ForFile(string category, string file, string archiveFolder)
            => new SupportDataSource { Category = category, Path = file, ArchiveFolder = archiveFolder };
    }
}

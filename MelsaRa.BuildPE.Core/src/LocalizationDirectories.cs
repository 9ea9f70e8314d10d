using System.Globalization;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>The language folders beside the program (de, en, ...) that hold the packages and licence files.</summary>
    public static class LocalizationDirectories
    {
        private const string FallbackLanguage = "en";

        /// <summary>
        /// The first folder below <paramref name="baseDirectory"/> named after the culture or one of its
        /// parents (de-DE, de), then English, that holds files matching <paramref name="pattern"/>; null when none does.
        /// </summary>
        public static string Find(string baseDirectory, CultureInfo culture, string pattern)
        {
            var names = new List<string>();
            for (CultureInfo c = culture; c != null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
            {
                names.Add(c.Name);
            }
            names.Add(FallbackLanguage);
            return names
                .Select(n => Path.Combine(baseDirectory, n))
                .FirstOrDefault(d => Directory.Exists(d) && Directory.EnumerateFiles(d, pattern).Any());
        }

        /// <summary>German user interfaces get the German packages.</summary>
        public static bool UseGermanPackage(CultureInfo culture) =>
            string.Equals(culture?.TwoLetterISOLanguageName, "de", StringComparison.OrdinalIgnoreCase);
    }
}

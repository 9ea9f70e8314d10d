// Stand-in for the maker's MelsaRa.Shared.Lib (not available): wildcard matching of paths and names.
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public static class StringEx
    {
        /// <summary>Whether the text matches the pattern, where '*' stands for any run of characters and '?' for one; case is ignored.</summary>
        public static bool IsMatch(string text, string pattern)
        {
            if (text == null || pattern == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}

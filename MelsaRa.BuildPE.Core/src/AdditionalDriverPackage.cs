/*
 * Immutable record of one driver folder to copy: its full path, whether its subfolders go along,
 * and the user entry it came from.
 */
namespace MelsaRa.BuildPE.Core
{
    public sealed class AdditionalDriverPackage
    {
        public AdditionalDriverPackage(string source, bool recursive, string origin)
        {
            Source = source;
            Recursive = recursive;
            Origin = origin;
        }

        public string Source { get; }

        public bool Recursive { get; }

        public string Origin { get; }
    }
}

namespace MelsaRa.BuildPE.Core
{
    /// <summary>How a package takes part in the medium.</summary>
    public enum PackageChoice
    {
        /// <summary>The main product, or a package that is not optional: always on the medium.</summary>
        Required,

        /// <summary>Optional and licensed: its licence decides.</summary>
        LicensedOptional,

        /// <summary>Optional, needs a licence and has none: left off.</summary>
        Excluded,

        /// <summary>Optional without a licence: on unless the user leaves it off.</summary>
        AlwaysOn
    }

    public sealed record PackageInfo(OOProductXML Product, PackageChoice Choice, bool IsDownload);

    /// <summary>Which packages the user may leave off the medium, and leaving them off.</summary>
    public static class PackageSelection
    {
        public static IEnumerable<PackageInfo> Describe(IEnumerable<OOProductXML> products) =>
            (products ?? []).Where(p => p != null)
                .Select(p => new PackageInfo(p, ChoiceOf(p), !string.IsNullOrWhiteSpace(p.DownloadArchiveX64)))
                .ToList();

        /// <summary>
        /// Marks the <see cref="PackageChoice.AlwaysOn"/> packages named in <paramref name="deselected"/> as
        /// left off and the other ones as on; returns the packages left off. Other kinds are not touched.
        /// </summary>
        public static IEnumerable<OOProductXML> Apply(IEnumerable<OOProductXML> products, IEnumerable<string> deselected)
        {
            var names = new HashSet<string>(deselected ?? [], StringComparer.OrdinalIgnoreCase);
            var leftOff = new List<OOProductXML>();
            foreach (PackageInfo package in Describe(products).Where(p => p.Choice == PackageChoice.AlwaysOn))
            {
                package.Product.Ignore = names.Contains(package.Product.Name);
                if (package.Product.Ignore)
                {
                    leftOff.Add(package.Product);
                }
            }
            return leftOff;
        }

        private static PackageChoice ChoiceOf(OOProductXML p) =>
            p.MainProduct || !p.Optional ? PackageChoice.Required
            : p.NeedLicence ? (p.LicenseValid ? PackageChoice.LicensedOptional : PackageChoice.Excluded)
            : PackageChoice.AlwaysOn;
    }
}

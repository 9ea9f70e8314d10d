/*
 * Defines a fixed set of product identities as static instances and resolves a product key,
 * usually taken from a /PRODUCT: command-line argument, to one of them. KeyFromArguments only
 * extracts the raw text; FromKey is the step that checks it against Known and yields null for
 * anything unmatched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>
    /// All identities the builder supports, selectable via /PRODUCT:
    ///   OODI = DiskImage Premium
    ///   OOBC = BlueCon
    ///   OOSE = SafeErase
    /// </summary>
    public sealed class ProductIdentity
    {
        public static readonly ProductIdentity DiskImage =
            new ProductIdentity("OODI", "DiskImage Premium", "OODIPE", "OODI");

        public static readonly ProductIdentity BlueCon =
            new ProductIdentity("OOBC", "BlueCon", "OOBCPE", "OOBC");

        public static readonly ProductIdentity SafeErase =
            new ProductIdentity("OOSE", "SafeErase", "OOSEPE", "OOSE");

        /// <summary>
        /// FromKey searches only this list, so an identity declared above but left out here can
        /// never be resolved.
        /// </summary>
        public static IReadOnlyList<ProductIdentity> Known { get; } =
            new[] { DiskImage, BlueCon, SafeErase };

        private ProductIdentity(string key, string name, string productShort, string mediaVolumeLabel)
        {
            Key = key;
            Name = name;
            ProductShort = productShort;
            MediaVolumeLabel = mediaVolumeLabel;
        }

        public string Key { get; }
        public string Name { get; }
        public string ProductShort { get; }
        public string MediaVolumeLabel { get; }

        /// <summary>
        /// Trims whitespace and then surrounding quotes before a case-insensitive compare, so a
        /// quoted lower-case key still matches; a null key yields null.
        /// </summary>
        public static ProductIdentity FromKey(string key) =>
            Known.FirstOrDefault(p => string.Equals(p.Key, key?.Trim().Trim('"'),
                StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Extracts the key from a "/product:OOBC" argument (returns null if missing).
        /// </summary>
        public static string KeyFromArguments(IEnumerable<string> args)
        {
            // Only the first matching argument counts, so later /PRODUCT: switches are ignored; a
            // null sequence returns null.
            string token = args?.FirstOrDefault(a => a != null &&
                a.Trim().StartsWith("/PRODUCT:", StringComparison.OrdinalIgnoreCase));

            if (token == null)
                return null;

            // Strips the prefix, then whitespace, then quotes, so /product:"OOBC" gives OOBC; the
            // value is not checked against Known here.
            string value = token.Trim().Substring("/PRODUCT:".Length).Trim().Trim('"');
            return value.Length == 0 ? null : value;
        }

        public override string ToString() => $"{Key}: {Name} (payload {ProductShort}, label {MediaVolumeLabel})";
    }
}

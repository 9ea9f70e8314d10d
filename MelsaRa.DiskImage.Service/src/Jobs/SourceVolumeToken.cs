/*
 * Parses and formats the identifiers that name a restore or clone target. TryParse accepts either
 * a drive letter or semicolon-separated key:value parts, where the first key fixes the kind and
 * the remaining keys must be exactly size plus, for partitions and regions, offset. Format writes
 * the canonical spelling back out. SourcePartitionResolver.ParseToken wraps TryParse and turns a
 * failure into an exception with a caller-supplied label.
 */
using System.Globalization;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// A disk, partition or region named by the identity of its disk (GUID, may be empty) and its
/// place on it, or a bare drive letter:
/// <c>disk:{guid};size:{bytes}</c>, <c>volume:{guid};offset:{bytes};size:{bytes}</c>,
/// <c>region:{guid};offset:{bytes};size:{bytes}</c> or <c>C:</c>.
/// </summary>
public sealed class SourceVolumeToken
{
    /// <summary>
    /// TryParse never produces OsVolume.
    /// </summary>
    public enum SelectionKind
    {
        WholeDisk,
        Partition,
        Region,
        OsVolume,
        DriveLetter
    }

    public SelectionKind Kind { get; private init; }
    public string DiskId { get; private init; } = string.Empty;
    public ulong Offset { get; private init; }
    public ulong Size { get; private init; }

    /// <summary>The upper-case letter of a <see cref="SelectionKind.DriveLetter"/> token.</summary>
    public string? Letter { get; private init; }

    public static bool TryParse(string? raw, out SourceVolumeToken token)
    {
        token = null!;
        string text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
            return false;

        // Trailing slashes are dropped, so "c:\" and "c" both parse as drive letter "C".
        string letter = text.TrimEnd('\\', '/');
        if (letter.Length is 1 or 2 && char.IsAsciiLetter(letter[0]) && (letter.Length == 1 || letter[1] == ':'))
        {
            token = new SourceVolumeToken
            {
                Kind = SelectionKind.DriveLetter,
                Letter = char.ToUpperInvariant(letter[0]).ToString()
            };
            return true;
        }

        Dictionary<string, string> parts = new(StringComparer.OrdinalIgnoreCase);
        SelectionKind? kind = null;
        foreach (string part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = part.IndexOf(':');
            if (colon < 0)
                return false;
            string key = part[..colon].Trim();
            string value = part[(colon + 1)..].Trim();
            // Only the first part sets the kind. If its key is not disk, volume or region, parsing
            // fails at the next check.
            kind ??= key.ToLowerInvariant() switch
            {
                "disk" => SelectionKind.WholeDisk,
                "volume" => SelectionKind.Partition,
                "region" => SelectionKind.Region,
                _ => null
            };
            // The kind key is stored as "id", so a second kind key such as "disk:a;volume:b" is a
            // duplicate and fails. Any other repeated key also fails.
            if (kind is null || !parts.TryAdd(key is "disk" or "volume" or "region" ? "id" : key, value))
                return false;
        }

        // NumberStyles.None accepts digits only, so "-1", "0x10" or "1,000" are rejected.
        if (kind is null || !TryNumber(parts, "size", out ulong size))
            return false;
        ulong offset = 0;
        bool hasOffset = parts.ContainsKey("offset");
        if (hasOffset && !TryNumber(parts, "offset", out offset))
            return false;
        // A whole disk has no offset; a partition or region needs one.
        if (hasOffset == (kind == SelectionKind.WholeDisk) || parts.Count != (hasOffset ? 3 : 2))
            return false;

        // Braces are stripped from the id, so "{abc}" and "abc" give the same DiskId.
        token = new SourceVolumeToken
        {
            Kind = kind.Value,
            DiskId = parts["id"].Trim('{', '}'),
            Offset = offset,
            Size = size
        };
        return true;
    }

    /// <summary>The token in its canonical spelling.</summary>
    public string Format() => Kind switch
    {
        SelectionKind.DriveLetter => Letter + ":",
        SelectionKind.WholeDisk => $"disk:{DiskId};size:{Size}",
        SelectionKind.Region => $"region:{DiskId};offset:{Offset};size:{Size}",
        _ => $"volume:{DiskId};offset:{Offset};size:{Size}"
    };

    /// <summary>
    /// Returns the canonical spelling, so a token shows in messages the way Format writes it.
    /// </summary>
    public override string ToString() => Format();

    /// <summary>
    /// False when the key is missing or its value is not plain digits; value is 0 then.
    /// </summary>
    private static bool TryNumber(Dictionary<string, string> parts, string key, out ulong value)
    {
        value = 0;
        return parts.TryGetValue(key, out string? text)
            && ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>
/// Reads the partition identifiers of clone and restore mappings.
/// </summary>
public static class SourcePartitionResolver
{
    /// <exception cref="InvalidOperationException"><paramref name="id"/> is no valid identifier.</exception>
    public static SourceVolumeToken ParseToken(string? id, string label) =>
        SourceVolumeToken.TryParse(id, out SourceVolumeToken token)
            ? token
            : throw new InvalidOperationException(
                $"{label}: '{id}' is not a valid disk or partition identifier (disk GUID + offset + size).");
}

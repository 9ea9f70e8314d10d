using System;
using System.Linq;

namespace MelsaRa.DiskImage.Contracts.Naming;

/// <summary>
/// The Windows rules a backup file or folder name must meet, checked the same way on every platform, so the UI
/// and the service agree on what is a usable destination.
/// </summary>
public static class BackupFileNaming
{
    private const int MaxNameLength = 255;

    private static readonly char[] InvalidChars =
        "<>:\"/\\|?*".Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

    private static readonly string[] ReservedNames =
        new[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).SelectMany(n => new[] { "COM" + n, "LPT" + n }))
            .ToArray();

    /// <summary>A name of one file or folder: no separator or other forbidden character, no trailing dot or
    /// space, no device name such as <c>NUL</c> or <c>COM1.txt</c>.</summary>
    public static bool IsValidFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength) return false;
        if (name.IndexOfAny(InvalidChars) >= 0) return false;
        if (name.EndsWith('.') || name.EndsWith(' ')) return false;
        return !IsReserved(name);
    }

    public static bool IsValidDestinationPath(string? path) => IsValidDestinationPath(path, out _);

    /// <summary>
    /// A rooted path — <c>X:\...</c> or <c>\\server\share\...</c> — whose every part below the root is a valid
    /// name. <paramref name="offendingSegment"/> names the first part that is not; it stays null when the path
    /// itself has no usable root.
    /// </summary>
    public static bool IsValidDestinationPath(string? path, out string? offendingSegment)
    {
        offendingSegment = null;
        if (string.IsNullOrWhiteSpace(path)) return false;
        var text = path.Trim().Replace('/', '\\');
        string[] segments;
        if (text.Length >= 2 && char.IsAsciiLetter(text[0]) && text[1] == ':')
        {
            if (text.Length > 2 && text[2] != '\\') return false;
            segments = text.Length > 3 ? text[3..].Split('\\') : Array.Empty<string>();
        }
        else if (UncShareRoot.TryParse(text, out var host, out var share))
        {
            if (host.IndexOfAny(InvalidChars) >= 0 || !IsValidFileName(share))
            {
                offendingSegment = host.IndexOfAny(InvalidChars) >= 0 ? host : share;
                return false;
            }
            var start = text.IndexOf('\\', text.IndexOf(share, 2 + host.Length, StringComparison.Ordinal));
            segments = start < 0 ? Array.Empty<string>() : text[(start + 1)..].Split('\\');
        }
        else
        {
            return false;
        }

        for (var i = 0; i < segments.Length; i++)
        {
            // A single trailing separator is allowed; an empty part inside the path is not.
            if (segments[i].Length == 0 && i == segments.Length - 1) break;
            if (!IsValidFileName(segments[i]))
            {
                offendingSegment = segments[i];
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// <paramref name="name"/> made into a valid name: forbidden characters become '_', trailing dots and spaces
    /// are cut, a device name gets a trailing '_'. Empty when nothing is left.
    /// </summary>
    public static string Sanitize(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        var chars = name.Select(c => Array.IndexOf(InvalidChars, c) >= 0 ? '_' : c).ToArray();
        var result = new string(chars).Trim().TrimEnd('.', ' ');
        if (result.Length > MaxNameLength) result = result[..MaxNameLength].TrimEnd('.', ' ');
        if (result.Length > 0 && IsReserved(result)) result += "_";
        return result;
    }

    private static bool IsReserved(string name)
    {
        var stem = name.Split('.')[0].TrimEnd(' ');
        return ReservedNames.Contains(stem, StringComparer.OrdinalIgnoreCase);
    }
}

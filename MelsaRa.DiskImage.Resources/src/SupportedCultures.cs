/*
 * Publishes a fixed list of culture names, with en as the neutral culture.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.DiskImage.Resources;

public static class SupportedCultures
{
    public const string Neutral = "en";
    /// <summary>
    /// A read-only wrapper, so callers cannot change the shared list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[]
    {
        "en", "de", "fr", "es", "it", "ru", "ja", "zh", "cs", "ko", "nl", "pl", "pt", "pt-BR", "tr", "uk", "zh-Hant"
    });
}

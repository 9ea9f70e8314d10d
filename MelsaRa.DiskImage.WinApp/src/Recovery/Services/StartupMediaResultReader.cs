using System;
using System.IO;
using MelsaRa.DiskImage.Shared.Recovery;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.Services
{
    /// <summary>Outcome of a startup media creation run.</summary>
    public sealed class StartupMediaCreationResult
    {
        /// <summary>Outcomes known from the builder's exit code alone, with no recorded media type or target.</summary>
        public static StartupMediaCreationResult Succeeded { get; } = new() { Success = true };

        public static StartupMediaCreationResult Aborted { get; } = new();

        public static StartupMediaCreationResult Failed { get; } = new();

        public bool Success { get; init; }

        public StartupMediaType MediaType { get; init; } = StartupMediaType.Unknown;

        /// <summary>Resulting target (USB drive or ISO path); null when none was recorded.</summary>
        public string Target { get; init; }
    }

    /// <summary>
    ///     Reads the machine-readable outcome file of a startup media creation run from a settings directory.
    /// </summary>
    public static class StartupMediaResultReader
    {
        /// <summary>
        /// The file holds lines of key=value; only Success, MediaType and Target are read.
        /// </summary>
        public const string ResultFileName = "startup-media-result.txt";

        /// <summary>Returns the recorded outcome, or null when no readable record exists.</summary>
        public static StartupMediaCreationResult TryRead(string settingsDir)
        {
            if (string.IsNullOrEmpty(settingsDir))
            {
                return null;
            }

            try
            {
                string path = Path.Combine(settingsDir, ResultFileName);
                if (!File.Exists(path))
                {
                    return null;
                }

                bool success = false;
                string mediaType = null;
                string target = null;

                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped.
                    if (separator <= 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    switch (key)
                    {
                        case "Success":
                            // Only "true" in any casing counts as success; a missing Success line
                            // means failure.
                            success = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "MediaType":
                            mediaType = value;
                            break;
                        // Keys are case-sensitive; a repeated key keeps its last value.
                        case "Target":
                            target = value;
                            break;
                    }
                }

                return new StartupMediaCreationResult
                {
                    Success = success,
                    MediaType = MapMediaType(mediaType),
                    Target = string.IsNullOrEmpty(target) ? null : target,
                };
            }
            catch
            {
                // Any read or parse failure is treated the same as having no record.
                return null;
            }
        }

        private static StartupMediaType MapMediaType(string raw)
        {
            // Media type matching is case-sensitive; any other value, or none, maps to Unknown.
            return raw switch
            {
                "USB" => StartupMediaType.Usb,
                "ISO" => StartupMediaType.Iso,
                _ => StartupMediaType.Unknown,
            };
        }
    }
}

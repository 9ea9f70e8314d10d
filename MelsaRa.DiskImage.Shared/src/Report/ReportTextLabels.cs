using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace MelsaRa.DiskImage.Shared.Report
{
    /// <summary>
    /// Localized labels the reports are written with, matched back when reading them: a report may
    /// have been written in any shipped language, so every language's variant of a label is
    /// collected once per key and current culture and cached.
    /// </summary>
    public static class ReportTextLabels
    {
        /// <summary>
        /// Cultures the application ships.
        /// </summary>
        private static IReadOnlyList<string> ShippedCultures => MelsaRa.DiskImage.Resources.SupportedCultures.All;

        private static readonly ConcurrentDictionary<string, string[]> Cache = new();

        /// <summary>
        /// Every shipped language's version of the key: current UI culture first, then the invariant
        /// culture and each shipped culture, followed by known extra translations. Empty values and
        /// duplicates are skipped.
        /// </summary>
        public static string[] Variants(ResourceManager manager, string key)
        {
            if (manager == null || string.IsNullOrEmpty(key))
                return [];
            // The current UI culture is part of the cache key because it decides which variant
            // comes first.
            var cell = manager.BaseName + "|" + key + "|" + CultureInfo.CurrentUICulture.Name;
            return Cache.GetOrAdd(cell, _ =>
            {
                // Order matters: the current culture's text is tried first by ValueOf, and the
                // first matching label wins.
                var variants = new List<string>(ShippedCultures.Count + 2);
                void Add(string value)
                {
                    // Blank values are dropped so an empty label cannot match every line.
                    if (!string.IsNullOrWhiteSpace(value) && !variants.Contains(value))
                        variants.Add(value);
                }
                Add(Read(manager, key, CultureInfo.CurrentUICulture));
                Add(Read(manager, key, CultureInfo.InvariantCulture));
                foreach (var culture in ShippedCultures)
                    Add(Read(manager, key, CultureInfo.GetCultureInfo(culture)));
                // Texts added by hand cover translations the resource files no longer yield, so
                // older reports written in those languages still match.
                if (manager.BaseName == "MelsaRa.DiskImage.Resources.Properties.Resources")
                {
                    switch (key)
                    {
                        case "ManageOneBackupControl_Encryption":
                            Add("Codifica:"); // Italian
                            Add("Encriptación:"); // Spanish
                            break;
                        case "ProgressControl_FilesRestored":
                            Add("Archivos recuperados:"); // Spanish
                            Add("Fichiers récupérés :"); // French
                            Add("File recuperati:"); // Italian
                            Add("恢复的文件:"); // Simplified Chinese
                            break;
                        case "ManageOneBackupControl_Compression":
                            Add("Kompression:"); // German
                            break;
                        case "BackupAndRestoreProgressControl_BaseFilename":
                            Add("Copia de seguridad básica:"); // Spanish
                            Add("基本バックアップ:"); // Japanese
                            Add("基本备份:"); // Simplified Chinese
                            Add("基本備份:"); // Traditional Chinese
                            Add("Базовое резервное копирование:"); // Russian
                            break;
                        case "ImageType_Label":
                            Add("バックアップ方式:"); // Japanese
                            Add("备份方式："); // Simplified Chinese
                            Add("備份方式："); // Traditional Chinese
                            break;
                        case "ProgressControl_SizeOfBackup":
                            Add("バックアップ ファイルのサイズ:"); // Japanese
                            break;
                        case "Validation_Label":
                            Add("後でバックアップを確認します:"); // Japanese
                            Add("Проверьте резервную копию после этого:"); // Russian
                            Add("之后检查备份:"); // Simplified Chinese
                            Add("之後檢查備份:"); // Traditional Chinese
                            break;
                        case "BackupAndRestoreProgressControl_Source":
                            Add("源:"); // Simplified Chinese
                            Add("Fuente:");
                            Add("Fonte:");
                            break;
                    }
                }
                if (manager.BaseName == "MelsaRa.DiskImage.Resources.Properties.Report")
                {
                    switch (key)
                    {
                        case "Report_BaseFilename":
                            Add("Basic backup:"); // English
                            Add("基本バックアップ:"); // Japanese
                            Add("基本备份:"); // Simplified Chinese
                            Add("基本備份:"); // Traditional Chinese
                            Add("Базовое резервное копирование:"); // Russian
                            Add("Copia de seguridad básica:");
                            break;
                        case "Report_TargetPath":
                            Add("宛先:"); // Japanese
                            Add("目标路径:"); // Simplified Chinese
                            Add("目標路徑:"); // Traditional Chinese
                            break;
                        case "Report_Heading_Log":
                            Add("Verlauf"); // German
                            break;
                    }
                }
                return variants.ToArray();
            });
        }

        /// <summary>
        /// The value a line carries after one of the <paramref name="labels"/> (tolerating the
        /// spacing alignment the report adds after the colon); null when the line carries none.
        /// </summary>
        public static string ValueOf(string line, string[] labels)
        {
            foreach (var label in labels)
            {
                // The line must be longer than the label, so a label with nothing after it yields
                // no value; the prefix compare is ordinal and case-sensitive.
                if (line.Length > label.Length && line.StartsWith(label, StringComparison.Ordinal))
                {
                    // Trimming drops the alignment spaces after the colon, e.g. "Source:
                    // D:\img" gives "D:\img".
                    var value = line[label.Length..].Trim();
                    if (value.Length > 0) return value;
                }
            }
            return null;
        }

        /// <summary>
        /// One language's value of the key - null when it can't be read.
        /// </summary>
        private static string Read(ResourceManager manager, string key, CultureInfo culture)
        {
            try { return manager.GetString(key, culture); }
            catch { return null; }
        }
    }
}

/*
 * Turns user-given driver entries, which may be folders or single files, into a deduplicated list
 * of driver package folders, and copies those folders into a driver cache folder. Collect resolves
 * each entry. A folder yields every subfolder that directly holds an *.inf, and a file yields its
 * containing folder. Results are merged by path, and any package nested under a recursive one is
 * dropped. SizeOf measures what a copy would take. Export calls Collect, picks a free or matching
 * target name for each package, and copies files until BuildCancellation asks it to stop.
 */
namespace MelsaRa.BuildPE.Core
{
    public static class AdditionalDrivers
    {
        /// <summary>
        /// Case-insensitive, recursive *.inf search that skips folders the process cannot open
        /// instead of throwing.
        /// </summary>
        private static readonly EnumerationOptions AllInfs = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };

        /// <summary>
        /// Used for recursive packages: every file at any depth.
        /// </summary>
        private static readonly EnumerationOptions AllFiles = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };

        /// <summary>
        /// Used for non-recursive packages: only the folder's own files.
        /// </summary>
        private static readonly EnumerationOptions TopFiles = new EnumerationOptions
        {
            IgnoreInaccessible = true
        };

        /// <summary>
        /// One GiB, 1024 × 1024 × 1024 = 1,073,741,824 bytes.
        /// </summary>
        public const long SizeWarningThreshold = 1024L * 1024L * 1024L;

        /// <summary>
        /// Any non-blank entry not ending in .inf counts as a folder, even when it does not exist;
        /// "D:\Drv\net.INF" gives false and "D:\Drv" gives true.
        /// </summary>
        public static bool IsFolderEntry(string entry)
        {
            return !string.IsNullOrWhiteSpace(entry) && !entry.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null entries count as an empty list. A file entry of any extension yields its parent
        /// folder as a recursive package. Missing entries and read errors are logged when a log is
        /// given, and then skipped.
        /// </summary>
        public static IReadOnlyList<AdditionalDriverPackage> Collect(IEnumerable<string>? entries, Action<string>? log = null)
        {
            var collected = new List<AdditionalDriverPackage>();
            foreach (var entry in entries ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }

                try
                {
                    if (Directory.Exists(entry))
                    {
                        var directory = Normalize(entry);
                        // The case-insensitive Distinct turns two infs in one folder into a single
                        // package.
                        var packages = Directory.EnumerateFiles(directory, "*.inf", AllInfs)
                            .Select(inf => Normalize(Path.GetDirectoryName(inf)!))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // A folder without infs is not an error; it is only logged.
                        if (packages.Count == 0 && log != null)
                        {
                            log("Additional driver folder holds no driver (*.inf), skipping: " + entry);
                        }

                        foreach (var package in packages)
                        {
                            // A package is recursive only when it lies below the entry itself. For
                            // example, entry D:\Drv holding a.inf and net\b.inf gives D:\Drv as
                            // non-recursive and D:\Drv\net as recursive.
                            collected.Add(new AdditionalDriverPackage(
                                package,
                                !package.Equals(directory, StringComparison.OrdinalIgnoreCase),
                                entry));
                        }
                    }
                    else if (File.Exists(entry))
                    {
                        // GetFullPath resolves a relative file path against the current directory
                        // before its folder is taken.
                        collected.Add(new AdditionalDriverPackage(
                            Normalize(Path.GetDirectoryName(Path.GetFullPath(entry))!),
                            true,
                            entry));
                    }
                    else if (log != null)
                    {
                        log("Additional driver not found, skipping: " + entry);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    if (log != null)
                    {
                        log($"Additional driver could not be read, skipping: {entry} ({ex.Message})");
                    }
                }
            }

            // The same folder in different casing merges into one package. It is recursive if any
            // contributor was, and it keeps the first contributor's Origin. Sorting gives a stable
            // copy order.
            var merged = collected
                .GroupBy(p => p.Source, StringComparer.OrdinalIgnoreCase)
                .Select(g => new AdditionalDriverPackage(
                    g.Key,
                    g.Any(p => p.Recursive),
                    g.First().Origin))
                .OrderBy(p => p.Source, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // a package below a recursive one is already copied along with it
            return merged
                .Where(p => !merged.Any(o => o.Recursive && !ReferenceEquals(o, p) && IsBelow(p.Source, o.Source)))
                .ToList();
        }

        /// <summary>
        /// Each package's files are summed, recursively only for recursive packages. A package
        /// whose enumeration throws adds 0, because the Sum never reaches total.
        /// </summary>
        public static long SizeOf(IEnumerable<AdditionalDriverPackage> packages)
        {
            long total = 0;
            foreach (var package in packages)
            {
                try
                {
                    total += new DirectoryInfo(package.Source).EnumerateFiles("*", package.Recursive ? AllFiles : TopFiles).Sum(f => f.Length);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // measurement only - the package gets skipped with a log line at export time
                }
            }

            return total;
        }

        /// <summary>
        /// Returns bytes copied, not a file count. driverCache is created even when no package
        /// results. Cancellation is checked between packages and again between files.
        /// </summary>
        public static long Export(IEnumerable<string>? entries, string driverCache, Action<string>? log = null)
        {
            var packages = Collect(entries, log);
            long copied = 0;
            Directory.CreateDirectory(driverCache);
            foreach (var package in packages)
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Names are tried as Name, Name_2, Name_3 and so on, with no upper bound. If
                    // Net and Net_2 exist and hold other infs, the target becomes
                    // driverCache\Net_3. A taken name that holds the same infs ends the loop with
                    // target still null.
                    var baseName = PackageName(package.Source);
                    string? target = null;
                    for (int attempt = 1; ; attempt++)
                    {
                        var candidate = Path.Combine(driverCache, attempt == 1 ? baseName : $"{baseName}_{attempt}");
                        if (!Directory.Exists(candidate))
                        {
                            target = candidate;
                            break;
                        }

                        if (IsSamePackage(package.Source, candidate))
                        {
                            break;
                        }
                    }

                    if (target == null)
                    {
                        log?.Invoke("Additional driver already in the driver cache, not copied again: " + package.Source);
                        continue;
                    }

                    log?.Invoke($"Adding additional driver: {package.Source}{(package.Recursive ? "" : " (only its own files)")} -> {target}");
                    copied += Copy(package.Source, target, package.Recursive);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"Additional driver could not be copied: {package.Source} ({ex.Message})");
                }
            }

            return copied;
        }

        /// <summary>
        /// A cached folder matches only if source has at least one top-level *.inf and each of them
        /// exists by name in cached with identical bytes. Other files are not compared. A source
        /// without a top-level inf never matches, so it always gets a fresh name.
        /// </summary>
        private static bool IsSamePackage(string source, string cached)
        {
            var infs = Directory.GetFiles(source, "*.inf", TopFiles);
            if (infs.Length == 0)
            {
                return false;
            }

            foreach (var inf in infs)
            {
                var counterpart = Path.Combine(cached, Path.GetFileName(inf));
                if (!File.Exists(counterpart))
                {
                    return false;
                }

                var left = new FileInfo(inf);
                var right = new FileInfo(counterpart);
                // Because || short-circuits, files of different length are never read.
                if (left.Length != right.Length || !File.ReadAllBytes(inf).AsSpan().SequenceEqual(File.ReadAllBytes(counterpart)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mirrors the relative layout of source under target, overwriting existing files.
        /// Cancellation stops midway and returns the bytes copied so far.
        /// </summary>
        private static long Copy(string source, string target, bool recursive)
        {
            long bytes = 0;
            Directory.CreateDirectory(target);
            foreach (var file in new DirectoryInfo(source).EnumerateFiles("*", recursive ? AllFiles : TopFiles))
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    break;
                }

                // GetRelativePath keeps subfolders: with source D:\Drv\net, the file
                // D:\Drv\net\x64\b.sys lands at target\x64\b.sys.
                var destination = Path.Combine(target, Path.GetRelativePath(source, file.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                file.CopyTo(destination, true);
                bytes += file.Length;
            }

            return bytes;
        }

        /// <summary>
        /// Uses the folder's last segment. A root such as "D:\" has none, so its letters and digits
        /// are kept instead, giving "Drivers_D".
        /// </summary>
        private static string PackageName(string source)
        {
            var name = Path.GetFileName(source);
            if (string.IsNullOrEmpty(name))
            {
                name = "Drivers_" + new string(source.Where(char.IsLetterOrDigit).ToArray());
            }

            return name;
        }

        /// <summary>
        /// Produces a full path without trailing separators, except that a root keeps its own,
        /// since "D:\" trimmed to "D:" would name the drive's current directory.
        /// </summary>
        private static string Normalize(string path)
        {
            var full = Path.GetFullPath(path);
            return full.Length <= (Path.GetPathRoot(full)?.Length ?? 0) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The added separator keeps D:\Drv2 from counting as below D:\Drv. The comparison ignores
        /// case, and a folder is not below itself.
        /// </summary>
        private static bool IsBelow(string path, string folder)
        {
            var prefix = folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}

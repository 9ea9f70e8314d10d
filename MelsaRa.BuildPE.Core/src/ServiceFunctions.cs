/*
 * Installs product packages into an offline Windows image, where the image's drive root is the
 * parent ("..") of the folder passed as the image or PE source path. InstallZip extracts a package
 * zip to a temp folder and copies its FS folders into the image through the static FsEntryMapping
 * table. It then writes registry values into the image's hive files, copies files and folders from
 * the host, copies COM class registrations of matching DLLs and creates shortcuts, reporting
 * progress through SCallback. InstallDownloadArchive first fetches an archive on a worker thread
 * and extracts it into Program Files, then runs the same FS mapping, shortcut and registry steps.
 * Registry entries with a "Host...Machine" root are read from the running machine's 64-bit HKLM
 * view and replayed into the image hives. The temp folders PKTEMP and PKTEMP-DL have fixed names
 * under the user temp path and are deleted and recreated on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Xml.XPath;
using Microsoft.Win32;
using MelsaRa.Shared.Lib;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace MelsaRa.BuildPE.Core;

public static class ServiceFunctions
{
    /// <summary>
    /// One row of the folder mapping: a folder inside an extracted package (Source) and where its
    /// contents go, relative to the image folder (Target), filtered by architecture and language in
    /// ProcessFsEntry.
    /// </summary>
    public class FsEntry
    {
        public string Source;

        public string Target;

        public Architecture EntryArchitecture;

        /// <summary>
        /// Neutral is the default, so an entry that sets no language is copied whatever language is
        /// requested.
        /// </summary>
        public Language EntryLanguage = Language.Neutral;

        /// <summary>
        /// Only two values exist, and ProcessFsEntry accepts both, so the architecture never
        /// excludes an entry.
        /// </summary>
        public enum Architecture
        {
            NoArch,
            x64
        }

        public enum Language
        {
            English,
            German,
            Neutral
        }
    }


    /// <summary>
    /// Processed in list order by ProcessFsEntry for every package. Several rows share a target;
    /// for example, four different sources all go to ..\Program Files. Targets start with ".."
    /// because the image folder passed in sits one level below the image's drive root.
    /// </summary>
    private static readonly List<FsEntry> FsEntryMapping = new()
    {
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.ProgramFiles", Target = @"..\Program Files",
            EntryArchitecture = FsEntry.Architecture.NoArch
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.ProgramFiles.Enu", Target = @"..\Program Files",
            EntryArchitecture = FsEntry.Architecture.x64, EntryLanguage = FsEntry.Language.English
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.ProgramFiles.Ger", Target = @"..\Program Files",
            EntryArchitecture = FsEntry.Architecture.x64, EntryLanguage = FsEntry.Language.German
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.System", Target = @"..\Windows\System32",
            EntryArchitecture = FsEntry.Architecture.NoArch
        },
        new FsEntry
        {
            Source = @"FS\x64\SpecialFolder.System", Target = @"..\Windows\System32",
            EntryArchitecture = FsEntry.Architecture.x64
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.StartMenu", Target = @"..\Users\Default\Start Menu",
            EntryArchitecture = FsEntry.Architecture.NoArch
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.Windows", Target = @"..\Windows",
            EntryArchitecture = FsEntry.Architecture.NoArch
        },
        new FsEntry
        {
            Source = @"FS\X64\SpecialFolder.ProgramFiles", Target = @"..\Program Files",
            EntryArchitecture = FsEntry.Architecture.x64
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.ProgramData", Target = @"..\ProgramData",
            EntryArchitecture = FsEntry.Architecture.NoArch
        },
        new FsEntry
        {
            Source = @"FS\NoArch\SpecialFolder.DriveRoot", Target = @"..", EntryArchitecture = FsEntry.Architecture.NoArch
        },
        new FsEntry
        {
            Source = @"FS\x64\SpecialFolder.DriveRoot", Target = @"..", EntryArchitecture = FsEntry.Architecture.x64
        }
    };

    /// <summary>
    /// Extracts one file from a zip into LogClass.ProgramDataFolder, matching its name without
    /// regard to case, and returns the path written. Any existing file at that path is deleted
    /// first. If no entry matches, GetEntry yields null and the extraction throws.
    /// </summary>
    public static string ExtractZip(string zip, string file)
    {
        var archive = ZipFile.OpenRead(zip);
        var filename = GetNocaseFilenameInZip(file, archive);
        var entry = archive.GetEntry(filename);
        var path = Path.Combine(LogClass.ProgramDataFolder, filename);
        if (File.Exists(path)) File.Delete(path);
        entry.ExtractToFile(path, true);
        return path;
    }

    /// <summary>
    /// Compares only against each entry's Name (the last path segment), and the first match wins.
    /// With no match, the caller's spelling is returned unchanged.
    /// </summary>
    private static string GetNocaseFilenameInZip(string file, ZipArchive zipFile)
    {
        foreach (var entry in zipFile.Entries)
            if (string.Compare(file, entry.Name, StringComparison.OrdinalIgnoreCase) == 0)
                return entry.Name;

        return file;
    }


    /// <summary>
    /// Installs downloaded content (SpecialFolder layout) into the image and integrates the registry keys.
    /// </summary>
    public static bool InstallDownloadArchive(string pathPeSource, string downloadArchive, string pathInDownloadArchive, string pathToDownloadDestination, xmlDownloadCopy[] downloadCopies, string zipPath,
        xmlRegistry[] xmlRegistry, xmlShellLink[] xmlShellLinks, FsEntry.Language language, SCallback callback,
        bool mainProduct, NativeMethods.ProductSubVersion subVersion)
    {
        // Both locals are captured by the worker threads below and read after each thread ends.
        // The caller blocks by polling IsAlive every 100 ms, so each step behaves like a
        // synchronous call.
        string tempArchive = null;
        var statusTemp = false;

        var threadTemp = new Thread(() =>
        {
            // A null path from the cache means the download could not be obtained, and the whole
            // install then returns false.
            tempArchive = DownloadCache.Acquire(downloadArchive);
            statusTemp = null != tempArchive;
        });
        threadTemp.Start();
        while (threadTemp.IsAlive)
        {
            Thread.Sleep(100);
        }

        if (!statusTemp)
            return false;

        // This second worker extracts the download, applies the copy entries and moves the
        // selected subfolder into Program Files. Every early return leaves statusTemp false, so
        // the caller stops.
        threadTemp = new Thread(() =>
        {
            // The extract folder is emptied before and removed after each package.
            var extractFolder = Path.Combine(pathPeSource, @"..\Program Files\TempExtract");
            try
            {
                // The final package must live directly under ..\Program Files\<pathToDownloadDestination>.
                var downloadTargetRoot = PathBelow(Path.Combine(pathPeSource, @"..\Program Files"), pathToDownloadDestination);
                if (downloadTargetRoot == null)
                {
                    LogClass.WriteToLog("Download rejected: destination '" + pathToDownloadDestination + "' is empty or leaves the Program Files folder");
                    statusTemp = false;
                    return;
                }

                // Clears leftovers from an earlier run so old files cannot end up in this package.
                if (Directory.Exists(extractFolder))
                    Directory.Delete(extractFolder, true);

                LogClass.WriteToLog("Creating directory: " + extractFolder);
                Directory.CreateDirectory(extractFolder);
                // Windows Installer packages are unpacked by an administrative install. Every
                // other format goes to SharpCompress, which detects the archive type itself.
                if (MsiPackage.IsMsi(tempArchive))
                {
                    // Windows Installer packages are only extracted when they carry our signature.
                    if (!Shared.Lib.Install.OOSignature.IsOurFile(tempArchive))
                    {
                        LogClass.WriteToLog("Download rejected: " + downloadArchive + " is a Windows Installer package without a valid Fabrikam Tools Inc. signature");
                        statusTemp = false;
                        return;
                    }

                    // The package is signed - extract it with the administrative install.
                    statusTemp = MsiPackage.ExtractAdministrativeImage(tempArchive, extractFolder);
                    // A failed administrative extraction leaves statusTemp false, which the
                    // finally block does not change.
                    if (!statusTemp)
                        return;
                }
                else
                {
                    // ExtractFullPath keeps the archive's folder structure, which
                    // pathInDownloadArchive and the copy entries rely on when they name
                    // subfolders.
                    ArchiveFactory.WriteToDirectory(tempArchive, extractFolder, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }

                // Runs on the full extract folder before the package folder is moved away, so copy
                // sources can name any part of the download. Targets are relative to the image's
                // drive root.
                if (!PlaceDownloadCopies(extractFolder, Path.Combine(pathPeSource, @".."), downloadCopies))
                {
                    statusTemp = false;
                    return;
                }

                // An empty string selects the whole extract folder. A null value is not equal to
                // string.Empty, goes through PathBelow, returns null and is rejected below.
                var packageSource = pathInDownloadArchive == string.Empty
                    ? extractFolder
                    : PathBelow(extractFolder, pathInDownloadArchive);
                if (packageSource == null)
                {
                    LogClass.WriteToLog("Download rejected: '" + pathInDownloadArchive + "' leaves the download");
                    statusTemp = false;
                    return;
                }

                // Place the package at its final location.
                if (Directory.Exists(downloadTargetRoot))
                    Directory.Delete(downloadTargetRoot, true);
                // Both folders lie under the same Program Files folder, so this is a rename on one
                // volume. If packageSource is the extract folder itself, it disappears here and
                // the cleanup in finally finds nothing to delete.
                Directory.Move(packageSource, downloadTargetRoot);

                statusTemp = true;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                statusTemp = false;
            }
            finally
            {
                // A cleanup failure is only logged; it does not turn a successful install into a
                // failure.
                try
                {
                    if (Directory.Exists(extractFolder))
                        Directory.Delete(extractFolder, true);
                }
                catch (Exception ex)
                {
                    LogClass.LogException(ex);
                }
            }
        });
        threadTemp.Start();
        while (threadTemp.IsAlive)
        {
            Thread.Sleep(100);
        }

        if (!statusTemp)
            return false;

        // Returns true without doing anything when zipPath is empty or missing, so a download
        // without a separate FileSystem zip still succeeds.
        if (!IntegrateZipFileSystem(pathPeSource, zipPath, language, subVersion))
            return false;

        // The shortcut and registry steps return no status. ProcessRegistry logs its own
        // exceptions, so neither step can make this method return false.
        if (xmlShellLinks != null)
            ProcessShortCuts(pathPeSource, xmlShellLinks);

        if (xmlRegistry != null)
            ProcessRegistry(pathPeSource, xmlRegistry, mainProduct, subVersion.ToString());

        return true;
    }

    /// <summary>
    /// Places download copy entries into the image. Both paths are
    /// contained below their root - an absolute source or a traversing target never
    /// leaves the download resp. the offline image.
    /// </summary>
    private static bool PlaceDownloadCopies(string extractRoot, string imageRoot, xmlDownloadCopy[] downloadCopies)
    {
        // A null array counts as empty. The first bad entry stops the loop and returns false,
        // while copies made by earlier entries stay in the image.
        foreach (var downloadCopy in downloadCopies ?? [])
        {
            var source = PathBelow(extractRoot, downloadCopy.Source);
            // Example: Source "bin\tool.exe" with Target "Windows\" resolves to
            // <extract>\bin\tool.exe and <drive root>\Windows\, then the file lands at <drive
            // root>\Windows\tool.exe.
            var target = PathBelow(imageRoot, downloadCopy.Target);
            if (source == null || target == null)
            {
                LogClass.WriteToLog($"DownloadCopy rejected: '{downloadCopy.Source}' -> '{downloadCopy.Target}' is empty or leaves the download or the image");
                return false;
            }

            // A target ending in a backslash names a directory - the entry keeps its name.
            var intoDirectory = downloadCopy.Target.EndsWith("\\") || downloadCopy.Target.EndsWith("/");

            if (File.Exists(source))
            {
                var targetFile = intoDirectory ? Path.Combine(target, Path.GetFileName(source)) : target;
                LogClass.WriteToLog("DownloadCopy: " + source + " -> " + targetFile);
                // Creates the parent of the target file, which may not exist yet in the image.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                File.Copy(source, targetFile, true);
            }
            else if (Directory.Exists(source))
            {
                // Trims trailing separators because GetFileName of a path ending in a backslash is
                // empty, which would copy the folder's contents into the target instead of a named
                // subfolder.
                var targetFolder = intoDirectory ? Path.Combine(target, Path.GetFileName(source.TrimEnd('\\', '/'))) : target;
                LogClass.WriteToLog("DownloadCopy: " + source + " -> " + targetFolder);
                PEHelper.CopyFolder(source, targetFolder);
            }
            else
            {
                // A source that is neither a file nor a folder fails the whole download instead of
                // being skipped.
                LogClass.WriteToLog("DownloadCopy failed: the download has no '" + downloadCopy.Source + "'");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The full path of a relative path below a root - null for an absolute path,
    /// an empty one or one that leaves the root.
    /// </summary>
    private static string PathBelow(string root, string relative)
    {
        // Rooted paths are refused outright, because Path.Combine would otherwise discard the root
        // and return the rooted path unchanged.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        // The trailing backslash keeps sibling folders out: root "C:\img\Program Files" must not
        // accept "C:\img\Program Files (x86)\x", which shares the same prefix without a separator.
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + '\\';
        var full = Path.GetFullPath(Path.Combine(rootFull, relative));
        // Example with root C:\img\Program Files: "App" gives C:\img\Program Files\App, while
        // "..\Windows" gives C:\img\Windows and fails the prefix test. The length test rejects a
        // path such as "." that resolves to the root itself. The comparison ignores case, as
        // Windows paths do.
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) && full.Length > rootFull.Length ? full : null;
    }

    /// <summary>
    /// Extracts the separately shipped FileSystem package (zip) and maps its folders.
    /// </summary>
    private static bool IntegrateZipFileSystem(string pathPeSource, string zipPath, FsEntry.Language language, NativeMethods.ProductSubVersion subVersion)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            return true;

        // A fixed folder name under the user temp path; it is deleted before extraction and again
        // in finally, so nothing is left behind between runs.
        var pkgTempDir = Path.Combine(Path.GetTempPath(), "PKTEMP-DL");
        try
        {
            if (Directory.Exists(pkgTempDir))
                Directory.Delete(pkgTempDir, true);
            Directory.CreateDirectory(pkgTempDir);

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                archive.ExtractToDirectory(pkgTempDir);
            }

            // Copies every mapping row that fits the language; rows whose folders are absent in
            // the zip are skipped by ProcessFsEntry.
            foreach (var fsEntry in FsEntryMapping)
                ProcessFsEntry(fsEntry, pkgTempDir, pathPeSource, language, subVersion);

            return true;
        }
        catch (Exception ex)
        {
            LogClass.LogException(ex);
            return false;
        }
        finally
        {
            if (Directory.Exists(pkgTempDir))
                Directory.Delete(pkgTempDir, true);
        }
    }

    /// <summary>
    /// Copies the folder of a mapping entry (and its sub-version specific variant) into the image,
    /// if the entry fits the selected language.
    /// </summary>
    private static void ProcessFsEntry(FsEntry fsEntry, string pkgTempDir, string imageRoot, FsEntry.Language language,
        NativeMethods.ProductSubVersion subVersion)
    {
        var isX64 = fsEntry.EntryArchitecture == FsEntry.Architecture.x64;
        var isNoArch = fsEntry.EntryArchitecture == FsEntry.Architecture.NoArch;
        var isEnglish = fsEntry.EntryLanguage == FsEntry.Language.English;
        var isGerman = fsEntry.EntryLanguage == FsEntry.Language.German;
        var isNeutral = fsEntry.EntryLanguage == FsEntry.Language.Neutral;

        // Architecture has only x64 and NoArch, so this is true for every row.
        var architectureMatches = isX64 | isNoArch;
        // Neutral rows match both flags. A German row matches only when German is requested, and
        // an English row only when English is requested. If Neutral itself is requested, only
        // Neutral rows are copied.
        var germanMatches = (isGerman && language == FsEntry.Language.German) | isNeutral;
        var englishMatches = (isEnglish && language == FsEntry.Language.English) | isNeutral;

        if (!architectureMatches)
            return;

        if (!englishMatches && !germanMatches)
            return;

        var sourceFolder = Path.Combine(pkgTempDir, fsEntry.Source);
        var targetFolder = Path.Combine(imageRoot, fsEntry.Target);
        // Example: <temp>\FS\NoArch\SpecialFolder.System becomes
        // <temp>\FS.<subVersion>\NoArch\SpecialFolder.System, where subVersion is the enum member
        // name. That variant folder is copied before the generic one.
        var subVersionFolder = sourceFolder.Replace(@"\FS\", $@"\FS.{subVersion}\");

        if (Directory.Exists(subVersionFolder))
            PEHelper.CopyFolder(subVersionFolder, targetFolder);

        if (Directory.Exists(sourceFolder))
            PEHelper.CopyFolder(sourceFolder, targetFolder);
    }

    /// <summary>
    /// Converts a hex string into its bytes.
    /// </summary>
    /// <param name="hex">The hex string.</param>
    /// <returns>The bytes.</returns>
    public static byte[] StringToByteArray(string hex)
    {
        // Takes each even index and parses the two characters there as one byte, so "0A1F" gives
        // {0x0A, 0x1F} and an empty string gives an empty array. An odd length makes the last
        // Substring throw ArgumentOutOfRangeException, and non-hex characters throw
        // FormatException.
        return Enumerable.Range(0, hex.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
            .ToArray();
    }

    /// <summary>
    /// Writes one value into a hive file of the image through PEHelper, converting the XML text to
    /// the type named by ValueType. Host paths on C:\ are rewritten to X:\.
    /// </summary>
    private static void ProcessRegistryValue(xmlRegistryValue registryValue, string peRegistry, xmlRegistry xmlRegistry)
    {
        // An optional value (one with an OptionalTitle) is written only when UseOptional is set.
        if (!registryValue.UseOptional && !string.IsNullOrEmpty(registryValue.OptionalTitle))
            return;

        RegistryValueKind kind;

        // Climbs from the hive file to the image's drive root: ...\Windows\System32\config\DEFAULT
        // gives the config folder, and "..\..\.." above it is the drive root. That path is used
        // only to check whether rewritten C:\ files exist.
        var destPath = new FileInfo(peRegistry).Directory.FullName;
        destPath = Path.Combine(destPath, @"..\..\..");

        // A type name that cannot be parsed becomes Unknown and falls through to the default
        // branch, which writes the raw text.
        if (!Enum.TryParse(registryValue.ValueType, true, out kind)) kind = RegistryValueKind.Unknown;

        var subkey = xmlRegistry.Subkey;

        if (!string.IsNullOrWhiteSpace(registryValue.ValueSubkey))
            subkey += @"\" + registryValue.ValueSubkey;

        // Keys given under SOFTWARE\ are written to the image's SOFTWARE hive with that prefix
        // removed. For example, "SOFTWARE\Vendor\App" against ...\config\DEFAULT becomes
        // "Vendor\App" in ...\config\SOFTWARE. Replace removes every occurrence, not only the
        // leading one.
        if (subkey.Contains(@"SOFTWARE\"))
        {
            subkey = subkey.Replace(@"SOFTWARE\", "");
            peRegistry = peRegistry.Replace(@"\DEFAULT", @"\SOFTWARE");
        }

        switch (kind)
        {
            case RegistryValueKind.MultiString:
                // Existing entries of the value in the image are kept, and new items are appended
                // after them.
                var mstring = PEHelper.GetRegistryKey(peRegistry, subkey, registryValue.ValueName) as string[];
                var targetList = new List<string>();
                if (mstring != null)
                    targetList.AddRange(mstring);

                // Items are separated by ';'. An item counts as present when any existing entry
                // contains the item without its first character, ignoring case. An empty item,
                // such as one from a trailing ';', makes Substring(1) throw.
                foreach (var item in registryValue.ValueContent.Split(';'))
                    if (!targetList.Any(q => q.IndexOf(item.Substring(1), StringComparison.InvariantCultureIgnoreCase) >= 0))
                    {
                        // A matching item is upper-cased as a whole before the drive is swapped:
                        // "c:\Tools\a.dll" is stored as "X:\TOOLS\A.DLL". A missing file is only
                        // logged.
                        if (item.ToUpper().Contains(@"C:\"))
                        {
                            LogClass.WriteToLog("Replace " + item + " to " + item.ToUpper().Replace(@"C:\", @"X:\"));

                            if (!File.Exists(Path.Combine(destPath, item.ToUpper().Replace(@"C:\", ""))))
                                LogClass.WriteToLog("File not found: " + Path.Combine(destPath, item.ToUpper().Replace(@"C:\", "")));

                            targetList.Add(item.ToUpper().Replace(@"C:\", @"X:\"));
                        }
                        else
                        {
                            targetList.Add(item);
                        }
                    }

                PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName, targetList.ToArray(), kind);

                break;

            case RegistryValueKind.Binary:
                // Content prefixed "base64:" is decoded as Base64, and anything else is read as
                // hex pairs. Removing the prefix writes back into the caller's registryValue
                // object.
                if (registryValue.ValueContent.StartsWith("base64:"))
                {
                    registryValue.ValueContent = registryValue.ValueContent.Replace("base64:", "");
                    var base64 = Convert.FromBase64String(registryValue.ValueContent);
                    PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName, base64, kind);
                }
                else
                {
                    var value = StringToByteArray(registryValue.ValueContent);
                    PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName, value, kind);
                }

                break;

            case RegistryValueKind.String:
                // Same C:\ to X:\ mapping as for multi-strings: the whole string is upper-cased,
                // the file check only logs, and the rewritten text is stored.
                if (registryValue.ValueContent.ToUpper().Contains(@"C:\"))
                {
                    LogClass.WriteToLog("Replace " + registryValue.ValueContent + " to " +
                                        registryValue.ValueContent.ToUpper().Replace(@"C:\", @"X:\"));

                    if (!File.Exists(Path.Combine(destPath, registryValue.ValueContent.ToUpper().Replace(@"C:\", ""))))
                        LogClass.WriteToLog("File not found: " + Path.Combine(destPath,
                            registryValue.ValueContent.ToUpper().Replace(@"C:\", "")));

                    PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName,
                        registryValue.ValueContent.ToUpper().Replace(@"C:\", @"X:\"), kind);
                }
                else
                {
                    PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName, registryValue.ValueContent,
                        kind);
                }

                break;


            case RegistryValueKind.DWord:
                // Convert.ToInt32 parses decimal text, so "1" gives 1, while "0x10" throws
                // FormatException.
                PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName,
                    Convert.ToInt32(registryValue.ValueContent), kind);
                break;

            case RegistryValueKind.QWord:
                PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName,
                    Convert.ToInt64(registryValue.ValueContent), kind);
                break;

            default:
                PEHelper.AddRegistryKey(peRegistry, subkey, registryValue.ValueName, registryValue.ValueContent, kind);
                break;
        }
    }

    /// <summary>
    /// Collects every value below a host registry key as one-value xmlRegistry entries, recursing
    /// into subkeys. A null subKey means the base key itself. The pattern filters only the first
    /// level of subkeys, because recursion passes null.
    /// </summary>
    private static void TraverseSubKey(List<xmlRegistry> keyValueList, RegistryKey baseKey, string subKey,
        string subkeySinglePattern, string root)
    {
        var currentSubKey = subKey != null ? baseKey.OpenSubKey(subKey) : baseKey;
        if (null == currentSubKey)
            return;

        foreach (var valueName in currentSubKey.GetValueNames())
        {
            string value = null;

            var valueType = currentSubKey.GetValue(valueName);

            // Only strings, ints, string arrays (joined with ';') and byte arrays (stored as
            // "base64:" text) are carried over. Any other type, such as a long from a QWORD value,
            // leaves value null and is skipped.
            if (valueType is string) value = valueType as string;

            if (valueType is int) value = ((int)valueType).ToString();

            if (valueType is string[]) value = string.Join(";", valueType as string[]);

            if (valueType is byte[]) value = @"base64:" + Convert.ToBase64String(valueType as byte[]);

            if (value != null)
                keyValueList.Add(new xmlRegistry
                {
                    Root = string.IsNullOrWhiteSpace(root) ? "" : root,
                    RegistryValue = new[]
                    {
                        new xmlRegistryValue(string.Empty, valueName, value, string.Empty,
                            currentSubKey.GetValueKind(valueName).ToString())
                    },
                    Subkey = currentSubKey.ToString().Replace(currentSubKey.ToString().Split('\\')[0] + @"\", "")
                });
        }

        foreach (var name in currentSubKey.GetSubKeyNames())
            if (string.IsNullOrWhiteSpace(subkeySinglePattern) || name.Contains(subkeySinglePattern))
            {
                // Equality holds only on the first call, when currentSubKey is baseKey itself.
                // There the child's name alone is the relative path; deeper calls append it to the
                // accumulated subKey.
                if (baseKey.Equals(currentSubKey))
                    TraverseSubKey(keyValueList, baseKey, name, null, root);
                else
                    TraverseSubKey(keyValueList, baseKey, subKey + @"\" + name, null, root);
            }
    }

    /// <summary>
    /// Writes each XML registry entry into the matching image hive. Root selects the source and
    /// target: "Host...Machine" copies from the running machine, "User" writes to DEFAULT, and any
    /// other root names a hive file under config, with empty meaning SOFTWARE. The try wraps the
    /// whole loop, so one exception skips every remaining entry.
    /// </summary>
    private static void ProcessRegistry(string imageRoot, xmlRegistry[] xmlRegistry, bool mainProduct, string edition)
    {
        if (xmlRegistry == null)
            return;

        try
        {
            foreach (var xmlRegistrySingle in xmlRegistry)
            {
                if (xmlRegistrySingle.UseOnlyIfMainProduct && !mainProduct)
                    continue;

                // An empty edition list accepts every edition, and the edition string is the
                // sub-version enum name.
                if (xmlRegistrySingle.CompatibleEditions.Edition.Length == 0 ||
                    xmlRegistrySingle.CompatibleEditions.Edition.Contains(edition))
                {
                    var peRegistry = Path.Combine(imageRoot, @"..\Windows\System32\config\DEFAULT");
                    var buildEntries = false;

                    var expRegistryValues = new List<xmlRegistryValue>();

                    RegistryKey rootKey = null;
                    RegistryKey queriedKey = null;

                    if (xmlRegistrySingle.Root.StartsWith("Host"))
                    {
                        if (xmlRegistrySingle.Root.EndsWith("Machine"))
                        {
                            buildEntries = true;

                            // Reads the 64-bit view of the local machine's HKLM. A missing key
                            // skips the entry without writing anything.
                            rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                            queriedKey = rootKey.OpenSubKey(xmlRegistrySingle.Subkey);
                            if (queriedKey == null)
                                continue;

                            // With no values listed, the whole host key is copied. The traversed
                            // entries get an empty Root, so the recursive call sends them to the
                            // SOFTWARE hive, where their "SOFTWARE\" prefix is stripped again.
                            if (xmlRegistrySingle.RegistryValue == null ||
                                xmlRegistrySingle.RegistryValue.Count() == 0)
                            {
                                var xmlRegistry2 = new List<xmlRegistry>();
                                TraverseSubKey(xmlRegistry2, queriedKey, null, xmlRegistrySingle.SubkeySinglePattern, null);
                                ProcessRegistry(imageRoot, xmlRegistry2.ToArray(), mainProduct, edition);
                            }

                            if (xmlRegistrySingle.RegistryValue != null &&
                                xmlRegistrySingle.RegistryValue.Count() > 0)
                                foreach (var regValue in xmlRegistrySingle.RegistryValue)
                                    if (!string.IsNullOrWhiteSpace(regValue.ValueName))
                                    {
                                        // Named values are read from the host and always replayed
                                        // as type String. `as string` gives null content for any
                                        // value that is not a string.
                                        var val = queriedKey.GetValue(regValue.ValueName);
                                        if (val != null)
                                        {
                                            var xmlrv = new xmlRegistryValue(regValue.ValueSubkey, regValue.ValueName,
                                                val as string, regValue.ValuePattern, @"String");
                                            expRegistryValues.Add(xmlrv);
                                        }
                                    }
                                    else
                                    {
                                        // A nameless value entry acts as a pattern: every host
                                        // value whose name contains ValuePattern is copied. Binary
                                        // data switches the entry's ValueType to Binary, which
                                        // changes the caller's object.
                                        foreach (var valName in queriedKey.GetValueNames())
                                            if (valName.Contains(regValue.ValuePattern))
                                            {
                                                string value = null;
                                                var val = queriedKey.GetValue(valName);

                                                if (val != null)
                                                {
                                                    if (val is string) value = val as string;
                                                    if (val is byte[])
                                                    {
                                                        value = @"base64:" + Convert.ToBase64String(val as byte[]);
                                                        regValue.ValueType = "Binary";
                                                    }

                                                    if (value != null)
                                                    {
                                                        var xmlrv = new xmlRegistryValue(regValue.ValueSubkey, valName,
                                                            value, regValue.ValuePattern, regValue.ValueType);
                                                        expRegistryValues.Add(xmlrv);
                                                    }
                                                }
                                            }
                                    }
                        }
                    }
                    else if (xmlRegistrySingle.Root.Equals("User"))
                    {
                        peRegistry = Path.Combine(imageRoot, @"..\Windows\System32\config\DEFAULT");
                    }
                    else
                    {
                        var root = string.IsNullOrWhiteSpace(xmlRegistrySingle.Root)
                            ? "SOFTWARE"
                            : xmlRegistrySingle.Root;
                        peRegistry =
                            Path.Combine(imageRoot, @"..\Windows\System32\config\" + root);
                    }

                    // Only the Host branch opens keys, so both are null otherwise.
                    if (rootKey != null) rootKey.Close();
                    if (queriedKey != null) queriedKey.Close();

                    // Host entries replay the values read from the machine, and every other root
                    // writes the values listed in the XML. A null RegistryValue here throws and
                    // ends the loop through the catch.
                    if (!buildEntries)
                        foreach (var xmlRegistryValueSingle in xmlRegistrySingle.RegistryValue)
                            ProcessRegistryValue(xmlRegistryValueSingle, peRegistry, xmlRegistrySingle);
                    else
                        foreach (var rv in expRegistryValues)
                            ProcessRegistryValue(rv, peRegistry, xmlRegistrySingle);
                }
            }
        }
        catch (Exception ex)
        {
            LogClass.LogException(ex);
        }
    }

    /// <summary>
    /// Full install of a package zip. Progress runs 0, 15, 30, 45, 60 and 75 as the steps advance,
    /// and the order places files before registry values so the C:\ existence checks can find them.
    /// Exceptions from any step return false. ProcessRegistry catches its own exceptions, so its
    /// failures do not.
    /// </summary>
    public static bool InstallZip(string imageRoot, string zippath, xmlRegistry[] xmlRegistry,
        xmlShellLink[] xmlShellLink, FsEntry.Language language, SCallback callback, xmlHostFile[] xmlHostFiles,
        xmlHostDirectory[] xmlHostDirectories, xmlClassReg[] xmlClassRegs, NativeMethods.ProductSubVersion subVersion,
        bool mainProduct)
    {
        var pkgTempDir = Path.Combine(Path.GetTempPath(), @"PKTEMP");
        try
        {
            callback.Invoke(0, "");
            LogClass.WriteToLog("Open zip file");
            var archive = ZipFile.OpenRead(zippath);

            // Clears an earlier extraction, since ExtractToDirectory without overwrite throws on
            // files that already exist.
            if (Directory.Exists(pkgTempDir))
                Directory.Delete(pkgTempDir,true);

            LogClass.WriteToLog("Create directory: " + pkgTempDir);
            Directory.CreateDirectory(pkgTempDir);

            LogClass.WriteToLog("Extract zip file");
            archive.ExtractToDirectory(pkgTempDir);

            callback.Invoke(15, "");
            LogClass.WriteToLog("Integrate zip file contents");
            foreach (var fsEntry in FsEntryMapping) ProcessFsEntry(fsEntry, pkgTempDir, imageRoot, language, subVersion);

            callback.Invoke(30, "");
            LogClass.WriteToLog("Create registry keys");
            ProcessRegistry(imageRoot, xmlRegistry, mainProduct, subVersion.ToString());
            callback.Invoke(45, "");
            LogClass.WriteToLog("Process host files");
            ProcessHostFiles(imageRoot, xmlHostFiles);
            callback.Invoke(60, "");
            LogClass.WriteToLog("Process host directories");
            ProcessHostDirectories(imageRoot, xmlHostDirectories);
            callback.Invoke(75, "");
            LogClass.WriteToLog("Process host class regs");
            ProcessClassRegs(imageRoot, xmlClassRegs, mainProduct, subVersion.ToString());

            if (xmlShellLink != null)
            {
                LogClass.WriteToLog("Process shortcuts");
                ProcessShortCuts(imageRoot, xmlShellLink);
            }

            return true;
        }
        catch (Exception ex)
        {
            LogClass.LogException(ex);
            return false;
        }
        finally
        {
            if (Directory.Exists(pkgTempDir))
                Directory.Delete(pkgTempDir,true);
        }
    }

    /// <summary>
    /// Maps each InProcServer32 default value (a DLL path as registered) to the CLSIDs that use it,
    /// read from the host's HKLM. wow64 true selects the 32-bit registry view.
    /// </summary>
    private static Dictionary<string, List<string>> GetClassRegs(bool wow64)
    {
        var localSoftware = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                (wow64 == true) ? RegistryView.Registry32 : RegistryView.Registry64)
            .OpenSubKey("SOFTWARE\\Classes\\CLSID");

        var inprocServer32 = new Dictionary<string, List<string>>();

        foreach (var clsId in localSoftware.GetSubKeyNames())
        {
            var clsIdKey = localSoftware.OpenSubKey(clsId + @"\InProcServer32");

            if (clsIdKey != null)
            {
                var value = clsIdKey.GetValue("");
                if (value != null)
                {
                    var va = value as string;

                    // Several CLSIDs can share one server DLL, so each path collects a list.
                    if (!inprocServer32.ContainsKey(va))
                        inprocServer32.Add(va, new List<string>());

                    inprocServer32[va].Add(clsId);
                }
            }
        }

        return inprocServer32;
    }

    private static void ProcessClassRegs(string imageRoot, xmlClassReg[] xmlClassRegs, bool mainProduct, string edition)
    {
        if (xmlClassRegs == null) return;

        // GetClassRegs(true) reads the 32-bit view, so an entry with Wow64 set looks up the
        // dictionary built from that view.
        var inprocServer32_32 = GetClassRegs(false);
        var inprocServer32_64 = GetClassRegs(true);

        foreach (var xmlClassReg in xmlClassRegs)
        foreach (var file in Directory.EnumerateFiles(Path.Combine(imageRoot, "..", xmlClassReg.Directory),
                     xmlClassReg.FilePattern))
        {
            IEnumerable<string> matches;
            var currentDict = xmlClassReg.Wow64 ? inprocServer32_64 : inprocServer32_32;

            var fileName = Path.GetFileName(file);

            // Ignores case and matches a registered path ending in "\name", an exact bare name, or
            // a name right after a '%'. For example, "%SystemRoot%\System32\foo.dll" matches the
            // file foo.dll.
            matches = currentDict.Keys.Where(q =>
                q.ToUpper().EndsWith("\\" + fileName.ToUpper()) || q.ToUpper().Equals(fileName.ToUpper()) ||
                q.ToUpper().EndsWith("%" + fileName.ToUpper()));


            foreach (var key in matches)
            {
                foreach (var clsId in currentDict[key])
                    try
                    {
                        var xmlRegistries = new List<xmlRegistry>();
                        // Reads through the 64-bit view and adds WOW6432Node explicitly for Wow64
                        // entries. Root "SOFTWARE" sends the copies to the image's SOFTWARE hive,
                        // keeping WOW6432Node in the key path after "SOFTWARE\" is stripped.
                        var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                            RegistryView.Registry64).OpenSubKey(@"SOFTWARE\" +
                                                                (xmlClassReg.Wow64 ? @"WOW6432Node\" : "") +
                                                                @"Classes\CLSID");
                        TraverseSubKey(xmlRegistries, localMachine, clsId, null, "SOFTWARE");

                        ProcessRegistry(imageRoot, xmlRegistries.ToArray(), mainProduct, edition);
                    }
                    catch (Exception ex)
                    {
                        // A failure for one CLSID is logged and the remaining CLSIDs still run.
                        LogClass.LogException(ex);
                    }
            }
        }
    }


    private static void ProcessHostFiles(string imageRoot, xmlHostFile[] xmlHostFiles)
    {
        if (xmlHostFiles == null) return;

        foreach (var xmlHostFile in xmlHostFiles)
        {
            // Files come from Root\Directory on the host and go to the same Directory below the
            // image's drive root.
            var hostRootDirectory = Path.Combine(xmlHostFile.Root, xmlHostFile.Directory);
            var imageRootDirectory = Path.Combine(imageRoot, "..", xmlHostFile.Directory);

            var parent = new DirectoryInfo(imageRootDirectory).Parent.FullName;

            if (!Directory.Exists(parent))
            {
                LogClass.WriteToLog("Create directory: " + parent);
                Directory.CreateDirectory(parent);
            }

            // Access is granted on the parent as well as the target folder, and before any file is
            // copied.
            PEHelper.SetAdministratorsAccess(parent);

            if (!Directory.Exists(imageRootDirectory))
            {
                LogClass.WriteToLog("Create directory: " + imageRootDirectory);
                Directory.CreateDirectory(imageRootDirectory);
            }

            PEHelper.SetAdministratorsAccess(imageRootDirectory);


            foreach (var pattern in xmlHostFile.FilePattern)
                foreach (var file in Directory.EnumerateFiles(hostRootDirectory, pattern))
                {
                    var fileName = Path.GetFileName(file);
                    var destFile = Path.Combine(imageRootDirectory, fileName);

                    // Files already in the image are left as they are.
                    if (!File.Exists(destFile))
                        File.Copy(file, destFile, true);
                }
        }
    }

    private static void ProcessHostDirectories(string imageRoot, xmlHostDirectory[] xmlHostDirectories)
    {
        if (xmlHostDirectories == null) return;

        foreach (var xmlHostDirectory in xmlHostDirectories)
        {
            var hostRootDirectory = "";
            // The literal "$CURRENT$" copies the application's own base folder.
            // DirectoryPattern[0] is then used as the name of the target subfolder, not as a
            // pattern.
            var isCurrentAssemblyPath = xmlHostDirectory.Root.Equals("$CURRENT$");

            if (isCurrentAssemblyPath)
                hostRootDirectory = AppDomain.CurrentDomain.BaseDirectory;
            else
                hostRootDirectory = Path.Combine(xmlHostDirectory.Root, xmlHostDirectory.Directory);

            var imageRootDirectory = Path.Combine(imageRoot, "..", xmlHostDirectory.Directory);

            if (!Directory.Exists(imageRootDirectory))
            {
                LogClass.WriteToLog("Create directory: " + imageRootDirectory);
                Directory.CreateDirectory(imageRootDirectory);
            }


            if (isCurrentAssemblyPath)

                try
                {
                    PEHelper.CopyFolder(hostRootDirectory,
                        Path.Combine(imageRootDirectory, xmlHostDirectory.DirectoryPattern[0]));
                }
                catch (Exception ex)
                {
                    LogClass.LogException(ex);
                }
            else
                foreach (var pattern in xmlHostDirectory.DirectoryPattern)
                    foreach (var directory in Directory.EnumerateDirectories(hostRootDirectory, pattern))
                        try
                        {
                            var directoryInfo = new DirectoryInfo(directory);
                            var directoryName = directoryInfo.Name;

                            var destDirectory = Path.Combine(imageRootDirectory, directoryName);
                            // A subfolder already present in the image is not copied again. Errors
                            // are logged per folder, and the loop continues.
                            if (!Directory.Exists(destDirectory))
                                PEHelper.CopyFolder(directory, destDirectory);
                        }
                        catch (Exception ex)
                        {
                            LogClass.LogException(ex);
                        }
        }
    }

    private static void ProcessShortCuts(string imageRoot, xmlShellLink[] xmlShellLink)
    {
        // The array must not be null, and both callers check that before calling.
        foreach (var xmlShortcut in xmlShellLink)
        {
            // Unlike the other steps, link names are joined directly to imageRoot without "..".
            var linkName = Path.Combine(imageRoot, xmlShortcut.Name);
            var fi = new FileInfo(linkName);
            if (!Directory.Exists(fi.DirectoryName))
            {
                LogClass.WriteToLog("Create directory: " + fi.DirectoryName);
                Directory.CreateDirectory(fi.DirectoryName);
            }

            var shortcut = new ShellLink
            {
                Arguments = xmlShortcut.Args,
                Description = "",
                IconIndex = xmlShortcut.IconIndex,
                IconPath = xmlShortcut.IconFile,
                TargetPath = xmlShortcut.TargetPath,
                WorkingDirectory = xmlShortcut.WorkingDirectory
            };

            shortcut.Save(linkName);
        }
    }


    public static bool CreatePEDesktop(string peSource)
    {
        try
        {
            // Paths are joined directly under peSource, so peSource is the folder that holds
            // System32. Existing folders are left untouched.
            if (!Directory.Exists(Path.Combine(peSource, @"System32\config\systemprofile\Desktop")))
            {
                LogClass.WriteToLog("Create directory: " + Path.Combine(peSource,
                    @"System32\config\systemprofile\Desktop"));
                Directory.CreateDirectory(Path.Combine(peSource, @"System32\config\systemprofile\Desktop"));
            }

            return true;
        }
        catch (Exception ex)
        {
            LogClass.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Receives a progress percentage and a text; the calls shown ignore the returned int.
    /// </summary>
    public delegate int SCallback(int progress, string data);
}

// Stand-in for the maker's MelsaRa.Shared.Lib (not available): path and file helpers that accept Windows paths.
using System;
using System.IO;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.FileEx
{
    public static class FileOps
    {
        private const string MaxPathPrefix = @"\\?\";
        private const string MaxPathUncPrefix = @"\\?\UNC\";

        private static bool IsSeparator(char c) => c == '\\' || c == '/';

        private static char SeparatorOf(string path)
            => path.Contains('\\') ? '\\' : path.Contains('/') ? '/' : Path.DirectorySeparatorChar;

        public static string AddMissingDirectorySeparator(this string path)
        {
            if (string.IsNullOrEmpty(path) || IsSeparator(path[^1]))
                return path;
            return path + SeparatorOf(path);
        }

        /// <summary>Removes a trailing separator, but keeps that of a drive root ("C:\") or of "/".</summary>
        public static string RemoveLastDirectorySeparator(this string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length == 1 || !IsSeparator(path[^1]))
                return path;
            if (path.Length == 3 && path[1] == ':')
                return path;
            return path.TrimEnd('\\', '/');
        }

        public static string PathCombine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
                return path2 ?? string.Empty;
            if (string.IsNullOrEmpty(path2))
                return path1;
            return AddMissingDirectorySeparator(path1) + path2.TrimStart('\\', '/');
        }

        /// <summary>The folder part of a path, or null for a root.</summary>
        public static string GetDirectoryName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string trimmed = RemoveLastDirectorySeparator(path);
            int index = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            if (index < 0 || index == trimmed.Length - 1)
                return null;
            string folder = trimmed.Substring(0, index);
            if (folder.Length == 2 && folder[1] == ':' || folder.Length == 0)
                folder += trimmed[index];
            return folder;
        }

        /// <summary>The parent folder with a trailing separator ("C:\a\b" gives "C:\a\").</summary>
        public static string GetParent(string path)
        {
            string folder = GetDirectoryName(path);
            return folder == null ? null : AddMissingDirectorySeparator(folder);
        }

        /// <summary>The last element of a path ("C:\a\b\" gives "b"); empty for a root.</summary>
        public static string RemoveParent(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string trimmed = RemoveLastDirectorySeparator(path);
            if (trimmed.Length <= 3 && trimmed.Length >= 2 && trimmed[1] == ':')
                return string.Empty;
            int index = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return index < 0 ? trimmed : trimmed.Substring(index + 1);
        }

        /// <summary>"C:\Data" gives "C\Data", so that an absolute path can stand below another folder.</summary>
        public static string RemoveColonFromPath(string path) => path?.Replace(":", string.Empty);

        public static string PrependMaxPathPrefix(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith(MaxPathPrefix, StringComparison.Ordinal) || !OperatingSystem.IsWindows())
                return path;
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return MaxPathUncPrefix + path.Substring(2);
            return path.Length >= 2 && path[1] == ':' ? MaxPathPrefix + path : path;
        }

        public static string RemoveMaxPathPrefix(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            if (path.StartsWith(MaxPathUncPrefix, StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(MaxPathUncPrefix.Length);
            return path.StartsWith(MaxPathPrefix, StringComparison.Ordinal) ? path.Substring(MaxPathPrefix.Length) : path;
        }

        public static bool Exists(string path)
            => !string.IsNullOrEmpty(path) && File.Exists(PrependMaxPathPrefix(path));

        public static bool DirectoryExists(string path)
            => !string.IsNullOrEmpty(path) && Directory.Exists(PrependMaxPathPrefix(path));

        public static bool CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(PrependMaxPathPrefix(path));
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Folder could not be created: " + path, ex);
                return false;
            }
        }

        /// <summary>Deletes a file, read-only or not; true when it is gone afterwards.</summary>
        public static bool Delete(string path)
        {
            try
            {
                string full = PrependMaxPathPrefix(path);
                if (File.Exists(full))
                {
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                }
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("File could not be deleted: " + path, ex);
                return false;
            }
        }

        public static bool Move(string source, string target)
        {
            try
            {
                File.Move(PrependMaxPathPrefix(source), PrependMaxPathPrefix(target));
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"File could not be moved from {source} to {target}", ex);
                return false;
            }
        }

        /// <summary>Deletes the folder if it holds nothing; true when it was deleted.</summary>
        public static bool DeleteEmptyFolder(string path)
        {
            try
            {
                string full = PrependMaxPathPrefix(path);
                if (!Directory.Exists(full) || Directory.EnumerateFileSystemEntries(full).Any())
                    return false;
                Directory.Delete(full);
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("Empty folder could not be deleted: " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>A UNC path ("\\server\share").</summary>
        public static bool IsNetworkPath(string path)
        {
            string plain = RemoveMaxPathPrefix(path);
            return !string.IsNullOrEmpty(plain) && (plain.StartsWith(@"\\", StringComparison.Ordinal) || plain.StartsWith("//", StringComparison.Ordinal));
        }

        /// <summary>A path on a drive letter that is mapped to a network share.</summary>
        public static bool IsNetworkDrive(string path)
        {
            string plain = RemoveMaxPathPrefix(path);
            if (string.IsNullOrEmpty(plain) || plain.Length < 2 || plain[1] != ':')
                return false;
            try
            {
                return new DriveInfo(plain.Substring(0, 1)).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// A user folder that is a backup default: a special folder, or one of the libraries.
    /// </summary>
    public class LibraryFolder
    {
        /// <summary>Which library a folder belongs to.</summary>
        public enum LibraryFolderType
        {
            Documents,
            Pictures,
            Videos,
            Music
        }

        /// <summary>The paths the folder stands for; <c>null</c> where they could not be found.</summary>
        public List<string> Folders
        {
            get;
            private set;
        }

        /// <summary>The knownfolder id of the library; <see cref="Guid.Empty"/> for a special folder given by name.</summary>
        public Guid ID
        {
            get;
            set;
        }

        /// <summary>Which library the folder belongs to.</summary>
        public LibraryFolderType FolderType
        {
            get;
            set;
        }

        /// <summary>The filter-variable form of the folder (<c>%USERPROFILE%\Desktop</c>); empty for a library.</summary>
        public string SpecialFolder { get; set; } = string.Empty;

        /// <summary>The name the menu shows.</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>Whether the backup also reaches into the folder's subfolders.</summary>
        public bool IncludeSubfolders { get; set; }

        /// <param name="id">The knownfolder id of the library; <see cref="Guid.Empty"/> for a special folder given by name.</param>
        /// <param name="libraryFolderType">Which library the folder organizes.</param>
        /// <param name="includeSubfolders">Whether the backup reaches into the folder's subfolders.</param>
        public LibraryFolder(Guid id, LibraryFolderType libraryFolderType, bool includeSubfolders)
        {
            ID = id;
            FolderType = libraryFolderType;
            IncludeSubfolders = includeSubfolders;
            if (ID != Guid.Empty)
            {
                // If the library cannot be resolved, Folders stays null, and callers must check
                // for that.
                Folders = GetLibraryFolders(ID);
            }
        }

        /// <param name="specialFolder">The folder, given as filter variable or a path; empty for nothing at all.</param>
        /// <param name="libraryFolderType">Which library the folder organizes.</param>
        /// <param name="includeSubfolders">Whether the backup reaches into the folder's subfolders.</param>
        public LibraryFolder(string specialFolder, LibraryFolderType libraryFolderType, bool includeSubfolders)
        {
            SpecialFolder = specialFolder;
            FolderType = libraryFolderType;
            IncludeSubfolders = includeSubfolders;
            if (!string.IsNullOrEmpty(SpecialFolder))
            {
                // A special folder is expanded once, here, so later changes to the environment are
                // not picked up.
                Folders = new List<string> { Environment.ExpandEnvironmentVariables(SpecialFolder) };
            }
        }

        /// <summary>
        /// Where the library's folders reside, read from the library's own xml. A library is
        /// itself a knownfolder; what it spans is written in it as simple locations.
        /// </summary>
        static List<string> GetLibraryFolders(Guid guid)
        {
            try
            {
                IntPtr p = IntPtr.Zero;
                // The result of SHGetKnownFolderPath is not checked; a failure leaves p as zero,
                // which gives a null text and a null return.
                NativeMethods.SHGetKnownFolderPath(guid, 0U, IntPtr.Zero, out p);
                string text = Marshal.PtrToStringUni(p);
                // The string from SHGetKnownFolderPath is allocated by COM and must be freed here
                // after being copied.
                Marshal.FreeCoTaskMem(p);
                if (text == null)
                {
                    return null;
                }
                List<string> list = new List<string>();
                // The known-folder path of a library is the path of its .library-ms xml file,
                // which is read directly.
                using (XmlReader xmlReader = XmlReader.Create(text))
                {
                    while (xmlReader.ReadToFollowing("simpleLocation"))
                    {
                        // Each simpleLocation is expected to hold a url element; the url's text is
                        // the folder path or a knownfolder reference.
                        xmlReader.ReadToFollowing("url");
                        list.Add(xmlReader.ReadElementContentAsString());
                    }
                }
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Contains("knownfolder"))
                    {
                        // A reference like "knownfolder:{GUID}" has its prefix and braces stripped
                        // so the bare GUID can be parsed and resolved to a path.
                        list[i] = list[i].Replace("knownfolder:{", "");
                        list[i] = list[i].Replace("}", "");
                        NativeMethods.SHGetKnownFolderPath(new Guid(list[i]), 0U, IntPtr.Zero, out p);
                        // A reference that cannot be resolved becomes an empty string instead of
                        // null, so the list never holds null entries.
                        list[i] = (Marshal.PtrToStringUni(p) ?? string.Empty);
                        Marshal.FreeCoTaskMem(p);
                    }
                }
                return list;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Provides <see cref="LibraryFolder"/> instances with information about default folders to be backed up.
    /// </summary>
    public static class DefaultBackupFolders
    {
        static CloudFolderCollection _cloudFolders;
        
        /// <summary>
        /// All library folders.
        /// </summary>
        /// <returns>A library folder list.</returns>
        public static List<LibraryFolder> GetLibraryFolders()
        {
            return LibraryFolders;
        }
        
        /// <summary>
        /// Determines whether a certain path is considered a library folder.
        /// </summary>
        /// <param name="path">The path to be checked.</param>
        /// <returns>A boolean which determines whether a folder is a library folder.</returns>
        public static bool IsLibraryFolder(string path)
        {
            foreach (LibraryFolder current in LibraryFolders)
            {
                if (current.Folders != null)
                {
                    foreach (string text in current.Folders)
                    {
                        // The comparison is exact apart from case, so a trailing separator or a
                        // subfolder path does not count as a match.
                        if (string.Compare(path, text, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the path is in the user profile.
        /// </summary>
        /// <param name="path">The path to be checked.</param>
        /// <returns>true if in user profile, otherwise false.</returns>
        public static bool IsPathInUserProfile(string path)
        {
            var parent = FileOps.GetParent(path);
            parent = FileOps.RemoveLastDirectorySeparator(parent);
            string userProfile = "%USERPROFILE%";
            userProfile = Environment.ExpandEnvironmentVariables(userProfile);
            // This matches the profile root and its direct children only; deeper paths return
            // false.
            if (0 == string.Compare(path, userProfile, StringComparison.InvariantCultureIgnoreCase) || 0 == string.Compare(parent, userProfile, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        static CloudFolderCollection CloudFolders
        {
            // The cloud folder collection is created on first use and then cached; there is no
            // locking, so concurrent first calls may each create one.
            get { return _cloudFolders ??= new CloudFolderCollection(); }
        }

        /// <summary>
        /// Whether a path is a OneDrive folder — something to exclude from the backup, which would
        /// otherwise try to back up the entire cloud store and possibly download it.
        /// </summary>
        public static bool IsOneDriveFolder(string path)
        {
            return !string.IsNullOrEmpty(path) && CloudFolders.ExcludedFileObjects.Exists(path);
        }

        /// <summary>
        /// Checks whether a folder is the user's own profile folder.
        /// </summary>
        /// <param name="path">The folder to be checked.</param>
        /// <returns>Whether <paramref name="path"/> is <c>%UserProfile%</c> itself.</returns>
        public static bool IsUserProfileRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string userProfile = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
            return string.Compare(FileOps.RemoveLastDirectorySeparator(path), FileOps.RemoveLastDirectorySeparator(userProfile), StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Gets the display name of a certain path.
        /// </summary>
        /// <param name="path">The path to be converted.</param>
        /// <returns>The converted path as string.</returns>
        public static string GetDisplayName(string path)
        {
            if (IsLibraryFolder(path))
            {
                // The parent's trailing separator is removed so the label reads "Pictures
                // (D:\Data)" rather than ending in a backslash.
                string parent = FileOps.RemoveLastDirectorySeparator(FileOps.GetParent(path));
                string name = FileOps.RemoveParent(path);
                if (IsPathInUserProfile(path))
                {
                    // Folders directly in the profile show their bare name; others also show their
                    // parent folder to tell them apart.
                    return name;
                }
                return string.Format("{0} ({1})", name, parent);
            }
            else
            {
                return path;
            }
        }
        
        /// <summary>
        /// These folders are resolved once, when the class is first used; libraries added or moved
        /// later are not noticed until the process restarts.
        /// </summary>
        static readonly List<LibraryFolder> LibraryFolders = new()
        {
            new LibraryFolder("%USERPROFILE%\\Desktop", LibraryFolder.LibraryFolderType.Documents, true),
            new LibraryFolder(new Guid("7B0DB17D-9CD2-4A93-9733-46CC89022E7C"), LibraryFolder.LibraryFolderType.Documents, true),
            new LibraryFolder(new Guid("A990AE9F-A03B-4E80-94BC-9912D7504104"), LibraryFolder.LibraryFolderType.Pictures, true),
            new LibraryFolder(new Guid("491E922F-5643-4AF4-A7EB-4E7A138D8174"), LibraryFolder.LibraryFolderType.Videos, true),
            new LibraryFolder(new Guid("2112AB0A-C86A-4FFE-A368-0DE96E47012E"), LibraryFolder.LibraryFolderType.Music, true)
        };
    }
}

/*
 * Wraps the WPF shell dialogs from Microsoft.Win32 for picking a folder, opening one or several
 * files and choosing a save target. Each method returns the chosen path or paths, or null when the
 * user cancels. The backup-opening methods start in the user's remembered search path, falling
 * back to Documents, and write the chosen file's folder back into the user settings so the next
 * dialog opens there. Filter strings are built as description and pattern pairs joined by '|',
 * with patterns normalized by AddAsteriskIfNeeded and an all-files pair always appended last.
 * Folder browsing and save-target selection retry from Documents after a Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.Shared.UI.Support
{
    using Logging = MelsaRa.Shared.Lib.Base.Logging;
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    public static class FileDialogs
    {
        // Browses a folder
        public static string BrowseForFolder(string initialPath = null)
        {
            // In fortress mode the shell dialog is never created, and SimpleFolderPickerDialog
            // gets the raw initialPath.
            if (SharedConfig.IsFortressMode)
            {
                return SimpleFolderPickerDialog.Show(initialPath);
            }

            Microsoft.Win32.OpenFolderDialog lDlg = new Microsoft.Win32.OpenFolderDialog();
            lDlg.Title = Resources.BrowseForFolder_Title;
            lDlg.InitialDirectory = initialPath;

            try
            {
                // ShowDialog returns a nullable bool, so only an explicit true counts as a
                // selection; false and null both give the caller null.
                if (lDlg.ShowDialog() == true)
                {
                    return lDlg.FolderName;
                }
                return null;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A Win32Exception is taken to mean the start folder could not be reached, so the
                // same dialog instance, title unchanged, is shown again from Documents.
                Logging.Internals.Log?.Warning($"BrowseForFolder: Network path not accessible: {ex.Message}");
                lDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                try
                {
                    if (lDlg.ShowDialog() == true)
                    {
                        return lDlg.FolderName;
                    }
                    return null;
                }
                catch (Exception retryEx)
                {
                    Logging.Internals.Log?.Error($"BrowseForFolder: Retry with fallback directory also failed: {retryEx.Message}");
                    // If the retry also throws, the fallback picker still gets the original
                    // initialPath rather than Documents.
                    return SimpleFolderPickerDialog.Show(initialPath);
                }
            }
            catch (Exception ex)
            {
                // Any other exception skips the Documents retry and goes straight to the fallback
                // picker.
                Logging.Internals.Log?.Error($"BrowseForFolder: shell folder dialog failed, using fallback picker: {ex.Message}");
                return SimpleFolderPickerDialog.Show(initialPath);
            }
        }

        // Browses for files
        public static List<string> BrowseForFiles(string initialPath = null)
        {
            Microsoft.Win32.OpenFileDialog lDlg = new Microsoft.Win32.OpenFileDialog();
            lDlg.Title = Resources.BrowseForFile_Title;
            lDlg.InitialDirectory = initialPath;
            // Several files can be chosen, and the result is always a list, possibly of one
            // entry.
            lDlg.Multiselect = true;

            try
            {
                if (lDlg.ShowDialog() == true)
                {
                    // Copies FileNames into a new list; a cancel or an exception yields null,
                    // never an empty list.
                    return lDlg.FileNames.ToList();
                }
                return null;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"BrowseForFiles: shell file dialog failed: {ex.Message}");
                return null;
            }
        }

        // Browses for file
        public static string BrowseForFile(string initialPath = null)
        {
            Microsoft.Win32.OpenFileDialog lDlg = new Microsoft.Win32.OpenFileDialog();
            lDlg.Title = Resources.BrowseForFile_Title;
            lDlg.InitialDirectory = initialPath;
            lDlg.Multiselect = false;

            // Unlike the folder and multi-file browsers, an exception from ShowDialog here is not
            // caught and reaches the caller.
            if (lDlg.ShowDialog() == true)
            {
                return lDlg.FileName;
            }
            return null;
        }

        // Opens dialog to select Backupfile
        public static string BrowseForBackupFile(string title, bool allowImages, bool allowBackups, bool allowVirtual)
        {
            // Starting from an empty string means an unset setting fails the Directory.Exists
            // check below and lands in Documents, just like a saved folder that no longer exists.
            string lRecentSearchPath = string.Empty;
            if (!string.IsNullOrEmpty(SharedConfig.UserSettings.RecentSearchPath))
            {
                // Restore recent searchpath
                lRecentSearchPath = SharedConfig.UserSettings.RecentSearchPath;
            }
            if (!Directory.Exists(lRecentSearchPath))
            {
                // Set to Documents
                lRecentSearchPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            Microsoft.Win32.OpenFileDialog lDlg = new Microsoft.Win32.OpenFileDialog();
            lDlg.InitialDirectory = lRecentSearchPath;
            lDlg.Title = title;
            lDlg.Filter = BuildOpenFileDialogFilter(allowImages, allowBackups, allowVirtual);

            if (lDlg.ShowDialog() == true)
            {
                // The remembered path changes only on a confirmed selection; choosing
                // C:\Backups\disk.omg stores C:\Backups, and the ?? keeps the start folder if
                // GetDirectoryName yields null.
                SharedConfig.UserSettings.RecentSearchPath = Path.GetDirectoryName(lDlg.FileName) ?? lRecentSearchPath;
                return lDlg.FileName;
            }
            return null;
        }

        // Opens dialog to select multiple Backupfiles
        public static List<string> BrowseForBackupFiles(string title, bool allowImages, bool allowBackups, bool allowVirtual)
        {
            string lRecentSearchPath = string.Empty;
            if (!string.IsNullOrEmpty(SharedConfig.UserSettings.RecentSearchPath))
            {
                // Restore recent searchpath
                lRecentSearchPath = SharedConfig.UserSettings.RecentSearchPath;
            }
            if (!Directory.Exists(lRecentSearchPath))
            {
                // Set to Documents
                lRecentSearchPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            Microsoft.Win32.OpenFileDialog lDlg = new Microsoft.Win32.OpenFileDialog();
            lDlg.InitialDirectory = lRecentSearchPath;
            lDlg.Title = title;
            lDlg.Filter = BuildOpenFileDialogFilter(allowImages, allowBackups, allowVirtual);
            lDlg.Multiselect = true;

            if (lDlg.ShowDialog() == true)
            {
                // With several files selected, FileName is the first of them, so only that file's
                // folder is remembered.
                SharedConfig.UserSettings.RecentSearchPath = Path.GetDirectoryName(lDlg.FileName) ?? lRecentSearchPath;
                return lDlg.FileNames.ToList();
            }
            return null;
        }

        // Add an asterisk if necessary
        private static string AddAsteriskIfNeeded(string extension)
        {
            // Turns a bare or dotted extension into a wildcard pattern: "omg" and ".omg" both
            // become "*.omg", while "*.omg" is returned unchanged. A null extension throws from
            // StartsWith.
            if (!extension.StartsWith("*."))
            {
                if (extension.StartsWith("."))
                {
                    return $"*{extension}";
                }
                return $"*.{extension}";
            }
            return extension;
        }

        // Builds a filter string for dialogs
        private static string BuildOpenFileDialogFilter(bool allowImages, bool allowBackups, bool allowVirtual)
        {
            const string lSeparator = ";";
            List<string> lFilters = new List<string>();

            // At most one of the three image/backup entries is added, and with both flags set a
            // single entry matches both extensions. For example, all three flags true gives four
            // pairs: the image-and-backup text with *.omg;*.obk, VHD with *.vhd;*.avhd, VHDX with
            // *.vhdx;*.avhdx, then all files.
            if (allowImages && allowBackups)
            {
                // Images and backups
                lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_ImageAndBackup_Filter + "|" + string.Join(lSeparator, AddAsteriskIfNeeded(".omg"), AddAsteriskIfNeeded(".obk")
                ));
            }
            else if (allowImages)
            {
                // Recovery Images
                lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_Image_Filter + "|" + AddAsteriskIfNeeded(".omg"));
            }
            else if (allowBackups)
            {
                // Backups
                lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_Backup_Filter + "|" + AddAsteriskIfNeeded(".obk"));
            }

            if (allowVirtual)
            {
                // VHD
                lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_VHD_Filter + "|" + string.Join(lSeparator, AddAsteriskIfNeeded(".vhd"), AddAsteriskIfNeeded(".avhd")));
                // VHDX
                lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_VHDX_Filter + "|" + string.Join(lSeparator, AddAsteriskIfNeeded(".vhdx"), AddAsteriskIfNeeded(".avhdx")));
            }
            // All files
            lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_AllFiles_Filter + "|" + AddAsteriskIfNeeded(Resources.SelectTargetFolder_SaveFileDialog_AllFiles_Filter_Extension));

            // Each entry already holds a '|' between description and pattern, so joining with '|'
            // yields the flat description|pattern|description|pattern form the dialog Filter
            // expects; with every flag false only the all-files pair remains.
            return string.Join("|", lFilters);
        }

        // Builds filter for save dialog
        public static string BuildFileDialogFilter(bool isImage, DiskImageEAL.ImageFormat? imageFormat, string extension)
        {
            List<string> lFilters = new List<string>();
            // The caller's extension is normalized once and becomes the single pattern of
            // whichever format entry is chosen.
            extension = AddAsteriskIfNeeded(extension);

            if (isImage)
            {
                // For an image, a null imageFormat or a format without a case adds no entry,
                // leaving only the all-files pair.
                switch (imageFormat)
                {
                    case DiskImageEAL.ImageFormat.OODiskImage:
                        lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_Image_Filter + "|" + extension);
                        break;
                    case DiskImageEAL.ImageFormat.VHDImage:
                        lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_VHD_Filter + "|" + extension);
                        break;
                    case DiskImageEAL.ImageFormat.VHDXImage:
                        lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_VHDX_Filter + "|" + extension);
                        break;
                }
            }
            else
            {
                // Any non-image target is offered under the backup description with the given
                // extension.
                lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_Backup_Filter + "|" + extension);
            }

            // All files
            lFilters.Add(Resources.SelectTargetFolder_SaveFileDialog_AllFiles_Filter + "|" + AddAsteriskIfNeeded(Resources.SelectTargetFolder_SaveFileDialog_AllFiles_Filter_Extension));

            return string.Join("|", lFilters);
        }

        // Opens dialog to select Backupfile
        public static string BrowseForBackupFileToSave(string initialPath, string filter)
        {
            Microsoft.Win32.SaveFileDialog lDlg = new Microsoft.Win32.SaveFileDialog();
            // initialPath is split so the dialog opens in its folder with its file name prefilled;
            // D:\Backups\disk.obk opens D:\Backups with disk.obk.
            lDlg.InitialDirectory = Path.GetDirectoryName(initialPath);
            lDlg.FileName = Path.GetFileName(initialPath);
            lDlg.Title = Resources.BackupDrives_SaveFile_Title;
            lDlg.OverwritePrompt = true;
            lDlg.CreatePrompt = false;
            // Existence checks are off, so a name that does not exist yet is accepted;
            // OverwritePrompt still asks before an existing file is replaced.
            lDlg.CheckPathExists = false;
            lDlg.CheckFileExists = false;
            lDlg.AddToRecent = false;
            lDlg.Filter = filter;

            // Only Win32Exception is caught here, so any other exception from ShowDialog reaches
            // the caller.
            try
            {
                if (lDlg.ShowDialog() == true)
                {
                    return lDlg.FileName;
                }
                return null;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // The retry reuses the same dialog, so the prefilled file name, title and filter
                // stay and only the start folder becomes Documents.
                Logging.Internals.Log?.Warning($"BrowseForBackupFileToSave: Network path not accessible: {ex.Message}");
                // Retry with local fallback directory
                lDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                try
                {
                    if (lDlg.ShowDialog() == true)
                    {
                        return lDlg.FileName;
                    }
                }
                catch (System.ComponentModel.Win32Exception retryEx)
                {
                    Logging.Internals.Log?.Error($"BrowseForBackupFileToSave: Retry with fallback directory also failed: {retryEx.Message}");
                }
                // Both a cancelled retry and a retry failing with another Win32Exception end here
                // with null.
                return null;
            }
        }
    }
}

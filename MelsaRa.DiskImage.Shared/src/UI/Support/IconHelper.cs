using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.DiskImage.Shared
{
    /// <summary>
    /// Reads the shell's icon of a file, folder or drive (SHGetFileInfo) as a WPF image.
    /// </summary>
    public static class IconReader
    {
        public enum IconSize { Large, Small }

        private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_SMALLICON = 0x1, SHGFI_LINKOVERLAY = 0x8000, SHGFI_USEFILEATTRIBUTES = 0x10;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Icon of the path; with fileAttributes set the path need not exist (type icon). Null when
        /// the shell gives none.
        /// </summary>
        public static ImageSource GetIcon(string path, IconSize size, bool linkOverlay, uint? fileAttributes = null)
        {
            uint flags = SHGFI_ICON | (size == IconSize.Small ? SHGFI_SMALLICON : SHGFI_LARGEICON) | (linkOverlay ? SHGFI_LINKOVERLAY : 0);
            if (fileAttributes != null)
                flags |= SHGFI_USEFILEATTRIBUTES;
            var info = new SHFILEINFO();
            try
            {
                SHGetFileInfo(path, fileAttributes ?? 0, ref info, (uint)Marshal.SizeOf(info), flags);
                if (info.hIcon == IntPtr.Zero)
                    return null;
                BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"IconReader: no shell icon for {path}: {ex.Message}");
                return null;
            }
            finally
            {
                if (info.hIcon != IntPtr.Zero)
                    DestroyIcon(info.hIcon);
            }
        }
    }

    /// <summary>
    /// Icons for the file and partition lists, cached per kind.
    /// </summary>
    public static class IconHelper
    {
        private static ImageSource _driveIcon, _folderIcon, _fileIcon;

        /// <summary>The folder's own icon (drive roots and special folders differ); the default folder icon when it has none.</summary>
        public static ImageSource FindIconForFolder(string path, IconReader.IconSize size, bool linkOverlay)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                return IconReader.GetIcon(path, size, linkOverlay) ?? GetDefaultFolderIcon();
            return GetDefaultFolderIcon();
        }

        public static ImageSource GetDefaultDriveIcon()
            => _driveIcon ??= IconReader.GetIcon(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", IconReader.IconSize.Small, false);

        public static ImageSource GetDefaultFolderIcon()
            => _folderIcon ??= IconReader.GetIcon("folder", IconReader.IconSize.Small, false, IconReader.FILE_ATTRIBUTE_DIRECTORY);

        public static ImageSource GetDefaultFileIcon()
            => _fileIcon ??= IconReader.GetIcon("file", IconReader.IconSize.Small, false, IconReader.FILE_ATTRIBUTE_NORMAL);
    }
}

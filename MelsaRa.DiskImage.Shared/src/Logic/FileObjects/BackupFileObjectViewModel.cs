/*
 * Wraps one BackupFileObject for display and forwards its flags, names, times and sizes through
 * getters that never fail when it is null. With no wrapped object, flags read false, strings read
 * empty and numbers read null or 0. Selection is a tri-state value, and the special parent-folder
 * entry is always null and cannot be selected. The icon is chosen once, on first read, from the
 * object's kind.
 */
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.IO;
using System.Windows.Media;

namespace MelsaRa.DiskImage.Shared.Logic.FileObjects
{
    public class BackupFileObjectViewModel : ObservableObject
    {
        #region Fields

        ImageSource _IconPath;
        bool _IconPathWasChecked;

        #endregion

        #region Properties

        public BackupFileObject BackupFileObject { get; set; }

        /// <summary>
        /// True for the special parent entry and for anything that is not a file, including
        /// folders, volumes and a missing object.
        /// </summary>
        public bool IsFileLengthHidden { get { return IsSpecialParentFolder || !IsFile; } }

        public bool IsSpecialParentFolder { get { if (BackupFileObject == null) return false; return BackupFileObject.IsSpecialParentFolder; } }

        public bool IsRoot { get { if (BackupFileObject == null) return false; return BackupFileObject.IsRoot; } }

        public bool IsFolder { get { if (BackupFileObject == null) return false; return BackupFileObject.IsFolder; } }

        public bool IsVolume { get { if (BackupFileObject == null) return false; return BackupFileObject.IsVolume; } }

        public bool IsFile { get { if (BackupFileObject == null) return false; return BackupFileObject.IsFile; } }

        /// <summary>
        /// Tri-state selection: null means the row cannot be selected. Writes go through to the
        /// wrapped object.
        /// </summary>
        public bool? IsSelected
        {
            get
            {
                if (IsSpecialParentFolder) return null;
                if (BackupFileObject == null) return null;
                return BackupFileObject.IsSelected;
            }
            set
            {
                if (IsSpecialParentFolder) return;
                if (IsSelected != value && BackupFileObject != null)
                {
                    // The wrapped object stores a plain bool, so assigning null stores false.
                    BackupFileObject.IsSelected = (value != null && value.Value);
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        public string Name { get { if (BackupFileObject == null) return String.Empty; return BackupFileObject.Name ?? String.Empty; } }

        public string Path { get { if (BackupFileObject == null) return String.Empty; return BackupFileObject.Path ?? String.Empty; } }

        public string FullPath { get { if (BackupFileObject == null) return String.Empty; return BackupFileObject.FullPath ?? String.Empty; } }

        /// <summary>
        /// Prefixes put every non-file before every file under an ordinal sort, whatever the names:
        /// "0Zeta" (folder) sorts before "1alpha.txt" (file).
        /// </summary>
        public string NameForSorting
        {
            get
            {
                if (!IsFile)
                    return "0" + Name;
                return "1" + Name;
            }
        }

        public DateTime? CreationTime
        {
            get
            {
                DateTime? value;
                if ((BackupFileObject != null && BackupFileObject.IsRoot)
                    || (BackupFileObject != null && BackupFileObject.IsVolume))
                {
                    // A root or volume reports the newest creation time among its children rather
                    // than a time of its own.
                    value = BackupFileObject?.ChildrenMaxCreationTime;
                }
                else
                {
                    value = BackupFileObject?.CreationTime;
                }

                // Value could be 1/1/0001 12:00 AM if time zone is dateline.
                if (value == DateTime.MinValue)
                {
                    value = null;
                }

                return value;
            }
        }

        public long? ChildrenCount
        {
            get
            {
                if (BackupFileObject == null || !BackupFileObject.IsFolder)
                    return null;

                return BackupFileObject.ChildrenCount;
            }
        }

        /// <summary>
        /// For a folder this is the total length of the files under it. For a file it is the file's
        /// own length, and it is null when there is no wrapped object.
        /// </summary>
        public long? ChildrenLength
        {
            get
            {
                if (BackupFileObject == null || !BackupFileObject.IsFolder)
                    return BackupFileObject?.Length;
                return BackupFileObject.ChildrenFilesLength;
            }
        }

        public long Length
        {
            get
            {
                if (BackupFileObject == null)
                    return 0;
                return BackupFileObject.Length;
            }
        }

        /// <summary>
        /// Computed lazily on first read. Replacing BackupFileObject afterwards does not refresh
        /// it.
        /// </summary>
        public ImageSource IconPath
        {
            get
            {
                if (!_IconPathWasChecked)
                {
                    if (IsVolume)
                        _IconPath = IconHelper.GetDefaultDriveIcon();
                    else if (IsFolder)
                        _IconPath = IconHelper.GetDefaultFolderIcon();
                    else if (IsFile)
                        _IconPath = IconHelper.GetDefaultFileIcon();

                    // A separate flag is used instead of a null check because an object that is
                    // not a volume, folder or file leaves the icon null. Without the flag, those
                    // objects would be rechecked on every read.
                    _IconPathWasChecked = true;
                }
                return _IconPath;
            }
        }

        #endregion

    }
}

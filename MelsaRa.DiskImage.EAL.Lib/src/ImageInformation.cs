/*
 * Reads an image file's header: metadata text, parent image lists, excluded entries, disk count
 * and drives, and opens the file tree of a volume. For an engine image, the constructor asks the
 * engine for an information handle under EALLock, and the readers use that handle. A file that
 * VirtualDiskHandler recognises as a virtual disk gets no handle; handle-based readers then return
 * empty or default values. The handle is freed once, by Dispose or the finalizer. ImageVolume and
 * ImageRegion wrap either an engine handle or VHD data, and they answer from the data when it is
 * present.
 */
using System.Security;
using System.Text;
using MelsaRa.DiskImage.EAL.Lib.Support;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// Header of an image file. A VHD/VHDX file is read without the engine, so it has no handle.
    /// </summary>
    public class ImageInformation : BaseInformation, IDisposable
    {
        /// <summary>
        /// Zero for a virtual disk, when the engine gave no handle, or after release.
        /// </summary>
        internal IntPtr imageInformation = IntPtr.Zero;
        /// <summary>
        /// Keeps Dispose and the finalizer from freeing the handle twice.
        /// </summary>
        private bool _released;

        /// <summary>
        /// Private so callers go through Create, which can return null.
        /// </summary>
        private ImageInformation(string filename)
        {
            Filename = filename;
            if (!IsVirtualDisk)
            {
                // Taken under EALLock, as are the free and file-tree calls in this class.
                lock (EALLock) { imageInformation = DiskImageEAL.GetImageInformation(DiskImageEAL.imageInterface, filename); }
            }
        }

        public static ImageInformation Create(string filename)
        {
            var information = new ImageInformation(filename);
            // Null when the file is not a virtual disk and the engine returned no handle; the
            // half-built object is then dropped to its finalizer.
            return information.IsVirtualDisk || information.imageInformation != IntPtr.Zero ? information : null;
        }

        /// <summary>
        /// Runs DetectFormat again on every access. The constructor, GetDiskCount and
        /// GetVolumeFileSystem each rely on it.
        /// </summary>
        public bool IsVirtualDisk => VirtualDiskHandler.DetectFormat(Filename) != DiskImageEAL.ImageFormat.UndefinedImage;

        ~ImageInformation()
        {
            Release();
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Safe to reach from both Dispose and the finalizer; only the first call frees.
        /// </summary>
        private void Release()
        {
            if (_released)
            {
                return;
            }
            // Set before the free, so a second call returns at once.
            _released = true;
            if (imageInformation != IntPtr.Zero)
            {
                lock (EALLock) { DiskImageEAL.FreeEalPointer(imageInformation); }
            }
            // After release, ReadText, ReadList and the type getters see a zero handle and return
            // their defaults. For example, GetID then gives an empty string.
            imageInformation = IntPtr.Zero;
        }

        private string ReadText(Func<IntPtr, StringBuilder, int> read)
            => imageInformation == IntPtr.Zero ? string.Empty : Drive.ReadString(b => read(imageInformation, b));

        /// <summary>
        /// Copies each engine string into a managed list. The native list is freed in the finally
        /// block even if a read throws.
        /// </summary>
        private List<string> ReadList(Func<IntPtr, IntPtr> read)
        {
            var list = new List<string>();
            IntPtr native = imageInformation == IntPtr.Zero ? IntPtr.Zero : read(imageInformation);
            if (native == IntPtr.Zero)
            {
                return list;
            }
            try
            {
                var strings = new StringList(native);
                for (ulong i = 0, size = strings.GetStringListSize(); i < size; i++)
                {
                    list.Add(strings.GetStringFromList(i));
                }
            }
            finally
            {
                DiskImageEAL.TryFreeStringList(native);
            }
            return list;
        }

        public string GetCreationDate() => ReadText(DiskImageEAL.GetImageCreationDate);
        public string GetCreationUser() => ReadText(DiskImageEAL.GetImageCreationUser);
        public string GetCreationComputer() => ReadText(DiskImageEAL.GetImageCreationComputer);
        public string GetComments() => ReadText(DiskImageEAL.GetImageComments);
        public string GetID() => ReadText(DiskImageEAL.GetImageID);

        /// <summary>
        /// False without a handle, so a virtual disk never reports parents.
        /// </summary>
        public bool IsIncrementalImage() => imageInformation != IntPtr.Zero && DiskImageEAL.IsIncrementalImage(imageInformation);

        /// <summary>
        /// NoImage when there is no handle, for example for a virtual disk.
        /// </summary>
        public DiskImageEAL.ImageTypes GetImageType()
            => imageInformation == IntPtr.Zero ? DiskImageEAL.ImageTypes.NoImage : (DiskImageEAL.ImageTypes)DiskImageEAL.GetImageType(imageInformation);

        public DiskImageEAL.EncryptionTypes GetEncryptionType()
            => imageInformation == IntPtr.Zero ? DiskImageEAL.EncryptionTypes.NonEncryption : (DiskImageEAL.EncryptionTypes)DiskImageEAL.GetImageEncryptionType(imageInformation);

        /// <summary>
        /// A virtual disk always holds one drive.
        /// </summary>
        public ulong GetDiskCount() => IsVirtualDisk ? 1 : DiskImageEAL.GetImageDiskCount(imageInformation);

        public ImageDriveList GetDriveList() => new ImageDriveList(this);

        /// <summary>
        /// A non-incremental image gets a new empty list without any engine call.
        /// </summary>
        public IEnumerable<string> GetParentList() => IsIncrementalImage() ? ReadList(DiskImageEAL.GetParentImageList) : new List<string>();

        /// <summary>
        /// Entries that are not a GUID are skipped.
        /// </summary>
        public IEnumerable<Guid> GetParentListIDs()
            => ReadList(DiskImageEAL.GetParentImageIDList).Select(id => Guid.TryParse(id, out var guid) ? guid : Guid.Empty).Where(guid => guid != Guid.Empty).ToList();

        /// <summary>
        /// Empty for a virtual disk, since ReadList needs the handle.
        /// </summary>
        public IEnumerable<string> GetExcludedEntries() => ReadList(DiskImageEAL.GetImageExcludedEntries);

        /// <summary>
        /// Opens the file tree of one volume; null when the engine cannot open it, and always for a
        /// virtual disk, whose volumes are read without the engine.
        /// </summary>
        public ImageFileSystem GetVolumeFileSystem(string volumeID, ImageVolume volume, SecureString password = null)
        {
            // A missing volume also gives null before the engine is asked.
            if (IsVirtualDisk || volume == null)
            {
                return null;
            }
            IntPtr tree;
            lock (EALLock)
            {
                // The password is turned into a plain string for the engine call; without one, an
                // empty string is sent.
                tree = DiskImageEAL.GetImageContentFileTree(DiskImageEAL.imageInterface, Filename, volumeID,
                    (password != null ? SecureStringEx.ConvertToString(password) : null) ?? string.Empty);
            }
            // The returned object holds the tree handle the engine gave.
            return tree == IntPtr.Zero ? null : new ImageFileSystem { fileSystem = tree };
        }
    }

    /// <summary>
    /// Either wraps an engine volume handle or, for a virtual disk, VhdVolumeData with a zero
    /// handle. The overrides answer from the data whenever it is present.
    /// </summary>
    public class ImageVolume : Volume
    {
        /// <summary>
        /// Non-null only for virtual disk volumes, and then the base handle is IntPtr.Zero.
        /// </summary>
        private readonly ImageDriveVolumeList.VhdVolumeData _vhd;

        internal ImageVolume(IntPtr imageVolume) : base(imageVolume)
        {
        }

        internal ImageVolume(ImageDriveVolumeList.VhdVolumeData vhd) : base(IntPtr.Zero)
        {
            _vhd = vhd;
        }

        public override ulong GetSize() => _vhd != null ? (ulong)_vhd.Length : base.GetSize();
        public override ulong GetOffset() => _vhd != null ? (ulong)_vhd.Offset : base.GetOffset();
        public override ulong GetFreeSpace() => _vhd != null ? (ulong)_vhd.FreeSpace : base.GetFreeSpace();
        public override string GetLabel() => _vhd != null ? _vhd.Label : base.GetLabel();
        public override DiskImageEAL.FileSystemType GetFilesystem() => _vhd?.FileSystem ?? base.GetFilesystem();
        public override bool IsSystemVolume() => _vhd?.IsSystemVolume ?? base.IsSystemVolume();
        /// <summary>
        /// For an engine volume, the name is the device name the engine reports.
        /// </summary>
        public string GetName() => _vhd != null ? _vhd.Name : GetVolumeDeviceName();
        public string GetID() => _vhd != null ? _vhd.Identity : Drive.ReadString(b => DiskImageEAL.GetVolumeID(diskImageObject, b));

        /// <summary>
        /// Virtual disk volumes hold all their data.
        /// </summary>
        public bool IsCompleteImageVolume() => _vhd != null || DiskImageEAL.IsCompleteImageVolume(diskImageObject);

        /// <summary>
        /// Mounts this volume from the image file, under the given drive letter if one is given;
        /// null when mounting fails.
        /// </summary>
        public Volume MountFromImage(string filename, string password, string driveLetter = "")
        {
            // Virtual disk volumes have no engine handle to mount from.
            if (_vhd != null)
                throw new InvalidOperationException("MountFromImage is not supported for VHD/VHDX images.");
            // A null drive letter is sent as empty, the same as leaving the argument out. The
            // volume this returns wraps a new engine handle.
            var volume = DiskImageEAL.MountImage(DiskImageEAL.imageInterface, filename, password, IntPtr.Zero, diskImageObject, driveLetter ?? string.Empty);
            return volume == IntPtr.Zero ? null : new Volume(volume);
        }
    }

    /// <summary>
    /// Like ImageVolume: either an engine region handle or VhdRegionData with a zero handle.
    /// </summary>
    public class ImageRegion : Region
    {
        private readonly ImageDriveRegionList.VhdRegionData _vhd;

        internal ImageRegion(IntPtr imageRegion) : base(imageRegion)
        {
        }

        internal ImageRegion(ImageDriveRegionList.VhdRegionData vhd) : base(IntPtr.Zero)
        {
            _vhd = vhd;
        }

        /// <summary>
        /// For a virtual disk region, every getter below answers from the data and never calls the
        /// engine.
        /// </summary>
        public override ulong GetOffset() => _vhd?.Offset ?? base.GetOffset();
        public override ulong GetSize() => _vhd?.Size ?? base.GetSize();
        public override RegionFlags GetRegionFlags() => _vhd?.Flags ?? base.GetRegionFlags();
        public override bool IsEmptyRegion() => _vhd?.IsEmpty ?? base.IsEmptyRegion();
        public bool IsCompleteImageRegion() => _vhd != null || DiskImageEAL.IsCompleteImageRegion(diskImageObject);
    }
}

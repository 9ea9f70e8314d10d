/*
 * Wraps engine handles for drives, volumes and regions, and the engine lists that hold them, as
 * thin managed objects. Each wrapper keeps its handle in diskImageObject, and its getters pass
 * that handle to the matching DiskImageEAL call. Lists hand out a new wrapper over the item at an
 * index. A list frees its handle in its finalizer only when it created that handle itself; lists
 * taken from the engine are left alone. Text comes back through a StringBuilder that the engine
 * fills, read by ReadString. TargetSourceLinkageList collects target and source handle pairs for
 * restore and clone, and counts the pairs the engine accepted.
 */
using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class Drive : DiskImageObjectBase
    {
        /// <summary>
        /// Wraps a handle the engine handed out, such as an item taken from a DriveList.
        /// </summary>
        internal Drive(IntPtr drive)
        {
            diskImageObject = drive;
        }

        /// <summary>
        /// Shared by Volume, StringList and ImageInformation. The engine call fills a fresh buffer
        /// with STRINGBUILDER_INITIAL_SIZE capacity. Its int result is not checked, and the text is
        /// taken from the buffer as it stands.
        /// </summary>
        internal static string ReadString(Func<StringBuilder, int> read)
        {
            var buffer = new StringBuilder(DiskImageEAL.STRINGBUILDER_INITIAL_SIZE);
            read(buffer);
            return buffer.ToString();
        }

        public string GetDriveDeviceName() => ReadString(b => DiskImageEAL.GetDriveDeviceName(diskImageObject, b));
        public string GetGuid() => ReadString(b => DiskImageEAL.GetDriveGuid(diskImageObject, b));
        public virtual string GetModel() => ReadString(b => DiskImageEAL.GetDriveModel(diskImageObject, b));
        public virtual ulong GetSize() => DiskImageEAL.GetDriveSize(diskImageObject);
        public uint GetSignature() => DiskImageEAL.GetDriveSignature(diskImageObject);
        public bool IsMounted() => DiskImageEAL.IsDriveMounted(diskImageObject);
        public bool IsExternal() => DiskImageEAL.IsExternalDrive(diskImageObject);
        /// <summary>
        /// The false flag marks the list as engine-owned, so the wrapper never frees it.
        /// </summary>
        public VolumeList GetVolumeList() => new VolumeList(DiskImageEAL.GetDriveVolumeList(diskImageObject), false);
        public RegionList GetRegionList() => new RegionList(DiskImageEAL.GetDriveRegionList(diskImageObject), false);

        /// <summary>
        /// Dismounts the image this drive was mounted from; 0 means success.
        /// </summary>
        public int Unmount()
        {
            // DismountImage takes a list, so an owned list holding only this drive is built for
            // the call. That list is freed by its finalizer later, not here.
            var drives = new DriveList();
            drives.Add(this);
            return DiskImageEAL.DismountImage(DiskImageEAL.imageInterface, drives.diskImageObject);
        }
    }

    public class Volume : DiskImageObjectBase
    {
        internal Volume(IntPtr volume)
        {
            diskImageObject = volume;
        }

        public virtual ulong GetSize() => DiskImageEAL.GetVolumeSize(diskImageObject);
        public virtual ulong GetOffset() => DiskImageEAL.GetVolumeOffset(diskImageObject);
        public virtual ulong GetFreeSpace() => DiskImageEAL.GetVolumeFreeSpace(diskImageObject);
        public virtual string GetLabel() => Drive.ReadString(b => DiskImageEAL.GetDriveVolumeLabel(diskImageObject, b));
        public string GetVolumeDeviceName() => Drive.ReadString(b => DiskImageEAL.GetDriveVolumeName(diskImageObject, b));
        public char GetVolumeLetter() => DiskImageEAL.GetVolumeLetter(diskImageObject);
        /// <summary>
        /// The raw engine value is cast as is; a number with no matching member passes through as
        /// that number.
        /// </summary>
        public virtual DiskImageEAL.FileSystemType GetFilesystem() => (DiskImageEAL.FileSystemType)DiskImageEAL.GetVolumeFilesystem(diskImageObject);
        public virtual bool IsSystemVolume() => DiskImageEAL.IsSystemVolume(diskImageObject);
        public bool IsActiveOSVolume() => DiskImageEAL.IsActiveOSVolume(diskImageObject);
    }

    public class Region : DiskImageObjectBase
    {
        /// <summary>
        /// Bits combine, so test with a mask or HasFlag rather than equality. For example, 0x1001
        /// is PartitionRegion together with MBRRegion.
        /// </summary>
        [Flags]
        public enum RegionFlags : uint
        {
            NoneFlags = 0x0,
            PartitionRegion = 0x1,
            LogicalPartition = 0x2,
            Extended = 0x4,
            VolumeRegion = 0x8,
            UnallocatedRegion = 0x10,
            InseparablyRegion = 0x20,
            BootRecord = 0x40,
            Reserved = 0x80,
            TableOnly = 0x100,
            MBRRegion = 0x1000,
            LDMRegion = 0x2000,
            GPTRegion = 0x4000
        }

        internal Region(IntPtr region)
        {
            diskImageObject = region;
        }

        public virtual ulong GetOffset() => DiskImageEAL.GetRegionOffset(diskImageObject);
        public virtual ulong GetSize() => DiskImageEAL.GetRegionSize(diskImageObject);
        /// <summary>
        /// Cast from the engine's raw value; several flags may be set at once.
        /// </summary>
        public virtual RegionFlags GetRegionFlags() => (RegionFlags)DiskImageEAL.GetRegionFlags(diskImageObject);
        public virtual bool IsEmptyRegion() => DiskImageEAL.IsEmptyRegion(diskImageObject);
    }

    /// <summary>
    /// An engine list of drives, volumes or regions. A list made here is owned and freed with this
    /// object; a list the engine hands out belongs to the engine.
    /// </summary>
    public abstract class DiskImageObjectList : DiskImageObjectBase
    {
        /// <summary>
        /// True for a list made by CreateList in the parameterless constructor, or when a caller
        /// passes true. It decides whether the finalizer frees the handle.
        /// </summary>
        private readonly bool ownsList;

        protected DiskImageObjectList() : this(DiskImageEAL.CreateList(), true)
        {
        }

        protected DiskImageObjectList(IntPtr list, bool ownsList)
        {
            diskImageObject = list;
            this.ownsList = ownsList;
        }

        /// <summary>
        /// Frees only an owned list, and only when the collector finalizes this object. The items
        /// added to the list stay with their own wrappers.
        /// </summary>
        ~DiskImageObjectList()
        {
            if (ownsList)
                DiskImageEAL.TryFreeList(diskImageObject);
        }

        /// <summary>
        /// A zero handle gives 0 without calling the engine.
        /// </summary>
        public uint GetCount() => diskImageObject == IntPtr.Zero ? 0 : DiskImageEAL.GetListCount(diskImageObject);

        /// <summary>
        /// No range check here; an index at or past GetCount goes straight to the engine.
        /// </summary>
        protected IntPtr GetItem(uint index) => DiskImageEAL.GetItemFromList(diskImageObject, index);

        /// <summary>
        /// The engine call takes the item handle first and the list handle second. The item is
        /// borrowed, not copied by this wrapper.
        /// </summary>
        protected void AddItem(DiskImageObjectBase item) => DiskImageEAL.AddItemToList(item.diskImageObject, diskImageObject);
    }

    public class DriveList : DiskImageObjectList
    {
        public DriveList()
        {
        }

        /// <summary>
        /// Defaults to not owning, for lists the engine hands out.
        /// </summary>
        internal DriveList(IntPtr list, bool ownsList = false) : base(list, ownsList)
        {
        }

        /// <summary>
        /// The storage drives the engine detected on this machine.
        /// </summary>
        public static DriveList GetLocalDrives()
            => new DriveList(DiskImageEAL.GetStorageDriveList(DiskImageEAL.storageInterface, false, (ushort)DiskImageEAL.StorageDevice.DefaultDevices));

        /// <summary>
        /// Each call makes a new Drive wrapper, so two calls for the same index give two objects
        /// over one handle.
        /// </summary>
        public Drive Get(uint index) => new Drive(GetItem(index));

        public void Add(Drive drive) => AddItem(drive);
    }

    public class VolumeList : DiskImageObjectList
    {
        public VolumeList()
        {
        }

        internal VolumeList(IntPtr list, bool ownsList) : base(list, ownsList)
        {
        }

        public Volume Get(uint index) => new Volume(GetItem(index));

        public void AddVolume(Volume volume) => AddItem(volume);
    }

    public class RegionList : DiskImageObjectList
    {
        public RegionList()
        {
        }

        internal RegionList(IntPtr list, bool ownsList) : base(list, ownsList)
        {
        }

        public Region Get(uint index) => new Region(GetItem(index));

        public void Add(Region region) => AddItem(region);
    }

    /// <summary>
    /// Pairs of target and source objects for restore and clone. The objects are borrowed and must
    /// stay alive while the engine uses the list.
    /// </summary>
    public class TargetSourceLinkageList
    {
        /// <summary>
        /// Created with the object and freed only in the finalizer below, so the list lives until
        /// this object is collected.
        /// </summary>
        internal IntPtr targetSourceLinkageList = DiskImageEAL.CreateList();

        ~TargetSourceLinkageList()
        {
            DiskImageEAL.TryFreeList(targetSourceLinkageList);
        }

        /// <summary>
        /// Counts only the pairs the engine accepted; nothing here ever lowers it.
        /// </summary>
        public int Count { get; private set; }

        public bool Add(Drive target, Drive source) => Link(target, source);
        public bool Add(Volume target, Volume source) => Link(target, source);
        public bool Add(Region target, Region source) => Link(target, source);

        /// <summary>
        /// The three public overloads funnel here. They make sure target and source are of the same
        /// kind at compile time.
        /// </summary>
        private bool Link(DiskImageObjectBase target, DiskImageObjectBase source)
        {
            // When the engine refuses a pair, Count stays unchanged and false is returned.
            if (!DiskImageEAL.AddTargetSourceLinkage(targetSourceLinkageList, target.diskImageObject, source.diskImageObject))
                return false;
            Count++;
            return true;
        }
    }

    /// <summary>
    /// Read access to an engine string list; the owner frees the list.
    /// </summary>
    public class StringList : DiskImageObjectBase
    {
        /// <summary>
        /// Does not free the list. ImageInformation.ReadList frees it with TryFreeStringList once
        /// it has copied every string.
        /// </summary>
        internal StringList(IntPtr stringList)
        {
            diskImageObject = stringList;
        }

        public ulong GetStringListSize() => DiskImageEAL.GetStringListSize(diskImageObject);

        /// <summary>
        /// Valid indexes run from 0 to GetStringListSize() - 1.
        /// </summary>
        public string GetStringFromList(ulong index)
            => Drive.ReadString(b => DiskImageEAL.GetStringFromList(diskImageObject, index, b));
    }

    /// <summary>
    /// The type parameter is the derived node type, so Parent and Children are typed as that type.
    /// Nothing here sets Parent when a node is added to Children.
    /// </summary>
    public class TreeNode<T> where T : TreeNode<T>
    {
        public virtual T Parent { get; set; }
        public List<T> Children { get; } = new List<T>();
    }
}

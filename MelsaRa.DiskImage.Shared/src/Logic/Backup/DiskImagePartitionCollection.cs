using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Info.USB;

using MelsaRa.Shared.Lib.Base.Drives;

using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Support;


namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// A collection of <see cref="DiskImagePartition"/>.
/// </summary>
public class DiskImagePartitionCollection : List<DiskImagePartition>
{
    private readonly object _readSync = new();

    private long DiskIndex;
    private int _entriesOfDisksRead;

    private bool _isComplete;

    public int DisksCount;
    public int PartitionsCount;

    /// <summary>
    /// Gets whether the control has completed its initializing.
    /// </summary>
    public bool IsComplete
    {
        get
        {
            lock (_readSync)
            {
                return _isComplete;
            }
        }
    }

    /// <summary>
    /// Gets whether any assigned partition is selected for backup or
    /// restore.
    /// </summary>
    public bool AnySelected => this.Any(p => p.Selected.GetValueOrDefault());

    /// <summary>
    /// Gets when all assigned partitions are selected for a backup or
    /// restore, when all are not, when a mix of both.
    /// </summary>
    public bool? Selected
    {
        get
        {
            return AllChildrenSelected;
        }
        set
        {
            for (int nIndex = 0; nIndex < Count; ++nIndex)
            {
                this[nIndex].Selected = value;
            }
        }
    }

    /// <summary>
    /// Gets the sum of all used space sizes of all volumes of all selected
    /// <see cref="DiskImage"/>'s storage objects.
    /// </summary>
    public ulong UsedSpaceSizeOfSelectedPartitions => UsedSpaceSize(true);

    /// <summary>
    /// Gets the total sum of all volumes of all selected <see cref="DiskImage"/>'s storage objects.
    /// </summary>
    public ulong TotalSizeOfSelectedPartitions => TotalSize(true);


    /// <summary>
    /// Gets the sum of all used space sizes of all volumes of all selected
    /// <see cref="DiskImage"/>'s storage objects when <paramref name="selectedOnly"/> is set to <c>true</c>.
    /// Otherwise returns the sum of all used space sizes of all volumes.
    /// </summary>
    /// <param name="selectedOnly">Whether considering selected storage object only or all storage objects.</param>
    /// <returns><see cref="ulong"/></returns>
    public ulong UsedSpaceSize(bool selectedOnly) => _CalculateSize(selectedOnly, true);


    /// <summary>
    /// Gets the total size of all volumes of all selected
    /// <see cref="DiskImage"/>'s storage objects when <paramref name="selectedOnly"/> is set to <c>true</c>.
    /// Otherwise returns the total size of all volumes.
    /// </summary>
    /// <param name="selectedOnly">Whether considering selected storage object only or all storage objects.</param>
    /// <returns><see cref="ulong"/></returns>
    public ulong TotalSize(bool selectedOnly) => _CalculateSize(selectedOnly, false);

    private ulong _CalculateSize(bool selectedOnly, bool usedSpace)
    {
        ulong nRet = 0;

        if (selectedOnly)
        {
            foreach (var part in this.Where(p => p.Selected.GetValueOrDefault()))
            {
                // A selected partition whose parent disk is also selected is already counted in
                // the disk's size, so it is skipped to avoid counting it twice.
                if (!part.IsDrive && part.ParentDisk?.Selected.GetValueOrDefault() == true)
                    continue;

                nRet += (usedSpace ? part?.UsedSpaceSize : part?.Size).GetValueOrDefault();
            }
        }
        else
        {
            // Without a selection filter only whole drives are summed, because each one already
            // covers its partitions.
            foreach (var part in this.Where(p => p.IsDrive))
            {
                nRet += (usedSpace ? part?.UsedSpaceSize : part?.Size).GetValueOrDefault();
            }
        }

        return nRet;
    }


    public Tuple<int, int> DrivesAndPartitionsCount => _DrivesAndPartitionCount(false);

    /// <summary>
    /// Gets tuple of the selected drives and the selected partitions.
    /// </summary>
    public Tuple<int, int> SelectedDrivesAndPartitionsCount => _DrivesAndPartitionCount(true);

    /// <summary>
    /// Gets overall used space size of all volumes of all <see cref="DiskImage"/>'s storage objects.
    /// </summary>
    public ulong ComputerUsedSpaceSize => UsedSpaceSize(false);

    /// <summary>
    /// Gets total sum of all volumes of all <see cref="DiskImage"/>'s storage objects.
    /// </summary>
    public ulong ComputerTotalSize => TotalSize(false);

    public Tuple<int, int> _DrivesAndPartitionCount(bool selectedOnly)
    {
        int nDrives = 0;
        int nPartitions = 0;

        for (int nIndex = 0; nIndex < Count; ++nIndex)
        {
            DiskImagePartition diskImagePartition = this[nIndex];

            // An explicit false is skipped; a partition whose Selected is null still counts
            // as selected here, while a drive whose Selected is null is counted through its selected partitions.
            if (selectedOnly && (diskImagePartition.Selected == false ||
                (diskImagePartition.IsDrive && diskImagePartition.Selected == null)))
                continue;

            if (!diskImagePartition.IsDrive)
            {
                if (selectedOnly)
                {
                    if (diskImagePartition.ParentDisk?.Selected == true)
                        continue;
                }

                var drive = new DriveInfoEx(diskImagePartition?.Name);

                // Hidden regions and CDFS or UDF volumes are never counted as partitions.
                if (diskImagePartition?.IsRegionHidden == false &&
                    diskImagePartition?.IsCDFSVolume == false &&
                    diskImagePartition?.IsUDFVolume == false)
                {
                    ++nPartitions;
                }
            }
            else
            {
                // A drive counts only when at least one of its children is a visible, non-optical
                // partition. When drives are counted as selected, those children are added to the
                // partition count as well.
                if (diskImagePartition.Children?.Any(p =>
                    p?.IsRegionHidden == false &&
                    p?.IsCDFSVolume == false &&
                    p?.IsUDFVolume == false) == true)
                {
                    ++nDrives;

                    if (selectedOnly)
                    {
                        nPartitions += diskImagePartition.Children.Count(p =>
                            p?.IsRegionHidden == false &&
                            p?.IsCDFSVolume == false &&
                            p?.IsUDFVolume == false);
                    }
                }
            }
        }

        return new Tuple<int, int>(nDrives, nPartitions);
    }

    /// <summary>
    /// Gets whether all assigned partitions are selected
    /// (<c>true</c>), whether none of them are selected (<c>false</c>) or whether some of
    /// them are selected (<c>null</c>).
    /// </summary>
    private bool? AllChildrenSelected
    {
        get
        {
            // An empty collection reads as "none selected", not as the mixed state.
            if (Count == 0)
                return false;

            bool? bAllChildrenSelected = null;

            // Do not consider any region always to ignore.

            foreach (DiskImagePartition diskImagePartition in this.Where(p => !p.IsRegionAlwaysToIgnore))
            {
                // Partitions whose Selected is null have no say; the result is null as soon as two
                // explicit values differ.
                if (diskImagePartition.Selected != null)
                {
                    if(bAllChildrenSelected == null)
                    {
                        bAllChildrenSelected = diskImagePartition.Selected;
                    }
                    else if(bAllChildrenSelected != diskImagePartition.Selected)
                    {
                        return null;
                    }
                }
            }

            return bAllChildrenSelected;
        }
    }


    /// <summary>
    /// Constructor.
    /// </summary>
    public DiskImagePartitionCollection() 
    {
    }

    /// <summary>
    /// Constructor creating a new collection from the passed legacy
    /// collection.
    /// </summary>
    /// <param name="partitions">Legacy list to copy.</param>
    public DiskImagePartitionCollection(List<DiskImagePartition> partitions)
    {
        foreach (DiskImagePartition diskImagePartition in partitions)
        {
            Add(diskImagePartition);
        }
    }

    /// <summary>
    /// Makes all assigned partitions unselected.
    /// </summary>
    public void UnselectAll() => Selected = false;

    /// <summary>
    /// The internal (not external, optical or RAM) drives assigned to the collection.
    /// </summary>
    public SelectedPartitionCollection AllInternalDrives
    {
        get
        {
            SelectedPartitionCollection selectedPartitionCollection = new();

            for (int nIndex = 0; nIndex < Count; ++nIndex)
            {
                DiskImagePartition part = this[nIndex];
                if (IsInternalDrive(part))
                {
                    selectedPartitionCollection.Add(ToSelectedPartition(part));
                }
            }

            return selectedPartitionCollection;
        }
    }

    /// <summary>
    /// An internal drive is a drive that is not external, not optical and not RAMDISK.
    /// </summary>
    private static bool IsInternalDrive(DiskImagePartition partition) =>
        partition.IsDrive && !partition.IsExternal && !partition.IsOptical && !partition.IsRAMDISK;

    /// <summary>
    /// The internal drives that are not part of the given selection.
    /// </summary>
    public List<DiskImagePartition> InternalDrivesNotIn(SelectedPartitionCollection selectedPartitions)
    {
        var resolved = ResolveAll(selectedPartitions);

        return this.Where(p => IsInternalDrive(p) && !p.IsMounted && !p.IsResidingInImage && !p.IsRegionAlwaysToIgnore)
            .Where(drive => !resolved.Contains(drive) && !resolved.Any(p => p.ParentDisk == drive))
            .ToList();
    }

    internal void AddWithIndex(DiskImagePartition diskImagePartition)
    {
        lock (_readSync)
        {
            // The index is handed out under the same lock as the add, so indices stay unique and
            // in insertion order.
            diskImagePartition.DiskIndex = DiskIndex++;

            Add(diskImagePartition);
        }
    }

    internal void BeginRead()
    {
        lock (_readSync)
        {
            Clear();
            DiskIndex = 0;
            _entriesOfDisksRead = 0;
            _isComplete = false;
        }
    }

    internal void EndDiskRead()
    {
        lock (_readSync)
        {
            _entriesOfDisksRead = Count;
        }
    }

    internal void EndRead()
    {
        lock (_readSync)
        {
            _entriesOfDisksRead = Count;
            _isComplete = true;
        }
    }

    public DiskImagePartitionCollection CopyOfDisksRead()
    {
        lock (_readSync)
        {
            // Only entries of fully read disks are copied; items of the disk being read are past
            // _entriesOfDisksRead.
            return new DiskImagePartitionCollection(GetRange(0, _entriesOfDisksRead));
        }
    }

    /// <summary>
    /// Atomically copies the contents of <paramref name="source"/> into this
    /// collection, so background readers of this collection (such as the
    /// drives listing) never observe the collection in a cleared or partially
    /// read state while the rescan is in progress.
    /// </summary>
    /// <param name="source">The freshly read collection.</param>
    public void ReplaceWith(DiskImagePartitionCollection source)
    {
        List<DiskImagePartition> items;
        bool complete;
        long diskIndex;

        // Lock ordering is source before target everywhere, so concurrent
        // cross-copies cannot deadlock.
        lock (source._readSync)
        {
            items = source.ToList();
            complete = source._isComplete;
            diskIndex = source.DiskIndex;
        }

        lock (_readSync)
        {
            Clear();
            AddRange(items);
            DiskIndex = diskIndex;
            // Everything copied counts as read disks, so CopyOfDisksRead returns the whole
            // snapshot.
            _entriesOfDisksRead = items.Count;
            _isComplete = complete;
        }
    }

    /// <summary>
    /// Initializes the control using the passed DiskImageEAL.
    /// </summary>
    /// <param name="diskImageEAL">DiskImageEAL.</param>
    public void Init(
        DiskImageEAL diskImageEAL,
        CancellationToken? cancellationToken = null)
    {
        if (diskImageEAL == null)
            return;

        BeginRead();

        ulong nDrives = diskImageEAL.GetDriveCount();
        DriveList driveList = DriveList.GetLocalDrives();

        int nEmptySpaceIndex = 0;

        // Initialize ExternalDriveDetector for enhanced drive detection
        ExternalDriveDetector? externalDetector = null;
        try
        {
            externalDetector = new ExternalDriveDetector();
            Internals.Log?.Debug("ExternalDriveDetector initialized for enhanced drive detection");
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"Could not initialize ExternalDriveDetector for backup detection: {ex.Message}");
        }

        Drives? cachedUSBDrives = null;

        // FortressMode: Log drive enumeration start
        if (MelsaRa.DiskImage.Shared.Configuration.SharedConfig.IsFortressMode)
        {
            Internals.Log?.Info($"FortressMode: Enumerating {nDrives} drive(s)");
        }

        for (uint nDriveIndex = 0; nDriveIndex < nDrives; ++nDriveIndex)
        {
            // Cancellation is checked before each drive, region and volume; the exception leaves
            // the collection partly filled with IsComplete false.
            cancellationToken?.ThrowIfCancellationRequested();
            Drive drive = driveList.Get(nDriveIndex);

            string driveModel = drive.GetModel() ?? string.Empty;

            // Fetched lazily, at most once per drive: only used when something
            // over-asserts "external", so the common case costs no DeviceIoControl.
            bool? onFixedBus = null;
            string deviceName;

            // The WMI master disk drive pipeline is known to disagree about size and
            // bus type for large fixed drives, so it cannot act as a veto on data
            // this machine has observed first-hand.
            bool FixedBusOverrulesWmi(string what)
            {
                // The bus is queried at most once per drive. Once it is set, `??=` reuses the
                // answer for every later volume of the same drive.
                if (onFixedBus ??= IsOnFixedBus(deviceName))
                    Internals.Log?.Info($"Drive '{driveModel}' ({deviceName}) is on a built-in bus; WMI does not make it external ({what})");

                return onFixedBus.Value;
            }

            ulong nSize = drive.GetSize();

            VolumeList volumeList = drive.GetVolumeList();
            RegionList regionList = drive.GetRegionList();

            // Drives reporting size zero are skipped entirely, so they never appear in the
            // collection.
            if (nSize != 0)
            {
                bool bIsExternal = drive.IsExternal();
                deviceName = drive.GetDriveDeviceName() ?? string.Empty;

                // The cached bus answer is reset for each drive, so one drive's reading never
                // carries over to the next.
                onFixedBus = null;

                // Enhanced detection: If EAL says internal, double-check with ExternalDriveDetector
                if (!bIsExternal && externalDetector != null)
                {
                    try
                    {
                        var detectedInfo = externalDetector.GetDriveInfo(deviceName);
                        // The detector can only turn "internal" into "external", and only when the
                        // device is not seen on a built-in bus.
                        if (detectedInfo != null && detectedInfo.IsExternal && !FixedBusOverrulesWmi("drive"))
                        {
                            bIsExternal = true;
                            Internals.Log?.Info($"External drive detected via ExternalDriveDetector (missed by EAL): Model: '{driveModel}', Device: '{deviceName}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        Internals.Log?.Debug($"ExternalDriveDetector check failed for {deviceName}: {ex.Message}");
                    }
                }

                DiskImagePartition diskImagePartition = new()
                {
                    IsDrive = true,
                    IsExternal = bIsExternal,
                    Children = [],
                    Model = driveModel,
                    Size = nSize,
                    StorageObjectDrive = drive,
                    Path = deviceName,
                    IsMounted = drive.IsMounted(),

                    // Bound to the object, not to the noun, so that selections can
                    // survive the disks coming up in a different order next time.
                    DiskIdentity = Partitions.PhysicalDiskIdentity.Capture(
                        drive, driveModel, FindSerialNumber(externalDetector, deviceName))
                };

                // RAMDISK filtering is now primarily handled in SelectedPartition.IsValidPartition
                // but we can still log it here for debugging
                if (SharedConfig.IsFortressMode && diskImagePartition.IsRAMDISK)
                {
                    Internals.Log?.Info($"FortressMode: Skipping RAMDISK drive: {driveModel}");
                }
                else
                {
                    if (SharedConfig.IsFortressMode && bIsExternal)
                    {
                    Internals.Log?.Info($"FortressMode: Detected external drive - Model: '{driveModel}', Size: {nSize / (1024*1024*1024)}GB, Device: '{deviceName}'");
                }

                // Add drive BEFORE accessing indices, so UniqueID is properly built
                AddWithIndex(diskImagePartition);

                ulong nRegionsTotalSize = 0;

                for (uint nRegionIndex = 0; nRegionIndex < regionList.GetCount(); ++nRegionIndex)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    Region region = regionList.Get(nRegionIndex);

                    Region.RegionFlags regionFlags = region.GetRegionFlags();

                    // Empty Space Index is handled in MainViewModel.

                    Region.RegionFlags driveType = GetDriveType(regionFlags);

                    if (driveType != 0)
                    {
                        diskImagePartition.RegionFlags = driveType;
                    }

                    DiskImagePartition partition = new()
                    {
                        IsExternal = bIsExternal,
                        ParentDisk = diskImagePartition,
                        Size = region.GetSize(),
                        RegionFlags = regionFlags,
                        RegionOffset = region.GetOffset(),
                        Free = null,
                        StorageObjectRegion = region,
                        IsEmptyRegion = region.IsEmptyRegion(),
                        IsMounted = diskImagePartition.IsMounted
                    };

                    // Regions flagged TableOnly do not count toward used disk space, so they are
                    // left out of the Free computation.
                    if ((regionFlags & Region.RegionFlags.TableOnly) == 0)
                    {
                        nRegionsTotalSize += partition.Size;
                    }

                    AddWithIndex(partition);

                    diskImagePartition.Children.Add(partition);
                }

                // Free is the disk size minus the non-table region sizes. For example, a 1000 GB
                // disk with 900 GB of regions has 100 GB free. If the regions add up to more than
                // the disk size, this unsigned subtraction wraps around.
                diskImagePartition.Free = diskImagePartition.Size - nRegionsTotalSize;

                // The USB drive list is built once, on the first drive with a nonzero size, and
                // reused for all later drives.
                cachedUSBDrives ??= new Drives(externalDetector);

                for (uint nVolumeIndex = 0; nVolumeIndex < volumeList.GetCount(); ++nVolumeIndex)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    Volume volume = volumeList.Get(nVolumeIndex);

                    string szLabel = volume.GetLabel() ?? string.Empty;

                    ulong nVolumeSize = volume.GetSize();

                    string szVolumeLetter = volume.GetVolumeLetter().ToString();

                    ulong nSizeFree = volume.GetFreeSpace();

                    DiskImageEAL.FileSystemType fileSystemType = volume.GetFilesystem();

                    // A volume without a letter is given an empty name; otherwise the name
                    // becomes, for example, "C:".
                    if (string.IsNullOrWhiteSpace(szVolumeLetter) || szVolumeLetter.Length == 0 || szVolumeLetter[0] == '\0')
                    {
                        szVolumeLetter = string.Empty;
                    }
                    else
                    {
                        szVolumeLetter += ":";
                    }

                    if (SharedConfig.IsFortressMode && string.Equals(szVolumeLetter, "X:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Completely skip X: - don't add to UI at all
                        continue;
                    }

                    // The volume is attached to the region that starts at the same offset on the
                    // same disk. Volumes with no matching region are logged and skipped.
                    DiskImagePartition? partition = FindByOffset(diskImagePartition, volume.GetOffset());

                    if (partition == null)
                    {
                        Internals.Log?.Error("Partition not found by offset");
                        continue;
                    }

                    partition.Name = szVolumeLetter;
                    partition.Path = volume.GetVolumeDeviceName() ?? string.Empty;
                    partition.VolumeLabel = szLabel;
                    partition.VolumeOffset = volume.GetOffset();
                    // The volume's own size replaces the region size taken earlier.
                    partition.Size = nVolumeSize;
                    partition.FileSystem = fileSystemType;
                    // Free stays null for a partition with no file system, so sizes derived from
                    // it treat it as unknown.
                    partition.Free = partition.HasFileSystem ? nSizeFree : null;
                    partition.StorageObjectVolume = volume;
                    partition.IsSystemVolume = volume.IsSystemVolume();

                    // Enhanced USB/External detection: Check both legacy USB and ExternalDriveDetector
                    bool bIsUSBViaLegacy = cachedUSBDrives.IsUSBDrive(szVolumeLetter);
                    bool bIsExternalViaDetector = false;

                    if (!bIsUSBViaLegacy && externalDetector != null && !string.IsNullOrEmpty(szVolumeLetter))
                    {
                        try
                        {
                            bIsExternalViaDetector = externalDetector.IsExternalDrive(szVolumeLetter);
                            // Specifically check if it's a USB drive
                            if (externalDetector.IsUSBDrive(szVolumeLetter))
                            {
                                bIsUSBViaLegacy = true;
                                Internals.Log?.Info($"USB drive detected via ExternalDriveDetector (missed by legacy USB.Drives): Volume: '{szVolumeLetter}', Label: '{szLabel}', Model: '{driveModel}'");
                            }
                        }
                        catch (Exception ex)
                        {
                            Internals.Log?.Debug($"ExternalDriveDetector volume check failed for {szVolumeLetter}: {ex.Message}");
                        }
                    }

                    // A positive detection is authoritative, but only when it doesn't
                    // contradict first-hand bus data; never clear what the EAL or
                    // another positive detection established.
                    if ((bIsUSBViaLegacy || bIsExternalViaDetector) &&
                        !diskImagePartition.IsExternal &&
                        FixedBusOverrulesWmi($"volume {szVolumeLetter}"))
                    {
                        bIsUSBViaLegacy = false;
                        bIsExternalViaDetector = false;
                    }

                    // Upgrade to external if EAL missed it
                    if (!bIsUSBViaLegacy && bIsExternalViaDetector && !diskImagePartition.IsExternal)
                    {
                        diskImagePartition.IsExternal = true;
                        partition.IsExternal = true;
                        Internals.Log?.Info($"External drive detected via ExternalDriveDetector: Volume: '{szVolumeLetter}', Label: '{szLabel}', Model: '{driveModel}'");
                    }

                    // Mark as USB if either detection method found it
                    if (bIsUSBViaLegacy)
                    {
                        // USB drives are both USB and external drives
                        diskImagePartition.IsUSBDrive = true;
                        diskImagePartition.IsExternal = true;  // USB drives are external by definition
                        partition.IsUSBDrive = true;
                        partition.IsExternal = true;  // Copy to partition for visibility filtering
                        if (SharedConfig.IsFortressMode)
                        {
                            Internals.Log?.Info($"FortressMode: USB drive detected via WMI - Volume: '{szVolumeLetter}', Label: '{szLabel}', Model: '{driveModel}'");
                        }
                    }
                    else if (SharedConfig.IsFortressMode && diskImagePartition.IsExternal && !string.IsNullOrEmpty(szVolumeLetter))
                    {
                        // External non-USB drives (e.g., eSATA) - existing logic handles visibility
                        Internals.Log?.Info($"FortressMode: External drive (non-WMI USB) - Volume: '{szVolumeLetter}', Label: '{szLabel}', Model: '{driveModel}'");
                    }
                }

                // Remove "always to ignore" children only after we've gone though all of them.
                // Otherwise, there could be an exception thrown because an index is wrong.
                // 
                // Now in mutex.

                lock (_readSync)
                {
                    // The loop runs backwards so that removing an item does not shift the indices
                    // still to be visited. Removed regions stay in the drive's Children list and
                    // are skipped by the indexing below.
                    for (int nPartIndex = Count - 1; nPartIndex >= 0; --nPartIndex)
                    {
                        DiskImagePartition diskPart = this[nPartIndex];

                        if (!diskPart.IsDrive && diskPart.IsRegionAlwaysToIgnore)
                        {
                            Remove(diskPart);
                        }
                    }
                }

                // Do the indexing here, after the children were filtered.
                foreach (DiskImagePartition partition in diskImagePartition.Children)
                {
                    if (partition.IsEmptySpace && !partition.IsRegionAlwaysToIgnore)
                    {
                        // Empty-space numbers run across all disks within one scan, starting at 1.
                        partition.EmptySpaceIndex = ++nEmptySpaceIndex;
                    }
                }

                // Notify that this disk is complete
                EndDiskRead();
                }
            }
        }

        EndRead();
    }

    /// <summary>
    /// Controls the initialization of the control using the passed
    /// <see cref="DiskImageEAL"/>.
    /// </summary>
    /// <param name="diskImageEAL">DiskImageEAL.</param>
    public async Task InitAsync(
        DiskImageEAL diskImageEAL,
        CancellationToken cancellationToken)
    {
        if (diskImageEAL == null)
            return;

        // FortressMode: Wait for USB subsystem to stabilize
        if (SharedConfig.IsFortressMode && SharedConfig.FortressModeUSBInitializationDelaySeconds > 0)
        {
            Internals.Log?.Info($"FortressMode detected: Waiting {SharedConfig.FortressModeUSBInitializationDelaySeconds} seconds for USB subsystem initialization");

            try
            {
                await Task.Delay(SharedConfig.FortressModeUSBInitializationDelaySeconds * 1000, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                Internals.Log?.Warning("USB initialization delay was cancelled");
            }
        }

        // Init blocks on device queries, so it runs on the thread pool. A cancelled delay is only
        // logged, and the scan is then started with a token that is already cancelled.
        await Task.Run(() => Init(diskImageEAL, cancellationToken), cancellationToken);
    }

    private Region.RegionFlags GetDriveType(Region.RegionFlags regionFlags)
    {
        // Checked in a fixed order: when several flags are set, MBR wins over LDM, and LDM
        // wins over GPT.
        if ((regionFlags & Region.RegionFlags.MBRRegion) > 0)
            return Region.RegionFlags.MBRRegion;

        if ((regionFlags & Region.RegionFlags.LDMRegion) > 0)
            return Region.RegionFlags.LDMRegion;

        if ((regionFlags & Region.RegionFlags.GPTRegion) > 0)
            return Region.RegionFlags.GPTRegion;

        return 0;
    }

    private static string? FindSerialNumber(ExternalDriveDetector? detector, string deviceName)
    {
        if (detector == null || string.IsNullOrEmpty(deviceName))
            return null;

        try
        {
            // A lookup that fails or finds no device gives a null serial, and the identity is then
            // captured without one.
            var detected = detector.DetectExternalDrives(deep: false)
                .FirstOrDefault(d => string.Equals(d.DeviceID, deviceName, StringComparison.OrdinalIgnoreCase));

            return detected?.SerialNumber;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Serial number lookup failed for {deviceName}: {ex.Message}");

            return null;
        }
    }

    /// <summary>
    /// Whether a device is attached over one of the built-in buses.
    /// Unlike the WMI master disk drive pipeline, this is a first-hand reading of
    /// the device itself; it can confirm an "internal" verdict, never overrule it.
    /// </summary>
    private static bool IsOnFixedBus(string deviceName)
    {
        try
        {
            string? physicalPath = Logic.VirtualDisk.DriveLayoutOps.ResolvePhysicalDrivePath(deviceName);

            // Any failure or unknown path counts as "not on a fixed bus", which leaves the
            // external verdict in place.
            return physicalPath != null &&
                Logic.VirtualDisk.PhysicalDiskDescriptorReader.TryQuery(physicalPath)?.IsOnFixedBus == true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Bus type query failed for {deviceName}: {ex.Message}");

            return false;
        }
    }

    private DiskImagePartition? FindByOffset(DiskImagePartition parentDisk, ulong volumeOffset)
    {
        for (int nPartitionIndex = 0; nPartitionIndex < Count; ++nPartitionIndex)
        {
            DiskImagePartition partition = this[nPartitionIndex];

            if (parentDisk == partition.ParentDisk)
            {
                if (partition.RegionOffset == volumeOffset)
                {
                    return partition;
                }
            }
        }

        return null;
    }

    private DiskImagePartition? FindBySize(DiskImagePartition parentDisk, ulong volumeSize)
    {
        for (int nPartitionIndex = 0; nPartitionIndex < Count; ++nPartitionIndex)
        {
            DiskImagePartition partition = this[nPartitionIndex];

            if (parentDisk == partition.ParentDisk)
            {
                if (partition.Size == volumeSize)
                {
                    return partition;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gets <see cref="SelectedPartitionCollection"/> of all selected assigned partitions
    /// of this <see cref="DiskImagePartitionCollection"/>.
    /// </summary>
    public SelectedPartitionCollection SelectedPartitions
    {
        get
        {
            SelectedPartitionCollection selectedPartitionCollection = new();

            for (int nIndex = 0; nIndex < Count; ++nIndex)
            {
                DiskImagePartition diskImagePartition = this[nIndex];
                if (diskImagePartition.Selected.GetValueOrDefault())
                {
                    selectedPartitionCollection.Add(ToSelectedPartition(diskImagePartition));
                }
            }

            return selectedPartitionCollection;
        }
    }

    /// <summary>
    /// Loads the passed <see cref="SelectedPartitionCollection"/> by marking the respective
    /// members of this <see cref="DiskImagePartitionCollection"/> as selected.
    /// </summary>
    /// <param name="selectedPartitions"><see cref="SelectedPartitionCollection"/></param>
    public void LoadSelectedPartitions(SelectedPartitionCollection selectedPartitions)
    {
        var resolved = ResolveAll(selectedPartitions);

        for (int nIndex = 0; nIndex < Count; ++nIndex)
        {
            DiskImagePartition diskImagePartition = this[nIndex];
            // Every entry is reset first, so anything not resolved from the saved selection ends
            // up unselected.
            diskImagePartition.Selected = false;

            if (resolved.Contains(diskImagePartition))
            {
                diskImagePartition.Selected = true;
            }
        }
    }

    private HashSet<DiskImagePartition> ResolveAll(SelectedPartitionCollection selectedPartitions)
    {
        // Reference equality: the set holds the very objects of this collection, not partitions
        // that merely look equal.
        var set = new HashSet<DiskImagePartition>(ReferenceEqualityComparer.Instance);

        foreach (SelectedPartition selected in selectedPartitions)
        {
            DiskImagePartition? diskImagePartition = ResolveSelected(selected);
            if (diskImagePartition != null)
            {
                set.Add(diskImagePartition);
            }
        }

        return set;
    }

    /// <summary>
    /// Gets <see cref="DiskImagePartitionCollection"/> of all selected assigned partitions
    /// read from the passed <see cref="SelectedPartitionCollection"/> by a call to 
    /// <see cref="LoadSelectedPartitions(SelectedPartitionCollection)"/>.
    /// </summary>
    /// <param name="selectedPartitions"><see cref="SelectedPartitionCollection"/></param>
    /// <returns><see cref="DiskImagePartitionCollection"/></returns>
    public DiskImagePartitionCollection? GetSelectedPartitions(SelectedPartitionCollection selectedPartitions)
    {
        if (selectedPartitions == null)
        {
            Internals.Log?.Debug("GetSelectedPartitions: selectedPartitions is null");
            return null;
        }

        DiskImagePartitionCollection diskImagePartitionCollection = new();

        var resolved = ResolveAll(selectedPartitions);

        // First go through all drives

        foreach (DiskImagePartition drive in this.Where(p => p.IsDrive && !p.IsRegionAlwaysToIgnore))
        {
            if (resolved.Contains(drive))
            {
                diskImagePartitionCollection.Add(drive);
            }
        }

        foreach (DiskImagePartition diskImagePartition in this.Where(p => !p.IsDrive && !p.IsRegionAlwaysToIgnore))
        {
            if (resolved.Contains(diskImagePartition))
            {
                // A partition is added only when its parent disk is not already in the result, so
                // its size is not counted twice.
                if (diskImagePartition.ParentDisk == null ||
                    !diskImagePartitionCollection.Any(p => p == diskImagePartition.ParentDisk))
                {
                    diskImagePartitionCollection.Add(diskImagePartition);
                }
            }
        }

        return diskImagePartitionCollection;
    }

    /// <summary>
    /// Gets the sum of all used space sizes of all volumes of all selected partitions
    /// passed via <paramref name="selectedPartitions"/>.
    /// </summary>
    /// <param name="selectedPartitions">Selected partitions.</param>
    /// <param name="usedSpace">Whether returning used space size (<c>true</c>) or partition size (<c>false</c>).</param>
    /// <returns><see cref="ulong"/></returns>
    public ulong SizeOfPartitions(SelectedPartitionCollection selectedPartitions, bool usedSpace)
    {
        DiskImagePartitionCollection? diskImagePartitionCollection = GetSelectedPartitions(selectedPartitions);

        if (diskImagePartitionCollection == null)
            return 0;

        ulong nSize = 0;

        foreach (DiskImagePartition part in diskImagePartitionCollection)
        {
            nSize += (usedSpace ? part.UsedSpaceSize : part.Size).GetValueOrDefault();
        }

        return nSize;
    }

    /// <summary>
    /// Tries to find a <see cref="DiskImagePartition"/> in this collection that is most likely backup up from the passed partition, <paramref name="backedUpVolume"/>.
    /// </summary>
    /// <param name="backedUpVolume"><see cref="DiskImagePartition"/></param>
    /// <returns><see cref="DiskImagePartition"/></returns>
    public DiskImagePartition? Find(DiskImagePartition backedUpVolume)
    {
        for (int iPartition = 0; iPartition < Count; ++iPartition)
        {
            DiskImagePartition diskImagePartition = this[iPartition];

            if (diskImagePartition.IsVeryLikelyBackedUpVolume(backedUpVolume))
            {
                return diskImagePartition;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries to find the partition with the passed partition name, e.g. "C:".
    /// </summary>
    /// <param name="volumeLetter">Volume letter, e.g. "C:".</param>
    public DiskImagePartition? FindByName(string? volumeLetter)
    {
        if (volumeLetter != null)
        {
            for (int iIndex = 0; iIndex < Count; ++iIndex)
            {
                DiskImagePartition diskImagePartition = this[iIndex];

                // Only the first two characters are compared, so "C:\" matches "C:". A string
                // shorter than two characters throws.
                if (diskImagePartition.Name == volumeLetter[..2])
                {
                    return diskImagePartition;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gets whether a <see cref="DiskImagePartition"/> assigned to this
    /// <see cref="DiskImagePartitionCollection"/> is the "System" volume.
    /// </summary>
    public bool IsSystemVolumeContained => this.Any(p => p.IsSystemVolume);

    /// <summary>
    /// Gets whether a <see cref="DiskImagePartition"/> assigned to this
    /// <see cref="DiskImagePartitionCollection"/> is a Windows volume.
    /// </summary>
    public bool IsWindowsVolumeContained => this.Any(p => p.IsWindowsVolume);

    /// <summary>
    /// Initializes this <see cref="DiskImagePartitionCollection"/> with the partitions
    /// of the passed <see cref="ImageInformation"/> created a call of
    /// <see cref="DiskImageEAL.GetImageInformation(string?)"/>.
    /// </summary>
    /// <param name="imageInformation"><see cref="ImageInformation"/></param>
    public void InitFromImage(ImageInformation imageInformation)
    {
        if (imageInformation == null)
            return;

        ImageDriveList imageDriveList = imageInformation.GetDriveList();

        int nEmptySpaceIndex = 0;

        for (uint nDriveIndex = 0; nDriveIndex < imageInformation.GetDiskCount(); ++nDriveIndex)
        {
            ImageDrive drive = imageDriveList.Get(nDriveIndex);

            ImageDriveVolumeList imageDriveVolumeList = new(drive);
            ImageDriveRegionList imageDriveRegionList = new(drive);

            DiskImagePartition diskImagePartition = new()
            {
                IsDrive = true,
                Children = [],
                Model = drive.GetModel()?.ToString() ?? string.Empty,
                Size = drive.GetSize(),
                ImageDrive = drive,
                IsResidingInImage = true
            };

            DisksCount += 1;

            AddWithIndex(diskImagePartition);

            ulong nRegionsTotalSize = 0;

            for (uint nRegionIndex = 0; nRegionIndex < imageDriveRegionList.GetCount(); ++nRegionIndex)
            {
                ImageRegion region = imageDriveRegionList.Get(nRegionIndex);

                Region.RegionFlags regionFlags = region.GetRegionFlags();

                // Empty Space Index is handled in MainViewModel.

                Region.RegionFlags driveType = GetDriveType(regionFlags);

                if (driveType != 0)
                {
                    diskImagePartition.RegionFlags = driveType;
                }

                DiskImagePartition partition = new()
                {
                    ParentDisk = diskImagePartition,

                    RegionOffset = region.GetOffset(),
                    Size = region.GetSize(),
                    RegionFlags = regionFlags,
                    Free = null,
                    ImageRegion = region,

                    IsInImageContained = region.IsCompleteImageRegion(),
                    IsResidingInImage = true
                };

                // Duplicate regions are skipped, matched by disk index, flags, offset and size, so
                // they are neither added nor counted toward the disk size.
                if (!DoesRegionExist(partition))
                {
                    nRegionsTotalSize += partition.Size;
                    AddWithIndex(partition);

                    diskImagePartition.Children.Add(partition);
                }
            }

            // A disk counts as fully contained when its unique regions exactly fill its size; `|=`
            // never clears a value that is already set.
            diskImagePartition.IsInImageContained |= diskImagePartition.Size == nRegionsTotalSize;

            for (uint nVolumeIndex = 0; nVolumeIndex < imageDriveVolumeList.GetCount(); ++nVolumeIndex)
            {
                ImageVolume volume = imageDriveVolumeList.Get(nVolumeIndex);

                string szName = volume.GetName() ?? string.Empty;
                string szLabel = volume.GetLabel() ?? string.Empty;
                ulong nVolumeSize = volume.GetSize();
                ulong nSizeFree = volume.GetFreeSpace();
                ulong nVolumeOffset = volume.GetOffset();

                DiskImagePartition? partition = FindByOffset(diskImagePartition, nVolumeOffset);

                if (partition == null)
                {
                    Internals.Log?.Error($"InitFromImage: Partition not found by offset for volume '{szLabel}' at offset {nVolumeOffset}");
                    // Volumes that cannot be placed still count toward PartitionsCount.
                    PartitionsCount += 1;
                    continue;
                }

                partition.Name = szName;
                partition.Path = szName;
                partition.VolumeLabel = szLabel;
                partition.VolumeOffset = nVolumeOffset;
                partition.Size = nVolumeSize;
                partition.FileSystem = volume.GetFilesystem();
                partition.Free = partition.HasFileSystem ? nSizeFree : null;
                partition.IsSystemVolume = volume.IsSystemVolume();
                partition.ImageVolume = volume;
                partition.IsInImageContained |= volume.IsCompleteImageVolume();

                Internals.Log?.Debug($"InitFromImage: Volume {szLabel} - Size={partition.Size}, Free={partition.Free}, FileSystem={partition.FileSystem}, HasFileSystem={partition.HasFileSystem}, IsResidingInImage={partition.IsResidingInImage}, UsedSpaceSize={partition.UsedSpaceSize}");

                if (string.IsNullOrEmpty(szName) && partition != null)
                {
                    var imageCreationComputer = imageInformation.GetCreationComputer();
                    var machineName = Environment.MachineName;

                    // A volume without a name in the image takes its letter from the live disk
                    // list only when the image was made on this computer, compared without regard
                    // to case.
                    if (!string.IsNullOrEmpty(imageCreationComputer) && string.Equals(imageCreationComputer, machineName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        DiskImagePartition? dip = SharedGlobals.DiskImageControl.DiskImagePartitionList.Find(partition);

                        if (dip != null)
                        {
                            partition.Name = dip.Name;
                        }
                    }
                }

                PartitionsCount += 1;
            }

            // Remove "always to ignore" children only after we've gone though all of them.
            // Otherwise, there could be an exception thrown because an index is wrong.

            for (int nPartIndex = Count - 1; nPartIndex >= 0; --nPartIndex)
            {
                DiskImagePartition diskPart = this[nPartIndex];

                if (!diskPart.IsDrive && diskPart.IsRegionAlwaysToIgnore)
                {
                    Remove(diskPart);
                }
            }

            // Do the indexing here, after the children were filtered.
            foreach (DiskImagePartition partition in diskImagePartition.Children)
            {
                if (partition.IsEmptySpace && !partition.IsRegionAlwaysToIgnore)
                {
                    partition.EmptySpaceIndex = ++nEmptySpaceIndex;
                }
            }
        }
    }

    private bool DoesRegionExist(DiskImagePartition region) =>
        this.Any(p =>
            p.ParentDisk?.DiskIndex == region.ParentDisk?.DiskIndex &&
            p.RegionFlags == region.RegionFlags &&
            p.RegionOffset == region.RegionOffset &&
            p.Size == region.Size);

    /// <summary>
    /// Converts a <see cref="DiskImagePartition"/> to a <see cref="SelectedPartition"/>.
    /// </summary>
    /// <param name="partition">Partition to be converted.</param>
    /// <returns><see cref="SelectedPartition"/></returns>
    public static SelectedPartition ToSelectedPartition(DiskImagePartition partition)
    {
        SelectedPartition selectedPartition = new(partition.UniqueID);
        CaptureIdentity(selectedPartition, partition);

        return selectedPartition;
    }

    private static SelectedPartition.SourceKind KindOf(DiskImagePartition partition) =>
        partition.IsDrive ? SelectedPartition.SourceKind.Disk :
        partition.IsVolume ? SelectedPartition.SourceKind.Volume :
        SelectedPartition.SourceKind.Region;

    private static DiskImagePartition? DiskOf(DiskImagePartition partition) =>
        partition.IsDrive ? partition : partition.ParentDisk;

    /// <summary>
    /// Records the identity of the physical disk a selected partition belongs to, next
    /// to its positional identity. Without it, an attached but unknown disk is
    /// indistinguishable from a stale selection, so the first backup against such a
    /// disk could silently change what the next one would select.
    /// </summary>
    private static void CaptureIdentity(SelectedPartition selected, DiskImagePartition partition)
    {
        var identity = DiskOf(partition)?.DiskIdentity;

        // Image entries, disks without identity, and identities with both an empty GUID and a zero
        // signature leave the selection as it is. The selection then stays positional and resolves
        // through the legacy path.
        if (partition.IsResidingInImage || identity == null || (identity.DiskGuid.Length == 0 && identity.Signature == 0))
            return;

        selected.Kind = KindOf(partition);
        selected.DiskGuid = identity.DiskGuid.Length > 0 ? identity.DiskGuid : null;
        selected.DiskSignature = identity.Signature;
        // For a whole disk, offset and size stay null; FindByDiskIdentity returns the disk itself
        // without reading them.
        selected.PartitionOffset = partition.IsDrive ? null : partition.Offset;
        selected.PartitionSize = partition.IsDrive ? null : partition.Size;
    }

    /// <summary>
    /// A disk matches only when it has a recorded identity and that identity matches the GUID and
    /// signature saved with the selection; a disk scanned without identity never matches.
    /// </summary>
    private static bool IsOnDiskOf(SelectedPartition selected, DiskImagePartition? disk) =>
        disk?.DiskIdentity != null &&
        new Partitions.PhysicalDiskIdentity(
            selected.DiskGuid, selected.DiskSignature).Matches(disk.DiskIdentity);

    /// <summary>
    /// Finds the partition in this collection that is meant by a selected partition,
    /// and recovers from indices that went stale when a rescan reordered the disks.
    /// </summary>
    /// <returns>The requested partition, or <c>null</c> when it is not attached.</returns>
    internal DiskImagePartition? ResolveSelected(SelectedPartition selected)
    {
        // The identifier taken at face value: the fast path, and what identifies the
        // very same object between scans.
        DiskImagePartition? direct = this.FirstOrDefault(p => !p.IsRegionAlwaysToIgnore && selected.Equals(p.UniqueID));
        // The identifier alone is trusted only when the selection carries no disk identity, or
        // when the object it names still sits on the disk with that identity. Otherwise the same
        // identifier on a reordered scan would silently pick a different disk.
        if (direct != null && (!selected.HasDiskIdentity || IsOnDiskOf(selected, DiskOf(direct))))
        {
            if (!selected.HasDiskIdentity)
                CaptureIdentity(selected, direct); // selections saved before identity was recorded

            return direct;
        }

        // The identifier says "the first disk", which may no longer be the disk that
        // was selected. Find the disk by what it is, and the partition by its position
        // on it - the offset and size are what backup records for every storage object.
        DiskImagePartition? resolved = selected.HasDiskIdentity
            ? FindByDiskIdentity(selected)
            : FindLegacyRegion(selected);

        if (resolved != null)
        {
            Internals.Log?.Info($"Backup source '{selected.ID}' found as '{resolved.UniqueID.ID}' ({resolved.VolumeLabel}{resolved.Model}) by its {(selected.HasDiskIdentity ? "disk identity" : "offset and size")}");
            // The selection is rewritten to the identifier found now, so later lookups hit the
            // fast path until the disks are reordered again.
            selected.ID = resolved.UniqueID.ID;
            CaptureIdentity(selected, resolved);
        }
        else if (direct != null)
        {
            Internals.Log?.Debug($"Backup source '{selected.ID}' now names another disk ({DiskOf(direct)?.DiskIdentity}); not used");
        }
        else
        {
            Internals.Log?.Debug($"Backup source '{selected.ID}' is not attached");
        }

        return resolved;
    }

    /// <summary>
    /// Resolved by the disk's own identity, not by where it happens to be in the
    /// enumeration: declines anything that does not match the recorded identity
    /// exactly, and anything that cannot be told apart into exactly one object.
    /// </summary>
    private DiskImagePartition? FindByDiskIdentity(SelectedPartition selected)
    {
        var diskMatches = this.Where(p =>
            p.IsDrive && !p.IsRegionAlwaysToIgnore && !p.IsResidingInImage && IsOnDiskOf(selected, p)).ToList();

        // Zero or several disks with the same identity both decline; picking one of two matching
        // disks could back up the wrong one.
        if (diskMatches.Count != 1)
            return null;

        DiskImagePartition disk = diskMatches[0];

        if (selected.Kind == SelectedPartition.SourceKind.Disk)
            return disk;

        // Without a recorded offset a partition cannot be placed on the disk, so nothing is
        // returned rather than guessing.
        if (selected.PartitionOffset == null)
            return null;

        var matches = this.Where(p =>
            !p.IsDrive && !p.IsRegionAlwaysToIgnore && p.ParentDisk == disk &&
            KindOf(p) == selected.Kind && p.Offset == selected.PartitionOffset).ToList();

        // The size breaks ties only when more than one partition of this kind shares the offset;
        // with a single match the size is not checked, so a resized partition is still found.
        if (matches.Count > 1 && selected.PartitionSize != null)
            matches = matches.Where(p => p.Size == selected.PartitionSize).ToList();

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Selections saved before the disk's identity was recorded can only be matched
    /// by position. The disk is not known for certain, but written this way, only a
    /// genuine disk can carry such an offset and size, and only a mistaken enumeration
    /// could present two of them to backup at once.
    /// </summary>
    private DiskImagePartition? FindLegacyRegion(SelectedPartition selected)
    {
        // The source path is expected to end in "\offset\size". For example "…\1048576\524288000"
        // gives offset 1048576 and size 524288000, and the suffix becomes "\1048576\524288000".
        string[] parts = selected.SourcePath.Split('\\');

        if (parts.Length < 3 ||
            !ulong.TryParse(parts[^2], out ulong offset) ||
            !ulong.TryParse(parts[^1], out ulong size))
        {
            return null;
        }

        string suffix = $"\\{offset}\\{size}";

        // Only plain regions on live disks are considered. Volumes, image entries and ignored
        // regions are excluded, and an ambiguous match returns null.
        var matches = this.Where(p =>
            !p.IsDrive && !p.IsVolume && !p.IsResidingInImage &&
            !p.IsRegionAlwaysToIgnore && p.UniqueID.ID.EndsWith(suffix, StringComparison.Ordinal)).ToList();

        return matches.Count == 1 ? matches[0] : null;
    }
}

/*
 * Presents one disk, volume or empty region of a disk image as a row in drive lists. Names, type
 * texts, fill grades and icons are derived from the wrapped partition model and exposed through
 * IDriveRow. Rows are linked through the collection they belong to: selecting or retargeting a
 * drive pushes change notifications to other rows, and while a parent drive has a target, its
 * child rows hide their own. Target choice flows through TargetList, SelectedTargetItem and
 * UpdateProperties, which raises notifications for every derived target property. A static
 * one-entry cache speeds up TranslateDrive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.DiskImage.EAL.Lib.Region;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    using MelsaRa.DiskImage.Resources.Properties;

    public class DiskImagePartitionViewModel : DiskImagePartitionBaseViewModel, IDriveRow
    {
        public string BlockedActionText { get; set; } = string.Empty;

        /// <summary>
        /// This is the wrapped model, and nearly every property reads through to it. Copies made by
        /// the second constructor share the same model.
        /// </summary>
        public DiskImagePartition DiskImagePartition;

        /// <summary>
        /// The collection this row lives in, used to reach parent and child rows and the selection
        /// callback. It may be null, and then those links are skipped.
        /// </summary>
        private DiskImagePartitionCollectionViewModel ParentCollection;
        
        /// <summary>
        /// Marks rows for unused volumes, which keep their own target even when the parent drive
        /// has one.
        /// </summary>
        private readonly bool IsUnusedVolume;

        private ImageSource _IconPath;
        /// <summary>
        /// Set after the first icon lookup even when no icon was found, so the lookup runs only
        /// once.
        /// </summary>
        private bool _IconPathWasChecked;

        /// <summary>
        /// Single-entry cache for TranslateDrive, shared by all instances: the last translated
        /// drive string and its row.
        /// </summary>
        private static DiskImagePartitionViewModel LastDiskImagePartition;
        private static string LastDrive;

        private DiskImagePartitionViewModel _parentDrive;

        private TargetItem _SelectedTargetItem;


#region Construction

        public DiskImagePartitionViewModel(DiskImagePartition diskImagePartition, DiskImagePartitionCollectionViewModel diskImagePartitionViewModels = null, bool isUnusedVolume = false)
        {
            DiskImagePartition = diskImagePartition;
            IsUnusedVolume = isUnusedVolume;
            AddParent(diskImagePartitionViewModels);
        }

        /// <summary>
        /// Copy constructor: it shares the model and the selected target item but builds new target
        /// items that carry only TargetPartition. IsUnusedVolume is not copied.
        /// </summary>
        public DiskImagePartitionViewModel(DiskImagePartitionViewModel diskImagePartitionViewModel, DiskImagePartitionCollectionViewModel diskImagePartitionViewModels = null)
        {
            DiskImagePartition = diskImagePartitionViewModel.DiskImagePartition;
            
            _SelectedTargetItem = diskImagePartitionViewModel._SelectedTargetItem;
            if (diskImagePartitionViewModel.TargetList != null)
            {
                TargetList = new ObservableCollection<TargetItem>();
                foreach (var targetItem in diskImagePartitionViewModel.TargetList)
                {
                    TargetList.Add(new TargetItem() { TargetPartition = targetItem.TargetPartition });
                }
            }

            AddParent(diskImagePartitionViewModels);
        }

        /// <summary>
        /// Replaces the collection link. Clearing _parentDrive makes ParentDrive search the new
        /// collection.
        /// </summary>
        public void AddParent(DiskImagePartitionCollectionViewModel diskImagePartitionViewModels)
        {
            ParentCollection = diskImagePartitionViewModels;
            
            _parentDrive = null;
        }

#endregion

        public bool IsDiskImagePartition(DiskImagePartition diskImagePartition)
        {
            // Compares with the model's IsEqual, not by reference. The argument must not be null.
            return diskImagePartition.IsEqual(DiskImagePartition);
        }

#region Properties

        public override bool? Selected
        {
            get { return DiskImagePartition.Selected; }
            set
            {
                // Acting only on a real change avoids repeated notifications and callback calls
                // when a binding writes back the same value.
                if (!Equals(DiskImagePartition.Selected, value))
                {
                    DiskImagePartition.Selected = value;

                    RaisePropertyChanged(nameof(Selected));

                    // if this is a drive, the children have to be informed
                    if (IsDrive)
                    {
                        // Children is null-checked inside the loop condition; a null list compares
                        // as false and ends the loop at once.
                        for (int i = 0; i < DiskImagePartition.Children?.Count; i++)
                        {
                            var model = DiskImagePartition.Children[i];
                            ParentCollection?.GetViewModel(model)?.RaisePropertyChanged(nameof(Selected));
                        }
                    }

                    // if this is a child, the drive has to be informed
                    ParentCollection?.GetViewModel(DiskImagePartition.ParentDisk)?.RaisePropertyChanged(nameof(Selected));

                    // This runs last, after every affected row has been notified.
                    ParentCollection?.SelectionChangedCallback?.Invoke();
                }
            }
        }

        public ImageSource IconPath
        {
            get
            {
                // Volumes get a folder icon looked up by Name and drives a default drive icon,
                // while other regions keep a null icon.
                if (!_IconPathWasChecked)
                {
                    if (DiskImagePartition.IsVolume)
                    {
                        _IconPath = IconHelper.FindIconForFolder(DiskImagePartition.Name, IconReader.IconSize.Small, false);
                    }
                    else if (DiskImagePartition.IsDrive)
                    {
                        _IconPath = IconHelper.GetDefaultDriveIcon();
                    }
                    _IconPathWasChecked = true;
                }

                return _IconPath;
            }
        }

        /// <summary>
        /// Checks every row in the collection, not just this row's own parent. It is true when any
        /// drive row is not hidden and false when there is no collection.
        /// </summary>
        public bool IsAnyParentDriveVisible => ParentCollection?.Any(p => p.IsDrive && !p.IsRegionHidden) ?? false;
        /// <summary>
        /// Feeds IsIndented, so volume rows are indented only while some drive row is shown.
        /// </summary>
        public bool IsVolumeAndDriveVisible => !IsDrive && IsAnyParentDriveVisible;

        public override bool IsDrive => DiskImagePartition.IsDrive;
        public bool IsVolume => DiskImagePartition.IsVolume;
        public bool IsEmptyRegion => DiskImagePartition.IsEmptyRegion;
        public bool IsEmptySpace => DiskImagePartition.IsEmptySpace;
        public bool IsRegionOnly => DiskImagePartition.IsRegionOnly;

        // uints
        public ulong Size => DiskImagePartition.Size;
        /// <summary>
        /// IsOnlyAsInformation is always false here, so Free and UsedSpaceSize pass the model's
        /// values through.
        /// </summary>
        public ulong? Free => IsOnlyAsInformation ? 0 : DiskImagePartition.Free;
        public ulong? UsedSpaceSize => IsOnlyAsInformation ? 0 : DiskImagePartition.UsedSpaceSize;
        /// <summary>
        /// Percentage of used space, truncated: 50 used of 200 gives 25. A null used size counts as
        /// 0, and a size of 0 yields 0 instead of dividing by zero.
        /// </summary>
        public long FillGradeValue => Size > 0 ? (long)(100d * (UsedSpaceSize ?? 0) / Size) : 0;
        public bool IsProgressVisible => true;
        public bool IsControlActive => true;

        // strings
        public string Name => DiskImagePartition.Name;
        public string VolumeLabel => DiskImagePartition.VolumeLabel;
        /// <summary>
        /// Upper-cased text of the file system, or empty when the model has none.
        /// </summary>
        public string FileSystem => DiskImagePartition.FileSystem?.ToString().ToUpperInvariant() ?? string.Empty;
        public string Model => DiskImagePartition.Model;

        // longs
        public long DiskIndex => DiskImagePartition.DiskIndex;

        // bools
        public override bool IsRegionHidden => DiskImagePartition.IsRegionHidden;
        public bool IsInImageContained => DiskImagePartition.IsInImageContained;
        public bool IsResidingInImage => DiskImagePartition.IsResidingInImage;

        // int
        public int EmptySpaceIndex => DiskImagePartition.EmptySpaceIndex;

        public bool IsOnlyAsInformation => false;

        /// <summary>
        /// Use this one for GUI presenting.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // The checks run in order, so an empty region is named unallocated even if other
                // flags are set. Rows that match no case get an empty string.
                var result = string.Empty;
                if (IsEmptyRegion)
                {
                    result = Resources.DiskImagePartition_Unallocated;
                }
                else if (IsDrive)
                {
                    result = Model;
                }
                else if (IsVolume)
                {
                    // Label "Data" with name "D:" gives "Data (D:)". Only one of the two gives
                    // that one alone, and neither falls back to NamelessVolumeName.
                    result = string.IsNullOrEmpty(VolumeLabel)
                        ? (string.IsNullOrEmpty(Name)
                            ? string.Empty
                            : Name)
                        : (string.IsNullOrEmpty(Name)
                            ? VolumeLabel
                            : string.Format("{0} ({1})", VolumeLabel, Name));
                    if (string.IsNullOrEmpty(result))
                    {
                        result = NamelessVolumeName;
                    }
                }
                else if (IsEmptySpace)
                {
                    result = string.Format(Resources.DiskImagePartition_EmptySpace_Template, EmptySpaceIndex);
                }

                return result;
            }
        }

        private string NamelessVolumeName
        {
            get
            {
                // Recovery partitions get their own name before any numbering is tried.
                if (DiskImagePartition.IsRecoveryPartition)
                {
                    return Resources.BackupSource_RecoveryPartition;
                }

                var index = PartitionIndex;
                // PartitionIndex is zero-based, so index 0 is shown as partition 1. A value of -1
                // means no position and gives the unnumbered text.
                return index < 0
                    ? Resources.DiskImagePartition_Partition
                    : string.Format(Resources.DiskImagePartition_Partition_Number, index + 1);
            }
        }

        /// <summary>
        /// Position among the parent disk's children after dropping always-ignored and empty
        /// regions and sorting by Offset. For example, with none dropped, children at offsets 2048,
        /// 0 and 4096 put the one at 2048 at index 1. Yields -1 when there is no parent disk, no
        /// children, or the partition is not among them.
        /// </summary>
        private int PartitionIndex => DiskImagePartition.ParentDisk?.Children
                    ?.Where(p => !p.IsRegionAlwaysToIgnore && !p.IsEmptyRegion)
                    .OrderBy(p => p.Offset)
                    .ToList()
                    .FindIndex(p => p == DiskImagePartition) ?? -1;

        public string DriveTypeText
        {
            get
            {
                if (IsDrive)
                {
                    // Only exact flag values match; any other value, including a combination of
                    // flags, falls through to the empty result.
                    switch (DiskImagePartition.RegionFlags)
                    {
                        case RegionFlags.MBRRegion:
                            return Resources.DiskImagePartition_DriveType_MBR;
                        case RegionFlags.LDMRegion:
                            return Resources.DiskImagePartition_DriveType_LDM;
                        case RegionFlags.GPTRegion:
                            return Resources.DiskImagePartition_DriveType_GPT;
                        default:
                            break;
                    }
                }

                return string.Empty;
            }
        }

        public string DisplayType
        {
            get
            {
                if (IsEmptyRegion)
                {
                    return Resources.DiskImagePartition_Unallocated;
                }

                if (IsDrive)
                {
                    // Drives without a known partition style get the plain drive text.
                    return string.IsNullOrEmpty(DriveTypeText)
                        ? Resources.DiskImagePartition_Drive
                        : string.Format(Resources.DiskImagePartition_Drive_Template, DriveTypeText);
                }
                
                if (IsVolume)
                {
                    // Unlike NamelessVolumeName, this does not check for -1, so a partition
                    // without a position shows number 0.
                    return string.Format(Resources.DiskImagePartition_Partition_Template, PartitionIndex + 1, FileSystem);
                }

                // Empty space and any other region show a dash.
                return "-";
            }
        }

        public string TypeText
        {
            get
            {
                // Volumes show their info tags in place of the file system that DisplayType uses,
                // and other rows fall back to DisplayType.
                if (IsVolume && !IsEmptyRegion)
                {
                    var diskInfo = DiskInfo;
                    if (string.IsNullOrEmpty(diskInfo))
                    {
                        return Resources.DiskImagePartition_Partition;
                    }
                    return string.Format(Resources.DiskImagePartition_Partition_Template, PartitionIndex + 1, diskInfo);
                }

                return DisplayType;
            }
        }

        public string DiskInfo
        {
            get
            {
                // Drives, empty regions and empty space carry no tags.
                if (IsDrive || IsEmptyRegion || IsEmptySpace)
                {
                    return string.Empty;
                }

                var diskInfo = new List<string>();
                if (DiskImagePartition.IsSystemVolume)
                {
                    diskInfo.Add(Resources.DiskImagePartition_Info_Boot);
                }

                if (DiskImagePartition.IsEFISystemPartition)
                {
                    diskInfo.Add(Resources.DiskImagePartition_Info_System);
                }

                // The hidden tag applies only to volumes that have no drive letter and are neither
                // the system volume nor the EFI partition. A system volume that is also an EFI
                // partition gets both the boot and system tags, joined with ", ".
                if (IsVolume && !DiskImagePartition.HasVolumeLetter && !DiskImagePartition.IsEFISystemPartition && !DiskImagePartition.IsSystemVolume)
                {
                    diskInfo.Add(Resources.DiskImagePartition_Info_Hidden);
                }

                return string.Join(", ", diskInfo);
            }
        }

        public override UniqueID UniqueID => DiskImagePartition.UniqueID;

        /// <summary>
        /// Appends the upper-cased file system and the converted size in parentheses after
        /// DisplayName. Parts that are empty or convert to null are left out, and when none remain,
        /// the name stands alone.
        /// </summary>
        public override string ToString()
        {
            var result = DisplayName;

            var infos = new List<string>();
            if (!string.IsNullOrEmpty(FileSystem))
            {
                infos.Add(FileSystem);
            }
            if (Size > 0)
            {
                var size = Converter.ConvertBytes(Size);
                if (size != null)
                {
                    infos.Add(size);
                }
            }

            if (infos.Count > 0)
            {
                result += " (" + string.Join(", ", infos) + ")";
            }

            return result;
        }

        /// <summary>
        /// Turns a drive string into a display name. Null gives an empty string, and a repeat of
        /// the last drive, compared case-insensitively, is answered from the static cache.
        /// Otherwise the first partition in the global list whose non-empty Path ends the string is
        /// wrapped in a new row without a collection and cached. Without a match, the input comes
        /// back unchanged.
        /// </summary>
        public static string TranslateDrive(string drive)
        {
            if (drive == null)
            {
                return string.Empty;
            }

            if (LastDiskImagePartition != null && LastDrive != null && LastDrive.Equals(drive, StringComparison.InvariantCultureIgnoreCase))
            {
                return LastDiskImagePartition.DisplayName;
            }

            var match = SharedGlobals.DiskImageControl.DiskImagePartitionList
                .FirstOrDefault(p => p.Path.Length > 0 && drive.EndsWith(p.Path, StringComparison.InvariantCultureIgnoreCase));

            if (match != null)
            {
                LastDiskImagePartition = new DiskImagePartitionViewModel(match, null);
                LastDrive = drive;
                return LastDiskImagePartition.DisplayName;
            }

            return drive;
        }

        /// <summary>
        /// Null for drive rows and when there is no parent disk or no collection. Otherwise it
        /// looks for the row wrapping the same parent object, falls back to GetViewModel's IsEqual
        /// match, and stores the result. A null result is not stored, so the search repeats on the
        /// next read.
        /// </summary>
        public IDriveRow ParentDrive => IsDrive || (DiskImagePartition.ParentDisk == null || ParentCollection == null)
            ? null
            : _parentDrive ??= ParentCollection.OfType<DiskImagePartitionViewModel>()
                .FirstOrDefault(vm => vm.DiskImagePartition == DiskImagePartition.ParentDisk)
              ?? ParentCollection.GetViewModel(DiskImagePartition.ParentDisk);

#endregion

#region IDriveRow properties

        public bool IsHidden => IsRegionHidden;
        public bool IsIndented => IsVolumeAndDriveVisible;
        public long SortIndex => DiskIndex;
        public ImageSource Icon => IconPath;
        public ulong? UsedSpace => UsedSpaceSize;
        public long FillGrade => FillGradeValue;
        /// <summary>
        /// Explicit implementation: to IDriveRow, empty space counts as an empty region too, while
        /// the public IsEmptyRegion covers only real empty regions.
        /// </summary>
        bool IDriveRow.IsEmptyRegion => IsEmptyRegion || IsEmptySpace;
        public bool IsSystem => DiskImagePartition.IsSystemVolume || DiskImagePartition.IsEFISystemPartition;
        public string InfoTag => DiskInfo;
        public string DriveModel => Model;
        public string PartitionStyleText => DriveTypeText;
        public bool HasCheckBox => true;
        public bool IsSelectable => IsControlActive;
        public string StatusText => string.Empty;
        public MelsaRa.Shared.Lib.UI.Controls.PillTone StatusTone => default;
        public string ToolTip => null; // always null for now
        /// <summary>
        /// True only when a target is selected and assigned. SelectedTargetItem is null while the
        /// parent drive has a target, so child rows then report false.
        /// </summary>
        public bool HasValidTarget => SelectedTargetItem?.IsAssigned ?? false;
        /// <summary>The chosen target as the target columns show it; empty when none.</summary>
        public string TargetDisplayName => SelectedTargetItem?.ToString() ?? string.Empty;
        /// <summary>The full text of an assigned target (the column may cut it short).</summary>
        public string TargetToolTip => HasValidTarget ? TargetDisplayName : null;
        
        // ui properties

        public bool IsOptical => DiskImagePartition.IsOptical;
        /// <summary>
        /// Counts enabled items, and a single enabled entry means there is nothing to choose. A
        /// null list gives a null count, which compares as false.
        /// </summary>
        public bool IsTargetAvailable => TargetList?.Count(p => p.IsItemEnabled) > 1;
        public bool IsTargetListVisible => IsTargetAvailable && !IsParentAsTargetSelected && !IsOnlyAsInformation;
        
        /// <summary>
        /// Text of the selected target for unused-volume rows whose target partition is an
        /// UnusedVolumeViewModel; empty otherwise.
        /// </summary>
        private string UnusedVolumeLetter
        {
            get
            {
                if (IsUnusedVolume)
                {
                    var unusedVolume = SelectedTargetItem?.TargetPartition as UnusedVolumeViewModel;
                    if (unusedVolume != null)
                    {
                        return unusedVolume.ToString();
                    }
                }

                return string.Empty;
            }
        }

        public ICommand BlockedActionCommand { get; set; }
        /// <summary>
        /// Shown only when a command and text exist, the row has no target choice, its parent drive
        /// has no target and it is not information-only.
        /// </summary>
        public bool HasBlockedAction => BlockedActionCommand != null && !string.IsNullOrEmpty(BlockedActionText) && !IsTargetAvailable && !IsParentAsTargetSelected && !IsOnlyAsInformation;
        
        public string InfoText
        {
            get
            {
                // Checks run in priority order: information-only, then parent drive targeted, then
                // blocked action, then missing targets. The blocked-action case returns empty
                // text, so IsInfoTextAvailable is false.
                if (IsOnlyAsInformation)
                {
                    return Resources.DiskImagePartitionControl_OnlyAsInformation;
                }

                if (IsParentAsTargetSelected)
                {
                    return IsUnusedVolume
                        ? string.Format(Resources.DiskImagePartitionControl_UnusedVolume_ParentAsTargetSelected, UnusedVolumeLetter)
                        : Resources.DiskImagePartitionControl_ParentAsTargetSelected;
                }

                if (HasBlockedAction)
                {
                    return string.Empty;
                }

                if (!IsTargetAvailable)
                {
                    return Resources.DiskImagePartitionControl_TargetNotAvailable;
                }

                return string.Empty;
            }
        }
        
        public bool IsInfoTextAvailable => !string.IsNullOrEmpty(InfoText);
        
        public override bool IsParentAsTargetSelected
        {
            get
            {
                // Top-level rows have no parent disk and return false. A parent with no row in the
                // collection also gives false.
                if (DiskImagePartition.ParentDisk != null)
                {
                    var parentPartitionVM = ParentCollection?.GetViewModel(DiskImagePartition.ParentDisk);
                    return parentPartitionVM?.HasValidTarget ?? false;
                }

                return false;
            }
        }

        public override TargetItem SelectedTargetItem
        {
            // While the parent drive has a valid target, ordinary rows report no target of their
            // own. The stored item is kept and returns once the parent's target goes away, and
            // unused-volume rows always return their stored item.
            get => IsParentAsTargetSelected && !IsUnusedVolume
                ? null
                : _SelectedTargetItem;
            set
            {
                // Null and equal values are ignored and raise no notification, which is why
                // ResetTarget calls UpdateProperties itself.
                if (value != null && !value.Equals(_SelectedTargetItem))
                {
                    _SelectedTargetItem = value;
                    UpdateProperties();

                    // A drive's target decides whether its children show targets, so every row in
                    // the collection is refreshed, not only the children.
                    if (IsDrive && ParentCollection != null)
                    {
                        foreach (DiskImagePartitionViewModel child in ParentCollection)
                        {
                            child.UpdateProperties();
                        }
                    }
                }
            }
        }

        public override void UpdateProperties()
        {
            // These properties are computed and have no setters, so this raises notifications for
            // all of them at once. Call it after anything that changes this row's target or its
            // parent drive's target.
            RaisePropertyChanged(nameof(SelectedTargetItem));
            RaisePropertyChanged(nameof(HasValidTarget));
            RaisePropertyChanged(nameof(TargetDisplayName));
            RaisePropertyChanged(nameof(TargetToolTip));
            RaisePropertyChanged(nameof(IsTargetAvailable));
            RaisePropertyChanged(nameof(IsTargetListVisible));
            RaisePropertyChanged(nameof(IsOnlyAsInformation));
            RaisePropertyChanged(nameof(IsParentAsTargetSelected));
            RaisePropertyChanged(nameof(HasBlockedAction));
            RaisePropertyChanged(nameof(InfoText));
            RaisePropertyChanged(nameof(IsInfoTextAvailable));
        }

        public override void ResetTarget()
        {
            if (TargetList != null)
            {
                // Picks the first item, which ResetTargetList makes the shared not-assigned
                // placeholder.
                SelectedTargetItem = TargetList[0];
                UpdateProperties();
            }
        }

        public void UpdateTarget()
        {
            // Drops this row's own assigned target once its parent drive has one; otherwise it
            // only refreshes the derived properties.
            if ((_SelectedTargetItem?.IsAssigned ?? false) && IsParentAsTargetSelected)
            {
                ResetTarget();
            }
            else
            {
                UpdateProperties();
            }
        }

        public override void ResetTargetList()
        {
            // A new list is assigned, starting with the shared placeholder, so index 0 always
            // exists for ResetTarget.
            TargetList = [NotAssignedTargetItem];

            if (DiskImagePartitionCollectionVM != null)
            {
                foreach (var partition in DiskImagePartitionCollectionVM)
                {
                    // Hidden regions join the list only when the configuration allows empty
                    // regions.
                    if (SharedConfig.AreEmptyRegionsAllowed || !partition.IsRegionHidden)
                    {
                        TargetList.Add(new TargetItem() { TargetPartition = partition });
                    }
                }
            }

            // This runs after the list is complete, so the selection lands on the new list's
            // placeholder.
            ResetTarget();
        }
        #endregion
    }
}

/*
 * View model for an unused volume in the partition list. It takes drive kind, ID and text from the
 * wrapped UnusedVolume, keeps its own three-state selection, and fixes the region and
 * parent-target flags to false. Its target list offers the not-assigned entry first, followed by
 * one entry per partition of the attached collection.
 */
using static MelsaRa.DiskImage.Shared.Logic.DiskImageControl;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// View model of an unused volume.
/// </summary>
public class UnusedVolumeViewModel : DiskImagePartitionBaseViewModel
{
    public UnusedVolumeViewModel(UnusedVolume unusedDrive)
    {
        UnusedDrive = unusedDrive;
    }
    UnusedVolume UnusedDrive;

    private bool? _Selected;
    public override bool? Selected
    {
        get => _Selected;
        set
        {
            // Change notice is raised only on a real change; null counts as a third state distinct
            // from true and false.
            if (_Selected != value)
            {
                _Selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }
    }

    public override bool IsDrive => UnusedDrive.IsDrive;

    public override bool IsRegionHidden => false;

    /// <inheritdoc />
    public override TargetItem SelectedTargetItem { get; set; }

    public override bool IsParentAsTargetSelected => false;

    public override UniqueID UniqueID => UnusedDrive.UniqueID;

    public override void UpdateProperties()
    {
    }

    /// <summary>
    /// Resets the targets of a backup
    /// </summary>
    public override void ResetTarget()
    {

    }

    /// <summary>
    /// Resets the target list of a backup
    /// </summary>
    public override void ResetTargetList()
    {
        // The not-assigned entry is always placed first, before any partition.
        TargetList =
        [
            NotAssignedTargetItem,
        ];

        // Without an attached collection, the list holds only the not-assigned entry.
        if (DiskImagePartitionCollectionVM is not null)
        {
            foreach (var item in DiskImagePartitionCollectionVM)
            {
                TargetList.Add(new TargetItem()
                {
                    TargetPartition = item
                });
            }
        }

        ResetTarget();
    }

    public override string ToString()
    {
        return UnusedDrive.ToString();
    }
}

/// <summary>
/// UnusedVolumeViewModelCollection implementing a collection of UnusedVolumeViewModel instances.
/// </summary>
public class UnusedVolumeViewModelCollection : DiskImagePartitionBaseCollectionViewModel
{
}

/*
 * Provides the drive-selection step of the clone wizard as a thin layer over RestoreListControl,
 * passing on its linkage list, mappings, pair count, source size, disk snapshot and write targets.
 * Init clears every partition selection in the shared list, hooks the list's update and refresh
 * callbacks, and builds the list from entries that are neither optical nor RAM disks. A refresh
 * rescans the disks behind a wait cursor and rebuilds the list the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Imaging;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Restore.Controls;
using MelsaRa.DiskImage.WinApp.UI.Shared;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Clone;

public partial class SelectDrivesForCloningControl : BaseControl
{
    /// <summary>
    /// Next is allowed only while the list reports a valid source-to-target linkage.
    /// </summary>
    public override bool IsNextEnabled()
    {
        return RestoreListControl.IsDiskSourceToTargetLinkageListValid;
    }

    public override bool IsPreviousCancel()
    {
        return true;
    }

    public TargetSourceLinkageList? SourceToTargetLinkageList => RestoreListControl.DiskSourceToTargetLinkageList;

    public ulong SizeOfSourceDisks => RestoreListControl.GetSizeOfSourceDisks();

    public int AssignedPairCount => RestoreListControl.AssignedPairCount;

    public List<EngineCloneMapping> CloneMappings => RestoreListControl.GetCloneMappings();

    public ConfirmedDiskTargets? CaptureAssignedDisks() => RestoreListControl.CaptureAssignedDisks(true);

    public List<DiskWriteTarget> GetAssignedWriteTargets() => RestoreListControl.GetAssignedWriteTargets();

    public DiskImagePartitionCollectionViewModel SourceToTargetDIPCVM => RestoreListControl.SourceToTargetDIPCVM;

    public void Init()
    {
        SharedGlobals.DiskImageControl.DiskImagePartitionList.UnselectAll();

        // This copies the current UpdateButtonsCallback value, so that callback has to be set
        // before Init runs.
        RestoreListControl.UpdateCallback = UpdateButtonsCallback;
        RestoreListControl.RefreshDrivesCallback = RefreshDrivesCallback;
        UpdateDiskImagePartitionControl();
    }

    public SelectDrivesForCloningControl()
    {
        InitializeComponent();
    }

    private void RefreshDrivesCallback()
    {
        using (new WaitCursor())
        {
            ((App)System.Windows.Application.Current).RescanDisks();
            UpdateDiskImagePartitionControl();
        }
    }

    /// <summary>
    /// Each call builds a new view model from the current shared list, so entries added or removed
    /// by a rescan show up.
    /// </summary>
    private void UpdateDiskImagePartitionControl()
    {
        DiskImagePartitionCollectionViewModel dipcvm = new DiskImagePartitionCollectionViewModel(
            SharedGlobals.DiskImageControl.DiskImagePartitionList
                .Where(p => p.IsOptical == false && p.IsRAMDISK == false)
                .ToList());

        RestoreListControl.Init(dipcvm, false);
        // The panel is shown only when at least one source disk has no target large enough for it.
        NoFittingTargetPanel.Visibility = RestoreListControl.AtLeastOneSourceHasNoFittingTarget
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}

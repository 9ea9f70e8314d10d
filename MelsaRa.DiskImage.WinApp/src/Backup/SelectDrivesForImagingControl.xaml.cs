/*
 * Lets the user pick which partitions to image. Init clears the shared partition selection,
 * optionally reapplies a saved preselection, hooks the refresh and selection callbacks of
 * DriveSelectionControl, and then fills that control with a filtered view of the shared partition
 * list. Next is enabled whenever any partition in the shared list is selected. A refresh asks the
 * application to rescan disks and then rebuilds the view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Backup
{
    public partial class SelectDrivesForImagingControl : BaseControl
    {
        // PUBLIC INTERFACE
        public override bool IsNextEnabled() =>
            SharedGlobals.DiskImageControl.DiskImagePartitionList.AnySelected;

        /// <summary>
        /// On this page Previous always acts as Cancel.
        /// </summary>
        public override bool IsPreviousCancel() =>
            true;

        public override string NextDisabledReason() =>
            DriveSelectionControl.NoSelectionHint;


        public SelectDrivesForImagingControl(): base()
        {
            InitializeComponent();
        }


        public void Init()
        {
            Init(null);
        }

        public void Init(SelectedPartitionCollection preselect)
        {
            // Clearing first makes a preselection replace any earlier choice instead of merging
            // with it. With no preselection nothing is selected, so Next stays disabled until the
            // user picks something.
            SharedGlobals.DiskImageControl.DiskImagePartitionList.UnselectAll();

            if (preselect != null)
            {
                SharedGlobals.DiskImageControl.DiskImagePartitionList.LoadSelectedPartitions(preselect);
            }

            DriveSelectionControl.RefreshDrivesCallback = new Action(RefreshDrivesCallback);

            // A selection change only re-evaluates the wizard buttons, because IsNextEnabled reads
            // the shared list directly.
            DriveSelectionControl.SelectionChangedCallback = () =>
            {
                UpdateButtonsCallback?.Invoke();
            };

            UpdateDiskImagePartitionControl();
        }

        private void RefreshDrivesCallback()
        {
            // The wait cursor covers both the rescan and the rebuild, and the rebuild must follow
            // the rescan so the view shows the new disks.
            using (new WaitCursor())
            {
                ((App)Application.Current).RescanDisks();
                UpdateDiskImagePartitionControl();
            }
        }

        public void ShowCurrentDrives()
        {
            UpdateDiskImagePartitionControl();
            UpdateButtonsCallback?.Invoke();
        }

        private void UpdateDiskImagePartitionControl()
        {
            // Optical, RAM disk and mounted partitions are left out. The view is built from a list
            // taken with ToList, so later changes to the shared list show only after this method
            // runs again.
            DiskImagePartitionCollectionViewModel columns = new DiskImagePartitionCollectionViewModel(SharedGlobals.DiskImageControl.DiskImagePartitionList
                                                                .Where(p => !p.IsOptical && !p.IsRAMDISK && !p.IsMounted).ToList());

            DriveSelectionControl.Init(columns);
        }
    }
}

/*
 * Sets up a mount dialog's partition list. Init gives each partition of a disk image its possible
 * mount targets, pre-selects free drive letters for visible partitions, and then hands the list to
 * the partition control. That control reports selection changes, which are forwarded through
 * UpdateButtonsCallback. The two read-only properties let the caller ask which partitions are
 * ready to mount. Set RefreshDrivesCallback before calling Init, because Init copies the delegate
 * at that moment.
 */
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.ViewModel;
using System.Linq;
using System.Windows;
using System;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.MountImage
{
    /// <summary>
    /// Interaction logic for MountImageControl.xaml
    /// </summary>
    public partial class MountImageControl
    {
        #region Members

        private DiskImagePartitionCollectionViewModel SourceImageInfoList;

        #endregion

        #region Properties

        public Action UpdateButtonsCallback { get; set; }

        public Action RefreshDrivesCallback { get; set; }

        /// <summary>
        /// Keeps only entries whose HasValidTarget is true; before Init it still returns a
        /// collection, built from a null list.
        /// </summary>
        public DiskImagePartitionCollectionViewModel SelectedDrivesWithTargets => SourceImageInfoList?.Where(p => p is DiskImagePartitionViewModel {HasValidTarget: true }).Cast<DiskImagePartitionViewModel>().ToList() is { } v ? new DiskImagePartitionCollectionViewModel(v) : new DiskImagePartitionCollectionViewModel((List<DiskImagePartitionViewModel>)null);

        /// <summary>
        /// Tests IsAssigned on the selected target rather than HasValidTarget, and yields false
        /// before Init.
        /// </summary>
        public bool AtLeastOneTargetSelected => SourceImageInfoList?.Any(p => p is DiskImagePartitionViewModel { SelectedTargetItem.IsAssigned: true }) ?? false;

        #endregion

        #region Setup

        public MountImageControl()
        {
            this.InitializeComponent();
        }

        public void Init(DiskImagePartitionCollectionViewModel sourceImageInfoList)
        {
            DiskImagePartitionControl.TargetSelectionChangedCallback = TargetSelectionChanged;
            DiskImagePartitionControl.RefreshDrivesCallback = RefreshDrivesCallback;
            SourceImageInfoList = sourceImageInfoList;

            var unusedDriveLetters = DiskImageControl.GetUnusedDriveLetters(false);
            // Pool for automatic pre-selection: floppy letters remain choosable in the lists but
            // are never pre-selected.
            var unusedDriveLettersAssigned = unusedDriveLetters.Where(p => !p.IsFloppyDrive).ToList();
            foreach (DiskImagePartitionViewModel imageInfo in SourceImageInfoList)
            {
                UnusedVolumeViewModelCollection targets = new UnusedVolumeViewModelCollection();

                if (imageInfo.IsDrive)
                {
                    var newTarget = new UnusedVolumeViewModel(new DiskImageControl.UnusedVolume(true));
                    targets.Add(newTarget);
                }
                else
                {
                    foreach (var target in unusedDriveLetters)
                    {
                        var newTarget = new UnusedVolumeViewModel(target);
                        targets.Add(newTarget);
                    }
                }
                // Must come before the pre-selection below, which searches TargetList.
                imageInfo.InitTargetList(targets);

                if (!imageInfo.IsDrive && !imageInfo.IsRegionHidden)
                {
                    if (unusedDriveLettersAssigned?.Count > 0)
                    {
                        imageInfo.SelectedTargetItem = imageInfo.TargetList?.First(p => p.TargetPartition?.UniqueID.Equals(unusedDriveLettersAssigned[0].UniqueID) ?? false);
                        // Removing the used letter gives each visible partition a distinct letter
                        // in list order; with two free letters and three partitions, the third
                        // gets none.
                        unusedDriveLettersAssigned.RemoveAt(0);
                    }
                }
            }

            DiskImagePartitionControl.Init(SourceImageInfoList, true);
        }
        #endregion

        #region Events

        private void TargetSelectionChanged()
        {
            UpdateButtonsCallback?.Invoke();
        }
        #endregion
    }
}

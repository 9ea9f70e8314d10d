/*
 * Lets the user pick which mounted drives to unmount by wrapping an inner partition-list control.
 * Init stores the drive list, copies the two callbacks into the inner control and initialises it.
 * The selection properties then read each item's Selected flag, so they reflect whatever the user
 * has ticked since Init.
 */
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Shared;

using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;



namespace MelsaRa.DiskImage.WinApp.UI.Tools.UnmountImage
{
	// ------------------------------------------------------------------------
    /// <summary>
    /// Interaction logic for UnmountImageControl.xaml
    /// </summary>
    public partial class UnmountImageControl : UserControl
    {
		// --------------------------------------------------------------------
		#region Properties

		public Action UpdateButtonsCallback { get; set; }
        public Action RefreshDrivesCallback { get; set; }

        /// <summary>
        /// Stays null until Init runs, and both selection properties handle that null case.
        /// </summary>
        private DiskImagePartitionCollectionViewModel SourceImageInfoList;
        
        public DiskImagePartitionCollectionViewModel SelectedDrives
        {
            get
            {
                // Keeps only DiskImagePartitionViewModel items whose Selected is exactly true;
                // other item types and unselected entries are dropped.
                var result = SourceImageInfoList?
                    .Where(p => p is DiskImagePartitionViewModel sp && sp.Selected == true)
                    .Cast<DiskImagePartitionViewModel>()
                    .ToList();

                // A new collection is built on every read, so callers get a snapshot of the
                // selection at that moment.
                return new DiskImagePartitionCollectionViewModel(result);
            }
        }

        public bool AtLeastOneDriveSelected
        {
            get
            {
                if (SourceImageInfoList == null)
                {
                    return false;
                }

                // Uses the same test as SelectedDrives, so this is true exactly when
                // SelectedDrives would be non-empty.
                return SourceImageInfoList.Any(p => p is DiskImagePartitionViewModel sp && sp.Selected == true);
            }
        }

		#endregion

		// --------------------------------------------------------------------
		// construction / destruction

		#region Construction / Destruction

		public UnmountImageControl()
        {
            InitializeComponent();
        }

		#endregion

		// --------------------------------------------------------------------
		// methods

		#region Methods

		public void Init(DiskImagePartitionCollectionViewModel sourceImageInfoList)
        {
            // The callbacks are copied here, so they must be set on this control before Init;
            // setting them later never reaches the inner control.
            DiskImagePartitionControl.RefreshDrivesCallback = RefreshDrivesCallback;
            DiskImagePartitionControl.UpdateButtonsCallback = UpdateButtonsCallback;

            SourceImageInfoList = sourceImageInfoList;

            DiskImagePartitionControl.Init(SourceImageInfoList, true);
        }

		#endregion
	}
}

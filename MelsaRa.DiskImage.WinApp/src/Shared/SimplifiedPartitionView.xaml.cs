/*
 * Shows the drives of a DiskImagePartitionCollectionViewModel data context as a list of drive
 * items, each holding its visible volume children, and tracks one selected drive. The whole Drives
 * list is rebuilt from scratch whenever the data context changes or the collection raises
 * CollectionChanged. Each rebuild keeps every drive's expanded state and the current selection
 * while that drive is still present. SelectDrive sets SelectedDrive, the per-item IsSelected flags
 * and SelectedDrivePartitionsCount together, both after a rebuild and when a DriveCard is invoked.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using P = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Shared
{
    public partial class SimplifiedPartitionView : UserControl
    {
        /// <summary>
        /// Row model for one drive: the drive view model plus a collection of its volumes, created
        /// once for each rebuild in RebuildDrives.
        /// </summary>
        public sealed class SimplifiedDriveItem : ObservableObject
        {
            private bool _isExpanded;
            private bool _isSelected;

            public SimplifiedDriveItem(DiskImagePartitionViewModel drive, ObservableCollection<DiskImagePartitionViewModel> partitions)
            {
                Drive = drive;
                Partitions = partitions;
            }

            public DiskImagePartitionViewModel Drive { get; }
            public ObservableCollection<DiskImagePartitionViewModel> Partitions { get; }

            public bool HasPartitions => Partitions.Count > 0;
            /// <summary>
            /// Filled from the resource template with the current count and recomputed on each
            /// read; no change notification is raised for it.
            /// </summary>
            public string PartitionCountText => string.Format(P.SimplifiedView_PartitionCount_Template, Partitions.Count);

            public bool IsExpanded
            {
                get => _isExpanded;
                // Notifies only on a real change, so a rebuild that sets the same value again
                // raises nothing.
                set { if (_isExpanded != value) { _isExpanded = value; RaisePropertyChanged(nameof(IsExpanded)); } }
            }

            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
            }
        }

        /// <summary>
        /// Defaults to true and is only registered here, so its effect comes from the markup.
        /// </summary>
        public static readonly DependencyProperty IsCheckBoxVisibleProperty =
            DependencyProperty.Register(nameof(IsCheckBoxVisible), typeof(bool), typeof(SimplifiedPartitionView), new PropertyMetadata(true));

        public static readonly DependencyProperty SelectedDriveProperty =
            DependencyProperty.Register(nameof(SelectedDrive), typeof(DiskImagePartitionViewModel), typeof(SimplifiedPartitionView));

        /// <summary>
        /// Holds the partition count of the selected item, or 0 when no drive is selected or the
        /// data context is not a partition collection.
        /// </summary>
        public static readonly DependencyProperty SelectedDrivePartitionsCountProperty =
            DependencyProperty.Register(nameof(SelectedDrivePartitionsCount), typeof(int), typeof(SimplifiedPartitionView), new PropertyMetadata(0));

        public bool IsCheckBoxVisible { get => (bool)GetValue(IsCheckBoxVisibleProperty); set => SetValue(IsCheckBoxVisibleProperty, value); }
        public DiskImagePartitionViewModel SelectedDrive { get => (DiskImagePartitionViewModel)GetValue(SelectedDriveProperty); set => SetValue(SelectedDriveProperty, value); }
        public int SelectedDrivePartitionsCount { get => (int)GetValue(SelectedDrivePartitionsCountProperty); set => SetValue(SelectedDrivePartitionsCountProperty, value); }

        /// <summary>
        /// Replaced wholesale on each source change, so bindings see a Reset followed by one Add
        /// per drive.
        /// </summary>
        public ObservableCollection<SimplifiedDriveItem> Drives { get; } = new ObservableCollection<SimplifiedDriveItem>();

        private DiskImagePartitionCollectionViewModel _collection;

        public SimplifiedPartitionView()
        {
            InitializeComponent();
            DataContextChanged += SimplifiedPartitionView_DataContextChanged;
        }

        private void SimplifiedPartitionView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous collection so it stops triggering rebuilds; a data
            // context of any other type leaves _collection null and empties the list.
            if (_collection != null) _collection.CollectionChanged -= CollectionChanged;
            _collection = e.NewValue as DiskImagePartitionCollectionViewModel;
            if (_collection != null) _collection.CollectionChanged += CollectionChanged;
            RebuildDrives();
        }

        private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildDrives();
        }

        private void RebuildDrives()
        {
            // Remembers which drives were open, keyed by the drive view model, so a rebuild keeps
            // them expanded; drives new to the list start collapsed.
            var priorExpanded = Drives.ToDictionary(item => item.Drive, item => item.IsExpanded);
            var selectedPartial = SelectedDrive;
            Drives.Clear();
            if (_collection == null) { SelectedDrive = null; SelectedDrivePartitionsCount = 0; return; }

            // Only drives that are not hidden are listed, in the collection's order.
            foreach (var drive in _collection.OfType<DiskImagePartitionViewModel>().Where(item => item.IsDrive && !item.IsRegionHidden))
            {
                // A null Children list gives no partitions, and children with no view model or
                // that are not visible volumes are dropped.
                var children = drive.DiskImagePartition.Children?.Select(child => _collection.GetViewModel(child))
                    .Where(child => child != null && child.IsVolume && !child.IsRegionHidden) ?? Enumerable.Empty<DiskImagePartitionViewModel>();
                var partitions = new ObservableCollection<DiskImagePartitionViewModel>(children);
                Drives.Add(new SimplifiedDriveItem(drive, partitions) { IsExpanded = priorExpanded.TryGetValue(drive, out var expanded) && expanded });
            }
            // Keeps the earlier selection only while that drive is still listed. Otherwise the
            // first drive is chosen, or null when the list is empty.
            var target = Drives.Any(item => ReferenceEquals(item.Drive, selectedPartial)) ? selectedPartial : Drives.FirstOrDefault()?.Drive;
            SelectDrive(target);
        }

        private void SelectDrive(DiskImagePartitionViewModel drive)
        {
            SelectedDrive = drive;
            // Passing null clears every IsSelected flag.
            foreach (var item in Drives) item.IsSelected = ReferenceEquals(item.Drive, drive);
            SelectedDrivePartitionsCount = Drives.FirstOrDefault(item => ReferenceEquals(item.Drive, drive))?.Partitions.Count ?? 0;
        }

        private void DriveCard_DriveInvoked(object sender, RoutedEventArgs e)
        {
            // Senders that are not a DriveCard are ignored.
            if (sender is DriveCard card) SelectDrive(card.Drive);
        }
    }
}

/*
 * Holds the display data for one partition block. Size text, label and tooltip are computed once
 * in the constructor from the partition and its drive's size. IsChecked forwards to the
 * partition's Selected, while IsSelected is a separate highlight flag. ProportionalWidth is the
 * partition's share of the drive, raised to a floor, and the view normalizes it into column
 * widths.
 */
using System;
using System.ComponentModel;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    public class PartitionBlockViewModel : INotifyPropertyChanged
    {
        private const double MinProportionalWidth = 0.08; // Minimum 8% width for any partition

        private bool _isSelected;

        public PartitionBlockViewModel(DiskImagePartitionViewModel partition, ulong driveSize)
        {
            PartitionViewModel = partition;
            // Example: 50 GB on a 1000 GB drive gives 0.05, which is raised to 0.08, while 600 GB
            // gives 0.6. A drive size of 0 gives 0 and therefore 0.08. Values are never capped, so
            // the blocks of one row can sum to more than 1.
            double rawProportion = driveSize > 0 ? (double)partition.Size / driveSize : 0;
            ProportionalWidth = Math.Max(rawProportion, MinProportionalWidth);
            Label = partition.DisplayName;
            SizeText = Converter.ConvertBytes(partition.Size, 2, true) ?? string.Empty;
            FileSystemText = partition.FileSystem;
            // Empty regions and empty space share one flag, and the view's legend counts both as
            // unallocated.
            IsEmptyRegion = partition.IsEmptyRegion || partition.IsEmptySpace;
            IsSystemPartition = partition.DiskImagePartition.IsSystemVolume
                                || partition.DiskImagePartition.IsEFISystemPartition;

            InfoTag = partition.DiskInfo;
            // The lines are joined with \n, and InfoTag is added as a fourth line only when it is
            // not null or empty.
            TooltipText = string.IsNullOrEmpty(InfoTag)
                ? $"{Label}\n{SizeText}\n{FileSystemText}"
                : $"{Label}\n{SizeText}\n{FileSystemText}\n{InfoTag}";

            // Passes changes of the partition's Selected on as IsChecked notifications, so bound
            // checkboxes follow selection changes made elsewhere.
            partition.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(DiskImagePartitionBaseViewModel.Selected))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            };
        }

        public DiskImagePartitionViewModel PartitionViewModel { get; }

        public double ProportionalWidth { get; }
        public string Label { get; }
        public string SizeText { get; }
        public string FileSystemText { get; }
        public bool IsEmptyRegion { get; }
        public bool IsSystemPartition { get; }
        public string InfoTag { get; }
        public string TooltipText { get; }

        public bool? IsChecked
        {
            get => PartitionViewModel.Selected;
            set => PartitionViewModel.Selected = value;
        }

        /// <summary>
        /// This highlight is independent of Selected and is set only by the view's sync and click
        /// logic. It notifies only when the value actually changes.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

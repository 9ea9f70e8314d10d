/*
 * Turns one drive entry and its partitions into a single display row. The constructor works out
 * the label, model, partition style and size text once, and builds one PartitionBlockViewModel per
 * partition, each scaled against the drive's size. IsChecked reads and writes the drive's own
 * Selected value, while IsSelected is a highlight flag kept only in this row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    public class DiskRowViewModel : INotifyPropertyChanged
    {

        private bool _isSelected;

        public DiskRowViewModel(DiskImagePartitionViewModel driveVm,
                                List<DiskImagePartitionViewModel> partitions,
                                int sequentialIndex)
        {
            DriveViewModel = driveVm;
            // sequentialIndex goes into the resource format unchanged. The view passes a
            // zero-based count that skips hidden drives.
            DiskLabel = string.Format(Resources.Properties.Resources.BackupType_Drives1, sequentialIndex);
            DriveName = driveVm.Model;
            PartitionStyle = driveVm.DriveTypeText;
            TotalSize = Converter.ConvertBytes(driveVm.Size, 2, true) ?? string.Empty;

            Partitions = new ObservableCollection<PartitionBlockViewModel>(
                partitions.Select(p => new PartitionBlockViewModel(p, driveVm.Size)));

            // Passes changes of the drive's Selected on as IsChecked notifications, so a bound
            // checkbox updates even when Selected is changed somewhere else.
            driveVm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(DiskImagePartitionBaseViewModel.Selected))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            };
        }

        public DiskImagePartitionViewModel DriveViewModel { get; }

        public string DiskLabel { get; }
        public string DriveName { get; }
        public string PartitionStyle { get; }
        public string TotalSize { get; }

        public ObservableCollection<PartitionBlockViewModel> Partitions { get; }

        /// <summary>
        /// Nullable because Selected is three-state, and null passes through unchanged in both
        /// directions.
        /// </summary>
        public bool? IsChecked
        {
            get => DriveViewModel.Selected;
            set => DriveViewModel.Selected = value;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only on a real change, so sync passes that set the same
                // value again cause no extra notifications.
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

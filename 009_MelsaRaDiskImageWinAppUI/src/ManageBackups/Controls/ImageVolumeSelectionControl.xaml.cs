using MelsaRa.DiskImage.Shared.ViewModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls;

/// <summary>
/// Embedded disk+volume selection for an image backup.
/// </summary>
public partial class ImageVolumeSelectionControl : UserControl
{
	public static readonly DependencyProperty HasDiskRowsProperty = DependencyProperty.Register("HasDiskRows", typeof(bool), typeof(ImageVolumeSelectionControl), new PropertyMetadata(false));

	public bool HasDiskRows
	{
		get
		{
			return (bool)GetValue(HasDiskRowsProperty);
		}
		private set
		{
			SetValue(HasDiskRowsProperty, value);
		}
	}

	public int VolumeCount
	{
		get
		{
			return _volumes.Count;
		}
	}

	public ulong TotalSize
	{
		get
		{
			ulong num = 0uL;
			{
				foreach (DiskImagePartitionViewModel volume in _volumes)
				{
					num += volume.Size;
				}
				return num;
			}
		}
	}

	private List<DiskImagePartitionViewModel> _volumes = new List<DiskImagePartitionViewModel>();

	public ImageVolumeSelectionControl()
	{
		InitializeComponent();
	}

	public void Init(DiskImagePartitionCollectionViewModel volumes)
	{
		// A null collection is treated as empty, so the grid falls back to the empty text.
		List<DiskImagePartitionViewModel> source = volumes?.OfType<DiskImagePartitionViewModel>().ToList();
		if (source == null)
		{
			source = new List<DiskImagePartitionViewModel>();
		}
		List<DiskImagePartitionViewModel> all = source;
		// Prefer real volumes in the image; padding, empty space and hidden regions are dropped.
		_volumes = all.Where((DiskImagePartitionViewModel v) => !v.IsDrive && v.IsInImageContained && !v.IsEmptyRegion && !v.IsEmptySpace && !v.IsRegionHidden).ToList();
		// If the strict filter leaves nothing, keep every contained non-disk entry rather than
		// show an empty list.
		if (_volumes.Count == 0)
		{
			_volumes = all.Where((DiskImagePartitionViewModel v) => !v.IsDrive && v.IsInImageContained).ToList();
		}
		HashSet<DiskImagePartitionViewModel> hashSet = new HashSet<DiskImagePartitionViewModel>(_volumes);
		foreach (DiskImagePartitionViewModel volume in _volumes)
		{
			// Adds the parent disk row of each volume so volumes appear under their disk.
			DiskImagePartitionViewModel viewModel = volumes?.GetViewModel(volume.DiskImagePartition.ParentDisk);
			if (viewModel != null)
			{
				hashSet.Add(viewModel);
			}
		}
		// Only when no parent was found through the collection are disk rows matched by disk index
		// instead.
		if (hashSet.Count == _volumes.Count)
		{
			HashSet<long> selectedDisks = new HashSet<long>(_volumes.Select((DiskImagePartitionViewModel v) => v.DiskIndex));
			foreach (DiskImagePartitionViewModel item2 in all)
			{
				if (item2.IsDrive && selectedDisks.Contains(item2.DiskIndex))
				{
					hashSet.Add(item2);
				}
			}
		}
		// True only when at least one disk row was added beyond the volumes themselves.
		HasDiskRows = hashSet.Count > _volumes.Count;
		// Filtering the source list keeps the original disk-then-volume order; the set alone has
		// none.
		List<DiskImagePartitionViewModel> value = all.Where(hashSet.Contains).ToList();
		VolumeGrid.ItemsSource = value;
		VolumeGrid.Visibility = ((value.Count != 0) ? Visibility.Visible : Visibility.Collapsed);
		EmptyText.Visibility = ((value.Count != 0) ? Visibility.Collapsed : Visibility.Visible);
	}
}

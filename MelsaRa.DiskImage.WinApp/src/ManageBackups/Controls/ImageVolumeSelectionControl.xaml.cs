/*
 * Fills a grid with the volumes of an image backup and, where it can, the disk rows they belong
 * to, keeping the order of the source collection. Init first picks contained non-drive volumes and
 * drops empty and hidden regions, unless that would leave nothing. It then adds the parent disk
 * rows. VolumeCount and TotalSize report on the picked volumes only, not on the disk rows.
 */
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
	/// <summary>
	/// Set only by Init. It is true when at least one disk row is shown next to the volumes.
	/// </summary>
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
			ulong total = 0uL;
			{
				foreach (DiskImagePartitionViewModel volume in _volumes)
				{
					total += volume.Size;
				}
				return total;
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
		// A null collection is treated as an empty one, so the grid collapses and the empty text
		// shows.
		List<DiskImagePartitionViewModel> source = volumes?.OfType<DiskImagePartitionViewModel>().ToList();
		if (source == null)
		{
			source = new List<DiskImagePartitionViewModel>();
		}
		List<DiskImagePartitionViewModel> all = source;
		_volumes = all.Where((DiskImagePartitionViewModel v) => !v.IsDrive && v.IsInImageContained && !v.IsEmptyRegion && !v.IsEmptySpace && !v.IsRegionHidden).ToList();
		if (_volumes.Count == 0)
		{
			// Falls back to every contained non-drive row when the stricter filter leaves nothing,
			// so an image made only of empty or hidden regions still lists them.
			_volumes = all.Where((DiskImagePartitionViewModel v) => !v.IsDrive && v.IsInImageContained).ToList();
		}
		// Because this is a set, a disk shared by several volumes is added only once.
		HashSet<DiskImagePartitionViewModel> shownRows = new HashSet<DiskImagePartitionViewModel>(_volumes);
		foreach (DiskImagePartitionViewModel volume in _volumes)
		{
			DiskImagePartitionViewModel viewModel = volumes?.GetViewModel(volume.DiskImagePartition.ParentDisk);
			if (viewModel != null)
			{
				shownRows.Add(viewModel);
			}
		}
		// Equal counts mean GetViewModel found no parent disk for any volume, so drive rows are
		// matched by DiskIndex instead. For example, volumes on disks 0 and 1 pull in the drive
		// rows whose DiskIndex is 0 or 1.
		if (shownRows.Count == _volumes.Count)
		{
			HashSet<long> selectedDisks = new HashSet<long>(_volumes.Select((DiskImagePartitionViewModel v) => v.DiskIndex));
			foreach (DiskImagePartitionViewModel row in all)
			{
				if (row.IsDrive && selectedDisks.Contains(row.DiskIndex))
				{
					shownRows.Add(row);
				}
			}
		}
		HasDiskRows = shownRows.Count > _volumes.Count;
		// Filters the original list rather than enumerating the set, so rows keep the order of the
		// source collection.
		List<DiskImagePartitionViewModel> rows = all.Where(shownRows.Contains).ToList();
		VolumeGrid.ItemsSource = rows;
		VolumeGrid.Visibility = ((rows.Count != 0) ? Visibility.Visible : Visibility.Collapsed);
		EmptyText.Visibility = ((rows.Count != 0) ? Visibility.Collapsed : Visibility.Visible);
	}
}

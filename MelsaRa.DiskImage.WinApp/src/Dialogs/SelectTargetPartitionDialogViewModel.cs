/*
 * Holds the state behind the target partition dialog. It validates every partition once at
 * construction into ValidationResults and tracks the selected partition. From that selection and
 * the TargetPartitionSelectionContext it derives the title, info, summary, helper and hint texts
 * and the status. The current selection's validation is not cached but recomputed through the
 * validator on each read, which is why the SelectedPartition setter raises notifications for every
 * dependent property. TargetPartitionValidationEntry pairs a partition with its result for
 * binding.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelsaRa.DiskImage.WinApp.UI.Dialogs
{
	public class SelectTargetPartitionDialogViewModel : ObservableObject
	{
		private readonly ITargetPartitionSelectionValidator _validator;
		private readonly TargetPartitionSelectionContext _context;
		/// <summary>
		/// Null means no selection; every derived property checks for it first.
		/// </summary>
		private DiskImagePartitionBaseViewModel? _selectedPartition;

		public SelectTargetPartitionDialogViewModel(
			DiskImagePartitionCollectionViewModel partitions,
			TargetPartitionSelectionContext context,
			ITargetPartitionSelectionValidator validator,
			bool hasExistingTarget = false)
		{
			_context = context;
			_validator = validator;
			Partitions = partitions;
			HasExistingTarget = hasExistingTarget;
			// Empty when the context's source is null or not a DiskImagePartitionViewModel.
			SourceDescription = BuildSourceDescription(context.SourcePartition);

			ValidationResults = new ObservableCollection<TargetPartitionValidationEntry>();
			// Validation runs once per partition here; partitions added to the collection later
			// get no entry.
			foreach (DiskImagePartitionBaseViewModel partition in partitions)
			{
				TargetPartitionValidationResult validationResult = _validator.Validate(partition, _context);
				ValidationResults.Add(new TargetPartitionValidationEntry(partition, validationResult));
			}
		}

		public DiskImagePartitionCollectionViewModel Partitions { get; }
		public ObservableCollection<TargetPartitionValidationEntry> ValidationResults { get; }
		public string SourceDescription { get; }
		public bool HasExistingTarget { get; }

		public string Title => _context.SourceIsDrive
			? MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_Title_Disk
			: MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_Title;

		public string InfoText => _context.SourceIsDrive
			? MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_InfoText_Disk
			: MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_InfoText;

		public DiskImagePartitionBaseViewModel? SelectedPartition
		{
			get => _selectedPartition;
			set
			{
				// Assigning the same instance raises nothing; any change notifies all ten
				// selection-dependent properties, so a new derived property must be added to this
				// list.
				if (_selectedPartition != value)
				{
					_selectedPartition = value;
					RaisePropertyChanged(nameof(SelectedPartition));
					RaisePropertyChanged(nameof(SelectedTargetFreeSpace));
					RaisePropertyChanged(nameof(CurrentValidationResult));
					RaisePropertyChanged(nameof(IsSelectionValid));
					RaisePropertyChanged(nameof(ResultText));
					RaisePropertyChanged(nameof(HasSelection));
					RaisePropertyChanged(nameof(TargetSummaryText));
					RaisePropertyChanged(nameof(TargetSummaryHelperText));
					RaisePropertyChanged(nameof(TargetSummaryStatus));
					RaisePropertyChanged(nameof(ShowSystemRestoreHint));
				}
			}
		}

		public bool HasSelection => _selectedPartition != null;

		/// <summary>
		/// Empty for any selection that is not a DiskImagePartitionViewModel, and when its free
		/// space is unknown.
		/// </summary>
		public string SelectedTargetFreeSpace => _selectedPartition is DiskImagePartitionViewModel partition && partition.Free.HasValue
			? FormatBytes(partition.Free.Value)
			: string.Empty;

		/// <summary>
		/// Calls the validator on every read, so a single refresh of the texts can validate the
		/// same partition several times.
		/// </summary>
		public TargetPartitionValidationResult? CurrentValidationResult => _selectedPartition == null ? null : _validator.Validate(_selectedPartition, _context);
		public bool IsSelectionValid => CurrentValidationResult?.IsValid == true;

		public bool ShowSystemRestoreHint
		{
			get
			{
				// The hint shows only in Restore mode, and only when the selected target is
				// reported NotModifiable.
				if (_context.Mode != TargetSelectionMode.Restore)
					return false;
				var result = CurrentValidationResult;
				return result != null && result.Suitability == TargetSuitability.NotModifiable;
			}
		}

		/// <summary>
		/// Empty unless the selection is valid; otherwise one of four texts, chosen by Clone versus
		/// any other mode and by whether the source is a drive.
		/// </summary>
		public string ResultText => CurrentValidationResult == null || !CurrentValidationResult.IsValid
			? string.Empty
			: _context.Mode == TargetSelectionMode.Clone
				? (_context.SourceIsDrive ? MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_CloneResult_Disk : MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_CloneResult)
				: (_context.SourceIsDrive ? MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_RestoreResult_Disk : MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_RestoreResult);

		public DrivePartitionSelectionStatus TargetSummaryStatus
		{
			get
			{
				if (_selectedPartition == null)
					return DrivePartitionSelectionStatus.NoneSelected;
				if (!IsSelectionValid)
					return DrivePartitionSelectionStatus.Invalid;
				return DrivePartitionSelectionStatus.Valid;
			}
		}

		public string TargetSummaryText
		{
			get
			{
				if (_selectedPartition is DiskImagePartitionViewModel partition)
				{
					var parts = new System.Collections.Generic.List<string>();
					// The display name and file system are skipped when empty, but the size is
					// always shown; e.g. name "Data", 536870912000 bytes and NTFS give "Data – 500
					// GB – NTFS".
					if (!string.IsNullOrEmpty(partition.DisplayName))
						parts.Add(partition.DisplayName);
					parts.Add(FormatBytes(partition.Size));
					if (!string.IsNullOrEmpty(partition.FileSystem))
						parts.Add(partition.FileSystem);
					return string.Join(" – ", parts);
				}
				return MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_NoSelection;
			}
		}

		public string TargetSummaryHelperText
		{
			get
			{
				var validation = CurrentValidationResult;
				if (_selectedPartition == null || validation == null)
					return string.Empty;
				// An invalid target shows the validator's reason instead of the result text.
				if (!validation.IsValid)
					return validation.Reason;

				var freeSpace = SelectedTargetFreeSpace;
				if (string.IsNullOrEmpty(freeSpace))
					return ResultText;
				// A valid target with known free space gets it appended after a middle dot and the
				// free-space label, e.g. "… · Free 12.5 GB" if the label reads "Free".
				return $"{ResultText}  ·  {MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_FreeSpace} {freeSpace}";
			}
		}

		/// <summary>
		/// Used for row styling in the grid; it validates again rather than reading
		/// ValidationResults.
		/// </summary>
		public TargetPartitionValidationResult GetValidationFor(DiskImagePartitionBaseViewModel item) => _validator.Validate(item, _context);

		/// <summary>
		/// Builds the same name, size and file system layout as TargetSummaryText, applied to the
		/// source partition.
		/// </summary>
		private static string BuildSourceDescription(DiskImagePartitionBaseViewModel? source)
		{
			if (source is DiskImagePartitionViewModel partition)
			{
				var parts = new System.Collections.Generic.List<string>();
				if (!string.IsNullOrEmpty(partition.DisplayName))
					parts.Add(partition.DisplayName);
				parts.Add(FormatBytes(partition.Size));
				if (!string.IsNullOrEmpty(partition.FileSystem))
					parts.Add(partition.FileSystem);
				return string.Join(" – ", parts);
			}
			return string.Empty;
		}

		/// <summary>
		/// Divides by 1024 until the value drops below 1024 or the unit reaches TB, keeping up to
		/// two decimals; e.g. 1536 gives "1.5 KB", and 5000000000000000 stays in TB as "4547.47
		/// TB".
		/// </summary>
		private static string FormatBytes(ulong bytes)
		{
			if (bytes == 0)
				return "0 B";

			string[] units = { "B", "KB", "MB", "GB", "TB" };
			int index = 0;
			double value = bytes;
			while (value >= 1024 && index < units.Length - 1)
			{
				value /= 1024;
				index++;
			}
			// The interpolation uses the current culture, so the decimal separator follows the
			// user's locale.
			return $"{value:0.##} {units[index]}";
		}
	}

	public class TargetPartitionValidationEntry
	{
		public TargetPartitionValidationEntry(DiskImagePartitionBaseViewModel partition, TargetPartitionValidationResult result)
		{
			Partition = partition;
			ValidationResult = result;
		}

		public DiskImagePartitionBaseViewModel Partition { get; }
		public TargetPartitionValidationResult ValidationResult { get; }
		/// <summary>
		/// SuitabilityText and IsSuitable only forward the stored result's Reason and IsValid for
		/// binding.
		/// </summary>
		public string SuitabilityText => ValidationResult.Reason;
		public bool IsSuitable => ValidationResult.IsValid;
	}
}

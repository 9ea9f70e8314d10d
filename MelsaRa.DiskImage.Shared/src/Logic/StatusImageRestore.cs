/*
 * Tracks the progress of an image restore and answers the image engine's restore questions. The
 * constructor installs handlers in the DiskImageEAL callback slots, and the engine drives them:
 * each handler sets Phase, progress or throughput and forwards them through Report.
 * OnDefineTargetVolumeSize reads a "minimum@maximum" request, checks it, asks the static
 * DefineTargetVolumeSizeHandler for a size and writes the answer back to the engine. UpdateStatus
 * is fed once per restored file to update the counters and percentage that FilesRestored formats
 * for display.
 */
using System;
using System.Runtime.InteropServices;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.Converter;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.Shared.Logic
{
	///
	/// \brief
	/// Status information
	///
	public class StatusImageRestore : StatusBase
	{
		#region Public methods

		public StatusImageRestore(Guid backupSetID, ulong totalBytesToProcess)
		: base(new Operation(Operation.OperationEnum.ImageRestore), backupSetID, totalBytesToProcess)
		{
			// The handlers are installed here, so the instance receives engine events from
			// construction on; each assignment replaces whatever handler that slot held before.
			PrepareImageRestoreCallbacks();
		}

		#endregion // Public methods

		#region Callbacks

		private void PrepareImageRestoreCallbacks()
		{
			// The engine names the target in Variable; the drive is reported before the phase.
			DiskImageEAL.OnStartImageRestore = (DiskImageEALStatus diskImageEALStatus) =>
			{
				Phase = PhaseEnum.StartImageRestore;

				CurrentDrive = TranslateDrive(diskImageEALStatus.Variable);
				Report.CurrentDrive(CurrentDrive);

				Report.Info(Phase);

				return DiskImageEALStatus.ResultEnum.Success;
			};

			// Status carries the percentage and LargeValue the byte figure; both are taken from
			// this call before Progress is reported.
			DiskImageEAL.OnProcessImageRestore = (DiskImageEALStatus diskImageEALStatus) =>
			{
				Phase = PhaseEnum.ProcessImageRestore;

				CurrentPhaseProgress = diskImageEALStatus.Status;
				ReportPartBytes(diskImageEALStatus.LargeValue);
				
				Report.Info(Phase);
				Report.Progress(CurrentPhaseProgress, BytesProcessed);

				return DiskImageEALStatus.ResultEnum.Success;
			};

			// Forwards the throughput reading the image engine publishes.
			DiskImageEAL.OnDataThroughputReading = (DiskImageEALStatus diskImageEALStatus) =>
			{
				// The setter raises PropertyChanged only when the reading actually changes.
				ThroughputReadingInBytesPerSecond = diskImageEALStatus.ThroughputBytesPerSecond;
				return DiskImageEALStatus.ResultEnum.Success;
			};


			// An empty answer means "file based".
			DiskImageEAL.OnCreateTargetDriveIdenticalWithSource = (string bufferToShow, ref string bufferToFill) =>
			{
				// bufferToShow is only logged; the answer is RestoreFileBasedAnswer whatever the
				// engine shows.
				bufferToFill = RestoreFileBasedAnswer;
				Log?.Info($"{nameof(StatusImageRestore)}: engine callback CREATE_TARGET_DRIVE_IDENTICAL_WITH_SOURCE " +
				         $"answered file-based: {bufferToShow}");
				return DiskImageEALStatus.ResultEnum.Success;
			};

			// Lets the user choose a substitute target volume size when the engine asks for one.
			DiskImageEAL.OnDefineTargetVolumeSize = OnDefineTargetVolumeSize;
		}

		#endregion // Callbacks

		#region Define_target_volume_size

		/*
		 * The engine hands over "{Minimum}@{Maximum}" in bufferToShow and expects the chosen
		 * size, as a decimal string, in bufferToFill.
		 */

		/// <summary>
		/// Provided by the composition root: prompts the user for the substitute target volume
		/// size and returns the chosen size in bytes, or {@c null} if the user cancelled or no UI
		/// is available.
		/// </summary>
		public static Func<ulong /* minSize */, ulong /* maxSize */, ulong?>? DefineTargetVolumeSizeHandler
		{
			get;
			set;
		}

		private MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum OnDefineTargetVolumeSize(
			string bufferToShow, ref string bufferToFill)
		{
			try
			{
				// "1000@5000" splits into "1000" and "5000"; "1000" alone or "1@2@3" gives a count
				// other than two and is refused.
				var sizeRange = bufferToShow.Split('@');
				if (sizeRange.Length != 2)
				{
					Log?.Error(
						$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
						$"Invalid buffer format: {bufferToShow}");
					Report.Error(Phase, MelsaRa.DiskImage.Resources.Properties.Report.Error_TargetVolumeSizeParametersInvalid);
					return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Error;
				}

				// TryParse rejects blanks, signs that make a value negative and non-digits; the
				// second part, stored as currentSize, is the maximum the target offers.
				if (!ulong.TryParse(sizeRange[0], out var minimumSize) ||
				    !ulong.TryParse(sizeRange[1], out var currentSize))
				{
					Log?.Error(
						$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
						$"Could not parse sizes: min={sizeRange[0]}, max={sizeRange[1]}");
					Report.Error(Phase, MelsaRa.DiskImage.Resources.Properties.Report.Error_TargetVolumeSizeParametersInvalid);
					return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Error;
				}

				Log?.Info(
					$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
					$"min={minimumSize}, max={currentSize}");

				// the target has to offer more than the engine's minimum
				if (minimumSize >= currentSize)
				{
					// Equal values are refused too, so "5000@5000" ends here with Error.
					Log?.Error(
						$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
						$"the engine requires at least {minimumSize} bytes but the target offers " +
						$"{currentSize}; refusing to override the minimum");

					Report.Error(Phase,
						string.Format(MelsaRa.DiskImage.Resources.Properties.Report.Error_TargetVolumeSizeBelowMinimum,
						              minimumSize, currentSize));
					return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Error;
				}

				// A missing handler is reported through Report.Error, unlike a user cancel below,
				// which is only logged.
				if (DefineTargetVolumeSizeHandler == null)
				{
					Log?.Warning(
						$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
						$"Handler not set, cancelling");

					Report.Error(Phase,
					             MelsaRa.DiskImage.Resources.Properties.Report.Error_TargetVolumeSizeHandlerMissing);
					return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Error;
				}

				// The handler receives the minimum and maximum parsed above; null means cancel.
				var newSize = DefineTargetVolumeSizeHandler(minimumSize, currentSize);
				if (!newSize.HasValue)
				{
					Log?.Info(
						$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
						$"User cancelled");
					// Cancelling still returns Error to the engine but adds no report entry.
					return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Error;
				}

				// The engine expects a decimal string, so a choice of 3000 bytes is written as
				// "3000".
				bufferToFill = ((ulong)newSize).ToString();

				Log?.Info(
					$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
					$"User selected size: {newSize} bytes");

				return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Success;
			}
			catch (Exception exception)
			{
				// Any exception, including one thrown by the handler, becomes an Error result so
				// the engine always receives an answer.
				Log?.Error(
					$"{nameof(StatusImageRestore)}.{nameof(OnDefineTargetVolumeSize)}: " +
					$"Exception: {exception.Message}");
				Report.Error(Phase,
				             $"Error defining target volume size: {exception.Message}");
				return MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus.ResultEnum.Error;
			}
		}

		#endregion // Define_target_volume_size

		#region Delegates / Callbacks

		public string FilesRestored
		{
			get
			{
				// Until the total is known, the text stays empty rather than showing a count
				// against an unknown total.
				if (!DiskImageControl.IsTotalNumberOfBackupEntriesValid)
					return string.Empty;

				// The third argument is the bytes-written text, present only once
				// RestoreBytesWritten is above zero, otherwise an empty string.
				return string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ProgressControl_NumberOfBackupEntries,
				             ProcessedNumberOfBackupEntries,
				             DiskImageControl.TotalNumberOfBackupEntries,
				             RestoreBytesWritten > 0 ? string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ProgressControl_RestoreBytesWritten_Template,Converter.ConvertBytes(RestoreBytesWritten,2,true)) : String.Empty
				             );
			}
		}

		private string _BackupFilenameToRestoreFrom = string.Empty;
		public string BackupFilenameToRestoreFrom
		{
			get => _BackupFilenameToRestoreFrom;
			set
			{
				// PropertyChanged is raised only for a real change, so setting the same name again
				// stays silent.
				if (value != this._BackupFilenameToRestoreFrom)
				{
					_BackupFilenameToRestoreFrom = value;
					RaisePropertyChanged("BackupFilenameToRestoreFrom");
				}
			}
		}

		public ulong CurrentObjectSizeInBytes { get; set; }
		public ulong RestoreBytesWritten { get; set; }

		/// <summary>
		/// The nullable backing field lets the getter read "never set" as 0, while the first set of
		/// 0 still counts as a change and raises PropertyChanged.
		/// </summary>
		public ulong? _ProcessedNumberOfBackupEntries;
		public ulong ProcessedNumberOfBackupEntries
		{
			get => _ProcessedNumberOfBackupEntries ?? 0UL;
			set
			{
				if (value != this._ProcessedNumberOfBackupEntries)
				{
					_ProcessedNumberOfBackupEntries = value;
					RaisePropertyChanged("ProcessedNumberOfBackupEntries");
				}
			}
		}

		/// <summary>
		///   Throughput reading reported by the engine, in bytes per second.
		/// </summary>
		private ulong _ThroughputReadingInBytesPerSecond;
		public ulong ThroughputReadingInBytesPerSecond
		{
			get => _ThroughputReadingInBytesPerSecond;
			set
			{
				if (value != this._ThroughputReadingInBytesPerSecond)
				{
					_ThroughputReadingInBytesPerSecond = value;
					RaisePropertyChanged("ThroughputReadingInBytesPerSecond");
				}
			}
		}

		#endregion
		public void UpdateStatus(string filename, UInt64 fileSize, UInt64 filesRestored)
		{
			// CurrentDrive is reused to show the file currently being restored.
			CurrentDrive = filename;
			CurrentObjectSizeInBytes = fileSize;
			// Bytes accumulate across calls: files of 10 and 20 bytes give 30, and a file passed
			// twice is counted twice.
			RestoreBytesWritten += CurrentObjectSizeInBytes;

			// filesRestored is a running count supplied by the caller, not an increment.
			ProcessedNumberOfBackupEntries = filesRestored;

			// Integer percentage, e.g. 37 of 200 entries gives 3700 / 200 = 18. Like
			// FilesRestored, it waits for a valid total, so a total of 0 divides nothing;
			// filesRestored * 100 can overflow for counts above ulong.MaxValue / 100.
			if (!DiskImageControl.IsTotalNumberOfBackupEntriesValid)
				return;
			var percentProcessed = filesRestored * 100 / DiskImageControl.TotalNumberOfBackupEntries;

			// The phase and overall progress receive the same per-entry percentage.
			CurrentPhaseProgress = percentProcessed;
			AllPhasesProgress = percentProcessed;
		}

		// The empty answer handed back in {OnCreateTargetDriveIdenticalWithSource}:
		// this product always chooses the file based copy.
		public const string RestoreFileBasedAnswer = "";



		protected override bool DerivesOverallProgressFromBytes
			=> true;
	}
}

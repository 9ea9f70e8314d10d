/*
 * A dialog that converts a backup image or virtual disk file into a VHDX file. The target path
 * follows the source path, with a .vhdx extension, until the user edits the target. Starting a
 * conversion checks the source, refuses some images, picks a route from the source type and
 * encryption, and for encrypted sources asks for and checks the password. It then runs the
 * conversion on a worker thread. The thread reports (percentage, success) pairs through a Progress
 * object created on the UI thread, whose callback shows the outcome and resets the controls.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EAL.Lib.Support;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEALStatus;
using static MelsaRa.DiskImage.Shared.Logic.Backup.BackupFile;
using static MelsaRa.DiskImage.Shared.Logic.Backup.BackupSet;
using static MelsaRa.DiskImage.Shared.Logic.VirtualDisk.VirtualDiskConverter;
using static MelsaRa.Shared.FileSystem.AbstractVolumes;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.ConvertToVirtualDisk
{
	/// <summary>Interaction logic for ConvertToVirtualDiskDialog</summary>
	public partial class ConvertToVirtualDiskDialog
	{
		#region Private fields ---------------------------------------------------------------------------------------

		/// <summary>
		/// SourcePathTextBox_Updating is true only while the source handler writes the target box,
		/// so the target handler can tell that write from a user edit. Once
		/// TargetPathTextBox_TextChangedByUser is true, nothing here resets it, and the target
		/// stops following the source.
		/// </summary>
		private bool SourcePathTextBox_Updating                 = false,
					 TargetPathTextBox_TextChangedByUser        = false;
		/// <summary>
		/// Guards ConvertButton_Click from the first click until StartConversionAsync ends, across
		/// the awaits for the password prompt and check.
		/// </summary>
		private bool _preparing;

		/// <summary>
		/// Non-null from Convert until UpdateButtons(true) runs. The code treats it as "a
		/// conversion is running": it decides the Cancel/Close label, whether Convert can be
		/// clicked and what Cancel does.
		/// </summary>
		private CancellationTokenSource CancellationToken       = null;

		/// <summary>
		/// Cancel acts only while this thread is alive.
		/// </summary>
		private Thread                  WorkerThread            = null;

		/// <summary>
		/// Route of the last started conversion; Cancel reads it to decide whether the engine must
		/// also be aborted.
		/// </summary>
		private VirtualDiskConvertRoute _currentRoute;

		// Set by the conversion thread, read by the progress callback once the conversion is over.
		private volatile bool           _failedOnPassword       = false;

		#endregion

		#region Private parameters -----------------------------------------------------------------------------------

		private bool IsValid
		{
			get
			{
				// The target path is only checked for validity, not for existence, so an existing
				// file can be chosen as the target.
				return NetworkAwareFile.Exists(this.SourcePathTextBox.Text) && MelsaRa.DiskImage.Contracts.Naming.BackupFileNaming.IsValidDestinationPath(this.TargetPathTextBox.Text);
			}
		}	
		#endregion

		#region Public methods & constructors ------------------------------------------------------------------------

		/// <summary>Initializes a new instance of the <see cref="ConvertToVirtualDiskDialog"/> class.</summary>
		public ConvertToVirtualDiskDialog(string sourceFile = null)
		{
			InitializeComponent();
			this.CenterWindow();
			if(!String.IsNullOrEmpty(sourceFile))
			{
				SourcePathTextBox.Text = sourceFile;
			}
			// Runs even without a source file, so the Convert button starts disabled when there is
			// nothing valid to convert.
			UpdateButtons();
		}

		#endregion


		#region Private methods --------------------------------------------------------------------------------------

		private void SourcePathTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			SourcePathTextBox_Updating = true;

			// Is set by the user
			if(!TargetPathTextBox_TextChangedByUser)
			{
				// For example, a source "D:\Backups\disk.img" proposes the target
				// "D:\Backups\disk.vhdx".
				string sourceFilename = Path.ChangeExtension(SourcePathTextBox.Text, ".vhdx");
				TargetPathTextBox.Text = sourceFilename;
			}
			UpdateButtons();

			// Cleared after the write so that any later change to the target box counts as a user
			// edit.
			SourcePathTextBox_Updating = false;
		}

		private void TargetPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// A write made by the source handler leaves the "changed by user" flag alone, so the
			// target keeps following the source.
			if(!SourcePathTextBox_Updating)
			{
				TargetPathTextBox_TextChangedByUser = true;
				UpdateButtons();
			}
		}

		private void SourceBrowseForFile_Click(object sender, RoutedEventArgs e)
		{
			string sourceFilename = FileDialogs.BrowseForBackupFile(MelsaRa.DiskImage.Resources.Properties.Tools.BrowseForFile_ConvertFile_Source_Title, true, true, false);

			// A null result means the browse dialog was dismissed, and the current path stays.
			if(sourceFilename != null)
			{
				SourcePathTextBox.Text = sourceFilename;
				UpdateButtons();
			}
		}

		private void TargetBrowseForFile_Click(object sender, RoutedEventArgs e)
		{
			string targetFilename = FileDialogs.BrowseForBackupFileToSave
					(
					TargetPathTextBox.Text,
					FileDialogs.BuildFileDialogFilter(true, ImageFormat.VHDXImage, GetImageFormatExtension(ImageFormat.VHDXImage))
					);
			if(targetFilename != null)
			{
				TargetPathTextBox.Text = targetFilename;
				UpdateButtons();
			}
		}		
		
		private void EnableProgressGrid(bool enable)
		{
			// Hidden rather than Collapsed keeps the grid's layout space. While the grid shows,
			// the paths and the Convert button cannot be changed.
			ProgressGrid.Visibility             = enable ? Visibility.Visible : Visibility.Hidden;
			ConvertButton.IsEnabled             = !enable; 
			SourcePathTextBox.IsEnabled         = !enable;
			SourceBrowseForFile.IsEnabled       = !enable;
			TargetPathTextBox.IsEnabled         = !enable;
			TargetBrowseForFile.IsEnabled       = !enable;
		}

		private void UpdateButtons(bool reset = false)
		{
			// A reset marks the conversion as finished. It clears the token and re-enables Cancel,
			// which CancelButton_Click disabled, then hides the progress grid.
			if(reset)
			{
				CancellationToken           = null;
				CancelButton.IsEnabled      = true;

				EnableProgressGrid(false);
			}

			// Convert is enabled only for valid paths with no conversion running; otherwise focus
			// moves to Cancel.
			if(IsValid && CancellationToken == null)
			{
				ConvertButton.IsEnabled     = true;
				ConvertButton.Focus();
			}
			else
			{
				ConvertButton.IsEnabled     = false;
				CancelButton.Focus();
			}

			CancelButton.Content            = CancellationToken != null ? MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel : MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Close;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// During a conversion, the button cancels instead of closing. It stays disabled until
			// the progress callback's final report resets the buttons.
			if(CancellationToken != null)
			{
				CancelButton.IsEnabled = false;
				Cancel();
			}
			else
			{
				DialogResult = false;
				Close();
			}
		}

		private async void ConvertButton_Click(object sender, RoutedEventArgs e)
		{
			// A double click must not start the conversion twice: it would write the same
			// target file from two worker threads concurrently.
			if(_preparing)
				return;
			_preparing = true;
			ConvertButton.IsEnabled = false;
			try
			{
				await StartConversionAsync();
			}
			finally
			{
				_preparing = false;
				// StartConversionAsync can close the window on an unreadable file, hence the
				// IsLoaded check. A null token means no conversion started (declined, refused or
				// wrong password), so the buttons are restored here. Otherwise the progress
				// callback restores them at the end.
				if(IsLoaded && CancellationToken == null)
					UpdateButtons();
			}
		}

		private async Task StartConversionAsync()
		{
			// A null result, handled below, means the file could not be opened as a backup.
			BackupFile backupFile = CreateNewBackupFileFromFile(SourcePathTextBox.Text, true);

			// Resolve a mapped drive to its UNC path; the resolved path is what gets written.
			string targetFilename = NetworkDrivePathResolver.ResolveMappedDriveToUnc(TargetPathTextBox.Text) ?? TargetPathTextBox.Text;

			// Error case
			if(backupFile == null)
			{
				MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_InvalidFile, MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_InvalidFile_Title, MessageBoxButton.OK, MessageBoxImage.Error);
				Close();
				return;
			}

			// Only images are checked. Such an image is refused before any password prompt and
			// without closing the dialog.
			if(backupFile.IsImage && VirtualDiskConvertPolicy.HoldsSystemPartitionWithoutItsDisk(backupFile.BackedUpVolumesInFile))
			{
				Internals.Log?.Error($"Conversion refused: {backupFile.Filename} holds the system partition without the rest of its disk (PELRIZA-640)");
				MessageBoxEx.Show(string.Format(MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_SystemPartitionWithoutDisk, backupFile.Filename), MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_SystemPartitionWithoutDisk_Title, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			bool isVirtualDiskSource = IsVirtualDiskSource(backupFile.Filename);
			// The route depends only on whether the source is a VHD/VHDX and whether any parent
			// backup is encrypted. Only the EngineAdapter route asks for a password.
			VirtualDiskConvertRoute route = VirtualDiskConvertPolicy.RouteFor(isVirtualDiskSource, backupFile.IsAnyParentBackupEncrypted);

			SecureString password = null;
			if(route == VirtualDiskConvertRoute.EngineAdapter)
			{
				password = await AskForSourcePasswordAsync(backupFile.Filename);

				// Nothing was written: the target stays untouched.
				if(password == null)
					return;
			}
			// Index 1 selects the non-dynamic subtype. Any other index, including -1 when nothing
			// is selected, gives dynamic.
			bool useDynamicSubtype = DiskSubtypeComboBox.SelectedIndex != 1;

			// Resolves to this class's Convert, not the statically imported
			// VirtualDiskConverter.Convert, because class members take precedence over using
			// static imports.
			Convert(backupFile.Filename, targetFilename, useDynamicSubtype, route, password, backupFile.Comments);
		}

		/// <summary>Asks for the password of an encrypted source. Returns the entered password, or null when the operation is cancelled.</summary>
		private async Task<SecureString> AskForSourcePasswordAsync(string sourceFilename)
		{
			// The VHDX the engine writes is not encrypted, whatever the source was: say so, and say it up front,
			// instead of asking for a password for nothing.
			if(MessageBoxEx.Show(string.Format(MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_EncryptedTargetUnencrypted, sourceFilename), MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_EncryptedTargetUnencrypted_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
			{
				// The caller treats null as "stop without writing anything".
				Internals.Log?.Info($"Conversion of encrypted {sourceFilename} declined: the VHDX would not be encrypted");
				return null;
			}

			PasswordDialog passwordDialog = new(PasswordDialogMode.Prompt);
			HelpProvider.SetHelpID(passwordDialog, 216);
			// ShowDialog returns bool?, so a dialog closed without a true result counts as
			// cancelled.
			SecureString password = passwordDialog.ShowDialog() == true ? passwordDialog.SecurePassword : null;
			if(password == null)
				return null;

			// Validate before any target file is created: a wrong password must not leave an unusable
			// half-written VHDX behind.
			PasswordCheckResult passwordCheckResult;
			// The check runs off the UI thread under a wait cursor, so the window keeps
			// repainting.
			using(new WaitCursor())
				passwordCheckResult = await Task.Run(() => CheckPassword(sourceFilename, password));

			// Wrong: reported the same way the standard container logon reports it, instead of failing the
			// conversion later without saying it was the password.
			if(passwordCheckResult == PasswordCheckResult.WrongPassword)
			{
				Internals.Log?.Info($"Conversion of {sourceFilename} not started: wrong password");
				ShowWrongPassword();
				return null;
			}

			return password;
		}

		/// <summary>The standard container-logon wrong-password report.</summary>
		private static void ShowWrongPassword()
		{
			MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_WrongPassword_Text, MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackupControl_WrongPassword_Title, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public void Cancel()
		{
			// With no live worker thread, Cancel does nothing.
			if(WorkerThread?.IsAlive == true)
			{
				// Win32 conversion polls the token and unwinds through OperationCanceledException.
				CancellationToken?.Cancel();

				// The engine routes do not watch the token, so their processing has to be aborted
				// directly.
				if(_currentRoute != VirtualDiskConvertRoute.Win32)
					DiskImageEAL.AbortCurrentProcessing();
			}
		}

		private void Convert(string sourceFilename, string targetFilename, bool useDynamicSubtype, VirtualDiskConvertRoute route, SecureString password, string comments)
		{
			Internals.Log?.Info($"Prepare validating file: {sourceFilename}");
			// Reset for each run, so a password failure from an earlier run cannot affect this
			// run's report.
			_failedOnPassword = false;
			CancellationToken = new CancellationTokenSource();
			_currentRoute = route;

			// Keyed on a tuple rather than on a bool so a 100 percent report can carry the conversion's
			// outcome. ProgressBar and ProgressBarText live on the UI thread and the callback runs there too.
			Progress<(int percentage, bool? success)> progress = new (progressState =>
														{
															ProgressBar.Value       = progressState.percentage;
															ProgressBarText.Text    = $"{progressState.percentage}%";

															// Any failure after a cancel request is reported as
															// a cancellation, whatever the failure's cause.
															if(progressState.success == false && (CancellationToken?.IsCancellationRequested ?? false))
															{
																// Has been cancelled
																MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_ConversionCancelled, MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_ConversionCancelled_Title, MessageBoxButton.OK, MessageBoxImage.Information);
																UpdateButtons(true);
															}
															else
															{
																if(progressState.success == false && _failedOnPassword)
																{
																	// The engine refused the source password: wrong, not merely unsupported.
																	ShowWrongPassword();
																	UpdateButtons(true);
																}
																else
																{
																	// A null success marks an intermediate report; only
																	// the final report with a value shows a result and
																	// resets the controls.
																	if(progressState.success != null)
																	{
																		// Finished: report whether the conversion actually succeeded.
																		bool success = progressState.success.Value;
																		string message = success ? string.Format(MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_ConversionSucceeded, sourceFilename, targetFilename)
																								 : string.Format(MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_ConversionFailed, sourceFilename);
																		string caption = success ? MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_ConversionSucceeded_Title
																								 : MelsaRa.DiskImage.Resources.Properties.Tools.ConvertToVirtualDiskDialog_Msg_ConversionFailed_Title;
																		MessageBoxEx.Show(message, caption, MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Error);
																		UpdateButtons(true);
																	}
																}
															}
														});

			EnableProgressGrid(true);
			UpdateButtons();

			// A Thread is a foreground thread unless IsBackground is set, so the process does not
			// end while a conversion runs.
			WorkerThread = new Thread( () => DoProcessing(progress, sourceFilename, targetFilename, useDynamicSubtype, route, password, comments));
			WorkerThread.Start();
		}

		/// <summary>
		/// Runs on the worker thread. The Win32 route goes to DoProcessingWin32, and the others go
		/// through the engine. The outer catch turns any exception into a failed final report, so
		/// the UI is always reset.
		/// </summary>
		private void DoProcessing(IProgress<(int percentage, bool? success)> progress, string sourceFilename, string targetFilename, bool useDynamicSubtype, VirtualDiskConvertRoute route, SecureString password, string comments)
		{
			try
			{
				Internals.Log?.Info($"Convert file: {sourceFilename}");

				if(route == VirtualDiskConvertRoute.Win32)
				{
					DoProcessingWin32(progress, sourceFilename, targetFilename, useDynamicSubtype);
					return;
				}

				if(App.DiskImageEAL == null)
				{
					Internals.Log?.Error("DiskImageEAL invalid");
					progress.Report((100, false));
					return;
				}

				// Recorded before the engine writes, so the policy below can weigh whether the
				// file there was made by this run.
				bool targetExistedBefore = File.Exists(targetFilename);
				// Starting at -1 means that an exception thrown before a result is assigned counts
				// as failure in the finally block.
				int convertResult = -1;
				try
				{
					// A static hook: the engine status value becomes the bar percentage, with a
					// null success so the callback treats it as intermediate. Returning Success
					// lets the engine continue.
					DiskImageEAL.OnReadDataFromImage = (DiskImageEALStatus diskImageEALStatus) =>
								{
									progress.Report(((int)diskImageEALStatus.Status, null));
									return ResultEnum.Success;
								};
					if(route == VirtualDiskConvertRoute.EngineAdapter && password != null)
					{
						convertResult = ConvertDecrypting(App.DiskImageEAL, sourceFilename, password, targetFilename, comments);
						// The engine error is read right after the call, so it belongs to this
						// conversion.
						_failedOnPassword = convertResult != 0 && DiskImageEAL.GetEngineError() == DiskImageEAL.EngineErrors.ERROR_PASSWORD_INVALID;
					}
					else
						convertResult = App.DiskImageEAL.ConvertToVHDX(sourceFilename, string.Empty, targetFilename, string.Empty);
				}
				finally
				{
					// Cleared so that later engine operations do not report into this dialog.
					DiskImageEAL.OnReadDataFromImage = null;

					if(VirtualDiskConvertPolicy.RemovesTargetAfter(convertResult == 0, targetExistedBefore))
						TryDeletePartialTarget(targetFilename);
				}

				// A cancel request wins over a zero result, so the callback shows "cancelled" even
				// if the engine had finished.
				if((CancellationToken?.IsCancellationRequested ?? false) || convertResult != 0)
				{
					// The result is shown as eight hex digits; for example, the default -1 is
					// logged as 0xFFFFFFFF.
					Internals.Log?.Info($"Conversion failed: {sourceFilename} (0x{convertResult:X8}{(_failedOnPassword ? ", wrong password" : string.Empty)})");
					progress.Report((100, false));
					return;
				}

				Internals.Log?.Info($"Conversion succeeded: {sourceFilename}");
				progress.Report((100, true));
			}
			catch
			{
				progress.Report((100, false));
			}
		}

		/// <summary>Converts an encrypted source to the VHDX through the engine's image conversion, with an image parameter that holds
		/// the source password and the convert information.</summary>
		private static int ConvertDecrypting(DiskImageEAL diskImageEAL, string sourceFilename, SecureString password, string targetFilename, string comments)
		{
			using ImageParameter imageParameter = ImageParameter.CreateForImage(sourceFilename, DeviceTypes.NativeFilesystemDevice);
			// The checks short-circuit, so the first setup step that fails stops the conversion
			// with -1 before the engine is called.
			if(imageParameter == null || !imageParameter.SetConvertInformation(sourceFilename, password.ConvertToString(), DeviceTypes.NativeFilesystemDevice) || !imageParameter.SetTargetFormat(ImageFormat.VHDXImage))
			{
				Internals.Log?.Error($"Conversion: no parameter object for {sourceFilename}");
				return -1;
			}
			// Paired through finally so that EndOperation runs even when the conversion throws.
			VirtualDiskProgressBridge.BeginOperation();
			try
			{
				// The output is written uncompressed and unencrypted with an empty password. It
				// keeps the source comments, or an empty string when there are none.
				return diskImageEAL.ConvertImage(imageParameter: imageParameter, newImageName: targetFilename, newCompression: CompressionTypes.NonCompression,
												   newEncryption: EncryptionTypes.NonEncryption, newPassword: String.Empty, newComments: comments ?? String.Empty,
												   newImageSizeInMByte: -1, parameterFlags: ImageEngineParameter.NoParameterFlag, xmlInformationFile: null, newDeviceType: DeviceTypes.NativeFilesystemDevice);
			}
			finally
			{
				VirtualDiskProgressBridge.EndOperation();
			}
		}

		/// <summary>
		/// Failures are only logged and never thrown, so this can run inside the finally block of
		/// DoProcessing without hiding the conversion's own result.
		/// </summary>
		private static void TryDeletePartialTarget(string targetFilename)
		{
			try
			{
				if(File.Exists(targetFilename))
				{
					File.Delete(targetFilename);
					Internals.Log?.Info($"Conversion: deleted partial target file {targetFilename}");
				}
			}
			catch(Exception ex)
			{
				Internals.Log?.Warning($"Conversion: could not delete partial target file {targetFilename}: {ex.Message}");
			}
		}

		private void DoProcessingWin32(IProgress<(int percentage, bool? success)> progress, string sourceFilename, string targetFilename, bool useDynamicSubtype)
		{
			try
			{
				// A missing source falls back to CancellationToken.None, so the converter always
				// gets a token.
				CancellationToken cancellationToken = CancellationToken?.Token ?? System.Threading.CancellationToken.None;
				VirtualDiskConverter.Convert(sourceFilename, targetFilename, progress, cancellationToken, useDynamicSubtype);
				// A cancel that arrived after the conversion had completed: the file stays in place.
				if(CancellationToken?.IsCancellationRequested ?? false)
					Internals.Log?.Info($"Win32 conversion: the cancel request came after the conversion had completed: {sourceFilename}");

				// Success is reported even after a late cancel request, so the callback shows
				// "cancelled" for a file that was fully written.
				Internals.Log?.Info($"Win32 conversion succeeded: {sourceFilename}");
				progress.Report((100, true));
			}
			catch(OperationCanceledException)
			{
				Internals.Log?.Info($"Win32 conversion cancelled: {sourceFilename}");
				// A cancellation is reported as a failure; the callback then sees the cancel
				// request and shows the cancelled message.
				progress.Report((100, false));
			}
			catch(Exception ex)
			{
				Internals.Log?.Error($"Win32 conversion failed: {sourceFilename}: {ex.Message}");
				progress.Report((100, false));
			}
		}

		private static bool IsVirtualDiskSource(string sourceFilename)
		{
			// Only the VHD and VHDX file types count as virtual disk sources.
			FileTypeEnum type = GetFileType(sourceFilename);
			return type == FileTypeEnum.VHD || type == FileTypeEnum.VHDX;
		}

		#endregion
	}
}

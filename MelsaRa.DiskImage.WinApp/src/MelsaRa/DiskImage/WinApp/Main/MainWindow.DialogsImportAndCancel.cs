using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Engine;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.Licensing;
using MelsaRa.DiskImage.WinApp.UI.Backup;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Progress;
using MelsaRa.DiskImage.WinApp.UI.Tools.Checksum;
using MelsaRa.DiskImage.WinApp.UI.Tools.ImportBackups;
using MelsaRa.DiskImage.WinApp.UI.Tools.MountImage;
using MelsaRa.Shared.FortressMode;
using MelsaRa.Shared.Lib.Base.Config;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Log;
using MelsaRa.Shared.WinRE;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.DiskImage.WinApp.Main
{
	using MelsaRa.DiskImage.Resources.Properties;

	public partial class MainWindow : Window
	{
		#region Common

		#region OpenAboutDialog

		/// <summary>
		/// AboutDialog is cleared after ShowDialog returns. A second call made while it is open
		/// only activates it, so a second dialog is never built.
		/// </summary>
		private void OpenAboutDialog()
		{
			if (AboutDialog == null)
			{
				// These EULA options are set on the shared default object and are not used further
				// in this method.
				var eulaOptions = SharedGlobals.DefaultEULAOptions;
				eulaOptions.CallingAssembly = Assembly.GetExecutingAssembly();
				eulaOptions.ShowEULAOnly = true;

				var parameters = new AboutDialog.Parameters(MelsaRa.DiskImage.Shared.Configuration.SharedGlobals.ApplicationNameFull, Product.VersionString)
				{
					OpenHomePageCallback = SharedGlobals.OpenHomePage,
					ApplicationIcon = SharedGlobals.ApplicationIcon,
					RevokeLicenseCallback = _appLicensing.RevokeLicense,
					AppUpdateAvailable = (SharedConfig.GlobalSettings.UpdateCheck?.IsUpdateAvailable ?? false) && !(SharedConfig.GlobalSettings.UpdateCheck?.IsProductCurrent ?? false),
					NewVersionAvailable = SharedConfig.GlobalSettings.UpdateCheck?.NewVersionAvailable,
					LicenseValidity = MapLicenseValidity(_appLicensing.GetLicenseValidity),
					LicenseEndTimeLocal = _appLicensing.GetLicenseEndTimeUtc,
					LicenseSerialNoWithDashes = _appLicensing.GetSerialNoWithDashes,
					DoUpdateCheckCallback = new Action<Boolean>((force) => { _appLicensing.DoUpdateCheck(force); }),
					GetSupportTextCallback = GetSupportText,
					AppStatus = GetAppStatus(),
					InstallPath = SharedConfig.InstallPath,
					ShowEULALink = true,
					HelpID = 101,
					AppBaseName = "JalbeVo",
					SupportDataSourcesProvider = SupportDataSources.Get,
					SupportDataTargetFolder = SharedConfig.IsFortressMode ? SharedConfig.CommonApplicationData : null,
				};

				AboutDialog = new AboutDialog(parameters);
				AboutDialog.ShowDialog();
				// The registration wizard is read after the dialog closes and runs before
				// AboutDialog is cleared.
				if (AboutDialog.ShowRegWizard)
				{
					_appLicensing.ShowRegWizardForced();
				}
				AboutDialog = null;
			}
			else
			{
				AboutDialog.Activate();
			}
		}

		private AboutDialog.Parameters.LicenseValidityEnum MapLicenseValidity(MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum validity)
		{
			// Any license state not listed here, including new ones, is shown as TrialActivated.
			switch (validity)
			{
				case MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum.TrialActivated:
					return AboutDialog.Parameters.LicenseValidityEnum.TrialActivated;
				case MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum.TrialExpired:
					return AboutDialog.Parameters.LicenseValidityEnum.TrialExpired;
				case MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum.RegValid:
					return AboutDialog.Parameters.LicenseValidityEnum.RegValid;
				case MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum.RegExpired:
					return AboutDialog.Parameters.LicenseValidityEnum.RegExpired;
				default:
					return AboutDialog.Parameters.LicenseValidityEnum.TrialActivated;
			}
		}

		private String GetSupportText(AboutDialog.Parameters parameters)
		{
			var supportText = new SupportText(SharedGlobals.ApplicationNameFull, Product.VersionString);
			supportText.AddText("Status", parameters.AppStatusText);
			supportText.AddText("Update", parameters.AppUpdateText);
			supportText.AddText("License", parameters.AppLicenseText);
			supportText.AddSeparator();

			supportText.AddText(MelsaRa.License.RegWizardLib.Properties.Resources.About_WindowsVersion);
			supportText.AddText(MelsaRa.License.RegWizardLib.Properties.Resources.WindowsVersion_Edition, SystemInfo.ProductName);
			supportText.AddText(MelsaRa.License.RegWizardLib.Properties.Resources.WindowsVersion_Version, SystemInfo.ReleaseId);
			supportText.AddText(MelsaRa.License.RegWizardLib.Properties.Resources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
			supportText.AddText(MelsaRa.License.RegWizardLib.Properties.Resources.WindowsVersion_Codename, SystemInfo.Codename);
			supportText.AddText(MelsaRa.License.RegWizardLib.Properties.Resources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
			supportText.AddSeparator();

			supportText.AddText("StartupPath", SharedConfig.StartupPath);
			supportText.AddSeparator();
			supportText.AddText("LocalApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
			supportText.AddText("CommonApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
			supportText.AddSeparator();
			supportText.AddText("LocalApplicationData (App)", SharedConfig.LocalApplicationData);
			supportText.AddText("CommonApplicationData (App)", SharedConfig.CommonApplicationData);
			supportText.AddSeparator();

			SupportDataSources.AddLogLocations(supportText);
			supportText.AddSeparator();

			supportText.AddFile("UserSettings", SharedConfig.UserSettings.GetConfigFilename());
			supportText.AddSeparator();
			// Only GlobalSettings goes through RedactLicense; UserSettings is added as is.
			supportText.AddFile("GlobalSettings", SharedConfig.GlobalSettings.GetConfigFilename(), SupportDataSources.RedactLicense);

			return supportText.Text;
		}

		/// <summary>
		/// The checks run in order of precedence: BlueCon wins over FortressMode, which wins over
		/// Installed and then Portable.
		/// </summary>
		private AboutDialog.Parameters.AppStatusEnum GetAppStatus()
		{
			if (SharedConfig.IsBlueCon)
			{
				return AboutDialog.Parameters.AppStatusEnum.BlueCon;
			}
			else if (SharedConfig.IsFortressMode)
			{
				return AboutDialog.Parameters.AppStatusEnum.FortressMode;
			}
			else if (SharedConfig.IsInstalled)
			{
				return AboutDialog.Parameters.AppStatusEnum.Installed;
			}
			else if (SharedConfig.IsPortable)
			{
				return AboutDialog.Parameters.AppStatusEnum.Portable;
			}
			else
			{
				return AboutDialog.Parameters.AppStatusEnum.None;
			}
		}

		#endregion
		#region OpenSettingsDialog

		public Boolean OpenSettingsDialog(String initialPage = null, Window owner = null)
		{
			var settingsDialog = new AppSettingsDialog(SharedConfig.UserSettings, initialPage);
			var result = settingsDialog.ShowDialog(owner ?? this);
			if (result)
			{
				// A changed set is stored as a clone of the dialog's copy, so later edits inside
				// the dialog cannot alter the stored settings.
				if (settingsDialog.HaveSettingsChanged)
				{
					SharedConfig.UserSettings = settingsDialog.NewUserSettings.Clone();
					SharedConfig.UserSettings.Save(false);
				}

				// Click-through setting dialogs (banner, backup sets, WinRE launcher) must continue the
				// backup/restore wizard that is waiting for them - offering a restart here would discard
				// the whole flow just like moving the window away from the parent.
				var forceParentModality = initialPage != null || owner != null && owner != this;

				if (settingsDialog.RestartApp && !SharedConfig.IsFortressMode && !forceParentModality)
				{
					// The new culture is applied before the restart message, so the message
					// already uses the chosen language.
					UICulture.SetCurrentCulture(SharedConfig.UserSettings.LanguageCulture);

					MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.Msg_AskToRestartApp, MelsaRa.DiskImage.Resources.Properties.Resources.Msg_AskToRestartApp_Title, MessageBoxButton.OK, MessageBoxImage.Information, logMessage: false);

					((App)Application.Current).RestartApp();

					return result;
				}
				else if (settingsDialog.AppViewModeChanged)
				{
					// A view-mode change alone is applied in place. It is skipped when a restart
					// was just triggered above.
					ToggleResourceSheme();
				}
			}

			// The dialog result is returned even when nothing changed.
			return result;
		}

		#endregion

		private void CheckForProfessionalEdition()
		{
			if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon || StartParameters.RunApplicationInBackground)
			{
				return;
			}

			// With neither product name configured there is nothing to look for in the installed
			// products.
			if ((SharedGlobals.ProductNameProfessionalEdition == null) && (SharedGlobals.ProductNameProfessionalEditionOld == null))
			{
				return;
			}

			if (SharedConfig.UserSettings.DoNotCheckForProfessionalEdition)
			{
				return;
			}

			if (!IsProfessionalInstalled())
			{
				return;
			}

			var bannerDialog = new ProfessionalEditionExistsDialog();
			bannerDialog.ShowDialog();

			// Settings are saved only when the checkbox differs from the stored value.
			if (SharedConfig.UserSettings.DoNotCheckForProfessionalEdition != bannerDialog.DoNotAskAgain)
			{
				SharedConfig.UserSettings.DoNotCheckForProfessionalEdition = bannerDialog.DoNotAskAgain;
				SharedConfig.UserSettings.Save(false);
			}
		}

		private Boolean IsProfessionalInstalled()
		{
			if (SharedGlobals.ProductNameProfessionalEdition != null)
			{
				// InstalledProductCode is overwritten on each call. The old product name is
				// queried only when the current name gave no code.
				InstalledProductCode = MSInstaller.GetProductCode(SharedGlobals.ProductNameProfessionalEdition);
			}
			if ((SharedGlobals.ProductNameProfessionalEditionOld != null) && (InstalledProductCode == null))
			{
				InstalledProductCode = MSInstaller.GetProductCode(SharedGlobals.ProductNameProfessionalEditionOld);
			}

			return InstalledProductCode != null;
		}

		private void OpenLogViewerDialog()
		{
			var dlg = new LogViewerDialog(new LogViewerControl.LogViewerConfig
			{
				AppBaseName = "JalbeVo",
				LogSources = new List<LogSourceConfig>
				{
					new LogSourceConfig("WinApp", "Application", SharedConfig.WinAppLoggingFilename, LogFileParser.DefaultPattern),
					new LogSourceConfig("Engine", "Engine", SharedConfig.EngineLoggingFilename, LogFileParser.DefaultPattern),
				},
				IsLoggingEnabled = SharedConfig.GlobalSettings.LogEnabled,
			});
			dlg.ShowDialog();
			// Logging settings are saved only when the viewer changed the enabled state.
			if (dlg.LoggingEnabledChanged)
			{
				SharedConfig.GlobalSettings.Save();
			}
		}

		public (BackupSet BackupSet, BackupFile BackupFile)? LoadOrImportBackupFile(string filename, bool importViaCommandLine)
		{
			return _LoadOrImportBackupFile(filename, importViaCommandLine, true);
		}

		private (BackupSet BackupSet, BackupFile BackupFile)? _LoadOrImportBackupFile(string filename, bool importViaCommandLine, bool retryWithImport)
		{
			// Normalize a file handed over by another process via its mapped network drive (F:\DiskImage\...)
			// to its UNC path (\\SERVER\share\...): a backup imported under a mapped drive cannot be resolved
			// anywhere else. The engine resolves the mapping itself (GetLongFilename); this covers the check
			// and import done by the application.
			filename = NetworkDrivePathResolver.ResolveMappedDriveToUnc(filename) ?? filename;

			// From here on the UNC form is used, so the log, the share check, the lookup and the
			// import all see the same name.
			Log?.Info("Load or import backup file: " + filename);

			// A network backup file (e.g. \\SERVER\share\backup.oodi3) must be reachable before it is
			// loaded or imported - prompt for credentials when the share requires them.
			if (!EnsureNetworkShareWithPrompt(filename))
			{
				return null;
			}

			// File need to exists
			if (NetworkAwareFile.Exists(filename) == false)
			{
				Log?.Error("File does not exist: " + filename);
				MessageBoxEx.Show(String.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotFound, filename), MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotFound_Title);
				return null;
			}

			// Check if backup file has been imported to backup sets
			var tag = SharedConfig.GlobalSettings.BackupSets?.FindByFilename(filename);
			// An already imported file is returned as found, without another import.
			if (tag != null)
			{
				return tag;
			}

			// Import it
			if (retryWithImport)
			{
				// The recursive call passes retryWithImport = false, so a file that imports but
				// still cannot be found ends at the error below rather than importing again.
				if (ImportBackup(filename)) // only once !
				{
					return _LoadOrImportBackupFile(filename, importViaCommandLine, false);
				}
			}

			// This is reached when the import fails, throws, or imports without becoming findable.
			// With importViaCommandLine the extra app-start line is appended before formatting.
			Log?.Error("File not valid: " + filename);
			Log?.Error($"importViaCommandLine: {importViaCommandLine}");
			MessageBoxEx.Show(String.Format(
				MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotValid + (importViaCommandLine ? Environment.NewLine + MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotValid_AppStart : null),
				filename),
				MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotValid_Title);
			return null;
		}

		// Method need to be public for WinApp.main
		public void ManageOneBackupSet(BackupSet backupSet, BackupFile backupFile)
		{
			if (DashboardControl != null)
			{
				var backupSetViewModel = new BackupSetViewModel(backupSet);
				DashboardControl.ManageOneBackupSet(backupSetViewModel, backupFile.ID);
			}
		}

		public void MountOneBackupFile(Boolean centerWindow = true, BackupFile backupFile = null)
		{
			// The order of the checks decides which message is shown: engine busy, not mountable,
			// trial, FortressMode, then driver.
			if (BlockIfInProcessEngineBusy())
			{
				return;
			}

			// A backup container cannot be mounted: refuse with a dialog instead of opening
			// a mount window that cannot succeed.
			if (backupFile != null && !backupFile.IsMountable)
			{
				Log?.Info("MountOneBackupFile: file type cannot be mounted: " + backupFile.Filename);
				MountImageDialog.ShowNotMountable(backupFile.Filename);
				return;
			}

			if (SharedConfig.IsTrial)
			{
				var dlg = PremiumDialog.Create();
				if (centerWindow)
				{
					WindowEx.CenterWindow(dlg);
				}
				else
				{
					WindowEx.CenterScreen(dlg);
				}
				dlg.ShowDialog();
				return;
			}

			// A virtual-disk file (VHD/VHDX) is mounted without the virtual disk driver,
			// which works in FortressMode too; driver-based mounting is unavailable there.
			var mountsImage = backupFile?.IsVirtualDisk ?? false;
			if (SharedConfig.IsFortressMode && !mountsImage)
			{
				Log?.Info("MountOneBackupFile: not available in FortressMode (no virtual-disk driver in the recovery image).");
				MessageBoxEx.Show(Tools.NotAvailableInFortressMode, Tools.MountImage_Title, MessageBoxButton.OK, MessageBoxImage.Information, logMessage: false);
				return;
			}

			// Virtual disk driver is not (yet) installed => Offer to install it
			// Virtual-disk mounting needs no driver, so it skips the driver precheck.
			if (!mountsImage && !App.IsVirtualDiskDriverInstalled())
			{
				if (MessageBoxEx.Show(Tools.MountImage_VirtualDiskDriverNotInstalled, Tools.MountImage_VirtualDiskDriverNotInstalled_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					UInt32 lastError;
					using (var waitCursor = new WaitCursor())
					{
						lastError = App.InstallVirtualDiskDriver();
					}

					// A nonzero value is a failed install, and it is shown as 8 hex digits in the
					// log.
					if (lastError != 0)
					{
						Log?.Error($"Installing virtual disk driver failed: 0x{lastError:X8}");
						MessageBoxEx.Show(String.Format(Tools.MountImage_InstallVirtualDiskDriver_Failed, lastError), Tools.MountImage_InstallVirtualDiskDriver_Failed_Title);
						return;
					}

					if (MessageBoxEx.Show(String.Format(Tools.MountImage_InstallVirtualDiskDriver_Succeeded, lastError), Tools.MountImage_InstallVirtualDiskDriver_Succeeded_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						Restart();
					}
				}

				// Even after a successful install without a restart, the mount dialog is not
				// opened in this call.
				return;
			}

			// The mount target may be a backup on a network share - reconnect first.
			if (!EnsureNetworkShareWithPrompt(backupFile?.Filename))
			{
				return;
			}

			// All Fine - Show Mount Dialog
			var mountImageDialog = new MountImageDialog(backupFile);
			if (centerWindow)
			{
				WindowEx.CenterWindow(mountImageDialog);
			}
			else
			{
				WindowEx.CenterScreen(mountImageDialog);
			}

			mountImageDialog.ShowDialog();

			// A closed or cancelled dialog gives a null DialogResult, which is treated as false,
			// so no rescan happens.
			if (mountImageDialog.DialogResult.GetValueOrDefault())
			{
				using (var waitCursor = new WaitCursor())
				{
					((App)Application.Current).RescanDisks();
				}
			}
		}

		private void RestoreOneBackupFile(BackupSet backupSet, BackupFile backupFile)
		{
			if (DashboardControl != null)
			{
				var backupSetViewModel = new BackupSetViewModel(backupSet);
				DashboardControl.ManageOneBackupSet(backupSetViewModel, backupFile.ID);
			}
		}

		public List<BackupSet> ImportBackupsWithWizard()
		{
			var dlg = new ImportBackupsDialog() { Owner = this };
			dlg.ShowDialog();
			// Listeners are notified only when at least one set was imported. The list is returned
			// in either case.
			if (dlg.ImportedBackupSets.Count > 0)
			{
				BackupsChanged();
			}
			return dlg.ImportedBackupSets;
		}

		/// <summary>
		/// Any exception during import counts as a failed import. A set is added to GlobalSettings
		/// only after Import succeeds.
		/// </summary>
		private Boolean ImportBackup(string filename)
		{
			try
			{
				using (new WaitCursor())
				{
					var newBackupSet = new BackupSet();
					if (!newBackupSet.Import(filename))
					{
						return false;
					}

					SharedConfig.GlobalSettings.AddBackupSet(newBackupSet);

					BackupsChanged();

					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Ensures a network share path (e.g. \\server\share\...) is reachable before it is handed to
		/// the engine. Prompts for credentials while the share is inaccessible; "Continue
		/// anyway" proceeds without it. Returns false when the user cancels.
		/// </summary>
		private Boolean EnsureNetworkShareWithPrompt(String path)
		{
			return NetworkShareAccess.EnsureAccessibleWithPrompt(path, this);
		}

		/// <summary>
		/// Marks the UI dirty as soon as <paramref name="read"/> fully completes.
		/// </summary>
		private async Task RefreshWhenAllDrivesReadAsync(Task read)
		{
			// ConfigureAwait(false) means _dirty may be set on a pool thread; only the flag is
			// touched here, no UI element.
			await read.ConfigureAwait(false);
			_dirty = true;
		}

		private void ShowAllDrives()
		{
			DashboardControl?.Refresh(!TabItem_Start.IsSelected, false);
			_backupsOverviewView?.RefreshCards();
			_restoreSectionOverview?.RefreshCards();
			CreateBackupControl?.ShowAllDrives();
		}

		/// <summary>
		/// Starts a long-running UI operation without letting it start while Windows is still
		/// enumerating volumes.
		///
		/// <para>
		/// If the barrier cannot complete in time (a volume stuck in Shell enumeration),
		/// <paramref name="notStarted"/> runs instead so the caller's in-progress UI is unwound -
		/// the operation is never started behind the back of a wait that gave up.
		/// </para>
		/// </summary>
		private async Task WhenAllDrivesReadAsync(Action start, Action notStarted = null)
		{
			// This waits for the first disk snapshot. The result is false when that wait gives up.
			var completed = await AwaitFirstDiskSnapshotReadAsync();

			if (!completed)
			{
				// Caller state may already be torn down (wizard aborted mid-wait) - never start then.
				notStarted?.Invoke();
				return;
			}

			// Always on UI thread from here on (the barrier resumes via EnsureOnUi()).
			start?.Invoke();
		}

		#region StartParameters

		private AppParameters StartParameters
		{
			get { return App.Params; }
		}

		#endregion

		public void Cancel()
		{
			// The progress view is flagged cancel-pending first, whichever cancel path is taken
			// below.
			_progress?.SetCancelPending(true);

			if (false == App.Engine.IsDirectMode)
			{
				// Close the start/cancel race: clicking Cancel before the job id is known (service
				// start still in flight) defers the cancel - it is forwarded as soon as the start
				// completes (ApplyServiceStart), or ApplyServiceStartFailure cleans up.
				if ((_serviceBackupJobId == null) && _serviceStartCancel.TryRequestCancel())
				{
					// The job id is still unknown, so nothing can be forwarded now. The deferred
					// cancel is applied once the start resolves, and the early return keeps this
					// path from falling through to the direct-mode cancel below.
					Log?.Info("Cancel requested while the service operation is being started; it will not be started, or be cancelled right after the start");
					// The start task may be blocked by a service start prompt (e.g. a container
					// holding a different job) - the UI must unwind like a regular cancel.
					_userCancelledRun = true;
					return;
				}

				// Cancel via the service so the backup keeps running when the UI loses the pipe
				// and can still be reattached later
				var jobId = _serviceBackupJobId;
				if (jobId != null)
				{
					Log?.Info($"Cancelling service backup job {jobId}");
					// The requested job id is recorded before the cancel is sent, so the later job
					// outcome can be matched to this user cancel.
					_serviceCancelRequestedJobId = jobId;
					_userCancelledRun = true;
					CancelServiceJobAsync(jobId);
					return;
				}
			}

			// Only the direct-mode path reports whether anything was cancelled; _userCancelledRun
			// is set only when the cancel was accepted.
			if (SharedGlobals.DiskImageControl.Cancel())
			{
				_userCancelledRun = true;
			}
		}

		/// <summary>
		/// Cancels a service backup job off the UI thread.
		/// </summary>
		private async Task CancelServiceJobAsync(String jobId)
		{
			try
			{
				// Task.Run keeps the service call off the UI thread. A failure is logged and
				// swallowed, so callers that drop the returned task see no exception.
				await Task.Run(() => App.Engine.CancelJobAsync(jobId));
			}
			catch (Exception ex)
			{
				Log?.Warning($"Cancelling service job {jobId} failed: {ex.Message}");
			}
		}

		/// <summary>
		/// A cancel requested while a service start (prompt) is in progress leaves no job id for
		/// <see cref="Cancel()"/> to forward - when the start is aborted for that reason instead,
		/// this logs why the operation is not started.
		/// </summary>
		private Boolean IsServiceStartCancelled(String operation)
		{
			// Without a pending cancel the start proceeds untouched. With one, EndStart closes the
			// start window before the caller aborts.
			if (!_serviceStartCancel.IsCancelRequested)
			{
				return false;
			}

			_serviceStartCancel.EndStart();
			Log?.Info($"Service {operation} not started: the user cancelled it before it was handed to the service");
			return true;
		}

		/// <summary>
		/// A cancel was requested while <see cref="ApplyServiceStart"/> was applying the new job id:
		/// it is forwarded directly (an acknowledged redundant job cancel is harmless), logging why
		/// the job was not cancelled without this.
		/// </summary>
		private void ForwardCancelRequestedDuringStart(String jobId)
		{
			// EndStart returns false when no cancel was requested during the start, and then
			// nothing is forwarded.
			if (!_serviceStartCancel.EndStart())
			{
				return;
			}

			Log?.Info($"Cancelling service job {jobId}: the cancel was requested while it was being started");
			_serviceCancelRequestedJobId = jobId;
			CancelServiceJobAsync(jobId);
		}

		/// <summary>
		/// The outcome for a start that was cancelled before a job existed: the UI unwinds like a
		/// user cancel instead of reporting a service "start failed" error.
		/// </summary>
		private static TaskResult CancelledBeforeStartResult(String filename)
		{
			// Result -1 together with Cancelled marks a run that never reached the service, so the
			// UI unwinds as a user cancel.
			return new TaskResult { Result = -1, Cancelled = true, Filename = filename };
		}

		#endregion
	}
}

/*
 * Decides at startup and on request whether to show the registration wizard, shut the app down or
 * just refresh the window, all from one AppClientLicense instance that is also handed to the
 * live-update helper. Init validates either synchronously in background mode or on a worker thread
 * whose result is applied on the main window's dispatcher. ApplyOptimisticStartupState sets title
 * and trial bar from stored state without validating. LicenseUpdate and _LicenseUpdate drive the
 * wizard flow, and _UpdateLicenseInMainWindow re-enables the window and sets trial bar and title.
 * Outcomes are published through the static SharedConfig.IsTrial and IsTrialExpired flags.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Licensing;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.Licensing;

internal class AppLicensing
{

	#region fields

	/// <summary>
	/// Trial days at or below this count trigger the wizard at startup; with exactly 10 days left,
	/// !(10 &gt; 10) is true, so it counts as nearly expired.
	/// </summary>
	private const int TrialExpiryWarningDays = 10;

	private MainWindow _mainWindow;
	private readonly AppLiveUpdate _liveUpdate;
	private Action _refreshLicenseCallback;
	/// <summary>
	/// Set when the wizard opens; keeps the startup check (unless a recovery trial has expired) and
	/// the close/minimize prompt from reopening it in the same session.
	/// </summary>
	private bool _regWizardShownThisSession;

	/// <summary>
	/// Single license object shared with AppLiveUpdate; every state check below reads it and
	/// ValidateLicense refreshes it.
	/// </summary>
	private readonly AppClientLicense _license = new AppClientLicense();

	#endregion

	#region private properties

	/// <summary>
	/// True only outside fortress mode and BlueCon, when the license reports an unactivated trial
	/// while offline; such a state is handled like a trial below.
	/// </summary>
	private bool IsUnactivatedTrialOffline => !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon && _license.IsTrialNotActivatedOffline;

	/// <summary>
	/// Counts as a recovery-environment trial only in fortress mode or BlueCon with a license
	/// present; otherwise false.
	/// </summary>
	private bool IsRecoveryEnvironmentTrial
	{
		get
		{
			if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
			{
				if (_license.HasLicense)
				{
					return _license.IsTrial;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Expired once days left is zero or below, e.g. 0 gives !(0 &gt; 0) = true.
	/// </summary>
	private bool IsRecoveryEnvironmentTrialExpired => IsRecoveryEnvironmentTrial && !(_license.GetTrialDaysLeft() > 0);

	/// <summary>
	/// A recovery trial with at least one day left; such a trial does not force the wizard.
	/// </summary>
	private bool IsRecoveryEnvironmentRunningTrial => IsRecoveryEnvironmentTrial && !IsRecoveryEnvironmentTrialExpired;

	#endregion

	#region constructors

	internal AppLicensing(MainWindow mainWindow, Action refreshLicenseCallback)
	{
		_mainWindow = mainWindow;
		_refreshLicenseCallback = refreshLicenseCallback;
		_liveUpdate = new AppLiveUpdate(_license);
	}

	#endregion

	#region public properties

	public string ApplicationTitle => SharedGlobals.ApplicationNameFull + (SharedConfig.IsFortressMode ? Res.ApplicationName_FortressMode : string.Empty);

	public DraroRio.LicenseValidityEnum GetLicenseValidity => _license.GetLicenseValidity();

	public DateTime? GetLicenseEndTimeUtc => _license.GetLicenseEndTimeUtc();

	public string GetSerialNoWithDashes => _license.GetSerialNoWithDashes();

	#endregion

	#region public methods

	internal void Init()
	{
		// Background mode validates synchronously, sets the trial flags and refreshes the window,
		// with no wizard and no update check; failures are only logged.
		if (App.RunInBackground)
		{
			Internals.Log?.Info("Background mode detected - skipping interactive license validation and update check");

			try
			{
				ValidateLicenseBackground("background-startup");

				Internals.Log?.Info($"License validation result: Valid={_license.IsLicenseValid}, Trial={_license.IsTrial}, HasLicense={_license.HasLicense}");

				// If none of the three cases matches, the SharedConfig trial flags keep their
				// previous values.
				if (_license.IsTrial)
				{
					int daysLeft = _license.GetTrialDaysLeft();
					Internals.Log?.Info($"Trial license: {daysLeft} days remaining");
					SharedConfig.IsTrial = true;
					SharedConfig.IsTrialExpired = daysLeft <= 0;
				}
				else if (IsUnactivatedTrialOffline)
				{
					Internals.Log?.Info("No license and license server not reachable: running as overdue trial");
					SharedConfig.IsTrial = true;
					SharedConfig.IsTrialExpired = true;
				}
				else if (_license.HasLicense)
				{
					SharedConfig.IsTrial = false;
					SharedConfig.IsTrialExpired = false;
				}

				UpdateValidatedLicenseInMainWindow();
			}
			catch (Exception e)
			{
				Internals.Log?.Warning("License validation failed in background mode: " + e.Message);
			}

			return;
		}

		// Lets the trial bar open the wizard on demand: forced, no shutdown, user-requested.
		TrialBarHost.LaunchRegWizardCallback = () => LicenseUpdate(true, false, false, true);

		// Captured so the continuation can marshal its UI work back to the main window's thread.
		Dispatcher dispatcher = _mainWindow.Dispatcher;

		// Validation runs on a worker thread; a failure is logged and the continuation still runs,
		// judging whatever state the license then holds.
		Task.Run(() =>
		{
			try
			{
				ValidateLicenseBackground("startup-license-update");
			}
			catch (Exception e)
			{
				Internals.Log?.Debug(e);
			}
		}).ContinueWith(_ =>
		{
			dispatcher.BeginInvoke(new Action(() =>
			{
				bool trialNearlyExpired = _license.IsTrial && !(_license.GetTrialDaysLeft() > TrialExpiryWarningDays);

				// Parsed as ((invalid | nearlyExpired) && !recoveryRunningTrial && !wizardShown)
				// || recoveryTrialExpired; if true, the wizard is forced without revalidation and
				// the app shuts down when the update fails, otherwise only flags and window are
				// refreshed.
				if (!_license.IsLicenseValid | trialNearlyExpired && !IsRecoveryEnvironmentRunningTrial && !_regWizardShownThisSession || IsRecoveryEnvironmentTrialExpired)
				{
					LicenseUpdate(true, true, true, false);
				}
				else
				{
					if (_license.IsTrial || IsUnactivatedTrialOffline)
					{
						SharedConfig.IsTrial = true;
						SharedConfig.IsTrialExpired = _license.GetTrialDaysLeft() <= 0;
					}
					else
					{
						SharedConfig.IsTrial = false;
						SharedConfig.IsTrialExpired = false;
					}

					UpdateValidatedLicenseInMainWindow();
				}

				if (!App.RunInBackground)
				{
					// The update check is queued after the license outcome has been applied.
					DoUpdateCheck(false);
				}
			}));
		}, TaskScheduler.Default);
	}

	/// <summary>
	/// Sets trial flags, trial bar and title from the stored license without calling
	/// ValidateLicense; a missing license is shown as a non-expired trial with the bar hidden.
	/// </summary>
	public void ApplyOptimisticStartupState()
	{
		TrialBarHost.LaunchRegWizardCallback = () => LicenseUpdate(true, false, false, true);

		try
		{
			if (_license.LicenseExists && _license.IsTrial)
			{
				int daysLeft = _license.GetTrialDaysLeft();
				// Same expiry rule as elsewhere: 0 days left shows an expired trial bar.
				bool expired = daysLeft < 1;
				SharedConfig.IsTrial = true;
				SharedConfig.IsTrialExpired = expired;
				TrialBarHost.ShowTrial(daysLeft, expired);
				_mainWindow.Title = string.Format(Res.App_Title_UnregisteredTrial, ApplicationTitle);
				return;
			}

			if (!_license.LicenseExists)
			{
				SharedConfig.IsTrial = true;
				SharedConfig.IsTrialExpired = false;
				_mainWindow.Title = string.Format(Res.App_Title_UnregisteredTrial, ApplicationTitle);
				TrialBarHost.Hide();
				return;
			}

			SharedConfig.IsTrial = false;
			SharedConfig.IsTrialExpired = false;
			TrialBarHost.Hide();
			_mainWindow.Title = ApplicationTitle;
		}
		catch (Exception e)
		{
			// Any exception only hides the trial bar.
			Internals.Log?.Debug(e);
			TrialBarHost.Hide();
		}
	}

	public void DoUpdateCheck(bool force)
	{
		// Queued at ApplicationIdle so it runs after pending UI work; AppLiveUpdate skips the
		// check in fortress mode and BlueCon.
		_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => _liveUpdate.DoUpdateCheck(force)));
	}

	public bool CheckForLiveUpdateAfterExit()
	{
		return _liveUpdate.CheckForLiveUpdateAfterExit();
	}

	public void ShowRegWizardOnCloseOrMinimize()
	{
		// Shows the wizard at most once per session, only for a trial license and never in
		// background mode.
		if (_regWizardShownThisSession)
		{
			return;
		}

		if (App.RunInBackground)
		{
			return;
		}

		if (!_license.IsTrial)
		{
			return;
		}

		ShowRegWizard();
	}

	public void ShowRegWizardForced()
	{
		// Forces the wizard without revalidation, shuts down if the update fails, and marks the
		// request as user-initiated.
		LicenseUpdate(true, true, false, true);
	}

	public void RevokeLicense()
	{
		_license.RevokeLicense();
	}

	#endregion

	#region private methods

	/// <summary>
	/// Runs _LicenseUpdate and shuts the application down only when it returns false and
	/// shutDownApp is set.
	/// </summary>
	private void LicenseUpdate(bool forceShowRegWizard, bool shutDownApp, bool licenseAlreadyValidated = false, bool userRequested = false)
	{
		if (!_LicenseUpdate(forceShowRegWizard, licenseAlreadyValidated, userRequested) & shutDownApp)
		{
			((App)Application.Current).ShutdownApp();
		}
	}

	/// <summary>
	/// Times ValidateLicense and logs the duration even when it throws; the exception still reaches
	/// the caller.
	/// </summary>
	private void ValidateLicenseBackground(string context)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();

		try
		{
			_license.ValidateLicense();
		}
		finally
		{
			stopwatch.Stop();
			Internals.Log?.Debug($"License validation '{context}' finished in {stopwatch.ElapsedMilliseconds} ms");
		}
	}

	/// <summary>
	/// Returns false when the license is unusable, true when the window was refreshed or a
	/// user-requested wizard was skipped for lack of network. Revalidates under a wait cursor only
	/// when neither licenseAlreadyValidated nor forceShowRegWizard is set.
	/// </summary>
	private bool _LicenseUpdate(bool forceShowRegWizard, bool licenseAlreadyValidated = false, bool userRequested = false)
	{
		try
		{
			if (!licenseAlreadyValidated && !forceShowRegWizard)
			{
				using (new WaitCursor())
				{
					_license.ValidateLicense();
				}
			}

			// The wizard is also forced for an invalid or trial license, except a running
			// recovery-environment trial.
			forceShowRegWizard = forceShowRegWizard || (!_license.IsLicenseValid || _license.IsTrial) && !IsRecoveryEnvironmentRunningTrial;

			// A user request in fortress mode or BlueCon without internet shows a notice and
			// returns true, so LicenseUpdate never shuts down for it.
			if (userRequested && !App.RunInBackground)
			{
				if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
				{
					if (!InternetConnection.IsConnected)
					{
						MessageBoxEx.Show(Res.MainWindow_RegWizardNeedsNetwork_Text, Res.MainWindow_RegWizardNeedsNetwork_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
						return true;
					}
				}
			}

			// The window stays disabled while the wizard is due; _UpdateLicenseInMainWindow
			// enables it again on the success path.
			if (forceShowRegWizard)
			{
				EnableMainWindow(false);
			}

			// When the wizard is due in fortress mode or BlueCon without internet, an error or
			// expiry message replaces it and the update fails.
			if (!App.RunInBackground & forceShowRegWizard)
			{
				if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
				{
					if (!InternetConnection.IsConnected)
					{
						if (IsRecoveryEnvironmentTrialExpired)
						{
							ShowRecoveryEnvironmentTrialExpired();
						}
						else
						{
							MessageBoxEx.Show(Res.MainWindow_InvalidLicenseNoInternet_Text, Res.MainWindow_InvalidLicenseNoInternet_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
						}

						return false;
					}
				}
			}

			if (forceShowRegWizard && !App.RunInBackground)
			{
				ShowRegWizard();
			}

			// An expired recovery trial fails even after the wizard.
			if (IsRecoveryEnvironmentTrialExpired)
			{
				if (!App.RunInBackground)
				{
					ShowRecoveryEnvironmentTrialExpired();
				}

				return false;
			}

			bool unactivatedTrialOffline = IsUnactivatedTrialOffline;

			// No license at all is recorded as an expired trial and the update fails.
			if (!_license.HasLicense && !unactivatedTrialOffline)
			{
				SharedConfig.IsTrialExpired = true;
				SharedConfig.IsTrial = true;
				return false;
			}

			if (_license.IsTrial | unactivatedTrialOffline)
			{
				SharedConfig.IsTrial = true;
				SharedConfig.IsTrialExpired = _license.GetTrialDaysLeft() <= 0;
			}
			else
			{
				SharedConfig.IsTrial = false;
				SharedConfig.IsTrialExpired = false;
			}

			// A non-trial license that is invalid with no days left fails without refreshing the
			// window.
			if (!_license.IsLicenseValid && _license.GetTrialDaysLeft() <= 0 && !_license.IsTrial && !unactivatedTrialOffline)
			{
				return false;
			}
		}
		catch (Exception e)
		{
			Internals.Log?.Debug(e);
			return false;
		}

		// The window refresh reuses the state validated above.
		if (!UpdateValidatedLicenseInMainWindow())
		{
			return false;
		}

		return true;
	}

	private static void ShowRecoveryEnvironmentTrialExpired()
	{
		MessageBoxEx.Show(Res.MainWindow_TrialExpiredRecovery_Text, Res.MainWindow_TrialExpiredRecovery_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
	}

	private void ShowRegWizard()
	{
		// Flag set before the dialog so later automatic prompts skip it; the previous save error
		// is cleared so only this run's error is reported.
		_regWizardShownThisSession = true;
		_license.ForgetLicenseSaveError();

		// The wizard calls back into RefreshLicenseAfterRegWizard and works on the same license
		// instance.
		RegWizard regWizard = new AppRegWizard(RefreshLicenseAfterRegWizard, _license);
		regWizard.ShowDialog(false);

		// Once the license is no longer a trial, a failed save is reported with the config file
		// name, then the window is refreshed with a fresh validation.
		if (!_license.IsTrial)
		{
			Exception saveError = _license.LicenseSaveError;

			if (saveError != null && !App.RunInBackground)
			{
				MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Res.Error_LicenseNotSaved_Msg, SharedConfig.GlobalSettings.GetConfigFilename(), saveError.Message), Res.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning, false);
			}
		}

		if (!_license.IsTrial)
		{
			UpdateLicenseInMainWindow();
		}
	}

	private bool RefreshLicenseAfterRegWizard()
	{
		// A non-trial result is revalidated before refreshing; a trial reuses the current state.
		if (!_license.IsTrial)
		{
			return UpdateLicenseInMainWindow();
		}

		return UpdateValidatedLicenseInMainWindow();
	}

	private bool UpdateLicenseInMainWindow()
	{
		return UpdateLicenseInMainWindow(false);
	}

	private bool UpdateValidatedLicenseInMainWindow()
	{
		return UpdateLicenseInMainWindow(true);
	}

	/// <summary>
	/// Validates under a wait cursor unless told it already happened; any exception is logged and
	/// reported as false.
	/// </summary>
	private bool UpdateLicenseInMainWindow(bool licenseAlreadyValidated)
	{
		try
		{
			if (!licenseAlreadyValidated)
			{
				using (new WaitCursor())
				{
					_license.ValidateLicense();
				}
			}

			return _UpdateLicenseInMainWindow();
		}
		catch (Exception e)
		{
			Internals.Log?.Debug(e);
			return false;
		}
	}

	private bool _UpdateLicenseInMainWindow()
	{
		// Without a license or offline trial nothing is touched and false is returned, so a window
		// disabled earlier stays disabled.
		bool unactivatedTrialOffline = IsUnactivatedTrialOffline;

		if (!_license.HasLicense && !unactivatedTrialOffline)
		{
			return false;
		}

		// The owner's refresh callback runs before the trial bar and title change.
		_refreshLicenseCallback?.Invoke();

		if (_license.IsTrial | unactivatedTrialOffline)
		{
			// E.g. 0 days left shows an expired trial bar, 5 days a running one; both branches
			// enable the window.
			int daysLeft = _license.GetTrialDaysLeft();

			if (daysLeft < 1)
			{
				TrialBarHost.ShowTrial(daysLeft, true);
				EnableMainWindow(true);
			}
			else
			{
				TrialBarHost.ShowTrial(daysLeft, false);
				EnableMainWindow(true);
			}

			_mainWindow.Title = string.Format(Res.App_Title_UnregisteredTrial, ApplicationTitle);
		}
		else
		{
			EnableMainWindow(true);
			TrialBarHost.Hide();
			_mainWindow.Title = ApplicationTitle;
		}

		return true;
	}

	private void EnableMainWindow(bool value)
	{
		// Skips the assignment when the window is missing or already in the requested state.
		if (_mainWindow != null && _mainWindow.IsEnabled != value)
		{
			_mainWindow.IsEnabled = value;
		}
	}

	#endregion

}

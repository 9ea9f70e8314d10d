using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.TrayApp.Logic
{
	using MelsaRa.DiskImage.Shared.Logic.Communication;

	internal class AppManagement
	{
		// _pendingLaunch covers the gap between "Process.Start returns" and "the
		// main instance has created its own pipe". Without it, rapid tray-icon
		// clicks trigger overlapping Process.Start calls.
		// The pending marker remains only for a short grace period.
		private static readonly TimeSpan LaunchGracePeriod = TimeSpan.FromSeconds(30);
		private static readonly object _launchLock = new object();
		/// <summary>
		/// True only while StartProcess runs, before any Process object exists.
		/// </summary>
		private static bool _launchInProgress;
		private static Process? _pendingLaunch;
		private static DateTime _pendingLaunchStartedUtc;

		internal static void OpenApp()
		{
			OpenAppAt(NavigationTarget.Navigation);
		}

		internal static void OpenAppAtBackups()
		{
			OpenAppAt(NavigationTarget.Backups);
		}

		internal static void OpenAppAtSettings()
		{
			OpenAppAt(NavigationTarget.Settings);
		}

		internal static void OpenAppAtTasks()
		{
			OpenAppAt(NavigationTarget.Tasks);
		}

		internal static void OpenAppAtReports()
		{
			OpenAppAt(NavigationTarget.Reports);
		}

		/// <summary>
		/// Brings the main app up on <paramref name="target"/>. When the app is
		/// already running it is asked over the named pipe. Only when it is not
		/// running at all is it launched with the matching startup flag.
		/// </summary>
		private static void OpenAppAt(NavigationTarget target)
		{
			try
			{
				if (SingleInstance.IsInstanceRunning(SharedGlobals.WinAppSingleInstanceGuid))
				{
					// The app is up, so a pending launch marker is no longer needed.
					ForgetPendingLaunch();
					TrayNavigationMessage.Send(target);
				}
				else
				{
					String? mainAppPath = SharedConfig.GlobalSettings.MainAppPath;
					// With no configured path nothing is started and nothing is logged.
					if (mainAppPath != null)
					{
						// Dedup before Process.Start, not afterwards. Rapid clicks
						// land while the previous instance is still opening its pipe, so
						// IsInstanceRunning stays false for all of them.
						lock (_launchLock)
						{
							// The check and the set happen under one lock, so only one caller gets
							// past here.
							if (IsLaunchPending())
							{
								Internals.Log?.Debug($"AppManagement.OpenAppAt: app launch already pending, request for {target} dropped");
								return;
							}

							// The flag is set before the lock is released, so callers that arrive
							// while StartProcess runs outside the lock see a pending launch.
							_launchInProgress = true;
						}

						// The target decides the startup flag.
						String? startupArg = target switch
						{
							NavigationTarget.Settings => "/SHOWSETTINGS",
							NavigationTarget.Tasks => "/SHOWTASKS",
							NavigationTarget.Reports => "/SHOWREPORTS",
							NavigationTarget.Navigation => null,
							_ => "/SHOWBACKUPS",
						};

						Process? launchedProcess = null;
						try
						{
							launchedProcess = ProcessManager.StartProcess(mainAppPath,
								new ProcessManager.Parameters { RunAsAdmin = true, Args = startupArg == null ? null : new String[] { startupArg } });
						}
						finally
						{
							// Runs even when the start throws. launchedProcess is then null, so no
							// marker stays and a later click may try again. Any older marker is
							// disposed first.
							lock (_launchLock)
							{
								_launchInProgress = false;
								ForgetPendingLaunch();
								_pendingLaunch = launchedProcess;
								// The grace period counts from the end of the start call, not from
								// the click.
								_pendingLaunchStartedUtc = DateTime.UtcNow;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Errors are only logged. Callers never see an exception.
				Internals.Log?.Error("AppManagement.OpenAppAt failed", e);
			}
		}

		/// <summary>
		/// Returns true while either an in-flight Process.Start (launch in progress
		/// flag set) or a recent launch is still pending. Once the pending process
		/// has exited or the grace period has passed, the marker is cleared so
		/// future launches are no longer deduped.
		/// </summary>
		private static bool IsLaunchPending()
		{
			if (_launchInProgress)
			{
				return true;
			}

			Process? p = _pendingLaunch;
			if (p == null)
			{
				return false;
			}

			bool exited;
			try { exited = p.HasExited; }
			catch { exited = false; } // the state can not be read; treat as still running until the grace period ends

			// Pending only while running and young. Started 10 s ago and still running gives true.
			// At 31 s the marker is cleared.
			if (!exited && DateTime.UtcNow - _pendingLaunchStartedUtc < LaunchGracePeriod)
			{
				return true;
			}

			// ForgetPendingLaunch takes _launchLock again. C# locks are reentrant, so calling it
			// while the lock is held does not deadlock.
			ForgetPendingLaunch();
			return false;
		}

		private static void ForgetPendingLaunch()
		{
			lock (_launchLock)
			{
				_pendingLaunch?.Dispose();
				_pendingLaunch = null;
			}
		}
	}
}

/*
 * Wraps the base live-update logic: update checks are skipped in fortress mode or BlueCon, and the
 * after-exit check also in portable mode, each wrapper returning false when skipped and true after
 * delegating. The base class receives DownloadRequestCallback, which hides, shows or shuts down
 * the application on request.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Licensing;
using MelsaRa.License.LiveUpdateLib.Logic;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.Licensing;

internal partial class AppLiveUpdate : LiveUpdate
{

	internal AppLiveUpdate(AppClientLicense license) : base(license, DownloadRequestCallback)
	{
	}

	#region internal methods

	internal bool DoUpdateCheck(bool force)
	{
		if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
		{
			return false;
		}

		base.DoUpdateCheck(force);
		return true;
	}

	internal bool CheckForLiveUpdateAfterExit()
	{
		if (SharedConfig.IsFortressMode || SharedConfig.IsPortable || SharedConfig.IsBlueCon)
		{
			return false;
		}

		base.CheckForLiveUpdateAfterExit();
		return true;
	}

	#endregion

	#region private methods

	private static void DownloadRequestCallback(LiveUpdateInfo.DownloadRequestEnum downloadRequest)
	{
		// Unrecognised requests are ignored.
		switch (downloadRequest)
		{
			case LiveUpdateInfo.DownloadRequestEnum.HideApp:
				Application.Current.MainWindow.Hide();
				return;

			case LiveUpdateInfo.DownloadRequestEnum.ShowApp:
				Application.Current.MainWindow.Show();
				return;

			case LiveUpdateInfo.DownloadRequestEnum.ExitApp:
				((App)Application.Current).ShutdownApp();
				return;

			default:
				return;
		}
	}

	#endregion

}

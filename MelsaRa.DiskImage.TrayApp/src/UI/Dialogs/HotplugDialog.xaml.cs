/*
 * Shows a countdown before a hotplug backup and leaves its decision in RunBackup. Loading the
 * window calls Init, which sets the progress bar and end time from the backup set's hotplug start
 * delay (default 30 seconds) and starts a background task. That task reports the remaining seconds
 * every 250 ms through a Progress object created on the UI thread. Its last report carries the
 * decision and closes the window: true when the countdown reached zero or OK was clicked, false
 * when Cancel stopped it early.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaRa.DiskImage.TrayApp.UI.Dialogs
{
	public partial class HotplugDialog : Window
	{
		private const int DefaultStartDelay = 30;

		#region private Properties
		private BackupSet? BackupSet { get; set; }
		private string BackupDescription { get; set; } = String.Empty;
		private bool UserManuallyStartedBackup { get; set; }
		private DateTime? EndTime { get; set; }
		#endregion

		#region public Properies
		public bool RunBackup { get; set; }
		#endregion

		#region countdown Properties
		private Task? CountdownTask { get; set; }
		private IProgress<(int, bool?)>? Progress { get; set; }
		private CancellationTokenSource? CancellationToken { get; set; }
		#endregion

		public HotplugDialog(BackupSet? backupSet)
		{
			InitializeComponent();
			BackupSet = backupSet;
			ProductLogo.Source = MelsaRa.Shared.Lib.UI.Support.Icons.AppIcon.GetIcon(MelsaRa.DiskImage.Shared.Configuration.SharedGlobals.ApplicationIcon);
		}

		protected override void OnActivated(EventArgs e)
		{
			InvalidateMeasure();
			base.OnActivated(e);
		}

		#region private Methods

		/// <summary>
		/// Note that this method starts _InitFilesFromBackup asynchronously and execution may not be finished when this method ends!
		/// </summary>
		public void Init()
		{
			// The delay is in seconds, so a delay of 30 gives a maximum of 30, and the bar starts
			// full and drops as the seconds pass.
			ProgressBar.Value = ProgressBar.Maximum = BackupSet?.Schedule?.HotplugStartDelay ?? DefaultStartDelay;
			EndTime = DateTime.Now + new TimeSpan(0, 0, BackupSet?.Schedule?.HotplugStartDelay ?? DefaultStartDelay);
			if (BackupSet != null)
			{
				BackupSetViewModel vm = new BackupSetViewModel(BackupSet);
				BackupDescription = vm.DisplayName;
			}

			CancellationToken = new CancellationTokenSource();

			// Progress captures the UI thread's synchronization context here, so this callback may
			// touch controls even though the reports come from the countdown task.
			Progress = new Progress<(int Seconds, bool? RunBackup)>(progressState =>
			{
				if (progressState.RunBackup != null)
				{
					RunBackup = (bool)progressState.RunBackup;
					Close();
				}
				else
				{
					// Reports arrive four times a second but the whole-second count changes only
					// once a second, so the texts are rebuilt only on a change.
					if (progressState.Seconds != ProgressBar.Value)
					{
						ProgressBar.Value = progressState.Seconds;
						Status1Text.Text = String.Format(MelsaRa.DiskImage.Resources.Properties.TrayApp.StatusText_Template, BackupDescription);
						// Show hard drive if hotplug start
						if (BackupSet?.HotplugDriveIdentifier != null)
						{
							String message = String.Format(MelsaRa.DiskImage.Resources.Properties.TrayApp.HotplugDialog_DriveInfo, BackupSet.HotplugDriveIdentifier.GetDescription());
							Status1Text.Text += Environment.NewLine + message;
						}

						Status2Text.Text = String.Format(MelsaRa.DiskImage.Resources.Properties.TrayApp.StartIn_Template, progressState.Seconds);
					}
				}
			}
			);
			CountdownTask = new Task(() => _InitFilesFromBackup());
			CountdownTask.Start();
		}

		private void _InitFilesFromBackup()
		{
			int remainingSeconds;
			// The cast truncates, so 0.9 seconds left gives 0 and ends the loop.
			while (((remainingSeconds = EndTime != null ? (int)(((DateTime)EndTime) - DateTime.Now).TotalSeconds : 0) > 0) &&
				!(CancellationToken?.IsCancellationRequested ?? false)
				)
			{
				Progress?.Report((remainingSeconds, null));
				Thread.Sleep(250);
			}

			// When Cancel ends the loop with seconds still left, the result is false; a countdown
			// that reaches zero gives true without any click.
			Progress?.Report((0, UserManuallyStartedBackup ? true : (remainingSeconds <= 0)));
			return;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Init();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			CancellationToken?.Cancel();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			// Set before cancelling so that the final report, built after the loop ends, counts as
			// a start.
			UserManuallyStartedBackup = true;
			CancellationToken?.Cancel();
		}
		#endregion

	}
}

using System.Collections.Generic;
using System.Linq;

using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Info.USB;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.DiskImage.WinApp.UI.BackupDestinations.Services;

/// <summary>
/// A concrete environment service object for the Backup Destination control. 
/// Concrete implementation of IBackupDestinationEnvironment.
/// </summary>
public sealed class BackupDestinationEnvironment : IBackupDestinationEnvironment
{
/// <summary>
/// Displays a folder selection dialog box.
/// </summary>
	   public string BrowseForFolder(string initialPath) =>
		FileDialogs.BrowseForFolder(initialPath ?? string.Empty);

	   public bool TryGetCredential(string credentialKey, out string username, out string password) =>
		NetworkCredentialManager.TryGetCredential(credentialKey, out username, out password);

	   public void SaveCredential(string credentialKey, string username, string password) =>
		NetworkCredentialManager.SaveCredential(credentialKey, username, password);

	   public bool ConnectNetworkShare(string uncShareRoot, string username, string password) =>
		NetworkShareConnector.Connect(uncShareRoot, username, password);

	   public bool IsNetworkShareAccessible(string uncShareRoot) =>
		NetworkShareConnector.IsShareAccessible(uncShareRoot);

	   /// <summary>
	   /// A fixed help topic number for this destination control.
	   /// </summary>
	   public int HelpID => 225;



	/// <summary>
	/// Detects drives and lists each of their logical disks that has a volume assigned.
	/// </summary>
	/// <returns>The drives available as a destination, by display name and root path.</returns>
	public IReadOnlyList<RemovableDrive> GetRemovableDrives()
	{
		var list = new List<RemovableDrive>();

		try
		{
			// Every drive that Drives reports is walked, and the filter below keeps only logical
			// disks that have a volume letter.
			foreach (var drive in new Drives("")) 
			{
				foreach (var partition in drive.Partitions)
				{
					foreach (var logicalDisk in partition.LogicalDisks)
					{
						// Only map logical disks that have an actual drive path assigned (e.g. "E:")
						if (!string.IsNullOrEmpty(logicalDisk.LogicalDiskVolume))
						{
							// Compose a friendly name from the volume name, else the drive model,
							// else a generic USB drive name.
							var displayName = !string.IsNullOrEmpty(logicalDisk.VolumeName) 
								? $"{logicalDisk.VolumeName} ({logicalDisk.LogicalDiskVolume})"
								: !string.IsNullOrEmpty(drive.Model) 
									? $"{drive.Model} ({logicalDisk.LogicalDiskVolume})" 
									: string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.AddLocalFolder_UsbDrive_DisplayName, logicalDisk.LogicalDiskVolume);

							// A trailing backslash is added so the path is the root of the volume,
							// "E:" becoming "E:\".
							list.Add(new RemovableDrive(displayName, logicalDisk.LogicalDiskVolume + "\\"));
						}
					}
				}
			}
		}
		catch (System.Exception ex)
		{
			// Log if drive detection fails rather than letting the exception escape.
			Internals.Log?.Debug("USB drive detection failed: " + ex.Message);
		}

		// A partial list may come back: drives found before an exception are kept. A failure with
		// no drives found gives an empty list.
		return list;
	}
}

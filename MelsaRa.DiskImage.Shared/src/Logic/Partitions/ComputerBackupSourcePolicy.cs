using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// Refuses a backup source drive when it is a whole disk already holding the destination volume.
///
/// <para>
/// Only a drive kept <i>dedicated</i> to the one volume it holds is treated as a destination
/// disk (no partition carrying a Windows volume, system volume or EFI system partition, and
/// exactly one lettered volume), and only when that volume holds nothing but backups.
/// </para>
/// </summary>
public static class ComputerBackupSourcePolicy
{
	/// <summary>
	/// <paramref name="sources"/> without each drive that the destination's volume is already on,
	/// with the withheld ones in <paramref name="leftOut"/> so the caller can say so under the list.
	///
	/// <para>Nothing is withheld when <paramref name="destinationPath"/> names no volume.</para>
	///
	/// <para>
	/// <paramref name="holdsOnlyBackups"/> decides whether the destination's volume is holding
	/// anything besides images.
	/// </para>
	/// </summary>
	public static DiskImagePartitionCollection WithoutDestinationDisk(
		IEnumerable<DiskImagePartition> sources,
		string destinationPath,
		Func<string, bool> holdsOnlyBackups,
		out List<DiskImagePartition> leftOut)
	{
		var kept = new List<DiskImagePartition>();
		leftOut = new List<DiskImagePartition>();
		foreach (var source in sources)
			(IsDestinationDisk(source, destinationPath, holdsOnlyBackups) ? leftOut : kept).Add(source);

		return new DiskImagePartitionCollection(kept);
	}

	/// <summary>
	/// <paramref name="sources"/> without each dedicated drive whose volume <paramref name="holdsOnlyBackups"/>
	/// reports as holding nothing but backups, whatever destination is chosen later. Unlike
	/// <see cref="WithoutDestinationDisk"/> the withheld drives are not reported.
	/// </summary>
	public static DiskImagePartitionCollection WithoutPossibleDestinationDisks(
		IEnumerable<DiskImagePartition> sources,
		Func<string, bool> holdsOnlyBackups)
	{
		return new DiskImagePartitionCollection(sources
			.Where(source => !IsDedicatedToOneVolume(source) || !holdsOnlyBackups(LetteredVolumes(source).Single().Name))
			.ToList());
	}

	/// <summary>
	/// True when <paramref name="drive"/> is dedicated to the volume <paramref name="destinationPath"/>
	/// is on and <paramref name="holdsOnlyBackups"/> says that volume holds nothing but backups,
	/// so imaging the drive would mean backing the destination up to itself.
	/// </summary>
	public static bool IsDestinationDisk(
		DiskImagePartition drive,
		string destinationPath,
		Func<string, bool> holdsOnlyBackups)
	{
		string? volume = VolumeName(destinationPath);
		if (volume == null || !IsDedicatedToOneVolume(drive))
			return false;

		// The destination check runs only for the volume this drive holds, and the probe only once
		// the volume matches.
		return LetteredVolumes(drive).Any(v => string.Equals(v.Name, volume, StringComparison.OrdinalIgnoreCase))
			&& holdsOnlyBackups(volume);
	}

	/// <summary>
	/// True when <paramref name="drive"/> carries no Windows, system or EFI partition and exactly one
	/// lettered volume — a disk kept for the one volume it holds. A drive whose partitions are not
	/// described at all fails this, so the rule errs towards not refusing.
	/// </summary>
	public static bool IsDedicatedToOneVolume(DiskImagePartition drive)
	{
		// A partition entry or a drive whose children are unknown is never treated as a
		// destination disk.
		if (!drive.IsDrive || drive.Children == null)
			return false;

		if (drive.Children.Any(c => c.IsWindowsVolume || c.IsSystemVolume || c.IsEFISystemPartition))
			return false;

		return LetteredVolumes(drive).Count() == 1;
	}

	/// <summary>
	/// The line stating which drive was left out. The drive is named by its model, or by its
	/// volume when the model is unknown, followed by the volume.
	/// </summary>
	public static string DescribeLeftOut(DiskImagePartition drive)
	{
		var volume = LetteredVolumes(drive).FirstOrDefault();
		var volumeText = volume == null
			? string.Empty
			: string.IsNullOrWhiteSpace(volume.VolumeLabel) ? volume.Name : volume.Name + " " + volume.VolumeLabel.Trim();
		// When both model and volume are missing the name is empty.
		var name = string.IsNullOrWhiteSpace(drive.Model) ? volumeText : drive.Model.Trim();
		return string.Format(Properties.Report.Info_DestinationDiskLeftOut, name, volumeText);
	}

	private static IEnumerable<DiskImagePartition> LetteredVolumes(DiskImagePartition drive)
		=> drive.Children?.Where(c => !c.IsDrive && IsDriveLetter(c.Name)) ?? [];

	/// <summary>
	/// The two-character drive name ("i:") that <paramref name="path"/> lives on, or <c>null</c>
	/// when it names no volume — a relative folder or a UNC share both count as none.
	/// </summary>
	private static string? VolumeName(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return null;

		string? root;
		try
		{
			root = Path.GetPathRoot(path);
		}
		catch (ArgumentException)
		{
			return null;
		}

		// Example: "i:\Backups" gives "i:"; "\\server\share" has a root that is not a drive letter
		// and gives null.
		return root != null && root.Length >= 2 && IsDriveLetter(root[..2])
			? root[..2]
			: null;
	}

	private static bool IsDriveLetter(string? name)
		=> name is { Length: 2 } && name[1] == ':' && char.IsLetter(name[0]);
}

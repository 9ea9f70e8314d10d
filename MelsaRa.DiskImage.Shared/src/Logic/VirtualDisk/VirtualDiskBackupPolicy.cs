using System;
using System.Linq;
using System.Collections.Generic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Support;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
	/// <summary>
	/// The VHD/VHDX engine accepts a whole single physical disk and nothing else. This is the
	/// gate in front of it.
	///
	/// Partitions are refused with the same message as multiple disks.
	/// </summary>
	public static class VirtualDiskBackupPolicy
	{
		/// <summary>
		/// Judges the selection and, on {#VirtualDiskBackupVerdict.Ok}, reports the resolved
		/// source device through {paramref name="sourcePhysicalPath"}; on every other verdict the
		/// out value is {null}. {paramref name="resolvePhysicalPath"} and
		/// {paramref name="systemDiskNumbers"} are for testing - production passes neither.
		/// </summary>
		public static VirtualDiskBackupVerdict Evaluate(
			IEnumerable<DiskImagePartition> selected,
			out string? sourcePhysicalPath,
			Func<string, string?>? resolvePhysicalPath = null,
			Func<IReadOnlySet<int>?>? systemDiskNumbers = null)
		{
			sourcePhysicalPath = null;

			var drives = new List<DiskImagePartition>();
			var explicitParts = new List<DiskImagePartition>();
			// A null selection is treated as empty; optical and RAM disks are dropped before any
			// check.
			foreach (var item in selected ?? Array.Empty<DiskImagePartition>())
			{
				if (item.IsOptical || item.IsRAMDISK) continue;
				if (item.IsDrive) drives.Add(item);
				else explicitParts.Add(item);
			}

			// Checked BEFORE the drive cardinality: a selection holding a partition whose disk is
			// not selected as a whole is refused.
			foreach (var other in explicitParts)
				if (!drives.Exists(d => ReferenceEquals(d, other.ParentDisk)
				                     || (d.Path.Length > 0 && d.Path == other.ParentDisk?.Path)))
					return VirtualDiskBackupVerdict.PartitionOrRegionSelected;

			if (drives.Count == 0)
				return VirtualDiskBackupVerdict.NoDriveSelected;
			if (drives.Count > 1)
				return VirtualDiskBackupVerdict.MultipleDrives;

			// The selection is resolved to a physical drive path, and a path with no parsable
			// drive number is refused.
			var source = (resolvePhysicalPath ?? DriveLayoutOps.ResolvePhysicalDrivePath).Invoke(drives[0].Path);
			var sourceDiskNumber = DriveLayoutOps.ParsePhysicalDriveNumber(source ?? string.Empty);
			if (sourceDiskNumber < 0)
				return VirtualDiskBackupVerdict.SourcePathUnknown;

			// A system disk is refused.
			if ((systemDiskNumbers ?? DiskExtentsProbe.GetSystemDiskNumbers)()?.Contains(sourceDiskNumber) == true)
				return VirtualDiskBackupVerdict.SystemDisk;

			sourcePhysicalPath = source;
			return VirtualDiskBackupVerdict.Ok;
		}

		public static string MessageFor(VirtualDiskBackupVerdict verdict)
		=> verdict switch
		{
			VirtualDiskBackupVerdict.SourcePathUnknown => MelsaRa.DiskImage.Resources.Properties.Errors.ENGINE_ERROR_VHD_SOURCE_DISK_UNKNOWN,
			VirtualDiskBackupVerdict.SystemDisk        => MelsaRa.DiskImage.Resources.Properties.Errors.ENGINE_ERROR_VHD_SYSTEM_DISK_UNSUPPORTED,
			// MultipleDrives AND PartitionOrRegionSelected share the disk-only refusal
			_                                          => MelsaRa.DiskImage.Resources.Properties.Errors.ENGINE_ERROR_VHD_MULTI_DRIVE_UNSUPPORTED,
		};
	}
}

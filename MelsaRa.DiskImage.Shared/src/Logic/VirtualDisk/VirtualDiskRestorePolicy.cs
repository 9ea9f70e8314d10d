using System;
using System.Collections.Generic;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
	/// <summary>
	/// Judges a restore selection for the VHD/VHDX engine, so an unsupported one warns before
	/// the restore starts.
	///
	/// A virtual-disk restore is whole-disk onto a whole disk: a file or partition item is
	/// refused.
	/// </summary>
	public static class VirtualDiskRestorePolicy
	{
		/// <summary>
		/// One whole-disk assignment is supported per pass; a target that does not resolve to a
		/// physical drive is refused.
		///
		/// {paramref name="resolvePhysicalPath"} is for testing; production passes none.
		/// </summary>
		public static VirtualDiskRestoreVerdict Evaluate(
			IReadOnlyList<(DiskImagePartition Source, DiskImagePartition Target)>? assignments,
			out string? targetPhysicalPath,
			Func<string, string?>? resolvePhysicalPath = null)
		{
			targetPhysicalPath = null;
			// Null and empty lists give the same verdict.
			if (assignments is null || assignments.Count == 0)
				return VirtualDiskRestoreVerdict.NoAssignment;
			if (assignments.Count > 1)
				return VirtualDiskRestoreVerdict.MultipleAssignments;

			var (source, target) = assignments[0];
			// Both sides must be whole drives; a partition on either side is refused.
			if (!source.IsDrive || !target.IsDrive)
				return VirtualDiskRestoreVerdict.NotWholeDisk;

			// An unresolvable target is refused up front rather than left to fail in the engine.
			var dependency = resolvePhysicalPath ?? DriveLayoutOps.ResolvePhysicalDrivePath;
			var target_ = dependency(target.Path);
			if (DriveLayoutOps.ParsePhysicalDriveNumber(target_ ?? string.Empty) < 0)
				return VirtualDiskRestoreVerdict.TargetPathUnknown;

			targetPhysicalPath = target_;
			return VirtualDiskRestoreVerdict.Ok;
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk
{
	/// <summary>
	/// Judgements for converting a virtual-disk storage source into an image FILE.
	/// </summary>
	public static class VirtualDiskConvertPolicy
	{
		/// <summary>
		/// {#true} if a disk in the image has a system or EFI system volume that is contained in
		/// the image while another of its volumes is not.
		/// </summary>
		public static bool HoldsSystemPartitionWithoutItsDisk(IEnumerable<DiskImagePartition>? imageContents)
		{
			// A null sequence is treated as empty and the input is enumerated only once.
			var contents = imageContents?.ToList() ?? [];
			foreach (var disk in contents.Where(p => p.IsDrive))
			{
				// Only real volumes of this disk count; regions always ignored do not make the
				// image partial.
				var volumes = contents.Where(p => !p.IsDrive && ReferenceEquals(p.ParentDisk, disk) && p.IsVolume && !p.IsRegionAlwaysToIgnore).ToList();
				if (volumes.Exists(p => (p.IsSystemVolume || p.IsEFISystemPartition) && p.IsInImageContained)
				 && volumes.Exists(p => !p.IsInImageContained))
					return true;
			}
			return false;
		}

		/// <summary>
		/// {#true} if a convert that did not succeed removes its target file - only when the file
		/// did not exist before the convert, so a file that was already there is kept.
		/// </summary>
		public static bool RemovesTargetAfter(bool succeeded, bool targetExistedBefore)
		=> !succeeded && !targetExistedBefore;

		/// <summary>
		/// {#VirtualDiskConvertRoute.VirtualDisk} for a virtual-disk source; otherwise the engine,
		/// decrypting when a parent is encrypted.
		/// </summary>
		public static VirtualDiskConvertRoute RouteFor(bool isVirtualDiskSource, bool anyParentEncrypted)
		{
			// A virtual-disk source takes its own route even when encrypted parents are reported.
			if (isVirtualDiskSource) return VirtualDiskConvertRoute.VirtualDisk;
			return anyParentEncrypted ? VirtualDiskConvertRoute.EngineDecrypting : VirtualDiskConvertRoute.Engine;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Imaging;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Support
{
    /// <summary>
    /// Turns the source → target pairs of the restore and clone pages into what the service takes:
    /// partition tokens (`disk:{guid};size:N`, `volume:{guid};offset:O;size:N`,
    /// `region:{guid};offset:O;size:N`) with the identity of the disks, and the areas written.
    /// </summary>
    public static class RestoreTargetMappings
    {
        public static RestoreMappingKind KindOf(DiskImagePartition partition) =>
            partition.IsDrive ? RestoreMappingKind.Disk : partition.IsVolume ? RestoreMappingKind.Volume : RestoreMappingKind.Region;

        /// <summary>The token of a partition, with the guid the engine reports for its disk.</summary>
        public static string TokenOf(DiskImagePartition partition)
        {
            string guid = string.Empty;
            try { guid = TargetPartitionRules.DiskOf(partition)?.StorageObjectDrive?.GetGuid() ?? string.Empty; }
            catch (Exception ex) { Internals.Log?.Debug($"RestoreTargetMappings: GetGuid failed ({ex.Message})"); }

            return KindOf(partition) switch
            {
                RestoreMappingKind.Disk => $"disk:{guid};size:{partition.Size}",
                RestoreMappingKind.Volume => $"volume:{guid};offset:{partition.Offset};size:{partition.Size}",
                _ => $"region:{guid};offset:{partition.Offset};size:{partition.Size}"
            };
        }

        /// <summary>
        /// Restore: the image's disk (its position among <paramref name="imageDisks"/>), kind, offset
        /// and size onto the target token with the target disk's signature and serial.
        /// </summary>
        public static List<RestoreVolumeMappingDto> ForRestore(IList<DiskImagePartition> imageDisks,
            IEnumerable<(DiskImagePartition Source, DiskImagePartition Target)> pairs) =>
            pairs.Select(pair =>
            {
                RestoreMappingKind kind = KindOf(pair.Source);
                PhysicalDiskIdentity targetDisk = LivePartitionResolver.DiskIdentityOf(pair.Target);
                return new RestoreVolumeMappingDto
                {
                    ImageDiskIndex = imageDisks.IndexOf(TargetPartitionRules.DiskOf(pair.Source)),
                    Kind = kind,
                    TargetToken = TokenOf(pair.Target),
                    ImageOffset = kind == RestoreMappingKind.Disk ? 0 : pair.Source.Offset,
                    ImageSize = pair.Source.Size,
                    TargetDiskSignature = SignatureOf(targetDisk),
                    TargetDiskSerial = SerialOf(targetDisk)
                };
            }).ToList();

        /// <summary>Clone: source and target tokens with both disks' signature and serial.</summary>
        public static List<EngineCloneMapping> ForClone(IEnumerable<(DiskImagePartition Source, DiskImagePartition Target)> pairs) =>
            pairs.Select(pair =>
            {
                PhysicalDiskIdentity sourceDisk = LivePartitionResolver.DiskIdentityOf(pair.Source);
                PhysicalDiskIdentity targetDisk = LivePartitionResolver.DiskIdentityOf(pair.Target);
                return new EngineCloneMapping
                {
                    SourceId = TokenOf(pair.Source),
                    TargetId = TokenOf(pair.Target),
                    SourceDiskSignature = SignatureOf(sourceDisk),
                    SourceDiskSerial = SerialOf(sourceDisk),
                    TargetDiskSignature = SignatureOf(targetDisk),
                    TargetDiskSerial = SerialOf(targetDisk)
                };
            }).ToList();

        /// <summary>The areas the targets take: whole disks or single partitions of a numbered physical drive.</summary>
        public static List<DiskWriteTarget> WriteTargets(IEnumerable<DiskImagePartition> targets)
        {
            var writes = new List<DiskWriteTarget>();
            foreach (DiskImagePartition target in targets)
            {
                int diskNumber = DriveLayoutOps.ParsePhysicalDriveNumber(TargetPartitionRules.DiskOf(target)?.PhysicalDrivePath ?? string.Empty);
                if (diskNumber < 0)
                    continue;
                writes.Add(target.IsDrive ? DiskWriteTarget.WholeDisk(diskNumber) : DiskWriteTarget.Area(diskNumber, target.Offset, target.Size));
            }
            return writes;
        }

        // Zero and empty mean "nothing recorded" to the service.
        private static ulong? SignatureOf(PhysicalDiskIdentity disk) => disk?.Signature is > 0 ? disk.Signature : null;

        private static string SerialOf(PhysicalDiskIdentity disk) => string.IsNullOrEmpty(disk?.SerialNumber) ? null : disk.SerialNumber;
    }
}

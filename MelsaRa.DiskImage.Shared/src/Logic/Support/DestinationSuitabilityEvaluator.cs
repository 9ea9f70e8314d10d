using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// Decides whether a backup destination folder gets a "suitable" marker and which one, anchored on the backup's own source disks and
    /// the resolved path.
    ///
    /// The volume probe runs against the RESOLVED path: a folder on a mapped drive (<c>Y:\Backups</c> → <c>\\server\share</c>) resolves to its
    /// UNC path and is reported as a network folder. For a local folder (<c>E:\</c>) the resolved path is the same volume, and the physical
    /// disks behind it are compared with the disks holding the backup sources and Windows.
    /// </summary>
    public static class DestinationSuitabilityEvaluator
    {
        /// <param name="destinationFolder">The destination folder as typed/picked (may be a mapped UNC drive).</param>
        /// <param name="isExternal">True when the destination path is on an external drive (USB / eSATA).</param>
        /// <param name="freeBytes">Free space on the destination; &lt; 0 when unknown.</param>
        /// <param name="requiredBytes">Bytes the backup needs; null when unknown.</param>
        /// <param name="topology">Which disks hold the backup sources vs. Windows; <see cref="BackupSourceTopology.Empty"/> when unknown.</param>
        /// <param name="probe">Path → physical disk numbers it touches.</param>
        /// <param name="resolveToUnc">Resolver for the UNC path behind a mapped drive letter; defaults to the real
        /// <see cref="MelsaRa.DiskImage.Shared.Logic.Network.NetworkDrivePathResolver.ResolveMappedDriveToUnc"/> (injectable for tests).</param>
        public static DestinationSuitability Evaluate (
            string destinationFolder,
            bool isExternal,
            long freeBytes,
            ulong? requiredBytes,
            BackupSourceTopology topology,
            Func<string, IReadOnlySet<int>> probe,
            Func<string, string> resolveToUnc = null)
        {
            // The resolved path replaces the typed one for every check below, so a mapped drive
            // letter is judged by its UNC target. A null result means no marker.
            var effectivePath = EffectivePath (destinationFolder, resolveToUnc);
            if (effectivePath == null)
                return DestinationSuitability.None;

            // UNC / mapped network folder: no local volume topology.
            if (effectivePath.StartsWith (@"\\", System.StringComparison.Ordinal))
                return DestinationSuitability.NetworkFolder;

            // Paths that are neither UNC nor drive-letter (relative, device or volume GUID forms)
            // get no marker and are never probed.
            if (!IsDriveLetterPath (effectivePath))
                return DestinationSuitability.None;

            // A throwing probe yields null, which skips the disk comparison, so an external drive
            // can still be recommended when its topology is unknown.
            var disks = SafeProbe (effectivePath, probe);

            if (disks != null && topology != null && topology.SourceDiskNumbers.Count > 0)
            {
                var sourceHits = disks.Where (topology.SourceDiskNumbers.Contains).ToList ();
                // A same-disk hit wins over the external check, even on an external drive with
                // enough space. SameDiskAsWindows needs a disk that holds both sources and
                // Windows; a destination on a Windows-only disk is not flagged here.
                if (sourceHits.Count > 0)
                    return sourceHits.Any (topology.SystemDiskNumbers.Contains) ? DestinationSuitability.SameDiskAsWindows : DestinationSuitability.SameDiskAsSource;
            }

            // Unknown free space (< 0) is never recommended, while an unknown requirement counts
            // as 0 bytes. E.g. 500 GB free and 120 GB required gives RecommendedExternal.
            if (isExternal && freeBytes >= 0 && (ulong)freeBytes >= requiredBytes.GetValueOrDefault ())
                return DestinationSuitability.RecommendedExternal;

            return DestinationSuitability.None;
        } //Evaluate

        /// <summary>
        /// True when <paramref name="destinationFolder"/> (through its mapped-drive UNC path, when applicable) touches a disk that holds the
        /// backup sources. False for unknown topology, UNC paths, or a failed probe (fail open).
        /// </summary>
        public static bool IsSameDiskAsSource (string destinationFolder, BackupSourceTopology topology, Func<string, IReadOnlySet<int>> probe, Func<string, string> resolveToUnc = null)
        {
            // Follows the same path rules as Evaluate, without the external and free-space logic.
            if (topology == null || topology.SourceDiskNumbers.Count == 0)
                return false;

            var effectivePath = EffectivePath (destinationFolder, resolveToUnc);
            if (effectivePath == null || effectivePath.StartsWith (@"\\", System.StringComparison.Ordinal) || !IsDriveLetterPath (effectivePath))
                return false;

            var disks = SafeProbe (effectivePath, probe);
            return disks != null && disks.Any (topology.SourceDiskNumbers.Contains);
        } //IsSameDiskAsSource

        private static string EffectivePath (string destinationFolder, Func<string, string> resolveToUnc)
        {
            if (string.IsNullOrWhiteSpace (destinationFolder))
                return null;

            if (resolveToUnc == null)
                resolveToUnc = MelsaRa.DiskImage.Shared.Logic.Network.NetworkDrivePathResolver.ResolveMappedDriveToUnc;

            return resolveToUnc.Invoke (destinationFolder);
        } //EffectivePath

        /// <summary>
        /// Only the first two characters are checked: "C:" and "C:\x" pass, "1:\x" does not.
        /// </summary>
        private static bool IsDriveLetterPath (string path) =>
            path.Length >= 2 && path[1] == ':' && char.IsLetter (path[0]);

        private static IReadOnlySet<int> SafeProbe (string path, Func<string, IReadOnlySet<int>> probe)
        {
            // Any exception from the injected probe is swallowed, so a failed probe never blocks
            // choosing a destination.
            try
            {
                return probe (path);
            }
            catch
            {
                return null;
            } //catch
        } //SafeProbe
    } //DestinationSuitabilityEvaluator
} //MelsaRa.DiskImage.Shared.Logic.Support

/*
 * Keeps an in-memory list of backup destinations that is filled once from the user settings'
 * target folders and written back only when SaveChanges runs. GetAll triggers the lazy Load, which
 * turns each saved target into a destination, probes its availability and free space, and sums the
 * size of recorded backups stored under it. Add, Remove, SetPrimary and MovePriority edit the
 * shared list. The last three call ReindexPriorities so that Priority matches list position, which
 * is the order SaveChanges persists. The static helpers work on the settings directly and do not
 * touch the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.DiskImage.WinApp.UI.BackupDestinations.Services
{
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    /// <summary>
    /// Backend for the destinations page, backed by the UserSettings target folders.
    /// Kept separate from the page so the page/VM can be reused with another service.
    /// </summary>
    public class BackupDestinationService : IBackupDestinationService
    {
        /// <summary>
        /// Set after the first Load. Any destination added or removed before the first GetAll is
        /// lost, because Load clears the list.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Returns the live list rather than a copy, so callers that change it are changing the
        /// service's state.
        /// </summary>
        public List<BackupDestination> GetAll()
        {
            if (!_loaded)
            {
                Load();
                _loaded = true;
            }

            return _destinations;
        }

        public void Add(BackupDestination destination)
        {
            // Priority equals Count, so the new entry gets the next index after the existing ones
            // without a reindex, provided priorities were contiguous beforehand.
            destination.Priority = _destinations.Count;
            _destinations.Add(destination);
        }

        public void Update(BackupDestination destination)
        {
            // Matches on Id and swaps the whole object in place. The replacement keeps whatever
            // Priority and IsPrimary values the caller set on it.
            var existing = _destinations.FirstOrDefault(d => d.Id == destination.Id);
            if (existing != null)
            {
                var index = _destinations.IndexOf(existing);
                _destinations[index] = destination;
            }
        }

        public void Remove(string id)
        {
            // Removes every entry with that Id, including duplicates, then closes the priority
            // gaps so the indices run 0..n-1 again.
            _destinations.RemoveAll(d => d.Id == id);
            ReindexPriorities();
        }

        public void SetPrimary(string id)
        {
            // If no entry matches, every IsPrimary becomes false and the order stays unchanged.
            foreach (var d in _destinations)
                d.IsPrimary = d.Id == id;

            var primary = _destinations.FirstOrDefault(d => d.Id == id);
            if (primary != null)
            {
                // Moving the primary to the front keeps the rule that index 0, and therefore
                // Priority 0, is the primary.
                _destinations.Remove(primary);
                _destinations.Insert(0, primary);
                ReindexPriorities();
            }
        }

        public void MovePriority(string id, int direction)
        {
            var dest = _destinations.FirstOrDefault(d => d.Id == id);
            if (dest == null) return;

            var currentIndex = _destinations.IndexOf(dest);
            // Example: in [A, B, C], moving C with direction -1 gives currentIndex 2 and newIndex
            // 1, so the list becomes [A, C, B] with priorities 0, 1, 2. A move past either end
            // returns early and changes nothing.
            var newIndex = currentIndex + direction;

            if (newIndex < 0 || newIndex >= _destinations.Count) return;

            _destinations.RemoveAt(currentIndex);
            _destinations.Insert(newIndex, dest);

            ReindexPriorities();
            // Primary flag follows list order - index 0 is always primary
            for (var i = 0; i < _destinations.Count; i++)
                _destinations[i].IsPrimary = i == 0;
        }

        /// <summary>
        /// Records an ad-hoc target chosen outside the destinations page (e.g. virtual-disk create)
        /// in the configured target folders and persists the user settings.
        /// </summary>
        /// <returns>false if the destinations settings are unavailable or the target was not recorded; true otherwise.</returns>
        public static bool RecordTargetDestination(string folder, bool makeDefault)
        {
            // Each step of the chain may be null, and a missing collection is reported as false
            // instead of throwing.
            var coll = SharedConfig.UserSettings?.BackupSettings?.TargetFolders;
            if (coll == null) return false;

            // Settings are saved only when the collection reports that it recorded the folder.
            if (!coll.RecordDestination(folder, makeDefault)) return false;

            SharedConfig.UserSettings.Save(false);
            return true;
        }

        /// <summary>
        /// Reads the saved targets straight from settings, so edits to the in-memory list are not
        /// reflected until SaveChanges. If any link in the chain is null, this returns an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<string> GetConfiguredPaths() =>
            SharedConfig.UserSettings?.BackupSettings
                      ?.GetTargetFoldersSave
                      ?.Select(tp => tp.Path)
            ?? Enumerable.Empty<string>();

        public void SaveChanges()
        {
            // Builds a fresh collection and copies it over the stored one, so the saved order and
            // content match the list exactly, sorted by Priority. This assumes UserSettings and
            // BackupSettings are present.
            var targetFolders = new TargetPathCollection();

            foreach (var dest in _destinations.OrderBy(d => d.Priority))
            {
                // Empty S3 fields are stored as null. A custom name is kept only for FTP and S3
                // entries; for other types, Load derives the name again through GetDisplayName.
                var tp = new TargetPath(dest.PathOrUri)
                {
                    S3Region = string.IsNullOrEmpty(dest.S3Region) ? null : dest.S3Region,
                    S3PathPrefix = string.IsNullOrEmpty(dest.S3PathPrefix) ? null : dest.S3PathPrefix,
                    CustomName = (dest.Type == BackupDestinationType.IpsFtp ||
                                  dest.Type == BackupDestinationType.CloudS3) &&
                                 !string.IsNullOrWhiteSpace(dest.Name)
                        ? dest.Name
                        : null
                };
                targetFolders.Add(tp);
            }

            SharedConfig.UserSettings.BackupSettings.TargetFolders.Copy(targetFolders);
            SharedConfig.UserSettings.Save(false);
        }

        private void Load()
        {
            _destinations.Clear();

            // Load assumes the settings objects exist, unlike the null-checked static helpers.
            var existingTargets = SharedConfig.UserSettings.BackupSettings.GetTargetFoldersSave;
            var maxPriority = 0;

            foreach (var tp in existingTargets)
            {
                // The path doubles as the Id. An entry with an empty path gets a new GUID on every
                // load, so its Id is not stable between loads. The first entry (maxPriority 0)
                // becomes primary.
                var dest = new BackupDestination
                {
                    Id = string.IsNullOrEmpty(tp.Path) ? Guid.NewGuid().ToString() : tp.Path,
                    Name = string.IsNullOrWhiteSpace(tp.CustomName) ? GetDisplayName(tp) : tp.CustomName,
                    PathOrUri = tp.Path ?? string.Empty,
                    Type = BackupDestinationUri.DetermineType(tp.Path),
                    Priority = maxPriority,
                    IsPrimary = maxPriority == 0,
                    IsConfigured = true,
                    Status = BackupDestinationStatus.Available,
                    S3Region = tp.S3Region ?? string.Empty,
                    S3PathPrefix = tp.S3PathPrefix ?? string.Empty
                };
                // Status starts as Available, and PopulateSpaceInfo overwrites it only where a
                // probe shows the destination is unreachable.
                BackupDestinationUri.Rehydrate(dest);
                PopulateSpaceInfo(dest);
                PopulateBackupUsage(dest);
                _destinations.Add(dest);
                maxPriority++;
            }
        }

        private void PopulateSpaceInfo(BackupDestination dest)
        {
            try
            {
                // Cloud and FTP destinations are not probed; they are always shown as available,
                // and their space fields are left as set.
                if (dest.Type == BackupDestinationType.CloudS3 ||
                    dest.Type == BackupDestinationType.IpsFtp)
                {
                    dest.IsAvailable = true;
                    dest.Status = BackupDestinationStatus.Available;
                    return;
                }

                if (dest.Type == BackupDestinationType.RealNetwork)
                {
                    // Stored credentials are applied before the share check, so the accessibility
                    // test runs with them.
                    NetworkShareConnector.ConnectWithStoredCredentials(dest.PathOrUri);

                    var uncRoot = NetworkCredentialManager.GetUncShareRoot(dest.PathOrUri);
                    if (uncRoot != null && NetworkShareConnector.IsShareAccessible(uncRoot))
                    {
                        dest.IsAvailable = true;
                        dest.Status = BackupDestinationStatus.Available;

                        var fsProps = new DriveInfoEx(dest.PathOrUri).FSProperties;
                        // Space is filled in only when the share reports a positive total.
                        // Otherwise the sizes keep their existing values, even though the share is
                        // marked available.
                        if (fsProps.HasValue && fsProps.Value.TotalBytes > 0)
                        {
                            dest.TotalSpace = fsProps.Value.TotalBytes ?? 0;
                            dest.FreeSpace = fsProps.Value.FreeBytes ?? 0;
                        }
                    }
                    else
                    {
                        dest.IsAvailable = false;
                        dest.Status = BackupDestinationStatus.Unavailable;
                    }

                    return;
                }

                var driveRoot = Path.GetPathRoot(dest.PathOrUri);
                // If the root is not found, the entry is marked unavailable. A location without a
                // root, such as an FTP address, keeps the Available status set by Load.
                if (!string.IsNullOrEmpty(driveRoot) && Directory.Exists(driveRoot))
                {
                    // A drive whose root exists but is not ready (for example, a drive with no
                    // media) is marked unavailable. A ready drive keeps the Available status set
                    // in Load.
                    var driveInfo = new DriveInfo(driveRoot);
                    if (driveInfo.IsReady)
                    {
                        dest.FreeSpace = driveInfo.AvailableFreeSpace;
                        dest.TotalSpace = driveInfo.TotalSize;
                        dest.IsAvailable = true;
                    }
                    else
                    {
                        dest.IsAvailable = false;
                        dest.Status = BackupDestinationStatus.Unavailable;
                    }
                }
                else if (!string.IsNullOrEmpty(driveRoot))
                {
                    dest.IsAvailable = false;
                    dest.Status = BackupDestinationStatus.Unavailable;
                }
            }
            catch
            {
                // Any exception during the probe marks the destination unavailable instead of
                // failing the whole Load.
                dest.IsAvailable = false;
                dest.Status = BackupDestinationStatus.Unavailable;
            }
        }

        private static void PopulateBackupUsage(BackupDestination dest)
        {
            dest.UsedByBackups = GetUsedByBackupsUnder(dest.PathOrUri);
        }

        /// <summary>
        /// Sum of the size of backup files recorded in <c>GlobalSettings.BackupSets</c> whose path
        /// sits under <paramref name="folder"/>. Returns 0 on any failure / empty input.
        /// </summary>
        public static long GetUsedByBackupsUnder(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return 0;
                var backupSets = MelsaRa.DiskImage.Shared.Configuration.SharedConfig.GlobalSettings?.BackupSets;
                if (backupSets == null) return 0;

                // Trailing separators are trimmed so that the separator checks below apply.
                // Example: for "D:\Backups", the file "D:\Backups\a.img" is counted but
                // "D:\BackupsOld\a.img" is not. For "C:\" the prefix becomes "C:", so every file
                // under "C:\" matches. The comparison ignores case.
                var prefix = folder.TrimEnd('\\', '/');
                long total = 0;
                // ToList takes a snapshot, so the loop does not enumerate the settings collection
                // directly.
                foreach (var backup in backupSets.ToList())
                {
                    if (backup.BackupFiles == null) continue;
                    foreach (var bf in backup.BackupFiles)
                    {
                        var file = bf.Filename;
                        if (string.IsNullOrEmpty(file)) continue;
                        if (file.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                            file.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase) ||
                            file.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                            total += (long)bf.Size;
                    }
                }

                return total;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Human-readable name for a target path: volume-label based for normal disks,
        /// server and share for UNC paths, and the raw path for unrecognized forms.
        /// </summary>
        private static string GetDisplayName(TargetPath tp)
        {
            var path = tp.Path ?? string.Empty;
            if (string.IsNullOrEmpty(path)) return string.Empty;

            // UNC path: \\server\share\folder -> \\server\share
            if (path.StartsWith(@"\\"))
            {
                // Example: "\\srv\share\folder" is trimmed to "srv\share\folder" and split into
                // three parts, giving "\\srv\share". A bare "\\srv" yields one part and is
                // returned unchanged.
                var parts = path.TrimStart('\\').Split('\\');
                if (parts.Length >= 2)
                    return @"\\" + parts[0] + @"\" + parts[1];
                return path;
            }

            // Normal disk path -> "VolumeLabel (C:)"
            try
            {
                // Example: "D:\Backups" has the root "D:\", which produces "Data (D:)" when the
                // volume has a label. Otherwise the resource format is filled with "D:". A path
                // without a root falls through and is returned as is.
                var driveRoot = Path.GetPathRoot(path);
                if (!string.IsNullOrEmpty(driveRoot))
                {
                    var driveInfo = new DriveInfo(driveRoot);
                    if (driveInfo.IsReady && !string.IsNullOrEmpty(driveInfo.VolumeLabel))
                        return $"{driveInfo.VolumeLabel} ({driveRoot.TrimEnd('\\')})";
                    return string.Format(Resources.BackupDestination_LocalDisk_DisplayName, driveRoot.TrimEnd('\\'));
                }
            }
            catch { }

            return path;
        }

        private void ReindexPriorities()
        {
            // Makes Priority equal to list index. SaveChanges relies on this to persist the
            // displayed order.
            for (var i = 0; i < _destinations.Count; i++)
                _destinations[i].Priority = i;
        }

        /// <summary>
        /// The single shared list that every instance method reads and edits, and that Load
        /// rebuilds.
        /// </summary>
        private List<BackupDestination> _destinations = new List<BackupDestination>();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml.Linq;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    /// <summary>
    /// This are actually all known backup sets. To differentiate
    /// a backup set from a backup file, a backup set contains tasks and backup files.
    /// </summary>
    public class BackupSetCollection : List<BackupSet>
    {
        // How long an accessibility reading stays current before the refresh
        //  reads the destination again. Callers may pass another value
        //  to RefreshAccessibility.
        public static readonly TimeSpan DefaultAccessibilityTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Returns the backup set with the given identifier, or null if none exists.
        /// </summary>
        public BackupSet FindByID(Guid id)
        {
            return this.FirstOrDefault(p => p.ID == id);
        }

        /// <summary>
        /// Lists the identifiers in the collection's current order. Select on a List never returns
        /// null, so the list returned is never null; it is empty when there are no sets.
        /// </summary>
        public List<Guid> GetAllBackupSetIDs()
        {
            var r = this.Select(p => p.ID);
            return r == null ? null : [.. r];
        }

        /// <summary>
        /// Looks up a backup file by its filename across all known backup sets.
        /// </summary>
        /// <param name="filename">The filename to look for.</param>
        /// <returns>The owning backup set and the backup file, or null if not found.</returns>
        public (BackupSet backupSet, BackupFile backupFile)? FindByFilename(string filename)
        {
            foreach (var backupSet in this)
            {
                // The match is case-insensitive and sets whose BackupFiles is null are skipped.
                // The first set in list order that has the file wins.
                var backupFile = backupSet.BackupFiles?.FirstOrDefault(p => string.Compare(p.Filename, filename, StringComparison.InvariantCultureIgnoreCase) == 0);
                if (backupFile != null)
                {
                    return (backupSet, backupFile);
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the most recent backup set.
        /// </summary>
        public BackupSet MostRecentBackupSet
        {
            get
            {
                // Sets with equal dates keep list order, because OrderByDescending is a stable
                // sort. An empty collection gives null.
                return this.OrderByDescending(p => p.LastBackupDate).FirstOrDefault();
            }
        }

        /// <summary>
        /// True if at least one backup was made with any task.
        /// </summary>
        public bool AtLeastOneBackup
        {
            get
            {
                // A set whose BackupFiles is null counts as having no backups.
                return this.Any(p => p.BackupFiles?.Count > 0);
            }
        }

        public DateTime? LastBackupDate
        {
            get
            {
                // This is the date of the set that sorts first by LastBackupDate. It is null when
                // the collection is empty.
                return this.MostRecentBackupSet?.LastBackupDate;
            }
        }

        /// <summary>
        /// The newest known backup date over all backup sets, or null if no backup has been made yet.
        /// </summary>
        public DateTime? NewestKnownBackupDate
        {
            get
            {
                // Max over nullable values ignores nulls. It returns null for an empty collection
                // or when every set has no date, so it does not throw.
                return this.Max(p => p.NewestKnownBackupDate);
            }
        }

        /// <summary>
        /// True when the last load read the backup config of every existing backup set.
        /// False when a set on disk could not be read — the collection is then incomplete
        /// and must not be used to delete backup data that may still exist on disk.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool LoadCompleted { get; private set; }

        /// <summary>
        /// Loads the backup configurations.
        /// </summary>
        public void Load()
        {
            // This is reset first so that an exception part way through leaves the collection
            // marked incomplete.
            LoadCompleted = false;

            try
            {
                // Clear runs before the directory scan. If the scan throws, the collection is left
                // empty and LoadCompleted stays false.
                Clear();
                Internals.Log?.Info($"Searching for backup sets in {BackupSet.RootFolder} (backup.cfg)");
                // The scan covers every subfolder. Each backup.cfg found is one set.
                var configFiles = Directory.GetFiles(BackupSet.RootFolder, "backup.cfg", SearchOption.AllDirectories);
                Internals.Log?.Info($"{configFiles.Length} backup sets found");

                bool allLoaded = true;

                foreach (var configFile in configFiles)
                {
                    var loadedFile = BackupSet.Load(configFile);
                    if (loadedFile != null)
                    {
                        // Merge the report files stored in the config into the live Reports list.
                        loadedFile.SanititizeReportFiles();
                        var merged = new ReportFileCollection(loadedFile.ReportFiles);
                        loadedFile.Reports.Merge(merged);
                        // The merged report list is saved at once, so the config on disk matches
                        // the live Reports list.
                        loadedFile.SaveState();

                        Add(loadedFile);
                    }
                    else
                    {
                        // Leaving this set out must not be confused with the set not existing.
                        Internals.Log?.Warning($"Backup set could not be loaded from {configFile}; the collection is incomplete this session.");
                        // The other sets still load, but LoadCompleted ends up false.
                        allLoaded = false;
                    }
                }

                LoadCompleted = allLoaded;
            }
            catch (UnauthorizedAccessException ex)
            {
                Internals.Log?.Error($"Access denied to a folder or file: {ex.Message}");
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"An error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Save all tasks as config.
        /// </summary>
        public void Save()
        {
            try
            {
                Internals.Log?.Info("Saving backup sets");

                foreach (var item in this)
                {
                    // One set that throws stops the loop, and the sets after it are not saved. The
                    // exception is only logged.
                    item.Save();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Internals.Log?.Error($"Access denied to a folder or file: {ex.Message}");
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"An error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Re-checks the accessibility of every known backup file and saves the global
        /// settings when anything changed.
        ///
        /// Readings that are still within <paramref name="ttl"/> are reused.
        /// </summary>
        /// <param name="ttl">
        /// How long a reading stays current before it is read again. Null means
        /// <see cref="DefaultAccessibilityTtl"/>.
        /// </param>
        /// <returns>True when at least one reading changed.</returns>
        public bool RefreshAccessibility(TimeSpan? ttl = null)
        {
            TimeSpan maxAge = ttl ?? DefaultAccessibilityTtl;
            DateTime now = DateTime.Now;
            bool anyChanged = false;

            // Adoption runs before the per-file checks, so newly adopted files have their
            // accessibility read in this same pass.
            if (AdoptExistingBackups())
            {
                anyChanged = true;
            }

            // Each loop runs over a snapshot, because adopting, discovering or removing files can
            // change the collections while they are being walked.
            foreach (var backupSet in this.ToList())
            {
                // Only scheduled sets can have backups made by the scheduling service.
                if (backupSet.Schedule != null
                    && backupSet.DiscoverServiceCreatedBackups() > 0)
                {
                    anyChanged = true;
                }

                // Retention removals recorded by the scheduling service.
                if (backupSet.Schedule != null)
                {
                    var deleted = MelsaRa.DiskImage.Shared.Logic.Scheduling.Schedule.StatusProvider
                        ?.GetStatus(backupSet.ID)?.RetentionRemovals;

                    if (deleted != null && deleted.Count > 0
                        && backupSet.ApplyServiceRetentionRemovals(deleted) > 0)
                    {
                        anyChanged = true;
                    }
                }

                // The service steps above can run even for a set with no backup files. Only the
                // file checks need the list.
                if (backupSet.BackupFiles == null) continue;

                // For example, with the default 30 s, a file last checked 20 s ago is skipped and
                // one checked 40 s ago is read again. An Unchecked file is always read.
                foreach (var backupFile in backupSet.BackupFiles.ToList())
                {
                    // A reading that is still current does not need a new one.
                    if (backupFile.FileAccessibilityStatus != FileAccessibilityStatusEnum.Unknown
                        && backupFile.LastAccessibilityCheck != null
                        && now - backupFile.LastAccessibilityCheck.Value < maxAge)
                    {
                        continue;
                    }

                    if (backupFile.RefreshAccessibility(true))
                    {
                        anyChanged = true;
                    }
                }

                // A failure to infer removals or to probe the second copy only affects this set.
                // It is logged and the loop goes on.
                try
                {
                    if (backupSet.ApplyInferredRetentionRemovals() > 0)
                    {
                        anyChanged = true;
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Debug($"Inferring retention removals failed for set {backupSet.ID}: {ex.Message}");
                }

                try
                {
                    // This receives the caller's ttl as given, which may be null, not the resolved
                    // maxAge.
                    if (SecondCopyLocator.Refresh(backupSet, ttl))
                    {
                        anyChanged = true;
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Debug($"Second copy probe failed for set {backupSet.ID}: {ex.Message}");
                }
            }

            // These fact readers run after accessibility is refreshed, because they skip files
            // that are not presumed accessible.
            if (ReadWindowsVolumeFacts())
            {
                anyChanged = true;
            }

            if (ReadEncryptionFacts())
            {
                anyChanged = true;
            }

            if (anyChanged)
            {
                // Settings are saved only when something changed, which avoids a write on every
                // periodic refresh.
                SharedConfig.GlobalSettings.Save(false);
            }

            return anyChanged;
        }

        /// <summary>
        /// Reads the encryption of backup files whose encryption is not yet known.
        /// Stops as soon as an imaging job is running.
        /// </summary>
        /// <returns>True when the encryption of at least one backup file was learned.</returns>
        public bool ReadEncryptionFacts(Func<string, EncryptionTypes?> readEncryption = null, Func<bool> isImaging = null)
        {
            // The defaults stand in for the real readers and the imaging state. Tests can pass
            // their own functions.
            isImaging ??= () => SharedGlobals.DiskImageControl.IsRunning;

            bool anyLearned = false;

            foreach (var backupSet in this.ToList())
            {
                if (backupSet.TaskDeleted || backupSet.BackupFiles == null) continue;

                foreach (var backupFile in backupSet.BackupFiles.ToList())
                {
                    // Files whose encryption is known, that were marked unreadable, that were
                    // deleted, that are unreachable or that have no name are skipped. The
                    // encryption of each file is read at most once.
                    if (backupFile.Encryption != null
                        || backupFile.EncryptionUnreadable
                        || backupFile.FileDeleted
                        || !backupFile.IsPresumedAccessible
                        || string.IsNullOrEmpty(backupFile.Filename))
                    {
                        continue;
                    }

                    // The check happens before each read, not once per pass, so a job that starts
                    // part way through stops the scan at the next file. Facts learned so far are
                    // kept.
                    if (isImaging.Invoke())
                    {
                        return anyLearned;
                    }

                    if (backupFile.TryLearnEncryption(readEncryption))
                    {
                        anyLearned = true;
                    }
                }
            }

            return anyLearned;
        }

        /// <summary>
        /// Reads for each image of a drive or computer backup whether it holds the Windows volume.
        /// Stops as soon as an imaging job is running.
        /// </summary>
        /// <returns>True when the fact was learned for at least one backup file.</returns>
        public bool ReadWindowsVolumeFacts(Func<string, bool?> readHoldsWindowsVolume = null, Func<bool> isImaging = null)
        {
            readHoldsWindowsVolume ??= BackupFile.ReadHoldsWindowsVolume;
            isImaging ??= () => SharedGlobals.DiskImageControl.IsRunning;

            bool anyLearned = false;

            foreach (var backupSet in this.ToList())
            {
                // Only drive or computer backups can hold the Windows volume. Deleted tasks are
                // skipped.
                if (backupSet.TaskDeleted || !backupSet.IsBackupScopeDrivesOrComputer || backupSet.BackupFiles == null) continue;

                foreach (var backupFile in backupSet.BackupFiles.ToList())
                {
                    if (backupFile.HoldsWindowsVolume != null
                        || backupFile.HoldsWindowsVolumeUnreadable
                        || backupFile.FileDeleted
                        || !backupFile.IsImage
                        || !backupFile.IsPresumedAccessible
                        || string.IsNullOrEmpty(backupFile.Filename))
                    {
                        continue;
                    }

                    if (isImaging.Invoke())
                    {
                        return anyLearned;
                    }

                    bool? holds = readHoldsWindowsVolume.Invoke(backupFile.Filename);
                    if (holds == null)
                    {
                        // A null reading is stored as unreadable, so the file is not read again on
                        // every refresh. Marking a file unreadable does not count as learning a
                        // fact.
                        backupFile.HoldsWindowsVolumeUnreadable = true;
                    }
                    else
                    {
                        backupFile.HoldsWindowsVolume = holds;
                        anyLearned = true;

                        if (holds == false)
                        {
                            Internals.Log?.Info($"ReadWindowsVolumeFacts: {backupFile.Filename} of set {backupSet.ID} does not hold the Windows volume");
                        }
                    }
                }
            }

            return anyLearned;
        }

        /// <summary>
        /// Takes existing backup files found in the folders of pending backup sets into
        /// those sets. A file that fits several sets, or that was not made on this
        /// computer, is left for the import.
        /// </summary>
        public bool AdoptExistingBackups(Func<BackupSet, string, bool> adopt = null, Func<string, string> readCreationComputer = null)
        {
            // Adoption and the creator read can be injected; by default they use the set and
            // BackupFile.
            adopt ??= (backupSet, file) => backupSet.AdoptBackupFile(file);
            readCreationComputer ??= BackupFile.ReadCreationComputer;

            var knownBackupSets = this.ToList();
            var pendingTasks = knownBackupSets.Where(s => s.AdoptExistingBackupsPending)
                .ToList();

            // Adoption only runs for sets flagged as pending.
            if (pendingTasks.Count == 0) return false;

            // Files starting with a service run file prefix are never adopted.
            var foreignNames = knownBackupSets
                .SelectMany(s => s.ServiceRunFilePrefixes)
                .ToArray();

            // Names the service gives its own runs are never adopted either.
            var ownedNames = new HashSet<string>(
                knownBackupSets.SelectMany(s => s.ServiceOwnRunFileNames),
                StringComparer.OrdinalIgnoreCase);

            // Linked filenames are collected globally: two tasks pointing into the
            // same folder must not both claim a newly found file.
            var linkedNames = new HashSet<string>(
                knownBackupSets.SelectMany(s => s.BackupFiles?.ToList() ?? [])
                    .Where(f => !string.IsNullOrEmpty(f.Filename))
                    .Select(f => Path.GetFileName(f.Filename)),
                StringComparer.OrdinalIgnoreCase);

            // The key is the full path of a found file. The value lists every pending set whose
            // scan returned it.
            var missing = new Dictionary<string, List<BackupSet>>(StringComparer.OrdinalIgnoreCase);
            var scannedTasks = new List<BackupSet>();

            foreach (var task in pendingTasks)
            {
                var files = task.FindUncataloguedTemplateBackups();
                // A null result means the scan did not happen. That set stays pending and is tried
                // again on a later refresh.
                if (files == null) continue;

                scannedTasks.Add(task);

                foreach (var file in files)
                {
                    string name = Path.GetFileName(file);

                    if (linkedNames.Contains(name) || ownedNames.Contains(name)
                        || foreignNames.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    if (!missing.TryGetValue(file, out var fits))
                        missing[file] = fits = [];
                    fits.Add(task);
                }
            }

            int adopted = 0;
            foreach (var (file, fits) in missing)
            {
                // A file that fits more than one set is not adopted.
                if (fits.Count > 1)
                {
                    // Several tasks cannot be told apart by filename.
                    Internals.Log?.Warning($"AdoptExistingBackups: {file} fits {fits.Count} plans ({string.Join(", ", fits.Select(s => s.ID))}); left for the import");
                    continue;
                }

                // A backup made on another computer is never silently adopted as a local backup.
                string creator = readCreationComputer(file);
                // A null or different creator means the file is not adopted. Names are compared
                // without case.
                if (!string.Equals(creator, Environment.MachineName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Internals.Log?.Warning($"AdoptExistingBackups: {file} was made on {(creator == null ? "an unknown computer" : $"computer '{creator}'")}, not on this one; left for the import");
                    continue;
                }

                if (adopt(fits[0], file))
                {
                    Internals.Log?.Info($"AdoptExistingBackups: {file} taken into set {fits[0].ID}");
                    adopted++;
                }
            }

            // The flag is cleared for every scanned set, even when nothing was adopted or files
            // were left for the import.
            foreach (var task in scannedTasks)
                task.AdoptExistingBackupsPending = false;

            // Clearing a pending flag counts as a change, so the settings are saved.
            return adopted > 0 || scannedTasks.Count > 0;
        }

        /// <summary>
        /// Reads the accessibility of all known backup folders on a background thread.
        /// Returns true when accessibility status changed for any task; the caller
        /// then re-renders the UI from the in-memory collection.
        /// </summary>
        public Task<bool> RefreshAccessibilityAsync(TimeSpan? ttl = null)
        {
            // Exceptions are logged and turned into false, so the returned task never faults.
            return Task.Run(() =>
            {
                try
                {
                    return RefreshAccessibility(ttl);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error($"Accessibility reconciliation failed: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Deletes all data of a backup set.
        /// </summary>
        public BackupMaintenanceResult Delete(
            BackupSet.DeletionRequest deleteOrder,
            BackupSet backupSet,
            IProgress<BackupMaintenanceProgress> progress = null,
            CancellationToken token = default)
        {
            // One step per backup file to remove plus one per non-empty step that is going
            // to run — used as the overall progress denominator.
            int totalSteps = CountDeletionSteps(deleteOrder, backupSet);
            // Report increments this before reporting, so the first report is step 1.
            int step = 0;

            void Report(string item)
            {
                progress?.Report(new BackupMaintenanceProgress
                {
                    CurrentStep = ++step,
                    TotalSteps = totalSteps,
                    CurrentItem = item
                });
            }

            // The last failure is cleared, so a message left afterwards always comes from this
            // call.
            backupSet.LastDeletionFailure = null;

            if (deleteOrder.DeleteBackups && (backupSet.BackupFiles != null))
            {
                // Nothing is deleted while the destination of any version is unreachable.
                var unreachable = backupSet.BackupFiles.FirstOrDefault(p => p != null && IsVersionUnreachable.Invoke(p));
                if (unreachable != null)
                {
                    Internals.Log?.Info($"Delete: refused, the destination of {unreachable.Filename} is not reachable");
                    backupSet.LastDeletionFailure = MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackup_Version_Offline;
                    return BackupMaintenanceResult.DestinationUnreachable;
                }

                // A version whose folder no longer exists asks first.
                if (!deleteOrder.ForgetVersionsInMissingFolders)
                {
                    var folderMissing = backupSet.BackupFiles.FirstOrDefault(p => p != null && IsVersionFolderMissing.Invoke(p));
                    if (folderMissing != null)
                    {
                        Internals.Log?.Info($"Delete: asking first, the folder of {folderMissing.Filename} no longer exists");
                        backupSet.LastDeletionFailure = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackup_DeleteFiles_FolderMissing_Text, Path.GetDirectoryName(folderMissing.Filename));
                        return BackupMaintenanceResult.FolderMissing;
                    }
                }

                // Snapshot first: the collection may change while files are deleted.
                foreach (BackupFile backupFile in backupSet.BackupFiles.ToList())
                {
                    // Cancellation is only checked between files. Files already deleted stay
                    // deleted, and BackupFiles is not cleared.
                    if (token.IsCancellationRequested)
                    {
                        return BackupMaintenanceResult.Cancelled;
                    }

                    Report(backupFile != null ? Path.GetFileName(backupFile.Filename) : null);

                    // A file that no longer exists is skipped without error, unless its
                    // destination has just become unreachable.
                    if (backupFile != null && backupFile.FileExists)
                    {
                        if (!backupFile.Delete(BackupFile.DeletionReasonType.UserRequest))
                        {
                            backupSet.LastDeletionFailure = string.Format(
                                MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetManageControl_DeleteBackup_Error_Detail,
                                Path.GetFileName(backupFile.Filename),
                                backupFile.LastDeletionError ?? string.Empty);
                            return BackupMaintenanceResult.Error;
                        }
                    }
                    else if (backupFile != null && IsVersionUnreachable.Invoke(backupFile))
                    {
                        Internals.Log?.Info($"Delete: stopped, the destination of {backupFile.Filename} is no longer reachable");
                        backupSet.LastDeletionFailure = MelsaRa.DiskImage.Resources.Properties.Resources.ManageOneBackup_Version_Offline;
                        return BackupMaintenanceResult.DestinationUnreachable;
                    }
                }

                // The list is cleared only after every file was handled.
                backupSet.BackupFiles = null;
            }

            // This condition must match the one in CountDeletionSteps, or the reported step counts
            // will not add up to TotalSteps.
            if (deleteOrder.DeleteReports && backupSet.Reports.Count > 0)
            {
                if (token.IsCancellationRequested)
                {
                    return BackupMaintenanceResult.Cancelled;
                }

                Report(MelsaRa.DiskImage.Resources.Properties.Resources.BackupMaintenance_Step_Reports);

                foreach (ReportFile reportFile in backupSet.Reports)
                {
                    // Report deletion stops at the first report that fails. The rest stay in place
                    // and no failure text is set.
                    if(!reportFile.Delete())
                    {
                        return BackupMaintenanceResult.Error;
                    }
                }

                backupSet.Reports.Delete();
            }

            if (deleteOrder.DeleteTask)
            {
                Report(MelsaRa.DiskImage.Resources.Properties.Resources.BackupMaintenance_Step_Task);

                if (!backupSet.Delete())
                {
                    return BackupMaintenanceResult.Error;
                }

                // Removal from the collection happens only after the set has been deleted on disk.
                this.Remove(backupSet);
            }
            else
            {
                // The task disappears once no backup file and no report file remains.
                bool hasValidBackupFiles = backupSet.BackupFiles?.HasValidBackupFiles == true;
                // Cleared backup files count as none, so a set whose files were all deleted is
                // removed here unless valid reports remain.
                bool hasValidReports = backupSet.Reports?.CountValidReports > 0;

                if (!hasValidBackupFiles && !hasValidReports)
                {
                    if (backupSet.Delete())
                    {
                        this.Remove(backupSet);
                    }
                    else
                    {
                        Internals.Log?.Debug($"Auto-removal of orphaned backup set entry failed: {backupSet.ID}");
                    }
                }
            }

            // This runs on every success path, also when the set itself was kept.
            backupSet.DeleteBackupSetFolder();
            return BackupMaintenanceResult.Success;
        }

        private static int CountDeletionSteps(BackupSet.DeletionRequest deleteOrder, BackupSet backupSet)
        {
            int steps = 0;
            if (deleteOrder.DeleteBackups)
            {
                steps += backupSet.BackupFiles?.Count ?? 0;
            }
            if (deleteOrder.DeleteReports && backupSet.Reports.Count > 0)
            {
                steps++;
            }
            if (deleteOrder.DeleteTask)
            {
                steps++;
            }
            // At least 1, so progress never divides by zero. For example, 3 files with reports and
            // the task give 5 steps, and nothing selected gives 1.
            return Math.Max(1, steps);
        }

        /// <summary>Injection seam for "a version's destination has gone away".</summary>
        internal Func<BackupFile, bool> IsVersionUnreachable { get; set; } =
            file => file.IsUnreachable;

        /// <summary>Injection seam for "the folder of a version no longer exists".</summary>
        internal Func<BackupFile, bool> IsVersionFolderMissing { get; set; } =
            file => file.IsFolderMissing;

    }
}

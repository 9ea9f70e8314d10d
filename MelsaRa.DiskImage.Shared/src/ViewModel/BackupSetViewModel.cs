/*
 * Wraps one BackupSet for data binding, turning its stored fields, schedule and file list into
 * display text, warning flags and status rollups that are computed again on every property read.
 * The view model holds no state besides the wrapped set, so callers change the BackupSet and then
 * call Refresh or UpdateSchedule so bound views read the affected properties again. Drive source
 * texts match the stored selection against the live partition list from
 * SharedGlobals.DiskImageControl when it can be read, and otherwise describe the stored device
 * paths. The static members build a new backup description that is unique among the sets in
 * SharedConfig.GlobalSettings.BackupSets, and map settings enums to resource texts for summaries
 * and reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.MVVM;
using static MelsaRa.DiskImage.Shared.Logic.Backup.BackupSet;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    /// <summary>
    /// Provides helper methods for BackupSet.
    /// </summary>
    public class BackupSetViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// The wrapped set; every property below reads through it, so changes to it become visible
        /// only when the matching change notifications are raised.
        /// </summary>
        public BackupSet BackupSet { get; }

        #endregion

        #region Constructor
        public BackupSetViewModel(BackupSet backupSet)
        {
            // No null check is made here, and most members dereference BackupSet directly.
            BackupSet = backupSet;
        }

        #endregion

        #region Display properties

        /// <summary>
        /// A short human-readable name for this backup set: the description, otherwise the comments,
        /// otherwise a "none" placeholder.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // IsNullOrEmpty means an empty description falls through to the comments in the
                // same way as a missing one.
                if (!string.IsNullOrEmpty(BackupSet.Description))
                    return BackupSet.Description;

                if (!string.IsNullOrEmpty(BackupSet.Comments))
                    return BackupSet.Comments;

                return Resources.Properties.Resources.BackupSet_BackupName_None;
            }
        }

        /// <summary>
        /// A short text describing the source of this backup set (machine, drives or files),
        /// truncated to 80 characters.
        /// </summary>
        public string DisplaySource
        {
            get
            {
                string source = string.Empty;

                // BackupType is nullable; a null scope matches no case and leaves the source
                // empty.
                switch (BackupType)
                {
                    case BackupScope.Computer:
                        // A missing machine name becomes an empty string so that the length check
                        // below never sees null.
                        source = BackupSet.MachineName ?? string.Empty;
                        break;
                    case BackupScope.Drives:
                        source = DescribeSelectedDrives();
                        break;
                    case BackupScope.Files:
                        string files = string.Empty;

                        // Each selected entry contributes the second element of its SplittedID,
                        // and the entries are separated by ", ".
                        if (BackupSet.SelectedFoldersAndFiles != null)
                        {
                            foreach (var selectedFileObject in BackupSet.SelectedFoldersAndFiles)
                            {
                                if (!string.IsNullOrEmpty(files))
                                    files += ", ";

                                // If SplittedID is null, appending null adds nothing, and no
                                // separator is added for that entry because files is still empty
                                // or unchanged.
                                files += selectedFileObject.SplittedID?[1];
                            }
                        }

                        source = files;
                        break;
                }

                // Longer sources are cut to 77 characters plus "...", so the result is at most 80
                // characters; for example, a 95-character list becomes 77 characters followed by
                // the ellipsis.
                if (source.Length > 80)
                    source = source.Substring(0, 77) + "...";

                return source;
            }
        }

        /// <summary>
        /// Builds the drive source text by indexing the live partitions by unique ID and letting
        /// DescribeSelection match the stored selection against that index.
        /// </summary>
        private string DescribeSelectedDrives()
        {
            var selected = BackupSet.SelectedDrivesAndPartitions;

            // With nothing selected the live list is never touched.
            if (selected == null || selected.Count == 0)
                return string.Empty;

            // Later partitions with the same ID overwrite earlier ones, so each ID maps to one
            // partition.
            var liveById = new Dictionary<string, DiskImagePartition>();

            try
            {
                // Both the control and its list may be null; in that case the dictionary stays
                // empty and every selected entry is treated as not attached.
                DiskImagePartitionCollection partitions = SharedGlobals.DiskImageControl?.DiskImagePartitionList;

                if (partitions != null)
                {
                    foreach (DiskImagePartition partition in partitions)
                    {
                        string id = partition.UniqueID?.ID ?? string.Empty;

                        // Partitions without an ID cannot be matched to a selection and are left
                        // out of the index.
                        if (!string.IsNullOrEmpty(id))
                            liveById[id] = partition;
                    }
                }
            }
            catch
            {
                // Without the live partition list the stored source ids are described instead.
            }

            // Descriptions are joined with ", " in the order of the stored selection, after
            // duplicates have been removed.
            return string.Join(", ", DescribeSelection(selected, liveById));
        }

        /// <summary>
        /// Describes each selected ID either from its live partition or, when no live partition has
        /// that ID, from its stored source path.
        /// </summary>
        internal static List<string> DescribeSelection(IEnumerable<SelectedPartition> selected, IReadOnlyDictionary<string, DiskImagePartition> liveById)
        {
            // Entries with an empty ID are dropped before matching, and the remaining IDs form an
            // ordinal set used to find selected parents.
            var selection = selected.Where(s => !string.IsNullOrEmpty(s.ID)).ToList();
            var selectedIds = new HashSet<string>(selection.Select(s => s.ID), StringComparer.Ordinal);
            var descriptions = new List<string>();

            foreach (var sel in selection)
            {
                // A live partition is described when it is a drive, or when it is not a region to
                // ignore and its parent disk is absent or not selected itself.
                if (liveById.TryGetValue(sel.ID, out DiskImagePartition partition))
                {
                    // Partitions of a disk that is selected as a whole are covered by the disk
                    if (partition.IsDrive
                        || (!partition.IsRegionAlwaysToIgnore
                            && (partition.ParentDisk == null || !selectedIds.Contains(partition.ParentDisk.UniqueID.ID))))
                    {
                        descriptions.Add(DescribePartition(partition));
                    }
                }
                else if (!selectedIds.Any(other => other != sel.ID && sel.ID.StartsWith(other + "\\", StringComparison.Ordinal)))
                {
                    descriptions.Add(HumanizeStoredSourceId(sel.SourcePath));
                }
            }

            // Two entries can yield the same text, such as two detached partitions of equal size,
            // and only the first occurrence is kept.
            return descriptions.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A drive is described by its trimmed model, or by its name when the model is blank; a
        /// partition is described by name and volume label, by either one alone, or by a generic
        /// text.
        /// </summary>
        private static string DescribePartition(DiskImagePartition partition)
        {
            if (partition.IsDrive)
            {
                if (string.IsNullOrWhiteSpace(partition.Model))
                    return partition.Name?.Trim() ?? string.Empty;

                return partition.Model.Trim();
            }

            string name = partition.Name?.Trim() ?? string.Empty;
            string label = partition.VolumeLabel?.Trim() ?? string.Empty;

            // For example, name "C:" and label "System" give "C: (System)".
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(label))
                return name + " (" + label + ")";

            if (!string.IsNullOrEmpty(name))
                return name;

            if (string.IsNullOrEmpty(label))
                return DescribeNamelessPartition(partition);

            return label;
        }

        /// <summary>
        /// Builds a generic text for a partition with neither a name nor a label: the recovery or
        /// ordinary partition text, the size when it is positive, and the parent disk model through
        /// the OnDisk format when one is known.
        /// </summary>
        private static string DescribeNamelessPartition(DiskImagePartition partition)
        {
            string text = partition.IsRecoveryPartition
                ? Resources.Properties.Resources.BackupSource_RecoveryPartition
                : Resources.Properties.Resources.BackupSource_Partition;

            // A size of zero leaves size null, so no parenthesised size is appended.
            string size = partition.Size > 0 ? Converter.ConvertBytes(partition.Size, unitsToUse: 2) : null;

            if (!string.IsNullOrEmpty(size))
                text = text + " (" + size + ")";

            string diskModel = partition.ParentDisk?.Model?.Trim() ?? string.Empty;

            if (!string.IsNullOrEmpty(diskModel))
                return string.Format(Resources.Properties.Resources.BackupSource_OnDisk, text, diskModel);

            return text;
        }

        /// <summary>
        /// Turns a stored device source path of a partition that is not attached into a readable text.
        /// Other paths are returned unchanged.
        /// </summary>
        public static string HumanizeStoredSourceId(string sourcePath)
        {
            // Only paths that start with "\Device\", compared without regard to case, are
            // rewritten; null, blank and other paths are returned as given.
            if (string.IsNullOrWhiteSpace(sourcePath) || !sourcePath.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase))
                return sourcePath;

            string text = Resources.Properties.Resources.BackupSource_Partition;
            // Splitting on backslashes gives an empty first element, so
            // "\Device\A\2048\1073741824" yields five parts, the last being the byte length
            // 1073741824 and the one before it a number that is parsed but not used.
            string[] parts = sourcePath.Split('\\');

            // The size is appended only when both trailing parts are unsigned numbers and the
            // length is above zero; otherwise the plain partition text is placed in the
            // not-attached format.
            if (parts.Length >= 5
                && ulong.TryParse(parts[parts.Length - 1], out ulong length)
                && ulong.TryParse(parts[parts.Length - 2], out _)
                && length > 0)
            {
                string size = Converter.ConvertBytes(length, unitsToUse: 2);

                if (!string.IsNullOrEmpty(size))
                    text = text + " (" + size + ")";
            }

            return string.Format(Resources.Properties.Resources.BackupSource_NotAttached, text);
        }
        #endregion

        #region BackupSet properties

        /// <summary>
        /// Counts and sizes fall back to zero when the set has no backup file collection.
        /// </summary>
        public long Count => BackupSet.BackupFiles?.CountOfBackups ?? 0;

        /// <summary>
        /// This is the only member that tolerates a null BackupSet; it returns null in that case.
        /// </summary>
        public BackupScope? BackupType => BackupSet?.BackupScope;

        /// <summary>
        /// Returns the later of the last backup date and the last scheduled run time, or whichever
        /// one exists; both missing gives null.
        /// </summary>
        public DateTime? LastRun
        {
            get
            {
                var lastBackup = BackupSet.LastBackupDate;
                var lastScheduledRun = BackupSet.Schedule?.LastScheduledRunTime;

                if (!lastBackup.HasValue)
                    return lastScheduledRun;

                if (!lastScheduledRun.HasValue)
                    return lastBackup;

                // For example, a backup at 10:00 and a scheduled run at 12:00 give 12:00, and on
                // equal times the backup date is returned.
                return lastScheduledRun.Value > lastBackup.Value ? lastScheduledRun : lastBackup;
            }
        }

        public ulong Size => BackupSet.BackupFiles?.SizeOfBackups ?? 0;

        public bool HasEncryptedBackupFile => BackupSet.HasEncryptedBackupFile;

        public bool HasBackupFiles => BackupSet.HasBackupFiles;

        public string ImageTypeText => GetImageTypeText(BackupSet);

        /// <summary>
        /// The trailing directory separator is removed from the last backup folder, and a null
        /// result becomes an empty string.
        /// </summary>
        public string TargetDrive => FileOps.RemoveLastDirectorySeparator(BackupSet.LastBackupFolder) ?? string.Empty;

        public string DisplayCount
        {
            get
            {
                // Chooses the resource by count: zero has its own text, one shows only the total
                // size, and more shows both the count and the total size.
                if (Count == 0)
                {
                    return Resources.Properties.Resources.BackupSetControl_Count_0;
                }
                else if (Count == 1)
                {
                    return string.Format(Resources.Properties.Resources.BackupSetControl_Count_1,
                        Converter.ConvertBytes(Size, unitsToUse: 2));
                }
                else
                {
                    return string.Format(Resources.Properties.Resources.BackupSetControl_Count_N,
                        Count, Converter.ConvertBytes(Size, unitsToUse: 2));
                }
            }
        }

        public bool CanScheduleBeChanged => SharedConfig.IsInstalledAndNotInWinRE;

        #endregion

        #region Display methods

        /// <summary>
        /// DisplayBackupTitle and DisplayBackupInfo repeat DisplayName and DisplayCount, so Refresh
        /// raises both pairs.
        /// </summary>
        public string DisplayBackupTitle => DisplayName;

        public string DisplayBackupInfo => DisplayCount;
        /// <summary>
        /// All schedule texts are produced by ScheduleViewModel from LastRun or from the wrapped
        /// set; this class only forwards them.
        /// </summary>
        public string DisplayLastRun => ScheduleViewModel.DisplayLastRun(LastRun);

        public string DisplayLastRunFullText => ScheduleViewModel.DisplayLastRunFull(LastRun);

        public string DisplayNextRun => ScheduleViewModel.DisplayNextRunOrWarning(BackupSet, true);

        public string DisplayRecurrencePattern => ScheduleViewModel.ReccurencePattern(BackupSet);

        public string DisplayRecurrencePatternShort => ScheduleViewModel.DisplayRecurrencePatternShort(BackupSet);

        public string DisplayLastRunShort => ScheduleViewModel.DisplayLastRunShort(LastRun);

        public string DisplayRecurrencePatternCreate => ScheduleViewModel.DisplayRecurrencePatternCreate(BackupSet);

        public string FileType => ScheduleViewModel.FileType(BackupSet);

        public string Comments => BackupSet.Comments;

        /// <summary>
        /// BackupSettings is dereferenced without a null check, unlike Schedule in the members
        /// below.
        /// </summary>
        public bool IsCompressed => BackupSet.BackupSettings.IsCompressed;

        /// <summary>
        /// Reads the value cached on the set, so it changes only when the set updates that cache.
        /// </summary>
        public bool IsScheduleValid => BackupSet.IsScheduleValidCached;

        public bool LastScheduledRunFailed => BackupSet.Schedule?.LastScheduledRunFailed ?? false;

        /// <summary>
        /// A failed last scheduled run always counts as a warning; otherwise a warning needs an
        /// enabled task whose cached schedule is invalid, and a missing schedule counts as
        /// disabled.
        /// </summary>
        public bool HasScheduleWarning
        {
            get
            {
                if (LastScheduledRunFailed)
                    return true;

                return (BackupSet.Schedule?.TaskEnabled ?? false) && !BackupSet.IsScheduleValidCached;
            }
        }

        /// <summary>
        /// Follows the same conditions as HasScheduleWarning and returns null exactly when that
        /// property is false, so the two must be changed together.
        /// </summary>
        public string ScheduleWarningTooltip
        {
            get
            {
                if (LastScheduledRunFailed)
                {
                    // The recorded error text is preferred, and the generic tooltip is used when
                    // it is null or blank.
                    string? err = BackupSet.Schedule?.LastScheduledRunError;

                    if (!string.IsNullOrWhiteSpace(err))
                        return err;

                    return Resources.Properties.Scheduling.ScheduledTask_Warning_Tooltip;
                }

                return (BackupSet.Schedule?.TaskEnabled ?? false) && !BackupSet.IsScheduleValidCached
                    ? Resources.Properties.Scheduling.ScheduledTask_Warning_Tooltip
                    : null;
            }
        }

        #endregion

        #region Storage-unreachable detection

        /// <summary>
        /// True when every non-deleted backup file of the set is <see cref="FileAccessibilityStatusEnum.Inaccessible"/>,
        /// typically because the destination drive has been disconnected.
        /// Sets without files, or with deleted files only, are not considered disconnected.
        /// </summary>
        public bool IsStorageDisconnected
        {
            get
            {
                var files = BackupSet.BackupFiles;

                // A null or empty file list returns false before the loop.
                if (files == null || files.Count == 0)
                    return false;

                bool hasInaccessible = false;

                // Deleted files are skipped; the first file that is not deleted and not
                // Inaccessible returns false at once. For example, [deleted, inaccessible] gives
                // true, while [deleted] alone gives false because hasInaccessible is never set.
                foreach (var file in files)
                {
                    if (file.FileDeleted)
                        continue;

                    // hasInaccessible records that at least one non-deleted file was seen; if the
                    // loop reaches this file's check without returning, the file is Inaccessible.
                    hasInaccessible = true;

                    if (file.FileAccessibilityStatus != FileAccessibilityStatusEnum.Inaccessible)
                        return false;
                }

                return hasInaccessible;
            }
        }

        #endregion

        #region Worst-file status rollup

        /// <summary>
        /// Folds the set's <see cref="BackupFile.FileStatus"/> values into a single status:
        /// <see cref="StatusEnum.Error"/> if any file has an error, otherwise <see cref="StatusEnum.Warning"/>
        /// if the set has no valid base backup or any file has a warning, otherwise <see cref="StatusEnum.OK"/>.
        /// Returns <see cref="StatusEnum.None"/> when the set has no files.
        /// </summary>
        public StatusEnum WorstFileStatus
        {
            get
            {
                // A null collection makes the comparison false, so null and empty lists both give
                // None.
                if (BackupSet.BackupFiles?.Count > 0)
                {
                    // Precedence: error > warning > OK.

                    if (BackupSet.BackupFiles.Any(p => p.FileStatus == StatusEnum.Error))
                        return StatusEnum.Error;

                    // A missing valid base backup gives Warning even when every file status is OK.
                    if (!BackupSet.HasValidBaseBackupCached || BackupSet.BackupFiles.Any(p => p.FileStatus == StatusEnum.Warning))
                        return StatusEnum.Warning;

                    return StatusEnum.OK;
                }

                return StatusEnum.None;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Delegates entirely to the set; this view model adds nothing to the request.
        /// </summary>
        public DeletionRequest GetDeletionRequest()
        {
            return BackupSet.CreateDeletionRequest();
        }

        /// <summary>
        /// Raises change notifications for the source, count, size and schedule-validity
        /// properties; it does not raise the schedule texts such as DisplayLastRun or
        /// DisplayRecurrencePattern, which UpdateSchedule covers.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged(nameof(DisplayName));
            RaisePropertyChanged(nameof(DisplaySource));
            RaisePropertyChanged(nameof(DisplayCount));
            RaisePropertyChanged(nameof(DisplayBackupTitle));
            RaisePropertyChanged(nameof(DisplayBackupInfo));
            RaisePropertyChanged(nameof(Count));
            RaisePropertyChanged(nameof(BackupType));
            RaisePropertyChanged(nameof(LastRun));
            RaisePropertyChanged(nameof(Size));
            RaisePropertyChanged(nameof(DisplayNextRun));
            RaisePropertyChanged(nameof(IsScheduleValid));
            RaisePropertyChanged(nameof(HasScheduleWarning));
            RaisePropertyChanged(nameof(ScheduleWarningTooltip));
        }

        /// <summary>
        /// Raises notifications for every schedule-derived property, including LastRun, which also
        /// depends on the last backup date.
        /// </summary>
        public void UpdateSchedule()
        {
            RaisePropertyChanged(nameof(LastRun));
            RaisePropertyChanged(nameof(LastScheduledRunFailed));
            RaisePropertyChanged(nameof(DisplayLastRun));
            RaisePropertyChanged(nameof(DisplayLastRunFullText));
            RaisePropertyChanged(nameof(DisplayNextRun));
            RaisePropertyChanged(nameof(DisplayRecurrencePattern));
            RaisePropertyChanged(nameof(DisplayRecurrencePatternShort));
            RaisePropertyChanged(nameof(DisplayLastRunShort));
            RaisePropertyChanged(nameof(DisplayRecurrencePatternCreate));
            RaisePropertyChanged(nameof(IsScheduleValid));
            RaisePropertyChanged(nameof(HasScheduleWarning));
            RaisePropertyChanged(nameof(ScheduleWarningTooltip));
        }

        /// <summary>
        /// Builds a description from the set's scope, applies the fallback only when that yields an
        /// empty string, appends the imported suffix, and finally makes the result unique among
        /// existing sets.
        /// </summary>
        public static string CreateBackupDescription(BackupSet backupSet, string descriptionFallback = null)
        {
            string description = string.Empty;

            if (backupSet.BackupScope == BackupScope.Computer)
            {
                description = string.Format(Resources.Properties.Resources.BackupSet_BackupName_Computer,
                    EncloseItem(backupSet.MachineName));
            }
            else if (backupSet.BackupScope == BackupScope.Drives)
            {
                description = SelectedDrives(backupSet);
            }
            else if (backupSet.BackupScope == BackupScope.Files)
            {
                description = SelectedFilesAndFolders(backupSet);
            }

            // An empty fallback still replaces an empty description; only a null fallback is
            // ignored.
            if (string.IsNullOrEmpty(description) && descriptionFallback != null)
            {
                description = descriptionFallback;
            }

            if (backupSet.IsImported)
            {
                // The suffix is added before the uniqueness check, so any number from AddCount
                // follows the suffix.
                description = description + Resources.Properties.Resources.BackupSet_BackupName_Imported;
            }

            // Make descriptionString Unique
            description = AddCount(description);

            return description;
        }

        /// <summary>
        /// Recursively tries origDescription, then "origDescription (2)", "(3)" and so on until a
        /// name matches no existing set's Description, comparing exactly.
        /// </summary>
        private static string AddCount(string origDescription, string newDescription = null, int count = 1)
        {
            if (newDescription == null)
            {
                newDescription = origDescription;
            }

            // For example, if "Docs" and "Docs (2)" exist, the first call increments count to 2
            // and tries "Docs (2)", which also exists, so count 3 tries "Docs (3)", which is free
            // and returned.
            if (SharedConfig.GlobalSettings.BackupSets.Exists(p => p.Description == newDescription) == true)
            {
                // Already exists
                count++;

                // The search stops once count reaches 1000: when "X (999)" also exists, that name
                // is returned as it is.
                if (count >= 1000)
                {
                    return newDescription;
                }
                else
                {
                    return AddCount(origDescription, string.Format("{0} ({1})", origDescription, count), count);
                }
            }
            else
            {
                // Does not exist
                return newDescription;
            }
        }

        /// <summary>
        /// Describes the selected drives using the live partition list: drives first, then
        /// partitions, each quoted, with a "more" entry for names that did not fit within the
        /// length limit.
        /// </summary>
        private static string SelectedDrives(BackupSet backupSet)
        {
            List<string> description = new();

            if (backupSet.SelectedDrivesAndPartitions?.Count > 0)
            {
                DiskImagePartitionCollection diskImagePartitions = SharedGlobals.DiskImageControl.DiskImagePartitionList.GetSelectedPartitions(backupSet.SelectedDrivesAndPartitions);
                if (diskImagePartitions != null)
                {
                    int count = 0;

                    // OrderByDescending on a bool puts drives (true) before other partitions while
                    // keeping their relative order.
                    foreach (DiskImagePartition diskImagePartition in diskImagePartitions.OrderByDescending(p => p.IsDrive))
                    {
                        // Empty regions and regions to ignore are neither listed nor counted.
                        if (!diskImagePartition.IsEmptyRegion && !diskImagePartition.IsRegionAlwaysToIgnore)
                        {
                            var diskPartitionViewModel = new DiskImagePartitionViewModel(diskImagePartition);

                            // A name that does not fit is skipped but still counted, and shorter
                            // names later in the loop can still be added.
                            if (!IsStringTooLong(description, diskPartitionViewModel.DisplayName))
                            {
                                description.Add(EncloseItem(diskPartitionViewModel.DisplayName));
                            }

                            count++;
                        }
                    }

                    // count - description.Count is the number of skipped names; for example, 4
                    // eligible items with 3 listed add one "more" entry showing 1.
                    if (description.Count < count)
                    {
                        description.Add(string.Format(Resources.Properties.Resources.BackupSet_BackupName_More,
                            count - description.Count));
                    }

                    // The plural prefix is chosen from description.Count, which includes the
                    // "more" entry, so a single listed name with a "more" entry takes the plural
                    // form.
                    return (description.Count > 1 ? Resources.Properties.Resources.BackupSet_BackupName_Drives_N : Resources.Properties.Resources.BackupSet_BackupName_Drives_1) +
                        " " + ConcatList(description);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Measures the already listed entries joined with ", " plus the next unquoted name against
        /// 40 characters; with an empty list a name longer than 40 characters is already too long.
        /// </summary>
        private static bool IsStringTooLong(List<string> list, string nextString)
        {
            return string.Join(", ", list).Length + nextString.Length > 40;
        }

        /// <summary>
        /// Describes the selected files and folders that currently exist on disk, using their last
        /// path element when there is one, and labels the result by whether files, folders or both
        /// were found.
        /// </summary>
        private static string SelectedFilesAndFolders(BackupSet backupSet)
        {
            List<string> description = new();

            if (backupSet.SelectedFoldersAndFiles?.Count > 0)
            {
                int countFiles = 0;
                int countFolders = 0;
                string item;

                foreach (var selectedFileObject in backupSet.SelectedFoldersAndFiles)
                {
                    item = selectedFileObject.SourcePath;

                    // Selected paths that exist neither as a directory nor as a file are skipped
                    // and not counted, so they do not affect the files or folders label.
                    if (Directory.Exists(item))
                    {
                        countFolders++;
                    }
                    else if (File.Exists(item))
                    {
                        countFiles++;
                    }
                    else
                    {
                        continue;
                    }

                    item = FileOps.RemoveParent(item);

                    // When this is a disk
                    if (string.IsNullOrEmpty(item)) item = selectedFileObject.SourcePath;

                    // Unlike the drive description, the first item that does not fit ends the
                    // loop, and no later items are considered.
                    if (IsStringTooLong(description, item))
                        break;

                    var itemToAdd = EncloseItem(item);

                    // Items are quoted before the duplicate check, so equal leaf names from
                    // different folders are listed once.
                    if (!description.Contains(itemToAdd))
                        description.Add(itemToAdd);
                }

                // The "more" count compares against all selected entries, so skipped missing
                // paths, duplicates and items cut by the length limit are all included in it.
                if (description.Count < backupSet.SelectedFoldersAndFiles.Count)
                {
                    description.Add(string.Format(Resources.Properties.Resources.BackupSet_BackupName_More,
                        backupSet.SelectedFoldersAndFiles.Count - description.Count));
                }

                // When nothing selected exists, none of these branches apply and an empty string
                // is returned even if a "more" entry was built.
                if (countFiles > 0 && countFolders > 0)
                {
                    return (Resources.Properties.Resources.BackupSet_BackupName_Objects_N + " " + ConcatList(description)).Trim();
                }
                else if (countFiles > 0)
                {
                    return ((description.Count > 1 ? Resources.Properties.Resources.BackupSet_BackupName_Files_N : Resources.Properties.Resources.BackupSet_BackupName_Files_1) +
                        " " + ConcatList(description)).Trim();
                }
                else if (countFolders > 0)
                {
                    return ((description.Count > 1 ? Resources.Properties.Resources.BackupSet_BackupName_Folders_N : Resources.Properties.Resources.BackupSet_BackupName_Folders_1) +
                        " " + ConcatList(description)).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins the items as "a, b and c": ", " between items and the localised "and" before the
        /// last. For example, three items get ", " after the first (i + 1 = 1 &lt; 2) and " and "
        /// after the second (i + 1 = 2 == 2).
        /// </summary>
        private static string ConcatList(List<string> items)
        {
            string concat = string.Empty;

            if (items.Count == 1)
            {
                concat = items[0];
            }
            else if (items.Count > 1)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Empty items are skipped together with the separator that would follow them.
                    if (!string.IsNullOrEmpty(items[i]))
                    {
                        concat = concat + items[i];

                        if (i + 1 < items.Count - 1)
                        {
                            concat = concat + ", ";
                        }
                        else if (i + 1 == items.Count - 1)
                        {
                            concat = concat + " " + Resources.Properties.Resources.BackupSet_BackupName_And + " ";
                        }
                    }
                }
            }

            return concat;
        }

        private static string EncloseItem(string item)
        {
            if (string.IsNullOrEmpty(item))
                return string.Empty;

            // Wraps the text in single quotes; null and empty input give an empty string instead
            // of a pair of quotes.
            return "'" + item + "'";
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Returns the drive, volume or region text; a volume can get both the system and the
        /// Windows suffix, and a partition that is none of these gives an empty string.
        /// </summary>
        private static string DriveType(DiskImagePartition diskImagePartition)
        {
            string driveType = string.Empty;

            if (diskImagePartition.IsDrive)
            {
                driveType = Resources.Properties.Resources.BackupSetViewModel_Drive;
            }
            else if (diskImagePartition.IsVolume)
            {
                driveType = Resources.Properties.Resources.BackupSetViewModel_Volume;

                if (diskImagePartition.IsSystemVolume)
                {
                    driveType += Resources.Properties.Resources.BackupSetViewModel_System;
                }

                if (diskImagePartition.IsWindowsVolume)
                {
                    driveType += Resources.Properties.Resources.BackupSetViewModel_Windows;
                }
            }
            else if (diskImagePartition.IsRegionOnly)
            {
                driveType = Resources.Properties.Resources.BackupSetViewModel_Region;
            }

            return driveType;
        }

        /// <summary>
        /// Maps the properties of a BackupSettings object to a text string to display in the UI
        /// </summary>
        /// <param name="backupSet"></param>
        /// <returns></returns>
        public static string MapBackupSourceLabel(BackupSet backupSet)
        {
            // The scope flags are checked in the order computer, drives, files; a null set or a
            // set matching none of them gives an empty string.
            if (backupSet?.IsBackupScopeComputer == true)
            {
                return Resources.Properties.Resources.ManageOneBackupControl_Backup_Computer;
            }

            if (backupSet?.IsBackupScopeDrives == true)
            {
                return Resources.Properties.Resources.ManageOneBackupControl_Backup_Drives;
            }

            if (backupSet?.IsBackupScopeFiles == true)
            {
                return Resources.Properties.Resources.ManageOneBackupControl_Backup_Files;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the properties of a BackupSettings object to a text string to display in the UI
        /// </summary>
        /// <param name="backupSet"></param>
        /// <returns></returns>
        public static string GetImageTypeText(BackupSet backupSet)
        {
            // A null set gives a null image type and hence an empty string, as do image types not
            // listed below.
            DiskImageEAL.ImageTypes? imageType = backupSet?.BackupSettings.ImageType;
            if (imageType.HasValue)
            {
                switch (imageType.Value)
                {
                    case DiskImageEAL.ImageTypes.UsedSectors:
                        // Used-sectors images use a different template when empty space is also
                        // selected.
                        return backupSet?.IsEmptySpaceSelected == true ? Resources.Properties.Resources.BackupSet_UsedSectorsWithForensic_Template : Resources.Properties.Resources.BackupSet_UsedSectors_Template;
                    case DiskImageEAL.ImageTypes.Forensic:
                        return Resources.Properties.Resources.BackupSet_Forensic_Template;
                    case DiskImageEAL.ImageTypes.DirectForensic:
                        return Resources.Properties.Resources.BackupSet_DirectForensic_Template;
                }
            }
            return string.Empty;
        }

        public static string GetImageFormatText(DiskImageEAL.ImageFormat? imageFormat)
        {
            if (imageFormat.HasValue)
            {
                switch (imageFormat.Value)
                {
                    case DiskImageEAL.ImageFormat.VHDImage:
                        return Resources.Properties.Settings.ImageFormat_VHD;
                    case DiskImageEAL.ImageFormat.VHDXImage:
                        return Resources.Properties.Settings.ImageFormat_VHDX;
                }
            }

            // Null and formats not listed fall back to the plain disk image text.
            return Resources.Properties.Settings.ImageFormat_DiskImage;
        }

        public static string GetBackupStrategySummaryText(BackupStrategy? backupStrategy)
        {
            if (backupStrategy.HasValue)
            {
                switch (backupStrategy.Value)
                {
                    case BackupStrategy.Full:
                        return Resources.Properties.Settings.BackupStrategy_Full;
                    case BackupStrategy.Incremental:
                        return Resources.Properties.Settings.BackupStrategy_Incremental;
                    case BackupStrategy.Differential:
                        return Resources.Properties.Settings.BackupStrategy_Differential;
                }
            }

            // Null and strategies not listed give an empty string.
            return string.Empty;
        }

        public static string GetBackupStrategyShortDisplayText(bool isIncremental)
        {
            if (isIncremental)
                return Resources.Properties.Resources.BackupSet_Changes_Template;

            return Resources.Properties.Resources.BackupSet_Full2_Template;
        }

        public static string GetBackupStrategyDisplayText(BackupStrategy? backupStrategy, bool isIncremental)
        {
            // A non-incremental backup is always described as full, whatever the strategy; an
            // incremental one whose strategy is Full or null gives an empty string.
            if (!isIncremental)
                return Resources.Properties.Resources.BackupSet_Full_Template;

            if (backupStrategy == BackupStrategy.Incremental)
                return Resources.Properties.Resources.BackupSet_Incremental_Template;
            else if (backupStrategy == BackupStrategy.Differential)
                return Resources.Properties.Resources.BackupSet_Differential_Template;

            return string.Empty;
        }

        public static string GetCompressionTypeText(DiskImageEAL.CompressionTypes? compression)
        {
            if (compression.HasValue)
            {
                switch (compression.Value)
                {
                    // NonCompression breaks out of the switch and, like null and unlisted values,
                    // ends with the no-compression text.
                    case DiskImageEAL.CompressionTypes.NonCompression:
                        break;
                    case DiskImageEAL.CompressionTypes.LZNT1Standard:
                        return Resources.Properties.Settings.CompressionType_LZNT1Standard;
                    case DiskImageEAL.CompressionTypes.LZNT1Maximum:
                        return Resources.Properties.Settings.CompressionType_LZNT1Maximum;
                    case (DiskImageEAL.CompressionTypes.BZIP2BlockSize1K):
                        return Resources.Properties.Settings.CompressionType_BZIP2BlockSize1K;
                    case (DiskImageEAL.CompressionTypes.BZIP2BlockSize4K):
                        return Resources.Properties.Settings.CompressionType_BZIP2BlockSize4K;
                    case (DiskImageEAL.CompressionTypes.BZIP2BlockSize9K):
                        return Resources.Properties.Settings.CompressionType_BZIP2BlockSize9K;
                    case (DiskImageEAL.CompressionTypes.ZIPDeflateCompression):
                        return Resources.Properties.Settings.CompressionType_ZIPDeflateCompression;
                }
            }

            return Resources.Properties.Settings.CompressionType_None;
        }

        /// <summary>
        /// In History mode the interval and extras texts from HistoryOptions.Describe fill the
        /// history template; any other mode, or null settings, is passed to the RetentionPolicy
        /// overload.
        /// </summary>
        public static string GetRetentionPolicyText(BackupSettings settings)
        {
            // Historical mode shows the interval and the extras side-by-side.
            if (settings != null
                && settings.RetentionPolicy.EffectiveMode == MelsaRa.DiskImage.Contracts.Retention.RetentionMode.History)
            {
                var (intervalText, extrasText) = MelsaRa.DiskImage.Shared.Logic.Backup.History.HistoryOptions.Describe(settings);

                return string.Format(Resources.Properties.Resources.Report_History_Template, intervalText, extrasText);
            }

            return GetRetentionPolicyText(settings?.RetentionPolicy);
        }

        public static string GetRetentionPolicyText(Configuration.Settings.RetentionPolicy retentionPolicy)
        {
            // Only the FixedNumber mode shows the number of backups to keep; a null policy and
            // every other mode show the keep-all text.
            if (retentionPolicy != null
                && retentionPolicy.EffectiveMode == MelsaRa.DiskImage.Contracts.Retention.RetentionMode.FixedNumber)
            {
                return string.Format(Resources.Properties.Settings.RetentionPolicy_MaxBackups_Template, retentionPolicy.MaxBackupsToRetain);
            }

            return string.Format(Resources.Properties.Settings.RetentionPolicy_KeepAllBackups);
        }

        /// <summary>
        /// Lists each selected source path on its own line, without checking whether the path
        /// exists; a null set gives an empty string.
        /// </summary>
        private static string SelectedFoldersText(BackupSet backupSet)
        {
            string selectedFoldersText = string.Empty;

            if (backupSet?.SelectedFoldersAndFiles != null)
            {
                foreach (var fileInfo in backupSet.SelectedFoldersAndFiles)
                {
                    if (selectedFoldersText.Length > 0)
                    {
                        selectedFoldersText += Environment.NewLine;
                    }

                    selectedFoldersText += fileInfo.SourcePath;
                }
            }

            return selectedFoldersText;
        }

        /// <summary>
        /// Once a drive selection exists, the lines come from the set's SourcePartitions rather
        /// than from the selection list itself, each line being the partition's display name, a
        /// space and its DriveType text.
        /// </summary>
        private static string SelectedDrivesText(BackupSet backupSet)
        {
            string selectedDrivesText = string.Empty;

            if (backupSet.SelectedDrivesAndPartitions != null)
            {
                var diskImagePartitions = backupSet.SourcePartitions;

                if (diskImagePartitions != null)
                {
                    foreach (DiskImagePartition diskImagePartition in diskImagePartitions)
                    {
                        var diskPartitionViewModel = new DiskImagePartitionViewModel(diskImagePartition);

                        if (selectedDrivesText.Length > 0)
                        {
                            selectedDrivesText += Environment.NewLine;
                        }

                        selectedDrivesText += diskPartitionViewModel.DisplayName + " " + DriveType(diskImagePartition);
                    }
                }
            }

            return selectedDrivesText;
        }

        public static string MapBackupSourceText(BackupSet backupSet)
        {
            // Computer and drive scopes share the partition list text, while the file scope lists
            // the selected paths.
            if (backupSet?.IsBackupScopeComputer == true || backupSet?.IsBackupScopeDrives == true)
            {
                return SelectedDrivesText(backupSet);
            }

            if (backupSet?.IsBackupScopeFiles == true)
            {
                return SelectedFoldersText(backupSet);
            }

            return string.Empty;
        }

        #endregion
    }
}

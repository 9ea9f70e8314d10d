/*
 * Lists backup sets as observable per-set view models and derives summary texts from them. The
 * count and size summaries rest on RestorableVersions, which asks each set for its restorable
 * files, resolves their dependencies against a wider pool of sets, and keeps one entry per file
 * name. A static helper picks the next-run status text from all sets with enabled schedules.
 */
#region Using Directives

using System.Collections.ObjectModel;

using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.Shared.Lib.UI.Converter;

#endregion

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class BackupSetCollectionViewModel : ObservableCollection<BackupSetViewModel>
    {
        #region Constructors

        /// <summary>
        /// A null argument gives an empty list. ToList takes a snapshot, so the loop walks a
        /// separate list rather than the set collection itself.
        /// </summary>
        public BackupSetCollectionViewModel(BackupSetCollection? backupSets = null)
        {
            if (backupSets == null)
            {
                return;
            }

            foreach (BackupSet backupSet in backupSets.ToList())
            {
                Add(new BackupSetViewModel(backupSet));
            }
        }

        #endregion

        /// <summary>
        /// Shows the full run text of the enabled set with the earliest known next run time. If no
        /// enabled set has a time but any uses the hotplug pattern, the hotplug text is shown;
        /// otherwise the "none" text is shown.
        /// </summary>
        public static string GetNextRunText(BackupSetCollection backupSets)
        {
            // find the backup with the earliest next run time
            var enabled = backupSets
                .Where(p => p.Schedule?.TaskEnabled == true)
                .ToList();

            if (enabled != null)
            {
                // OrderBy is stable, so among sets with equal next run times the first in
                // collection order wins.
                var firstFile = enabled
                    .Where(p => p.Schedule?.NextScheduledRunTime != null)
                    .OrderBy(p => p.Schedule?.NextScheduledRunTime)
                    .FirstOrDefault();

                if (firstFile != null)
                {
                    return ScheduleViewModel.DisplayNextRunFull(firstFile.Schedule);
                }

                // see if any set is hotplug
                bool hotplug = enabled.Any(p => p.Schedule?.Recurrence == Schedule.RecurrencePattern.Hotplug);

                if (hotplug)
                {
                    return Properties.Resources.MainWindow_StatusBar_BackupsScheduleNextRun_Hotplug;
                }
            }

            return Properties.Resources.MainWindow_StatusBar_BackupsScheduleNextRun_None;
        }

        #region Properties

        public string DisplayCount
        {
            get
            {
                int count = Count;
                long countOfBackupsFiles = CountOfBackupsFiles;
                string retVal = String.Empty;

                // Five texts are chosen from the set count and the file count. Any pair not
                // matched earlier, such as 1 set with 0 files or 0 sets with 3 files, falls into
                // the N_N text.
                if (count == 0 && countOfBackupsFiles == 0)
                {
                    retVal = Properties.Resources.BackupSetCollectionViewModel_Count_0_0;
                }
                else
                    if (count == 1 && countOfBackupsFiles == 1)
                {
                    retVal = Properties.Resources.BackupSetCollectionViewModel_Count_1_1;
                }
                else
                        if (count == 1 && countOfBackupsFiles > 1)
                {
                    retVal = String.Format(Properties.Resources.BackupSetCollectionViewModel_Count_1_N, countOfBackupsFiles);

                }
                else
                            if (count > 1 && countOfBackupsFiles == 1)
                {
                    retVal = String.Format(Properties.Resources.BackupSetCollectionViewModel_Count_N_1, count);
                }
                else
                {
                    retVal = String.Format(Properties.Resources.BackupSetCollectionViewModel_Count_N_N, count, countOfBackupsFiles);
                }

                // Each read of SizeOfBackups calls RestorableVersions again, so building this text
                // gathers restorable versions three times.
                if (SizeOfBackups > 0)
                {
                    retVal += String.Format(Properties.Resources.BackupSetCollectionViewModel_Size, Converter.ConvertBytes(SizeOfBackups));
                }

                return retVal;
            }
        }

        public ulong SizeOfBackups
        {
            get
            {
                // The size is taken over the de-duplicated list, so a file shared by two selected
                // sets counts only once.
                List<BackupFile> versions = RestorableVersions();
                return BackupSet.SizeOfVersions(versions);
            }
        }

        public long CountOfBackupsFiles
        {
            get
            {
                List<BackupFile> versions = RestorableVersions();
                return versions.Count;
            }
        }

        /// <summary>
        /// Get the list of files that can be restored. This computes the union of
        /// restorable versions across all backup sets selected in this collection.
        /// </summary>
        /// <param name="allSets">An optional enumerable of all other backup sets to be considered
        /// when resolving dependencies.</param>
        /// <returns>A list of unique backup files that can be restored.</returns>
        internal List<BackupFile> RestorableVersions(IEnumerable<BackupSet>? allSets = null)
        {
            List<BackupSet> selectedSets = this
                .Select(vm => vm.BackupSet)
                .Where(s => s != null)
                .ToList();

            // The dependency pool falls back in order: the sets passed in, then the globally
            // configured sets, then the selected sets themselves.
            var others = allSets?.ToList() ?? SharedConfig.GlobalSettings?.BackupSets?.ToList() ?? selectedSets;

            // Collect unique backup files to avoid duplicates when multiple selected sets reference
            // the same underlying file.
            var uniqueByFilename = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var unique = new List<BackupFile>();

            foreach (BackupSet set in selectedSets)
            {
                var versions = set.GetRestorableVersions(others);
                foreach (var bf in versions)
                {
                    // Files with empty names are always kept, since they cannot be matched by
                    // name. Otherwise HashSet.Add returns false for a name already seen, ignoring
                    // case, so X:\B\a.bak and x:\b\A.BAK count once and the entry from the first
                    // set is kept.
                    if (string.IsNullOrEmpty(bf.Filename) || uniqueByFilename.Add(bf.Filename))
                    {
                        unique.Add(bf);
                    }
                }
            }

            return unique;
        }
        #endregion
    }
}

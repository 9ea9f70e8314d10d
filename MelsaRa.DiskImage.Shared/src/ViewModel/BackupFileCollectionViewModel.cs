/*
 * Wraps the files of one backup set as an observable list of per-file view models. The files are
 * numbered from 1 in source order, and each one gets a link back to this list so it can look up
 * the number of the file it depends on. Summaries are recomputed on every read by scanning the
 * list: worst status, flags for deleted, missing, offline or relocated files, the total size of
 * files that were not deleted, and a localized count and size text built from those.
 */
#region Using Directives

using System.Collections.ObjectModel;

using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.Converter;

#endregion

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class BackupFileCollectionViewModel : ObservableCollection<BackupFileViewModel>
    {
        #region Constructors

        public BackupFileCollectionViewModel()
        {
        }

        /// <summary>
        /// A null file collection yields an empty list. Number comes from IndexOf, so files at
        /// positions 0, 1 and 2 get 1, 2 and 3. Passing this lets each file resolve
        /// DependencyNumber against its siblings.
        /// </summary>
        public BackupFileCollectionViewModel(BackupSet backupSet, BackupFileCollection backupFiles)
        {
            if (backupFiles != null)
            {
                foreach (BackupFile backupFile in backupFiles)
                {
                    BackupFileViewModel backupFileViewModel = new BackupFileViewModel(backupSet, backupFile, this)
                    {
                        Number = backupFiles.IndexOf(backupFile) + 1
                    };
                    Add(backupFileViewModel);
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// An Error returns at once and ends the scan. A Warning counts only for files with no
        /// deletion reason. Example: statuses Warning on a deleted file, Warning on a kept file and
        /// OK give Warning; statuses Warning on a deleted file and OK give OK.
        /// </summary>
        public StatusEnum WorstFileStatus
        {
            get
            {
                StatusEnum retVal = StatusEnum.OK;
                foreach (BackupFileViewModel backupFile in this)
                {
                    if (backupFile.FileStatus == StatusEnum.Error)
                    {
                        return StatusEnum.Error;
                    }
                    if (backupFile.FileStatus == StatusEnum.Warning && backupFile.BackupFile.DeletionReason == BackupFile.DeletionReasonType.None)
                    {
                        retVal = StatusEnum.Warning;
                    }
                }
                return retVal;
            }
        }

        public bool AtLeastOneFileWasDeleted
        {
            get
            {
                return this.Any(p => p.BackupFile.DeletionReason != BackupFile.DeletionReasonType.None);
            }
        }

        public bool AtLeastOneFileIsMissing
        {
            get
            {
                return this.Any(p => p.BackupFile.IsFileMissing);
            }
        }

        public bool AtLeastOneFileIsOffline
        {
            get
            {
                // A file counts as offline only if it is not marked deleted yet is inaccessible,
                // so deleted files are never reported as offline.
                return this.Any(p => p.BackupFile.FileDeleted is false && p.BackupFile.FileAccessibilityStatus == FileAccessibilityStatusEnum.Inaccessible);
            }
        }

        public bool AtLeastOneFileWasRelocated
        {
            get
            {
                return this.Any(p => p.BackupFile.WasAutomaticallyRelocated);
            }
        }

        public string DisplayCount
        {
            get
            {
                int count = Count;
                string retVal = String.Empty;

                if (count == 0)
                {
                    retVal = Properties.Resources.BackupFileCollectionViewModel_Count_0;
                }
                else
                    if (count == 1)
                {
                    retVal = Properties.Resources.BackupFileCollectionViewModel_Count_1;
                }
                else
                {
                    retVal = String.Format(Properties.Resources.BackupFileCollectionViewModel_Count_N, count);
                }

                // The size suffix is added only when the summed size is above zero, so a list
                // holding only deleted files shows a count with no size.
                if (SizeOfBackups > 0)
                {
                    retVal += String.Format(Properties.Resources.BackupFileCollectionViewModel_Size, Converter.ConvertBytes(SizeOfBackups));
                }

                return retVal;
            }
        }

        /// <summary>
        /// Adds up Size for files with no deletion reason. The sum is recomputed on each read, and
        /// DisplayCount reads it twice.
        /// </summary>
        public ulong SizeOfBackups
        {
            get
            {
                ulong retVal = 0;
                foreach (BackupFileViewModel backup in this)
                {
                    if (backup.DeletionReason == BackupFile.DeletionReasonType.None)
                    {
                        retVal += backup.Size;
                    }
                }
                return retVal;
            }
        }
        #endregion
    }
}

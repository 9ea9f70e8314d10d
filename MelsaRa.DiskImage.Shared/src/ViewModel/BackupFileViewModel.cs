/*
 * Presents one backup file for display by reading through to the underlying BackupFile on each
 * access, so values reflect the file's current state without a copy or change notifications of
 * their own. The owning set supplies the strategy text, and the optional parent list lets the file
 * find the number of the backup it depends on. Images list their selected volume names, with a
 * variant when the system volume is included; other backups show a file and folder count. Line
 * breaks are folded into semicolons for single-line display.
 */
#region Using Directives

using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.MVVM;

#endregion

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class BackupFileViewModel : ObservableObject
    {
        /// <summary>
        /// Set once in the constructor, so every pass-through property below reads from the same
        /// file.
        /// </summary>
        public BackupFile BackupFile
        { get; }

        private BackupSet BackupSet;

        /// <summary>
        /// Null when the view model is created outside a collection; DependencyNumber then returns
        /// null.
        /// </summary>
        private BackupFileCollectionViewModel? ParentCollection;

        public string DisplayName
        { 
            get 
            { 
                // Returns the last path segment, for example X:\Backups\set1.bak gives set1.bak,
                // while DisplayPath gives X:\Backups.
                return Path.GetFileName(Filename); 
            } 
        }

        public string DisplayPath
        {
            get
            {
                string? retVal = Path.GetDirectoryName(Filename);
                // GetDirectoryName returns null for a root such as C:\ or for a null input, and
                // that becomes an empty string here.
                return retVal ?? string.Empty;
            }
        }

        public string BackupComments
        {
            get => BackupFile.Comments;
        }

        public string Filename
        { 
            get 
            {
                return BackupFile.Filename; 
            } 
        }

        public StatusEnum FileStatus
        {
            get
            {
                return BackupFile.FileStatus;
            }
        }

        public DateTime? BackupTime
        { 
            get 
            { 
                return BackupFile.BackupTime; 
            } 
        }

        public DateTime? FileCreatedTime
        { 
            get 
            { 
                return BackupFile.FileCreatedTime; 
            } 
        }

        public string BackupStrategy
        {
            get
            {
                return BackupSetViewModel.GetBackupStrategyDisplayText(BackupSet.BackupSettings.BackupStrategy, IsIncremental);
            }
        }

        public string BackupStrategyShort
        {
            get
            {
                return BackupSetViewModel.GetBackupStrategyShortDisplayText(IsIncremental);
            }
        }

        public bool FileDeleted
        {
            get
            {
                return BackupFile.FileDeleted;
            }
        }

        /// <summary>
        /// Assigned by the owning collection as the 1-based position; stays 0 when never assigned.
        /// </summary>
        public int Number
        {
            get;
            set;
        }

        public bool IsControlActive
        {
            get
            {
                return true;
            }
        }

        public bool IsCheckBoxVisible
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Finds the most recent parent file and returns the Number of the sibling with the same
        /// ID. Returns null when there is no parent collection, no parent file, or the parent is
        /// not in the list. Example: a file whose parent sits at position 1 in the list returns 1.
        /// </summary>
        public int? DependencyNumber
        {
            get
            {
                if (ParentCollection != null)
                {
                    BackupFile? mostRecentParentBackupFile = BackupFile.FindMostRecentParentBackupFile;

                    if (mostRecentParentBackupFile != null)
                    {
                        BackupFileViewModel? match = ParentCollection.FirstOrDefault(p => p.BackupFile.ID == mostRecentParentBackupFile.ID);
                        return match?.Number;
                    }
                }
                return null;
            }
        }

        public bool ShowBackupDependency
        {
            get
            {
                // True only for files that are not incremental and have other backups depending on
                // them.
                return !IsIncremental && BackupFile.HasDependingBackups;   
            }
        }

        public BackupFile.DeletionReasonType DeletionReason
        {
            get
            {
                return BackupFile.DeletionReason;
            }
        }

        public ulong Size
        {
            get
            {
                return BackupFile.Size;
            }
        }

        public BackupFileCollection ListOfParentBackupFiles
        {
            get
            {
                return BackupFile.GetListOfParentBackupFiles();
            }
        }

        public List<String> ParentList
        {
            get
            {
                return BackupFile.ParentList;
            }
        }

        public bool IsImage
        {
            get
            {
                return BackupFile.IsImage;
            }
        }

        public bool IsFileBackup
        {
            get
            {
                return BackupFile.IsFileBackup;
            }
        }

        public bool IsVirtualDisk
        {
            get
            {
                return BackupFile.IsVirtualDisk;
            }
        }

        public bool IsIncremental
        {
            get
            {
                return BackupFile.IsIncremental;
            }
        }

        public bool IsEncrypted
        {
            get
            {
                return BackupFile.IsEncrypted;
            }
        }

        public DiskImageEAL.CompressionTypes Compression
        {
            get
            {
                return BackupFile.Compression;
            }
        }

        public DiskImagePartitionCollection? BackedUpVolumesInFile
        {
            get
            {
                return BackupFile?.BackedUpVolumesInFile;
            }
        }

        public string DisplayDescription
        {
            get
            {
                string description = BackupFile?.IsImage == true ? ImageDescription : BackupDescription;
                // Environment.NewLine is replaced first, so a Windows CRLF becomes a single
                // semicolon, and the second pass catches bare line feeds. Reversing the order
                // would turn CRLF into a stray CR followed by a semicolon.
                return description.Replace(Environment.NewLine, ";").Replace("\n", ";");
            }
        }

        private string ImageDescription
        {
            get
            {
                if (BackupFile?.BackedUpVolumesInFile == null)
                {
                    return Properties.Resources.BackupType_Drives_Neutral;
                }

                string retVal = string.Empty;
                int numberOfVolumes = 0;
                foreach (DiskImagePartition volume in BackupFile.BackedUpVolumesInFile)
                {
                    // A volume counts only if it has a name and a file system and its parent disk
                    // exists with Selected false. Volumes whose disk is selected or that have no
                    // parent disk are skipped, because a null parent makes the comparison false.
                    if (!String.IsNullOrEmpty(volume.Name) && volume.HasFileSystem)
                    {
                        if (volume.ParentDisk?.Selected == false)
                        {
                            if (retVal.Length > 0)
                            {
                                retVal += ", ";
                            }
                            retVal += volume.Name;
                            numberOfVolumes++;
                        }
                    }
                }

                // Four texts are chosen by two tests: whether the system volume is included, and
                // whether exactly one volume was counted. Zero volumes fall into the plural texts;
                // for example, a system volume with the names C: and D: fills the plural
                // with-system text with "C:, D:".
                if (BackupFile.BackedUpVolumesInFile.IsSystemVolumeContained)
                {
                    if (numberOfVolumes != 1)
                    {
                        return String.Format(Properties.Resources.BackupType_DrivesN_WithSystem, retVal);
                    }
                    return String.Format(Properties.Resources.BackupType_Drives1_System, retVal);
                }
                if (numberOfVolumes != 1)
                {
                    return String.Format(Properties.Resources.BackupType_DrivesN, retVal);
                }
                return String.Format(Properties.Resources.BackupType_Drives1, retVal);
            }
        }

        public BackupFileViewModel(BackupSet backupSet, BackupFile backupFile, BackupFileCollectionViewModel? parentCollection = null)
        {
            BackupSet = backupSet;
            BackupFile = backupFile;
            ParentCollection = parentCollection;
        }

        private string BackupDescription
        {
            get
            {
                // A null FileAndFolderCount gives the neutral files text instead of a number.
                if (BackupFile?.FileAndFolderCount != null)
                {
                    return String.Format(Properties.Resources.BackupDescription_FilesN, BackupFile.FileAndFolderCount);
                }
                return Properties.Resources.BackupDescription_Files_Neutral;
            }
        }
    }
}

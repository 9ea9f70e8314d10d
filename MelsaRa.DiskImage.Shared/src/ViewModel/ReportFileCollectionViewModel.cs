/*
 * Builds an observable list of report view models from either one backup set or a whole
 * collection, and summarizes it for display. Every report of a set shares one BackupSetViewModel
 * created for that set. WorstFileStatus and DisplayCount read the list as it stands at the moment
 * they are called.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Report;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class ReportFileCollectionViewModel :
        System.Collections.ObjectModel.ObservableCollection<ReportFileViewModel>
    {
        public ReportFileCollectionViewModel()
        {
        }

        public ReportFileCollectionViewModel(BackupSetCollection backupSets)
        {
            foreach (var fileCollection in backupSets)
                AddReportFiles(fileCollection);
        }
        
        public ReportFileCollectionViewModel(BackupSet backupSet)
        {
            AddReportFiles(backupSet);
        }

        private void AddReportFiles(BackupSet backupSet)
        {
            // One wrapper per set, shared by all of that set's report items.
            var backupSetViewModel = new BackupSetViewModel(backupSet);
            foreach (var file in backupSet.Reports)
            {
                // Reports not marked valid are left out of the list entirely.
                if (file.IsValid == false)
                    continue;
                
                var reportFileViewModel = new ReportFileViewModel(file, backupSetViewModel);
                this.Add(reportFileViewModel);
            } // each report
        }

        /// <summary>
        ///  Determines the worst status of the report files in this collection
        /// </summary>
        public StatusEnum WorstFileStatus
        {
            get
            {
                var worstStatus = StatusEnum.OK;
                // Error returns at once, while Warning only raises the running result. For
                // example, [OK, Warning, OK] gives Warning, and [Warning, Error] returns Error at
                // the second item. Other values count as OK, and an empty list is OK.
                foreach(var backupFileViewModel in this)
                {
                    if (backupFileViewModel.ReportStatus == StatusEnum.Error)
                        return StatusEnum.Error;
                    if (backupFileViewModel.ReportStatus == StatusEnum.Warning)
                        worstStatus = StatusEnum.Warning;
                } // each file

                return worstStatus;
            }
        }

        public string DisplayCount
        {
            get
            {
                var n = Count;
                // Zero and one each get their own resource string.
                if (n == 0) return Properties.Resources.ReportFileCollectionViewModel_Count_0;
                if (n == 1) return string.Format(Properties.Resources.ReportFileCollectionViewModel_Count_1);
                // The count fills the format, so five items give the N string with 5.
                return string.Format(Properties.Resources.ReportFileCollectionViewModel_Count_N, n);
            }
        }
    }
}

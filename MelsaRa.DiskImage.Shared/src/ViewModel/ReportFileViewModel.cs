/*
 * Wraps a saved report file for display and decides its status. ReportStatus prefers the live task
 * result of the backup file found by ResolveOwningBackupFile over the status logged in the report.
 * That lookup tries the report's file name first, then its image path. Equality and hashing use
 * the report file name, compared without regard to case, so two wrappers of the same file match in
 * collections.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    /// <summary>
    /// View model for a saved backup report log file.
    /// </summary>
    public class ReportFileViewModel : ObservableObject
    {
        public ReportFile ReportFile { get; set; }
        public BackupSetViewModel BackupSetViewModel { get; set; }

        public string Description
        {
            get
            {
                var t = ReportCreatedTime;
                // Maps the status to a localized label; any value other than the three listed
                // gives an empty label.
                var csr = ReportStatus switch
                {
                    StatusEnum.OK => Properties.Resources.RestoreBackupSet_RestorePointStatus_OK,
                    StatusEnum.Warning => Properties.Resources.RestoreBackupSet_HealthBadge_Warning,
                    StatusEnum.Error => Properties.Resources.RestoreBackupSet_HealthBadge_Failed,
                    _ => string.Empty,
                };
                // With no creation time only the label is shown. Otherwise it is short date, long
                // time, a dash, then the label.
                return t == null ? csr : $"{t:d} {t:T} — {csr}";
            }
        }

        public DateTime? ReportCreatedTime => ReportFile.CreationTime;

        public StatusEnum ReportStatus
        {
            get
            {
                // Cancelled is checked before Success, so a cancelled run is a Warning whatever
                // Success holds. A successful, uncancelled run falls through to the file's own
                // status.
                var backupFile = ResolveOwningBackupFile();
                var taskResult = backupFile?.TaskResult;
                if (taskResult != null)
                {
                    if (taskResult.Cancelled)
                        return StatusEnum.Warning;
                    if (!taskResult.Success)
                        return StatusEnum.Error;
                }

                // The logged status is used when present; otherwise the report's Status.
                return ReportFile.LoggedStatus ?? ReportFile.Status;
            }
        }

        /// <summary>
        /// Resolves the in-memory <see cref="BackupFile"/> for this report, first by the report's
        /// file name and then by its backup image path.
        /// </summary>
        public BackupFile ResolveOwningBackupFile()
        {
            var backupSet = BackupSetViewModel?.BackupSet;
            // Returns null with no set or no backup file list. Reports that are not backup reports
            // are also never matched.
            if (backupSet?.BackupFiles == null)
                return null;
            if (!ReportFile.IsBackupReport)
                return null;

            var reportPath = ReportFile.Filename;
            if (!string.IsNullOrEmpty(reportPath))
            {
                // This is the first case-insensitive match on the report file name, and it wins
                // over any image-path match.
                var match = backupSet.BackupFiles.FirstOrDefault(bf =>
                    string.Equals(bf.Report?.Filename, reportPath, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }

            var imagePath = ReportFile.BackupImagePath;
            if (!string.IsNullOrEmpty(imagePath))
            {
                // Fallback for reports whose name matched no backup file's report.
                var match = backupSet.BackupFiles.FirstOrDefault(bf =>
                    string.Equals(bf.Filename, imagePath, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }

            return null;
        }

        public string DisplayBackupTitle => BackupSetViewModel?.DisplayBackupTitle;
        public string FileType => BackupSetViewModel?.FileType;

        public string InitiationSourceText =>
            ReportCreator.MapInitiationSource(ReportFile.InitiationSource);

        public ReportFileViewModel(ReportFile reportFile, BackupSetViewModel backupSetViewModel)
        {
            ReportFile = reportFile;
            BackupSetViewModel = backupSetViewModel;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is not ReportFileViewModel otherVm)
                return false;

            var thisPath = ReportFile.Filename;
            // A blank file name on either side makes them unequal, leaving only the reference
            // check above to hold. This agrees with the identity hash used in GetHashCode.
            if (string.IsNullOrEmpty(thisPath) || string.IsNullOrEmpty(otherVm.ReportFile.Filename))
                return false;

            return string.Equals(thisPath, otherVm.ReportFile.Filename, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            var path = ReportFile.Filename;
            // This uses the same case-insensitive comparer as Equals, so equal items hash alike.
            // Without a file name it falls back to the object identity hash.
            return !string.IsNullOrEmpty(path)
                ? StringComparer.OrdinalIgnoreCase.GetHashCode(path)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        /// <summary>
        /// Creates the deletion request from the report file.
        /// </summary>
        public BackupSet.DeletionRequest GetDeletionRequest() => ReportFile.CreateDeletionRequest();
    }
}

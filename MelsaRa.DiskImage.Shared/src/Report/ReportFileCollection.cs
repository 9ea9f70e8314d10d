using MelsaRa.Shared.Lib.Base.FileEx;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Report
{
    /// <summary>
    /// A collection of <see cref="ReportFile"/>s
    /// </summary>
    [Serializable]
    public class ReportFileCollection : List<ReportFile>
    {
        /// <summary>
        /// How long before the start of a run a report may have been created and still be taken
        /// for that run's report.
        /// </summary>
        public static readonly TimeSpan RunReportSlack = TimeSpan.FromMinutes(1);

        /// <summary>
        /// CTor
        /// </summary>
        public ReportFileCollection()
        { }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="filenames">Filenames to add</param>
        public ReportFileCollection(IEnumerable<String> filenames)
        {
            if (filenames != null)
            {
                foreach (var filename in filenames)
                {
                    this.Add(new ReportFile(filename));
                }
            }
        }

        /// <summary>
        /// Deletes the empty folder of the reports and clears the collection
        /// </summary>
        /// <returns>True upon success</returns>
        public bool Delete()
        {
            // Only the folder of the first report is removed, and only when it is empty; the
            // collection is cleared only when that succeeds.
            if (this.Count > 0)
            {
                var first = this[0].Filename;
                if (first != null && FileOps.DeleteEmptyFolder(FileOps.GetDirectoryName(first)))
                {
                    this.Clear();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the report files (*.txt) in the folder and its sub folders
        /// </summary>
        /// <param name="path">Folder</param>
        /// <returns>Number of reports in the collection</returns>
        public int LoadReports(string path)
        {
            try
            {
                if (path != null)
                {
                    Log?.Info("Loading report files from " + path);

                    // Subfolders are searched too, so a report nested below path is loaded as
                    // well.
                    var reportNames = Directory.GetFiles(path, "*.txt", SearchOption.AllDirectories);
                    foreach (var reportName in reportNames)
                    {
                        var reportFile = new ReportFile(reportName);
                        this.Add(reportFile);
                    }
                }
            }
            catch (DirectoryNotFoundException de)
            {
                Log?.Error(path + " not found - no reports loaded. Exception: " + de.Message);
                this.Clear();
            }
            catch (UnauthorizedAccessException ua)
            {
                Log?.Error("Access denied to " + path + " - no reports loaded. Exception: " + ua.Message);
                this.Clear();
            }
            catch (Exception e)
            {
                Log?.Error($"Unexpected error loading reports from {path}: {e}");
                throw;
            }

            return this.Count;
        }

        /// <summary>
        /// Merges 2 lists
        /// </summary>
        /// <param name="reportFiles">List to merge</param>
        public void Merge(ReportFileCollection reportFiles)
        {
            foreach (ReportFile reportFile in reportFiles)
            {
                // Filenames are compared ignoring case, so the same path in different casing is
                // added only once; the incoming list is kept in its own order.
                if (!this.Any(p => string.Equals(p.Filename, reportFile.Filename, StringComparison.InvariantCultureIgnoreCase)))
                {
                    this.Add(reportFile);
                }
            }
        }

        /// <summary>
        /// Count the valid reports in the collection
        /// </summary>
        public int CountValidReports => this.Count(p => p.IsValid);

        /// <summary>
        /// The report of the backup run that started at <paramref name="runStartedAt"/>: the earliest
        /// backup report created no sooner than <see cref="RunReportSlack"/> before that instant,
        /// or null when there is none.
        /// </summary>
        public ReportFile FindBackupRunReport(DateTime runStartedAt)
        {
            // With the default one minute slack, a run started at 10:00:00 accepts reports created
            // from 09:59:00 on. Reports whose file is gone have a null creation time and fail the
            // comparison, so they are dropped.
            var from = runStartedAt - RunReportSlack;
            return this.Select(report => (report, createdAt: report.CreationTime))
                       .Where(entry => entry.createdAt >= from)
                       .OrderBy(entry => entry.createdAt)
                       .Select(entry => entry.report)
                       .FirstOrDefault(report => report.OperationClass == ReportOperationClass.Backup);
        }
    }
}

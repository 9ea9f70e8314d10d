/*
 * Tests ReportSummaryReader on a report log built from the localized labels, where each label is
 * followed by spaces and then its value.
 */
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.WinApp.UI.Reports;

namespace MelsaRa.Tests.WinAppTools;

using Report = MelsaRa.DiskImage.Resources.Properties.Report;
using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

public class ReportsToolTests
{
    [Fact]
    public void SummaryReader_TakesFirstValues_KeepsTheSizeHead_AndStopsAtTheLog()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("report").FullName, "run.log");
        try
        {
            // Duration appears twice and the first value wins. The size keeps only the text before
            // the parenthesised byte count. The line starting with a bracketed timestamp ends the
            // summary, so the Compression line below it is never read.
            File.WriteAllLines(file, new[]
            {
                $"{Resources.ProgressControl_Duration}   0:05:12",
                $"{Resources.ProgressControl_SizeOfBackup}   12.4 GB (13 314 398 618 bytes)",
                $"{Resources.ProgressControl_Duration}   9:99:99",
                $"{Report.Report_Result}   OK",
                $"[12:00:00] {Resources.ManageOneBackupControl_Compression}   late",
                $"{Resources.ManageOneBackupControl_Compression}   never read",
            });

            ReportSummary summary = ReportSummaryReader.Read(new ReportFile(file));

            Assert.Equal("0:05:12", summary.DurationText);
            Assert.Equal("12.4 GB", summary.SizeText);
            Assert.Equal("OK", summary.ResultText);
            Assert.Null(summary.CompressionText);
            // A missing file yields a summary with null fields rather than an exception.
            Assert.Null(ReportSummaryReader.Read(new ReportFile(file + ".gone")).DurationText);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(file)!, true);
        }
    }
}

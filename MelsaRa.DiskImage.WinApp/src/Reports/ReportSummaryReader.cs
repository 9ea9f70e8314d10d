/*
 * Pulls a fixed set of summary values out of a plain-text .log report by testing each line against
 * the label variants of localized resource keys. Reading stops at the first line that starts with
 * '['. ReportSummary carries the results, and a field stays null when no line matched its labels.
 * Read returns Empty for a missing file or name, and also when anything throws while reading, so
 * the caller never gets a partial result. For each field the first matching line wins.
 */
using System.IO;
using System.Resources;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Report;

namespace MelsaRa.DiskImage.WinApp.UI.Reports;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>Fields extracted from a .log report.</summary>
internal readonly struct ReportSummary
{
    #region CTORS

    /// <summary>
    /// The last three parameters are optional, so a caller may pass only the first seven.
    /// processedText comes last even though it is assigned first.
    /// </summary>
    public ReportSummary(string? durationText, string? sizeText, string? compressionText, string? destinationText, string? backupTypeText, string? encryptionText, string? resultText, string? errorInformationText = null, string? errorCodeText = null, string? processedText = null)
    {
        ProcessedText = processedText;
        DurationText = durationText;
        SizeText = sizeText;
        CompressionText = compressionText;
        DestinationText = destinationText;
        BackupTypeText = backupTypeText;
        EncryptionText = encryptionText;
        ResultText = resultText;
        ErrorInformationText = errorInformationText;
        ErrorCodeText = errorCodeText;
    }

    #endregion

    #region PROPERTIES

    /// <summary>
    /// All fields are null here. That looks the same as a readable file in which no line matched
    /// any label.
    /// </summary>
    public static ReportSummary Empty => new(null, null, null, null, null, null, null, null, null, null);

    public string? DurationText { get; }
    public string? SizeText { get; }
    public string? CompressionText { get; }
    public string? DestinationText { get; }
    public string? BackupTypeText { get; }
    public string? EncryptionText { get; }
    public string? ResultText { get; }
    public string? ErrorInformationText { get; }
    public string? ErrorCodeText { get; }
    public string? ProcessedText { get; }

    #endregion
}

/// <summary>
///     Reads the summary fields from a .log report by matching localized labels.
/// </summary>
internal static class ReportSummaryReader
{
    #region HELPER

    private static string[] ReportLabel(ResourceManager manager, string key)
    {
        return ReportTextLabels.Variants(manager, key);
    }

    /// <summary>Reads the report lines up to the first trailing log line.</summary>
    public static ReportSummary Read(ReportFile reportFile)
    {
        // A null report or file name returns before any disk access.
        if (reportFile?.Filename == null) return ReportSummary.Empty;

        // Values found before an exception are thrown away, because the catch returns Empty.
        try
        {
            if (!File.Exists(reportFile.Filename)) return ReportSummary.Empty;

            string? durationText = null;
            string? sizeText = null;
            string? compressionText = null;
            string? destinationText = null;
            string? backupTypeText = null;
            string? encryptionText = null;
            string? resultText = null;
            string? errorInformationText = null;
            string? errorCodeText = null;
            string? processedText = null;

            // The label arrays are resolved once per call, before the loop. The result and target
            // path labels come from the Report resources, and the rest come from the general
            // Resources.
            var resultLabels = ReportLabel(Report.ResourceManager, "Report_Result");
            var progressDurationLabels = ReportLabel(Resources.ResourceManager, "ProgressControl_Duration");
            var progressSizeLabels = ReportLabel(Resources.ResourceManager, "ProgressControl_SizeOfBackup");
            var compressionLevelLabels = ReportLabel(Resources.ResourceManager, "ManageOneBackupControl_Compression");
            var targetPathLabels = ReportLabel(Report.ResourceManager, "Report_TargetPath");
            var backupStrategyLabels = ReportLabel(Resources.ResourceManager, "BackupAndRestoreProgressControl_BackupStrategy");
            var encryptionLabels = ReportLabel(Resources.ResourceManager, "ManageOneBackupControl_Encryption");
            var errorInformationLabels = ReportLabel(Resources.ResourceManager, "ProgressControl_ErrorInformation");
            var errorCodeLabels = ReportLabel(Resources.ResourceManager, "ProgressControl_ErrorCode");
            var progressBytesLabels = ReportLabel(Resources.ResourceManager, "ProgressControl_BytesRead");
            // ReadLines streams the file lazily, so the break below stops reading at the trailing
            // log section instead of loading it all.
            foreach (var rawLine in File.ReadLines(reportFile.Filename))
            {
                // TrimEnd drops trailing whitespace, including a stray carriage return. Leading
                // spaces stay, so an indented '[' does not end the scan.
                var line = rawLine.TrimEnd();
                if (line.Length == 0) continue;
                if (line[0] == '[') break; // trailing log lines start with "["

                // Each line is tested against the fields that are still null, in this order. The
                // first label that matches claims the line, and continue skips the later checks.
                // Once a field is set, its check is skipped, so a repeated label further down is
                // ignored.
                if (durationText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, progressDurationLabels);
                    if (value != null)
                    {
                        durationText = value;
                        continue;
                    }
                }

                if (sizeText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, progressSizeLabels);
                    if (value != null)
                    {
                        // Only the part before a parenthesis is kept, as shown in
                        // ExtractDualByteHead.
                        sizeText = ExtractDualByteHead(value);
                        continue;
                    }
                }

                if (compressionText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, compressionLevelLabels);
                    if (value != null)
                    {
                        compressionText = value;
                        continue;
                    }
                }

                if (destinationText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, targetPathLabels);
                    if (value != null)
                    {
                        destinationText = value;
                        continue;
                    }
                }

                if (backupTypeText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, backupStrategyLabels);
                    if (value != null)
                    {
                        backupTypeText = value;
                        continue;
                    }
                }

                if (encryptionText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, encryptionLabels);
                    if (value != null)
                    {
                        encryptionText = value;
                        continue;
                    }
                }

                if (resultText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, resultLabels);
                    if (value != null)
                    {
                        resultText = value;
                        continue;
                    }
                }

                if (errorInformationText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, errorInformationLabels);
                    if (value != null)
                    {
                        errorInformationText = value;
                        continue;
                    }
                }

                if (errorCodeText == null)
                {
                    var value = ReportTextLabels.ValueOf(line, errorCodeLabels);
                    if (value != null)
                    {
                        errorCodeText = value;
                        continue;
                    }
                }

                if (processedText == null)
                {
                    // This is the last check, so no continue is needed. The loop moves to the next
                    // line either way.
                    var value = ReportTextLabels.ValueOf(line, progressBytesLabels);
                    if (value != null)
                    {
                        processedText = ExtractDualByteHead(value);
                    }
                }
            }

            return new ReportSummary(durationText, sizeText, compressionText, destinationText, backupTypeText, encryptionText, resultText, errorInformationText, errorCodeText, processedText);
        }
        catch
        {
            return ReportSummary.Empty;
        }
    }

    /// <summary>
    /// Cuts a value at its first '(' and trims it. For example, "1.5 GB (1610612736 bytes)" has '('
    /// at index 7 and gives "1.5 GB". When there is no '(' (index -1), or the '(' is the first
    /// character (index 0), the value comes back unchanged and untrimmed.
    /// </summary>
    private static string ExtractDualByteHead(string value)
    {
        var index = value.IndexOf('(');
        return index > 0 ? value.Substring(0, index).Trim() : value;
    }

    #endregion
}

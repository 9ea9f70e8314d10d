/*
 * Fills a completion report view from a report view model: a hero area with the operation icon, a
 * status pill and a result badge, three metric texts, a list of label and value detail rows, and
 * an error or warning card. The constructor builds the detail rows once and binds them to the
 * items control, and Load then pushes each part of the view model in turn. The row fields point
 * into that bound collection, so Load and UpdateProtectedItems change values in place. An empty
 * value or the not-available resource text hides a row or shows a dash. The protected items row
 * stays hidden after Load until UpdateProtectedItems is called with isLoaded true and at least one
 * item.
 */
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs;

/// <summary>
/// Backup-style overall report control for restore and backup completion pages.
/// </summary>
public partial class ReportSummaryControl : UserControl
{
    /// <summary>
    /// Pack URIs into the shared images assembly; ShowStatusBadge picks one of the three badges
    /// built from this base.
    /// </summary>
    private const string OverlayBase = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/";
    private const string BadgeOkayUri = OverlayBase + "result-okay-overlay-56.png";
    private const string BadgeWarningUri = OverlayBase + "result-warning-overlay-56.png";
    private const string BadgeErrorUri = OverlayBase + "result-error-overlay-56.png";

    /// <summary>
    /// This collection is the items source for the detail list, and the order of the Row calls in
    /// BuildDetailRows sets the display order.
    /// </summary>
    private readonly ObservableCollection<OperationDetailRow> _detailRows = new();
    /// <summary>
    /// Each row field keeps a reference to a row inside _detailRows, so updates need no lookup by
    /// label.
    /// </summary>
    private OperationDetailRow? _rowDescription;
    private OperationDetailRow? _rowProtectedItems;
    private OperationDetailRow? _rowTarget;
    private OperationDetailRow? _rowBackupType;
    private OperationDetailRow? _rowCompression;
    private OperationDetailRow? _rowEncryption;
    private OperationDetailRow? _rowBackupSize;
    private OperationDetailRow? _rowStartedBy;
    private OperationDetailRow? _rowResult;

    public ReportSummaryControl()
    {
        InitializeComponent();
        // This must run before Load or UpdateProtectedItems, because both dereference the row
        // fields.
        BuildDetailRows();
        OperationDetailsItems.ItemsSource = _detailRows;
    }

    private void BuildDetailRows()
    {
        // Clearing first keeps a repeated call from doubling the list.
        _detailRows.Clear();
        _rowDescription = Row(Res.SummaryBackupControl_Description);
        _rowProtectedItems = Row(Res.ReportDialog_ProtectedItems_Title);
        _rowTarget = Row(Res.BackupAndRestoreProgressControl_TargetPath);
        _rowBackupType = Row(Res.BackupAndRestoreProgressControl_BackupStrategy);
        _rowCompression = Row(Res.SummaryBackupControl_BackupCompression);
        _rowEncryption = Row(Res.ManageOneBackupControl_Encryption);
        _rowBackupSize = Row(Res.ProgressControl_SizeOfBackup);
        _rowStartedBy = Row(Res.ReportDialog_Overview_StartedBy);
        _rowResult = Row(Res.ReportDialog_Overview_Result);
    }

    private OperationDetailRow Row(string label)
    {
        // A row starts with an empty value; Set or UpdateProtectedItems fill it in later.
        var row = new OperationDetailRow(label, string.Empty, false);
        _detailRows.Add(row);
        return row;
    }

    internal void Load(ReportSummaryViewModel vm)
    {
        ApplyHero(vm);
        ApplyMetrics(vm);
        ApplyDetails(vm);
        ApplyErrorCard(vm);
        // Protected items are passed with isLoaded false, which keeps their row hidden until a
        // later call reveals it.
        UpdateProtectedItems(vm.ProtectedItems, isLoaded: false);
    }

    private void ApplyHero(ReportSummaryViewModel vm)
    {
        try
        {
            // A bad or missing icon path only logs a warning, so the rest of the report still
            // loads.
            HeroActionImage.Source = new BitmapImage(new Uri(vm.OperationIconPath, UriKind.Absolute));
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"ReportSummaryControl: could not load operation icon: {ex.Message}");
        }

        HeroStatusText.Text = vm.Title;
        HeroStatusText.Tone = OutcomeTone(vm);
        HeroTitle.Text = vm.Subtitle;

        // The hero subtitle shows only a real backup type and is collapsed otherwise.
        var hasBackupType = !string.IsNullOrEmpty(vm.BackupTypeText) &&
            vm.BackupTypeText != Res.ReportDialog_NotAvailable;
        HeroSubtitle.Text = hasBackupType ? vm.BackupTypeText : string.Empty;
        HeroSubtitle.Visibility = hasBackupType ? Visibility.Visible : Visibility.Collapsed;
        ShowStatusBadge(vm);
    }

    private void ApplyMetrics(ReportSummaryViewModel vm)
    {
        MetricDuration.Text = Metric(vm.DurationText);
        MetricProcessedData.Text = Metric(vm.ProcessedDataText);
        MetricFinishedAt.Text = Metric(vm.TimestampText);

        // Only an Okay status that was not cancelled gets the success colour. ClearValue removes
        // the local resource reference so the text goes back to its styled colour.
        if (vm.Status == StatusEnum.Okay && !vm.Cancelled)
        {
            MetricProcessedData.SetResourceReference(TextBlock.ForegroundProperty, "StatusSuccessBrush");
        }
        else
        {
            MetricProcessedData.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    /// <summary>
    /// For example, an empty string or the not-available text gives "-", while "3 min" is shown as
    /// it is.
    /// </summary>
    private static string Metric(string value) =>
        !string.IsNullOrEmpty(value) && value != Res.ReportDialog_NotAvailable ? value : "-";

    private void ApplyDetails(ReportSummaryViewModel vm)
    {
        // The null-forgiving operators rely on the constructor having built every row.
        Set(_rowDescription!, vm.Subtitle);
        Set(_rowTarget!, vm.DestinationText);
        Set(_rowBackupType!, vm.BackupTypeText);
        Set(_rowCompression!, vm.CompressionText);
        Set(_rowEncryption!, vm.EncryptionText);
        Set(_rowBackupSize!, vm.BackupSizeText);
        Set(_rowStartedBy!, vm.StartedByText);
        Set(_rowResult!, vm.ResultText);
    }

    private static void Set(OperationDetailRow row, string value)
    {
        if (row is null)
        {
            return;
        }

        // This uses the same test as Metric, but it hides the row instead of showing a dash.
        var hasValue = !string.IsNullOrEmpty(value) && value != Res.ReportDialog_NotAvailable;
        row.Value = hasValue ? value : string.Empty;
        row.IsVisible = hasValue;
    }

    private void ApplyErrorCard(ReportSummaryViewModel vm)
    {
        var text = vm.ErrorInformation;
        // The pattern binds before the &&. IssueDescription is used only when ErrorInformation is
        // empty, the status is Warning or Error, and the run was not cancelled.
        if (string.IsNullOrEmpty(text) && vm.Status is StatusEnum.Warning or StatusEnum.Error && !vm.Cancelled)
        {
            text = vm.IssueDescription;
        }

        ErrorInformationText.Text = text ?? string.Empty;
        ErrorInformationText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

        ErrorCodeText.Text = vm.ErrorCode ?? string.Empty;
        ErrorCodeText.Visibility = string.IsNullOrEmpty(vm.ErrorCode) ? Visibility.Collapsed : Visibility.Visible;

        // The card collapses only when both the text and the code are empty.
        ErrorInfoCard.Visibility = string.IsNullOrEmpty(text) && string.IsNullOrEmpty(vm.ErrorCode)
            ? Visibility.Collapsed
            : Visibility.Visible;

        var isError = vm.Status == StatusEnum.Error;
        // An Error status gets the fixed error heading. Any other status uses IssueHeadline, or
        // the generic warnings title when that is empty. The colours below follow the same split,
        // and each keeps its current brush when the key is not found.
        ErrorInformationLabel.Text = isError
            ? Res.ProgressControl_ErrorInformation
            : string.IsNullOrEmpty(vm.IssueHeadline) ? Res.ReportDialog_Issues_Warnings : vm.IssueHeadline;
        ErrorInformationLabel.Foreground = Brush(isError ? "StatusErrorBrush" : "StatusWarningBrush")
            ?? ErrorInformationLabel.Foreground;
        ErrorInfoCard.BorderBrush = Brush(isError ? "StatusErrorBrush" : "StatusWarningBrush") ?? ErrorInfoCard.BorderBrush;
        ErrorInfoCard.Background = Brush(isError ? "StatusErrorBackgroundBrush" : "StatusWarningBackgroundBrush") ?? ErrorInfoCard.Background;
    }

    internal void UpdateProtectedItems(IReadOnlyList<ReportSummaryViewModel.ProtectedItem> items, bool isLoaded = true)
    {
        if (_rowProtectedItems is null)
        {
            return;
        }

        // The joined value is rebuilt even while the row is hidden; items A and B give "A, B".
        _rowProtectedItems.Value = string.Join(", ", items.Select(i => i.Name));
        _rowProtectedItems.IsVisible = isLoaded && items.Count > 0;
    }

    private void ShowStatusBadge(ReportSummaryViewModel vm)
    {
        // Cancellation outranks status, so a cancelled run that ended in Error still shows the
        // warning badge.
        var uri = vm.Cancelled
            ? BadgeWarningUri
            : vm.Status switch
            {
                StatusEnum.Warning => BadgeWarningUri,
                StatusEnum.Error => BadgeErrorUri,
                _ => BadgeOkayUri,
            };

        try
        {
            HeroStatusBadgeIcon.Source = new BitmapImage(new Uri(uri, UriKind.Absolute));
            // Visibility is set only after the image is created, so a failed load leaves the
            // badge's visibility unchanged.
            HeroStatusBadgeIcon.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"ReportSummaryControl: could not load result overlay: {ex.Message}");
        }
    }

    private static PillTone OutcomeTone(ReportSummaryViewModel vm)
    {
        // This mirrors the badge choice: cancelled gives Warning, Error gives Failure, and any
        // other status gives Success.
        if (vm.Cancelled)
            return PillTone.Warning;
        return vm.Status switch
        {
            StatusEnum.Warning => PillTone.Warning,
            StatusEnum.Error   => PillTone.Failure,
            _                  => PillTone.Success,
        };
    }

    /// <summary>
    /// This returns null when there is no current application or the key does not resolve to a
    /// Brush, and callers then keep their existing brush.
    /// </summary>
    private static Brush? Brush(string key) =>
        Application.Current?.TryFindResource(key) as Brush;
}

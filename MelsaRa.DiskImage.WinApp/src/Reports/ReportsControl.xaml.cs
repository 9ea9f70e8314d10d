/*
 * Hosts the report list and forwards its status summary text to the main window status area. It
 * opens a RestoreInfoDialog for any report the list asks to view. Toolbar actions are built by the
 * list itself.
 */
using System.Windows;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs;

namespace MelsaRa.DiskImage.WinApp.UI.Reports;

public partial class ReportsControl : BaseControl
{
    #region CTORS

    public ReportsControl()
    {
        InitializeComponent();
        // Subscribed once here, for the life of the control.
        ReportListControl.StatusSummaryChanged += OnStatusSummaryChanged;
    }

    #endregion

    #region METHODS

    public void Init()
    {
        Refresh();
    }

    public override FrameworkElement GetToolbarActions()
    {
        return ReportListControl.BuildToolbarActions();
    }

    private void OnStatusSummaryChanged(string text)
    {
        // Does nothing if there is no main window instance.
        MainWindow.Instance?.UpdateReportStats(text);
    }

    public void Refresh()
    {
        if (ReportListControl == null) return;

        // The handler is detached before Load and attached again after it. Repeated Refresh calls
        // therefore keep exactly one subscription, and view requests raised during Load are not
        // handled.
        ReportListControl.ViewReportRequested -= OnViewReport;
        ReportListControl.Load();
        ReportListControl.ViewReportRequested += OnViewReport;
    }

    #endregion

    #region PRIVATE

    private void OnViewReport(ReportFileViewModel reportVm)
    {
        var dialog = new RestoreInfoDialog(reportVm.ReportFile, null, reportVm, false, false);
        dialog.ShowDialog();
    }

    #endregion
}

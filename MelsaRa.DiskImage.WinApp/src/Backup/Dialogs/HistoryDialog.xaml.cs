using System;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using AppResources = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;

/// <summary>
/// Lets the user choose how much history a backup job keeps. The dialog edits a copy of the job's
/// settings; the caller takes the result with <see cref="ApplyTo"/> once the dialog is accepted.
/// </summary>
public partial class HistoryDialog : Window
{
    private readonly HistoryInputs _inputs;

    // Bumped on every refresh. Estimates are built on a background thread, so a second choice can be
    // clicked before the first one's estimate returns: only the result of the latest bump may render.
    private int _generation;

    // Rendering an estimate selects its choice, which would read as the user choosing it.
    private bool _rendering;

    /// <summary>
    /// The job's settings, with the chosen history depth applied. Cloned on the way in: the dialog
    /// owns what it edits until the user accepts it.
    /// </summary>
    public BackupSettings Result { get; }

    /// <summary>
    /// Creates the history dialog.
    /// </summary>
    /// <param name="settings">The job's settings, the starting point of the edit.</param>
    /// <param name="inputs">What the estimates are made of.</param>
    public HistoryDialog(BackupSettings settings, HistoryInputs inputs)
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);

        Result = settings.Clone();
        _inputs = inputs;

        // Fire and forget: the constructor cannot await, and failures are logged inside
        // RefreshAsync.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Applies the edited history depth to the given settings: the strategy, the execution policy
    /// and the retention policy. The policies are cloned, so the target and the dialog never share
    /// a reference.
    /// </summary>
    /// <param name="target">The job's settings.</param>
    public void ApplyTo(BackupSettings target)
    {
        target.BackupStrategy = Result.BackupStrategy;
        // Only these three members are copied back; any other edits to Result stay in the dialog.
        target.ExecutionPolicy = Result.ExecutionPolicy.Clone();
        target.RetentionPolicy = Result.RetentionPolicy.Clone();
    }

    private async Task RefreshAsync()
    {
        // Taken before the await, so any refresh started afterwards makes this one stale.
        int generation = ++_generation;

        // The waiting text shows only while no choices have been rendered yet; on later refreshes
        // the old choices stay visible until the new estimate replaces them.
        HistoryEstimatingText.Visibility = HistoryOptionsPanel.Children.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The estimate runs on a clone, so a choice applied to Result while the background build
        // is running cannot change the settings it reads.
        BackupSettings snapshot = Result.Clone();
        HistoryOptions options;

        try
        {
            options = await Task.Run(() => HistoryOptions.Build(snapshot, _inputs, DateTime.Today));
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("HistoryDialog: estimating the history failed", ex);
            // On failure the previous choices stay as they were, and the method returns without
            // rendering them again.
            HistoryEstimatingText.Visibility = Visibility.Collapsed;
            return;
        }

        if (generation != _generation)
        {
            // A newer refresh has been started: its result is the one to show. Rendering this one
            // as well could show a choice the user has already left.
            return;
        }

        // Set before Render so that OnChosen ignores the selection that rendering makes.
        _rendering = true;

        try
        {
            HistoryEstimatingText.Visibility = Visibility.Collapsed;

            HistoryOptionsView.Render(
                HistoryOptionsPanel, options, "DialogHistoryChoice", OnChosen, months =>
                {
                    // A month count picked in the rendered options changes Result directly and
                    // then estimates again, much as a preset choice does.
                    HistoryChoices.ApplyMonths(months, Result);
                    _ = RefreshAsync();
                });

            HistoryMethodText.Text = options.MethodText;

            HistoryCustomButton.Content = options.Selected == HistoryChoice.Custom
                ? AppResources.History_Custom_Edit
                : AppResources.History_Custom_Link;
        }
        finally
        {
            _rendering = false;
        }
    }

    private void OnChosen(HistoryChoice choice)
    {
        if (_rendering || choice == HistoryChoice.Custom)
        {
            // Custom applies its range when its own dialog closes.
            return;
        }

        // Applied to Result straight away, so Cancel discards it only because the caller never
        // calls ApplyTo.
        HistoryChoices.Apply(choice, Result);

        _ = RefreshAsync();
    }

    private void HistoryCustom_Click(object sender, RoutedEventArgs e)
    {
        CustomHistoryDialog dialog = new(Result, _inputs) { Owner = this };

        if (dialog.ShowDialog() == true)
        {
            // Only an accepted custom dialog changes Result; cancelling it leaves the current
            // depth as it was.
            dialog.Result.ApplyTo(Result);
            _ = RefreshAsync();
        }
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}

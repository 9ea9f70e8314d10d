/*
 * Builds the clone tab's landing view and hands every user action to callbacks set by the host.
 * The constructor and each RefreshLicense call refresh the trial banner and rebuild a one-card
 * list. The clone card's command does not call StartCloneCallback directly: it passes the call to
 * TrialGate.RunOrPromptBuy. The backup button invokes StartBackupCallback as is.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.WinApp.UI.Controls;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.Shared.Controls;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using Res = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Clone;

/// <summary>
/// Clone home tab. An action card opens the clone flow (behind the trial gate), a button
/// starts a full backup, and a <see cref="TrialNoticeBanner"/> sits above them.
/// </summary>
public partial class CloneMigrateOverviewControl : UserControl
{
    /// <summary>
    /// Set by the host; if left null, the clone card's command does nothing once the gate lets it
    /// through.
    /// </summary>
    public Action? StartCloneCallback { get; set; }
    public Action? StartBackupCallback { get; set; }

    public CloneMigrateOverviewControl()
    {
        InitializeComponent();

        TabItemContentControl.SetHostsOwnScrollViewer(this, true);

        // Runs once here so the banner and the card reflect the trial state as soon as the control
        // is created.
        RefreshLicense();
    }

    /// <summary>
    /// Call again whenever the license state changes, because each card stores the trial flag as it
    /// was when the card was built.
    /// </summary>
    public void RefreshLicense()
    {
        TrialNotice.Refresh();
        BuildActionCards();
    }

    private void BuildActionCards()
    {
        // A fresh list is built on every call, so rebuilding replaces the cards instead of adding
        // to them.
        var actions = new System.Collections.Generic.List<ActionCardViewModel>
        {
            new()
            {
                // The name is appended to a fixed pack URI inside the shared images assembly, so
                // the file must exist under its Resources/tiles folder.
                Icon  = ActionIcon("clone-56.png"),
                Title = Res.CloneMigrateOverview_CloneDisk_Title,
                Description = Res.CloneMigrateOverview_CloneDisk_Description,
                Benefits = new[]
                {
                    Res.CloneMigrateOverview_CloneDisk_Benefit1,
                    Res.CloneMigrateOverview_CloneDisk_Benefit2,
                    Res.CloneMigrateOverview_CloneDisk_Benefit3
                },
                Command = new RelayCommand(
                    _ => TrialGate.RunOrPromptBuy(() => StartCloneCallback?.Invoke())
                ),
                IsTrialRestricted = DiskImage.Shared.Configuration.SharedConfig.IsTrial,
            },
        };

        CloneActionsItemsControl.ItemsSource = actions;
    }

    private void StartBackupButton_Click(object sender, RoutedEventArgs e)
        => StartBackupCallback?.Invoke();

    private static System.Windows.Media.Imaging.BitmapImage ActionIcon(string artworkPath)
        => new(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/" + artworkPath));
}

using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Licensing;
using SharedRes = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

/// <summary>
/// Reusable trial banner: persistent message + Activate + Upgrade.
/// </summary>
public partial class TrialNoticeBanner : UserControl
{
    /// <summary>
    /// An empty-string default keeps the bound TextBlock from receiving null.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(TrialNoticeBanner),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The message shown in the banner.
    /// </summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TrialNoticeBanner()
    {
        InitializeComponent();

        // "Upgrade to Premium": the edition name is filled into the formatted button text.
        UpgradeButton.Content = string.Format(SharedRes.PremiumUpsell_UpgradeButton, "Premium");
    }

    /// <summary>
    /// Shows the banner while the product runs as a trial <b>and</b> there is locked content
    /// behind it; otherwise collapses it.
    /// </summary>
    /// <param name="hasLockedContent">
    /// Whether the view has content locked behind the trial. Defaults to <c>true</c>.
    /// </param>
    public void Refresh(bool hasLockedContent = true)
    {
        // Visibility is only re-evaluated here, so hosts call Refresh again after the license
        // state changes.
        Visibility = SharedConfig.IsTrial && hasLockedContent
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        SharedGlobals.OpenBuyNow();
    }

    private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // If no callback is registered on TrialBarHost, the activate button does nothing.
        TrialBarHost.LaunchRegWizardCallback?.Invoke();
    }
}

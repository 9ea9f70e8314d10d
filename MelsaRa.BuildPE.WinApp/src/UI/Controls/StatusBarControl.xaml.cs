/*
 * Sets the status bar's home link target and assigns the DataTemplate found under the key
 * Globals.CompanyLogoPath as the company logo. Clicking the link opens the home page through the
 * shared browser helper.
 */
using MelsaRa.BuildPE.WinApp.Configuration;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MelsaRa.BuildPE.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für StatusBarControl.xaml
/// </summary>
public partial class StatusBarControl : UserControl
{
    public StatusBarControl() {
        InitializeComponent();
        HomeURIHyperlink.NavigateUri = new Uri("https://www.vendor.example/");

        var template = (DataTemplate)FindResource(Globals.CompanyLogoPath);
        if (template != null) {
            CompanyLogo.ContentTemplate = template;
        }
    }

    /// <summary>
    /// Setting Handled stops the navigation event from routing any further once the shared helper
    /// has opened the page.
    /// </summary>
    private void Hyperlink_RequestNavigate_Homepage(object sender, RequestNavigateEventArgs e) {
        MelsaRa.Shared.Lib.Base.Online.Browser.OpenURI("https://www.vendor.example/");
        e.Handled = true;
    }
}

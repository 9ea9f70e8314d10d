/*
 * Shows the About window with the product version, details of the running Windows system and links
 * that open the vendor homepage in the browser. Fields are filled on Loaded rather than in the
 * constructor, and the version and codename rows are collapsed, label included, when SystemInfo
 * has no value for them.
 */
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Navigation;

namespace MelsaRa.BuildPE.WinApp.UI.Dialogs;

/// <summary>
/// Interaction logic for AboutDialog.xaml
/// </summary>
public partial class AboutDialog : Window
{
  public AboutDialog()
  {
    InitializeComponent();

    HomeURIHyperlink.NavigateUri = new Uri("https://www.vendor.example/");

    this.CenterWindow();
  }

  #region Hyperlinks

  private void Hyperlink_RequestNavigate_Homepage(object sender, RequestNavigateEventArgs e)
  {
    Browser.OpenURI("https://www.vendor.example/");
    // Marking the event handled stops the Hyperlink from also running its own navigation after the
    // browser has been opened.
    e.Handled = true;
  }

  #endregion

  private void Window_Loaded(object sender, RoutedEventArgs e)
  {
    About_Init();
    UpdateSysInfoInAbout();
  }

  private void About_Init()
  {
    Version.Text = $"{Product.VersionStringComplete}";
  }

  private void MelsaRaLogo_Click(object sender, RoutedEventArgs e)
  {
    Browser.OpenURI("https://www.vendor.example/");
  }

  private void UpdateSysInfoInAbout()
  {
    WindowsVersion_Edition.Text = SystemInfo.ProductName;

    // An empty release id hides both the label and the value so that no blank row is left; the
    // codename below follows the same rule.
    if (string.IsNullOrEmpty(SystemInfo.ReleaseId))
    {
      WindowsVersion_Version_Label.Visibility = Visibility.Collapsed;
      WindowsVersion_Version.Visibility = Visibility.Collapsed;
    }
    else
    {
      WindowsVersion_Version.Text = SystemInfo.ReleaseId;
    }

    WindowsVersion_OSBuild.Text = SystemInfo.OSBuildText;

    if (string.IsNullOrEmpty(SystemInfo.Codename))
    {
      WindowsVersion_Codename_Label.Visibility = Visibility.Collapsed;
      WindowsVersion_Codename.Visibility = Visibility.Collapsed;
    }
    else
    {
      WindowsVersion_Codename.Text = SystemInfo.Codename;
    }

    WindowsVersion_SystemType.Text = SystemInfo.SystemTypeText;
  }
}

/*
 * Runs the start screen's actions: creating media, integrating (the WinRE variant) and undoing a
 * previous integration. Both start buttons go through StartWorker, which disables the control and
 * starts a BackgroundWorker whose DoWork hands the license check back to the UI thread. If the
 * licenses are accepted and the progress control starts, the main window hides this control and
 * shows the progress control. Errors from the worker are logged, including the inner exception,
 * and shown in a message box.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx;
using UserControl = System.Windows.Controls.UserControl;

namespace MelsaRa.BuildPE.WinApp;

/// <summary>
/// Interaction logic for MainWindowControl.xaml
/// </summary>
public partial class MainWindowControl : UserControl
{
  /// <summary>
  /// Its IsBusy flag is what stops a second click from starting a second run while one is still
  /// going.
  /// </summary>
  private BackgroundWorker ProgressWorker;

  /// <summary>
  /// Set by StartWorker before each run and read by LicenseCheck to tell the progress control which
  /// path to take: false from Create, true from Integrate.
  /// </summary>
  public bool UseWinRE { get; set; }

  public MainWindowControl()
  {
    InitializeComponent();

    ProgressWorker = new BackgroundWorker();
    ProgressWorker.DoWork += ProgressWorker_DoWork;
    ProgressWorker.RunWorkerCompleted += ProgressWorker_RunWorkerCompleted;

    // "None" is the value ResetLink_Click writes after removing an integration, so any other saved
    // value means there is an integration to reset.
    if (!Properties.Settings.Default.LastBlueConGuid.Equals("None"))
      ResetLink.Visibility = Visibility.Visible;

    // In media-only mode the integrate button and its result texts are hidden, and the create
    // button, media result texts and reset link are stretched across both grid columns.
    if (Core.Constants.MediaOnly)
      ApplyMediaOnlyLayout();
  }

  private void ApplyMediaOnlyLayout()
  {
    IntegrateButton.Visibility = Visibility.Collapsed;
    WinRESuccess.Visibility = Visibility.Collapsed;
    WinREFailed.Visibility = Visibility.Collapsed;

    Grid.SetColumnSpan(CreateButton, 2);
    CreateButton.Margin = new Thickness(0);

    Grid.SetColumnSpan(MediaSuccess, 2);
    Grid.SetColumnSpan(MediaFailed, 2);

    Grid.SetColumn(ResetLink, 0);
    Grid.SetColumnSpan(ResetLink, 2);
  }

  private void Create_Click(object sender, RoutedEventArgs e)
  {
    StartWorker(false);
  }

  private void StartWorker(bool useWinRE)
  {
    // Clicks during a run are ignored, so UseWinRE cannot change while the worker is running.
    if (ProgressWorker == null || ProgressWorker.IsBusy)
      return;

    UseWinRE = useWinRE;
    // Turned back on in DoWork's finally block, whether or not the license check or the start
    // threw.
    IsEnabled = false;
    ProgressWorker.RunWorkerAsync();
  }

  private void Integrate_Click(object sender, RoutedEventArgs e)
  {
    StartWorker(true);
  }

  #region Worker

  private void ProgressWorker_DoWork(object sender, DoWorkEventArgs e)
  {
    try
    {
      // The license dialog is a window and must be created on the UI thread, so the whole check
      // runs there while the worker thread waits; an exception thrown inside reaches
      // RunWorkerCompleted as e.Error.
      Dispatcher.Invoke(() =>
      {
        LicenseCheck();
      });
    }
    finally
    {
      Dispatcher.Invoke(() => IsEnabled = true);
    }
  }

  private void ProgressWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
  {
    if (e.Error != null)
    {
      Core.LogClass.LogException(e.Error);

      if (e.Error.InnerException != null)
        Core.LogClass.LogException(e.Error.InnerException);

      MessageBox.Show(Properties.Resources.ErrorOccured, Properties.Resources.Error, MessageBoxButton.OK,
        MessageBoxImage.Error);
    }
  }

  #endregion Worker

  /// <summary>
  /// Processing the license disclaimer for the selected packages.
  /// </summary>
  private void LicenseCheck()
  {
    // The progress control is shown only if the licenses pass, the progress control instance
    // exists, its Start returns true and the main window instance is set.
    if (CanContinueAfterLicenses())
      if (ProgressWindowControl._this?.Start(UseWinRE) == true)
        // when the license was accepted start the process
        if (Main.MainWindow.Instance != null)
        {
          Main.MainWindow.Instance.MainWindowControl.Visibility = Visibility.Collapsed;
          Main.MainWindow.Instance.ProgressWindowControl.Visibility = Visibility.Visible;
        }
  }

  private static bool CanContinueAfterLicenses()
  {
    List<LicenseWindow.LicensePackage> checkboxes = null;
    // Packages are prepared only once initialization has reached 100; an empty list skips the
    // dialog, while below 100 the dialog is opened with a null list.
    if (App.InitPercent == 100)
    {
      checkboxes = LicenseWindow.PreparePackages();
      if (checkboxes.Count == 0) return true;
    }

    var dlg = new LicenseWindow(checkboxes);
    dlg.ShowDialog();
    if (dlg.CanContinue) return true;
    return false;
  }

  private void ResetLink_Click(object sender, RoutedEventArgs e)
  {
    // remove BlueCon if it's already integrated
    if (MessageBox.Show(Properties.Resources.RemoveFromBootMenu, Properties.Resources.Reset,
          MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
    {
      var lastGuid = Properties.Settings.Default.LastBlueConGuid;
      var product = Properties.Settings.Default.LastIntegrationProductShort;
      // An empty saved product name selects the legacy removal, which takes only the GUID;
      // otherwise the saved boot menu state is parsed and passed to Remove.
      if (string.IsNullOrEmpty(product))
        Core.BootIntegration.RemoveLegacyIntegration(lastGuid);
      else
        Core.BootIntegration.Remove(
          lastGuid, product,
          Core.BootIntegration.SavedBootMenuState.Parse(Properties.Settings.Default.SavedBootMenuState));

      // These reset values match the constructor's check, so the link also stays hidden on the
      // next start.
      Properties.Settings.Default.LastBlueConGuid = "None";
      Properties.Settings.Default.LastIntegrationProductShort = string.Empty;
      Properties.Settings.Default.SavedBootMenuState = string.Empty;
      Properties.Settings.Default.Save();
      ResetLink.Visibility = Visibility.Hidden;
    }
  }

  private void AdvancedSettings_Click(object sender, RoutedEventArgs e)
  {
    AdvancedSettingsWindow dialog = new AdvancedSettingsWindow();

    dialog.ShowDialog();
  }
}

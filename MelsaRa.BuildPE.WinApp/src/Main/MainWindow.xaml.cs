using MelsaRa.BuildPE.WinApp.UI.Controls;
using MelsaRa.BuildPE.WinApp.UI.Dialogs;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.UI.Support;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace MelsaRa.BuildPE.WinApp.Main;

/// <summary>
/// Interaction logic for MainWindow.
/// </summary>
public partial class MainWindow : Window
{
  private ResDictSwitch ResDictSwitch;

  // Cached reflection handle for SystemParameters._menuDropAlignment, used to keep popups
  // left-aligned; it is re-applied whenever the system parameters change.
  private static readonly FieldInfo _menuDropAlignmentField = typeof(SystemParameters)
    .GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);

  public MainWindow()
  {
    InitializeComponent();

    Instance = this;

    // Runs before the handler is attached so the first layout already uses left-aligned popups.
    EnsureStandardPopupAlignment();
    SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
    ToggleResourceSheme();
  }

  private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    // The system may restore its own drop alignment and theme when parameters change, so both are
    // applied again.
    EnsureStandardPopupAlignment();
    ToggleResourceSheme();
  }

  private static void EnsureStandardPopupAlignment()
  {
    // Only writes when the system asks for right-aligned menus; false leaves the default
    // untouched.
    if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
      _menuDropAlignmentField.SetValue(null, false);
  }

  /// <summary>
  /// When the progress control defers closing, it is responsible for closing the window later.
  /// </summary>
  protected override void OnClosing(CancelEventArgs e)
  {
    // ask if closing operation can be continued
    if (ProgressWindowControl.DeferClose())
    {
      // cancel closing and let the closing operation in the window progress control do all the work
      e.Cancel = true;
      return;
    }

    base.OnClosing(e);
  }

  private void Toolbar_About_Click(object sender, RoutedEventArgs e)
  {
    var dialog = new AboutDialog();
    dialog.ShowDialog();
  }

  private void Toolbar_HowToLaunch_Click(object sender, RoutedEventArgs e)
  {
    var dialog = new Usage();
    dialog.ShowDialog();
  }

  public void ToggleResourceSheme()
  {
    try
    {
      // The switcher is created lazily because the theme is toggled from the constructor and on
      // each parameter change.
      if (ResDictSwitch == null)
        ResDictSwitch = new ResDictSwitch(this, "pack://application:,,,/;component/Resources/Dictionaries/");
      ResDictSwitch.ToggleResourceSheme(AppViewMode);
    }
    catch
    {
      // ignore here
    }
  }

  /// <summary>
  /// Falls back to following the system theme when the application has no user settings loaded.
  /// </summary>
  public static SettingsBase.AppViewModeEnum AppViewMode =>
    ((App)System.Windows.Application.Current).UserSettings?.AppViewMode ??
    SettingsBase.AppViewModeEnum.UseSystem;

  #region Instance

  /// <summary>
  /// The instance to the opened main window.
  /// </summary>
  public static MainWindow Instance;

  #endregion Instance

  /// <summary>
  /// These helpers need a native window handle, which exists only from OnSourceInitialized onwards.
  /// </summary>
  protected override void OnSourceInitialized(EventArgs e)
  {
    base.OnSourceInitialized(e);

    // add logic for maximize without ghost effect
    this.InitMaximizeWindow();
    // add logic for single instance handling
    this.InitSingleInstance();
    // add logic for snap layout handling
    this.InitSnapLayout();
  }

  #region Native methods

  internal class NativeMethods
  {
    public const int HWND_BROADCAST = 0xffff;

    [DllImport("user32")]
    public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern int RegisterWindowMessage(string message);
  }

  #endregion Native methods
}

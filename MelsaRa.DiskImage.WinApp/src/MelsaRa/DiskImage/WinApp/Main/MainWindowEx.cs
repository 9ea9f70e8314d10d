using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskImage.WinApp.Main
{
  /// <summary>
  /// Extends the <see cref="Window"/>-class.
  /// </summary>
  public static class MainWindowEx
  {
    /*----------------------------------------------------------------------
    METHODS
    ----------------------------------------------------------------------*/

    /// <summary>
    /// Places the specified window in the specified monitor.
    /// </summary>
    public static void SetPlacement(this Window window, string placementList, bool minimizeWindow)
    {
      // Place window
      WindowPlacement.SetPlacementList(new WindowInteropHelper(window).Handle, placementList, minimizeWindow);
    }

    /// <summary>
    /// Gets the current window placement settings.
    /// </summary>
    /// <returns>String with placement settings.</returns>
    public static string GetPlacement(this Window window)
    {
      // The handle is only non-zero once the window's native window exists, so call this after the
      // window has been shown or its handle created.
      return WindowPlacement.GetPlacementList(new WindowInteropHelper(window).Handle);
    }
  }
}

using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.DiskImage.Shared.Base
{
    /// <summary>
    /// Opens the online help for a window: the topic of the focused element (HelpProvider.HelpID on
    /// it or an ancestor), else the general help page.
    /// </summary>
    public static class HelpProviderBase
    {
        public static void ShowOnlineHelpWnd(IntPtr hwnd)
        {
            DependencyObject element = HwndSource.FromHwnd(hwnd)?.RootVisual is Window window
                ? Keyboard.FocusedElement as DependencyObject ?? window
                : null;
            for (; element != null; element = (element is Visual ? VisualTreeHelper.GetParent(element) : null) ?? LogicalTreeHelper.GetParent(element))
            {
                int helpId = HelpProvider.GetHelpID(element);
                if (helpId >= 0)
                {
                    GoID.OpenHelpID(helpId, null);
                    return;
                }
            }
            GoID.Open(GoID.Page.Help);
        }
    }
}

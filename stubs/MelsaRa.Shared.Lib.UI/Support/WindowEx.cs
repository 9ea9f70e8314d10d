// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): window positioning helpers.
using System.Linq;
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class WindowEx
    {
        /// <summary>Centres the window on its owner, or on the active window of the application, else on the screen.</summary>
        public static void CenterWindow(this Window window)
        {
            if (window == null)
                return;
            Window owner = window.Owner ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w != window && w.IsActive)
                ?? (Application.Current?.MainWindow != window ? Application.Current?.MainWindow : null);
            if (owner == null || !owner.IsVisible)
            {
                CenterScreen(window);
                return;
            }
            if (window.Owner == null)
                window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public static void CenterScreen(this Window window)
        {
            if (window != null)
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}

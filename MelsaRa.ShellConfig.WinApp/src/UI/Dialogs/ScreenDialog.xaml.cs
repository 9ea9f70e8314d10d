/*
 * Adds two lines to the Details list, the current and the optimal resolution read from the shared
 * App.screen object, in a window owned by the main window; Close only closes it.
 */
using System.Windows;

namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    /// <summary>
    /// Shows the current and the best screen resolution.
    /// </summary>
    public partial class ScreenDialog : Window
    {
        public ScreenDialog()
        {
            InitializeComponent();
            Owner = MainWindow.Instance;

            Details.Items.Add($"{Properties.Resources.Screen_Current}: {App.screen.CurrentResolution}");
            Details.Items.Add($"{Properties.Resources.Screen_Optimal}: {App.screen.OptimalResolution}");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

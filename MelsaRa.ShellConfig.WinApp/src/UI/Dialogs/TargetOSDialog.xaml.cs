/*
 * Lists each Windows installation from the shared App.targetSystem object as one line with its
 * title, path, edition and build, in a window owned by the main window.
 */
using System.Windows;

namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    /// <summary>
    /// Lists the Windows installations found on this system.
    /// </summary>
    public partial class TargetOSDialog : Window
    {
        public TargetOSDialog()
        {
            InitializeComponent();
            Owner = MainWindow.Instance;

            foreach (var windows in App.targetSystem.WindowsList)
                Details.Items.Add($"{windows.Title} ({windows.Fullpath}), {Properties.Resources.WindowsVersion_Edition} {windows.Edition}, {Properties.Resources.WindowsVersion_OSBuild} {windows.Build}");
            // This check runs after the loop, so the placeholder line appears only when no
            // installation added a line.
            if (Details.Items.Count == 0)
                Details.Items.Add(Properties.Resources.NoWindowsFound);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

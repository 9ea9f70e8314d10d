/*
 * Opens a clicked button's context menu directly below that button. The handler also hands the
 * button's DataContext to the menu, because a context menu lives outside the button's visual tree
 * and would not inherit it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    public partial class ProtectionStatusCard : UserControl
    {
        public ProtectionStatusCard()
        {
            InitializeComponent();
        }

        private void MoreActionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the sender is a Button that has a ContextMenu.
            if (sender is Button button && button.ContextMenu is ContextMenu menu)
            {
                menu.PlacementTarget = button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.DataContext = button.DataContext;
                menu.IsOpen = true;
            }
        }
    }
}

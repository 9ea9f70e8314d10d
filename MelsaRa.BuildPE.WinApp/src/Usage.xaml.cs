/*
 * Shows a centered usage help window with a close button; when Constants.MediaOnly is set, the BCD
 * title and text sections are collapsed so they take up no space.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.BuildPE.Core;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.BuildPE.WinApp
{
    /// <summary>
    /// Interaction logic for Usage.xaml
    /// </summary>
    public partial class Usage : Window
    {
        public Usage()
        {
            this.InitializeComponent();
            WindowEx.CenterWindow(this);

            if (Constants.MediaOnly)
            {
                UsageBcdTitle.Visibility =
                    System.Windows.Visibility.Collapsed;
                UsageBcdText.Visibility =
                    System.Windows.Visibility.Collapsed;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

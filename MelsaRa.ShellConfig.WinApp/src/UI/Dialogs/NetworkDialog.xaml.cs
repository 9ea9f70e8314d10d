/*
 * Fills the Details list with one line per network adapter from the shared App.network object,
 * giving its name, MAC address and IP addresses. If there are no adapters, it shows a single
 * placeholder line instead.
 */
using System.Windows;

namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    /// <summary>
    /// Lists the network adapters and their addresses.
    /// </summary>
    public partial class NetworkDialog : Window
    {
        public NetworkDialog()
        {
            InitializeComponent();
            Owner = MainWindow.Instance;

            // An adapter with no configuration still gets a line with an empty address list,
            // because the null falls back to an empty array.
            foreach (var device in App.network.NetworkDevices)
                Details.Items.Add($"{device.Name} ({device.MACAddress}), {Properties.Resources.Network_IPAddress}: {string.Join(", ", device.Configuration?.IPAddress ?? new string[0])}");
            if (Details.Items.Count == 0)
                Details.Items.Add(Properties.Resources.NoNetworkDevices);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

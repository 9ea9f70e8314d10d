// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the network adapters of this system (WMI), switched to DHCP when they have no address.
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace MelsaRa.ShellConfig.Lib
{
    public class Network : Base
    {
        public class Configuration
        {
            internal ManagementObject Source;
            public string[] IPAddress { get; init; }
            public bool DHCPEnabled { get; init; }
        }

        public class NetworkDevice
        {
            public string Name { get; init; }
            public string MACAddress { get; init; }
            /// <summary>Null when the adapter has no IP configuration.</summary>
            public Configuration Configuration { get; init; }
        }

        public List<NetworkDevice> NetworkDevices { get; private set; } = new List<NetworkDevice>();

        /// <summary>Fills a new list and swaps it in, so the UI thread never reads a list being filled.</summary>
        protected override void Read()
        {
            var list = new List<NetworkDevice>();
            var configurations = Wmi(@"root\CIMV2", "SELECT Index, IPAddress, DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE")
                .ToDictionary(c => (uint)c["Index"]);
            foreach (var adapter in Wmi(@"root\CIMV2", "SELECT Index, Name, MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
            {
                configurations.TryGetValue((uint)adapter["Index"], out var config);
                list.Add(new NetworkDevice
                {
                    Name = adapter["Name"] as string,
                    MACAddress = adapter["MACAddress"] as string,
                    Configuration = config is null ? null : new Configuration
                    {
                        Source = config,
                        IPAddress = config["IPAddress"] as string[] ?? new string[0],
                        DHCPEnabled = config["DHCPEnabled"] is true
                    }
                });
            }
            NetworkDevices = list;
        }

        /// <summary>Switches adapters without an address and without DHCP to DHCP.</summary>
        public override bool Automate()
        {
            bool changed = false;
            foreach (var config in NetworkDevices.Select(d => d.Configuration).Where(c => c != null && !c.DHCPEnabled && c.IPAddress.Length == 0))
                changed |= config.Source.InvokeMethod("EnableDHCP", null) is uint result && result == 0;
            return changed;
        }
    }
}

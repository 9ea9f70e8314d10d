/*
 * Fills the computer summary panel with the machine name, CPU, installed memory, GPU, Windows
 * version and last boot time. Update reads each value through private properties and formats them
 * into localized resource templates. Those properties query WMI or the shared SystemInfo helper.
 * Each lookup catches its own exceptions and yields an empty string or null, so a failing query
 * blanks one field instead of breaking the control. The nested BootTime class exposes the boot
 * timestamp from WMI and the previous boot duration from the registry.
 */
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.BuildPE.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für ComputerControl.xaml
/// </summary>
public partial class ComputerControl : UserControl
{
    public ComputerControl() {
        InitializeComponent();
        Update();
    }

    /// <summary>
    /// The constructor runs this once, and it can be called again to refresh the panel. A null
    /// BootTime.StartTime passes null to string.Format, which renders it as empty. "F" is the
    /// current culture's full date and time pattern.
    /// </summary>
    public void Update() {
        ComputerName.Text = Environment.MachineName;
        Info1.Text = string.Format(Properties.Resources.ComputerControl_CPUInfo, CPUName, PhysicalMemory, GPUName);
        Info2.Text = string.Format(Properties.Resources.ComputerControl_OSInfo, WindowsVersion, BootTime.StartTime?.ToString("F"));
    }

    /// <summary>
    /// When several processors are reported, the loop keeps the name of the last one. Any
    /// exception, including a missing Name property, gives an empty string.
    /// </summary>
    private string CPUName {
        get {
            try {
                string result = string.Empty;
                foreach (var itemMgtObj in new ManagementObjectSearcher("SELECT * FROM Win32_Processor").Get().Cast<ManagementObject>()) {
                    result = (itemMgtObj?["Name"].ToString());
                }
                return result?.Trim() ?? string.Empty;
            } catch {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Returns the formatted total of the first Win32_ComputerSystem instance. An empty result set
    /// or any error gives an empty string.
    /// </summary>
    private string PhysicalMemory {
        get {
            try {
                foreach (var item in new ManagementObjectSearcher("select TotalPhysicalMemory from Win32_ComputerSystem").Get()) {
                    return Converter.ConvertBytes((ulong)item["TotalPhysicalMemory"], 0, true);
                }
            } catch { }
            return string.Empty;
        }
    }

    /// <summary>
    /// Joins the product name, the release id, "Build.UBR" and the codename with spaces, leaving
    /// out an empty release id or codename. For example, build 19045 with UBR 3803 yields
    /// "19045.3803" in the middle part.
    /// </summary>
    private string WindowsVersion {
        get {
            try {
                string result = string.Empty;
                result = Shared.Lib.Base.SystemInfo.SystemInfo.ProductName;
                if (!string.IsNullOrEmpty(Shared.Lib.Base.SystemInfo.SystemInfo.ReleaseId)) {
                    result += $" {Shared.Lib.Base.SystemInfo.SystemInfo.ReleaseId}";
                }

                result += $" {String.Format(CultureInfo.InvariantCulture, "{0}.{1}",
                Shared.Lib.Base.SystemInfo.SystemInfo.Build, Shared.Lib.Base.SystemInfo.SystemInfo.UBR)}";

                if (!string.IsNullOrEmpty(Shared.Lib.Base.SystemInfo.SystemInfo.Codename)) {
                    result += " " + Shared.Lib.Base.SystemInfo.SystemInfo.Codename;
                }
                return result.Trim();
            } catch {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// The query drops adapters whose CurrentBitsPerPixel or Description is null. The first
    /// matching adapter's description is kept, because later rows are skipped once result is
    /// non-empty.
    /// </summary>
    private string GPUName {
        get {
            try {
                string result = string.Empty;
                ulong memory = 0;
                foreach (var itemMgtObj in new ManagementObjectSearcher("SELECT * FROM Win32_VideoController where CurrentBitsPerPixel is not null and Description is not null").Get().Cast<ManagementObject>()) {
                    if (String.IsNullOrEmpty(result)) {
                        result = (itemMgtObj?["Description"].ToString());
                        memory += Convert.ToUInt64(itemMgtObj?["AdapterRAM"]);
                    }
                }
                return result?.Trim() ?? string.Empty;
            } catch {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Reads the adapter memory size from the probed class key. The 64-bit qwMemorySize value is
    /// tried first. Otherwise the binary MemorySize value is read as a 32-bit integer when it has
    /// four bytes or fewer, and as 64-bit when longer. A buffer shorter than four bytes makes
    /// ToInt32 throw, and that, like any other failure or a missing key, ends in 0.
    /// </summary>
    private long GetVideoMemSize() {
        try {
            using (var key = GetMemKey()) {
                if (key != null) {
                    object obj = key.GetValue("HardwareInformation.qwMemorySize");
                    if (obj != null) {
                        return (long)obj;
                    }
                    obj = key.GetValue("HardwareInformation.MemorySize");
                    if (obj != null) {
                        byte[] buffer = (byte[])obj;
                        long result = 0;
                        if (buffer.Length <= 4) {
                            result = BitConverter.ToInt32(buffer, 0);
                        } else {
                            result = BitConverter.ToInt64(buffer, 0);
                        }
                        return result;
                    }
                }
            }
        } catch { }

        return 0;
    }

    /// <summary>
    /// Probes subkeys "0000" through "0009" in order and returns the first one that opens, or null
    /// if none do. The caller owns the returned key and disposes it.
    /// </summary>
    private Microsoft.Win32.RegistryKey? GetMemKey() {
        Microsoft.Win32.RegistryKey? key = null;
        int i = 0;
        do {
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\ControlSet001\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\" + i.ToString("D4"));
            i++;
        } while (key == null && i < 10);
        return key;
    }


    public static class BootTime {
        private const string REGISTRY_POWER_KEY = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
        private const string REGISTRY_FWPOSTTIME_VALUE = "FwPOSTTime";
        private const string REGISTRY_TOTALHIBERNATETIME_VALUE = "TotalHibernateTime";
        /// <summary>
        /// Returns the startup time
        /// the elapsed time since startup is calculated as DateTime.Now - StartTime.
        /// </summary>
        public static DateTime? StartTime {
            get {
                try {
                    foreach (ManagementObject mObject in new ManagementObjectSearcher(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'")).Get()) {
                        // Takes the first primary OS instance and converts its DMTF LastBootUpTime
                        // string to a local DateTime. No instance or any error yields null.
                        return ManagementDateTimeConverter.ToDateTime(mObject.Properties["LastBootUpTime"].Value.ToString());
                    }
                } catch {
                }
                return default;
            }
        }
        /// <summary>
        /// Gets the time the system needed for the previous boot.
        /// </summary>
        public static TimeSpan? Duration {
            // Adds FwPOSTTime and TotalHibernateTime as milliseconds, so 4000 and 1500 give 5.5
            // seconds. If either value is missing, or the key cannot be opened, the result is
            // null.
            get {
                try {
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_POWER_KEY, false);
                    var fwPostTime = key?.GetValue(REGISTRY_FWPOSTTIME_VALUE);
                    var totalTimeSpentHibernated = key?.GetValue(REGISTRY_TOTALHIBERNATETIME_VALUE);
                    if (fwPostTime != null && totalTimeSpentHibernated != null) {
                        return TimeSpan.FromMilliseconds(Convert.ToInt64(fwPostTime) + Convert.ToInt64(totalTimeSpentHibernated));
                    }
                } catch {
                }
                return default;
            }
        }
    }

}

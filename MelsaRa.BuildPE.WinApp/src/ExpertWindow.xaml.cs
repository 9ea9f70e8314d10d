/*
 * Lets the user choose which drivers and optional packages go into the build, and hands the choice
 * to static PEHelper fields. When the window opens, a BackgroundWorker reads the devices in use
 * from WMI. It then lists the host's installed drivers through a PEDismHost online session and
 * adds only those matching a running device by INF name and version, passing each addition to the
 * UI thread. Drivers the user added earlier come from settings, and the All, None or Manual choice
 * is restored and saved on every change. OK stops the scan and writes the mode, checked INFs,
 * additional drivers and package selection, while Cancel resets them.
 */
#region --- DLLImport ---
global using System;
global using System.Collections.Generic;
global using System.Collections.Immutable;
global using System.Collections.Specialized;
global using System.ComponentModel;
global using System.Diagnostics;
global using System.Diagnostics.CodeAnalysis;
global using System.Drawing;
global using System.IO;
global using System.IO.Compression;
global using System.Linq;
global using System.Net.Http;
global using System.Runtime.CompilerServices;
global using System.Text;
global using System.Text.RegularExpressions;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Timers;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Media;
global using Microsoft.Win32;
global using MelsaRa.BuildPE.Core;
global using MelsaRa.BuildPE.MediaWriter;
global using MelsaRa.Shared.Lib.Base;
global using MelsaRa.Shared.Lib.UI;
global using MelsaRa.Shared.Lib.UI.MVVM;
global using MelsaRa.Shared.Lib.UI.Support;

#endregion

using System.Collections.ObjectModel;
using System.Management;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.BuildPE.WinApp;

/// <summary>
/// Interaction logic for ExpertWindow.xaml
/// </summary>
public partial class ExpertWindow
{
    /// <summary>
    /// Bound as DriverList's DataContext, and because of that binding it is only changed on the UI
    /// thread, including when the worker adds entries.
    /// </summary>
    public ObservableCollection<DriverEntry> DriverEntries { get; set; } = [];
    /// <summary>
    /// Started in the constructor. OK calls CancelAsync, which only sets the CancellationPending
    /// flag that both worker loops poll.
    /// </summary>
    private BackgroundWorker ScanDriverWorker;
    /// <summary>
    /// Set to true only by OK and to false by Cancel, and it stays false if the window is closed
    /// any other way.
    /// </summary>
    public bool Proceed;

    protected bool FilterItem(object e)
    {
        return true;
    }

    public ExpertWindow()
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);

        // The searching indicator stays visible until the first entry arrives, and AddDriver then
        // swaps it for the grid.
        SearchingDrivers.Visibility = Visibility.Visible;
        DriverListGrid.Visibility = Visibility.Hidden;

        DriverList.DataContext = DriverEntries;

        ScanDriverWorker = new BackgroundWorker();
        ScanDriverWorker.DoWork += ScanDriverWorker_DoWork;
        ScanDriverWorker.WorkerSupportsCancellation = true;
        // The worker's Dispatcher.Invoke calls cannot run while this constructor holds the UI
        // thread, so the saved additional drivers below are always listed before scanned ones.
        ScanDriverWorker.RunWorkerAsync();

        // Load saved state from config
        switch (Properties.Settings.Default.DriverApply)
        {
            // Any other stored value, including null, leaves the radio buttons as the XAML sets
            // them. Setting IsChecked here also raises Option_Checked, which saves the same value
            // again.
            case "All":
                All.IsChecked = true;
                break;
            case "None":
                None.IsChecked = true;
                break;
            case "Manual":
                Manual.IsChecked = true;
                break;
        }

        if (Properties.Settings.Default.AdditionalDrivers != null)
        {
            foreach (var inf in Properties.Settings.Default.AdditionalDrivers)
            {
                // A StringCollection can hold null items, and these are skipped.
                if (inf == null) continue;
                // The path doubles as the description, so user-added drivers show their full file
                // path in the list.
                var driverEntry = new DriverEntry
                {
                    Inf = inf,
                    Description = inf
                };
                AddDriver(driverEntry);
            }
        }

        // Fill the Packages tab
        Packages.Fill(
            PEHelper.OOPCKGS,
            Properties.Settings.Default.DeselectedPackages?.Cast<string>() ?? Enumerable.Empty<string>()
        );
    }

    /// <summary>
    /// Every call hides the searching indicator, so the first entry from either source reveals the
    /// grid. No duplicate check is made.
    /// </summary>
    private void AddDriver(DriverEntry driverEntry)
    {
        DriverEntries.Add(driverEntry);
        SearchingDrivers.Visibility = Visibility.Hidden;
        DriverListGrid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// We need to check both the Name and the version. Imagine a driver package that shows as an INF named "oem109.inf" and the same package in the ERI reports as "Display adapters\Intel\101.6992\oem109.inf". They're the same file; they just have different representations in the driver store I guess.
    /// </summary>
    static List<Tuple<string, Version, string>> DriverInf_Version_FriendlyName = [];
    /// <summary>
    /// Returns true when some WMI record has exactly this INF name and this version, compared with
    /// ordinal, case-sensitive Equals. For example, a record for oem109.inf at 101.6992 matches
    /// that name with the same Version, but not with another version.
    /// </summary>
    public static bool IsActiveDriver(string infName, Version driverVersion)
    {
        bool sameInfName = DriverInf_Version_FriendlyName.Any(q => q.Item1.Equals(infName) && q.Item2.Equals(driverVersion));
        bool sameVersion = DriverInf_Version_FriendlyName.Any(q => q.Item2.Equals(driverVersion));

        return sameInfName && sameVersion;
    }

    private void ScanDriverWorker_DoWork(object? sender, DoWorkEventArgs e)
    {
        // 2. Get the list of in-use drivers from WMI
        // This query returns everything plugged in regardless of core driver vs additional driver.
        var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPSignedDriver");

        // The list is static and shared by every ExpertWindow, so it is cleared so that devices
        // from an earlier scan no longer count.
        DriverInf_Version_FriendlyName.Clear();
        foreach (var obj in searcher.Get())
        {
            // With ?. and ??, a null worker counts as not cancelled.
            if (ScanDriverWorker?.CancellationPending ?? false)
                return;

            try
            {
                // WMI may leave these properties null for a device. Such devices are filtered out
                // by the null test below rather than cast.
                var inf = obj.Properties["InfName"].Value;
                var version = obj.Properties["DriverVersion"].Value;
                var deviceName = obj.Properties["DeviceName"].Value;

                if (inf != null && version != null && deviceName != null)
                {
                    string infName = (string)inf;
                    string driverVersion = (string)version;
                    string runningDriver = (string)deviceName;

                    // Version.Parse throws on a version string it cannot read. The catch logs the
                    // exception and the loop moves on to the next device.
                    DriverInf_Version_FriendlyName.Add(new Tuple<string, Version, string>(infName, System.Version.Parse(driverVersion), runningDriver));
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
        }

        // 1. Get all drivers from the host OS
        using var session = PEDismHost.Current.OpenOnlineSession(false);
        // The match below relies on the WMI records gathered above, so this step must run after
        // that loop.
        var drivers = session.GetDrivers(false);

        foreach (var driver in drivers)
        {
            if (ScanDriverWorker?.CancellationPending ?? false)
            {
                LogClass.WriteToLog("Driver scan cancelled");
                return;
            }

            // FileInfo only strips the folders, so a path ending in Display
            // adapters\Intel\101.6992\oem109.inf gives the name oem109.inf.
            var driverInfo = new FileInfo(driver.OriginalFileName);

            // The WMI InfName may match either the original file name or the published name, so
            // both are tried. The non-short-circuit | always evaluates both calls.
            var activeDriver = IsActiveDriver(driverInfo.Name, driver.Version) | IsActiveDriver(driver.PublishedName, driver.Version);

            // Only print the INF if it is actively driving hardware
            if (activeDriver)
            {
                // The description lookup matches on INF name only, ignoring the version, and takes
                // the first device found. If neither name is found, the description is empty.
                var infNameMatch = DriverInf_Version_FriendlyName.FirstOrDefault(q => q.Item1.Equals(driverInfo.Name));
                var publishedNameMatch = DriverInf_Version_FriendlyName.FirstOrDefault(q => q.Item1.Equals(driver.PublishedName));
                
                var entry = new DriverEntry
                {
                    Description = infNameMatch?.Item3 ?? publishedNameMatch?.Item3 ?? string.Empty,
                    Inf = driver.OriginalFileName,
                };
                
                // Invoke blocks the worker until AddDriver has finished on the UI thread, which
                // owns DriverEntries and the visibility properties.
                Dispatcher.Invoke(() =>
                {
                    AddDriver(entry);
                });
            }
        }

            // Reached only when neither loop was cancelled.
            LogClass.WriteToLog("Driver scan completed");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Resets the PEHelper driver state and applies an empty deselection list in place of the
        // one loaded at open. The stored settings are left as they are.
        Proceed = false;

        // if you cancel, it should act as if you never enabled the feature at all
        PEHelper.CustomDriverConfig = false;
        PEHelper.CustomDriverList = [];

        // restore default so when you re-open the editor you don't accidently remember the cancelled changes
        PackageSelection.Apply(PEHelper.OOPCKGS, Enumerable.Empty<string>());

        Close();
    }

    #region --- Driver Tab ---
    /// <summary>
    /// Check raises PropertyChanged, so each bound checkbox updates in place.
    /// </summary>
    private void CheckNone_Clicked(object sender, RoutedEventArgs e)
    {
        foreach (var driver in DriverEntries)
        {
            driver.Check = false;
        }
    }

    private void CheckAll_Clicked(object sender, RoutedEventArgs e)
    {
        foreach (var driver in DriverEntries)
        {
            driver.Check = true;
        }
    }

    private void AddDriver_Click(object sender, RoutedEventArgs e)
    {
        // The file types offered come from the resource string.
        var dlg = new OpenFileDialog
        {
            Filter = Properties.Resources.ExpertWindow_AddDriver_Filter
        };

        if (dlg.ShowDialog().GetValueOrDefault())
        {
            DriverEntry driverEntry = new()
            {
                Inf = dlg.FileName,
                Description = dlg.FileName
            };
            AddDriver(driverEntry);

            // The stored collection is null until a first driver is added, so it is created here.
            // The path is saved at once, so it persists even if the window is later cancelled.
            Properties.Settings.Default.AdditionalDrivers ??= new StringCollection();
            Properties.Settings.Default.AdditionalDrivers.Add(dlg.FileName);
            Properties.Settings.Default.Save();
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Stops the scan so it adds no more entries while the window closes.
        ScanDriverWorker?.CancelAsync();

        Proceed = true;
        PEHelper.CustomDriverConfig = true;

        // The three radio buttons are tested in turn. If none is checked, CustomDriverMode keeps
        // its previous value.
        if (All.IsChecked.GetValueOrDefault()) PEHelper.CustomDriverMode = "All";
        if (None.IsChecked.GetValueOrDefault()) PEHelper.CustomDriverMode = "None";
        if (Manual.IsChecked.GetValueOrDefault())
        {
            PEHelper.CustomDriverMode = "Manual";
            // Only Manual replaces CustomDriverList. Scanned entries contribute their
            // OriginalFileName and user-added ones their full path.
            PEHelper.CustomDriverList = DriverEntries.Where(q => q.Check)
                .Select(q => q.Inf)
                .ToList();
        }

        // This is the core collection they're going to get later in BuildPE
        PEHelper.AdditionalDriverList = [];

        // No point in processing these if it is set to None
        if (!PEHelper.CustomDriverMode.Equals("None"))
        {
            if (Properties.Settings.Default.AdditionalDrivers != null)
            {
                foreach (var driver in Properties.Settings.Default.AdditionalDrivers)
                {
                    if (string.IsNullOrEmpty(driver)) continue;

                    // In Manual mode a saved driver is passed on only if its path matches a
                    // checked entry, ignoring case. All passes every saved driver.
                    if (PEHelper.CustomDriverMode.Equals("Manual"))
                    {
                        // Only include specific drivers
                        if (PEHelper.CustomDriverList.Any(q => q.Equals(driver, StringComparison.OrdinalIgnoreCase)))
                        {
                            PEHelper.AdditionalDriverList.Add(driver);
                        }
                    }
                    else
                    {
                        // Include all additional drivers (aside from None, which we are actively skipping)
                        PEHelper.AdditionalDriverList.Add(driver);
                    }
                }
            }
        }

        // always persist the SELECTED slate
        var finalSelectedList = new StringCollection();
        // The collection Apply returns is stored as DeselectedPackages and passed back to
        // Packages.Fill as the deselected list next time the window opens.
        finalSelectedList.AddRange(Packages.Apply(PEHelper.OOPCKGS).ToArray());
        Properties.Settings.Default.DeselectedPackages = finalSelectedList;
        Properties.Settings.Default.Save();

        Close();
    }

    private void Option_Checked(object sender, RoutedEventArgs e)
    {
        // Only the radio buttons carry the Tag that names the mode.
        if (sender is not RadioButton) return;

        var radio = sender as RadioButton;

        // Control UI state
        switch (radio?.Tag as string)
        {
            case "All":
            case "None":
                // All and None disable the grid so individual checks can't change, and Manual
                // enables it.
                DriverListGrid.IsEnabled = false;
                break;
            case "Manual":
                DriverListGrid.IsEnabled = true;
                break;
        }

        // Save state to config
        Properties.Settings.Default.DriverApply = radio?.Tag as string;
        Properties.Settings.Default.Save();
    }
    #endregion

    /// <summary>
    /// One row of the driver list. Equality compares Description only, so two entries with the same
    /// text are equal even if their INF paths differ.
    /// </summary>
    public class DriverEntry(): ObservableObject, IEquatable<DriverEntry>
    {
        /// <summary>
        /// Hides a row whose description equals the SearchForDrivers resource text. The value is
        /// computed on each read and never announced through PropertyChanged.
        /// </summary>
        public Visibility Visibility => (Description.Equals(Properties.Resources.SearchForDrivers)) ? Visibility.Collapsed : Visibility.Visible;
        public bool Check
        {
            get => _check;
            set { _check = value; RaisePropertyChanged(nameof(Check)); }
        }

        /// <summary>
        /// Defaults to true, so every listed driver starts checked for Manual mode.
        /// </summary>
        private bool _check = true;
        public string Description { get; set; } = string.Empty;
        public string Inf { get; set; } = string.Empty;

        public bool Equals(DriverEntry? other)
        {
            // When other is null, Equals is given null and returns false.
            return Description.Equals(other?.Description);
        }
    }
}

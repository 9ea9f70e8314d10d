/*
 * Keeps three checkboxes in step with the application's stored user settings. The constructor
 * loads the saved values into the checkboxes, OK writes them back and saves them, and Cancel
 * closes without writing anything. One button opens the log folder through the shell. One tab is
 * shown only when InstalledProducts reports its product as installed.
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
global using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.BuildPE.WinApp.Support;

#endregion

    
namespace MelsaRa.BuildPE.WinApp;

/// <summary>
/// Interaction logic for AdvancedSettingsWindow.xaml
/// </summary>
public partial class AdvancedSettingsWindow
{
    
    public AdvancedSettingsWindow()
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);

        // Collapsed, not Hidden, so the tab takes no space in the tab strip when the product check
        // is false.
        Tab_Syspectr.Visibility = InstalledProducts.IsSyspectrInstalled ? Visibility.Visible : Visibility.Collapsed;
        
        // Must come after InitializeComponent, because the named checkboxes only exist once the
        // XAML has loaded.
        LoadSettings();
    }

    private void LoadSettings()
    {
        ExpertMode.IsChecked = Properties.Settings.Default.ExpertMode;
        PreBuildCleanup.IsChecked = Properties.Settings.Default.PreBuildCleanup;
        IntegrateSyspectr.IsChecked = Properties.Settings.Default.IntegrateSyspectr;
    }

    private void SaveSettings()
    {
        // IsChecked is a nullable bool, and GetValueOrDefault stores false for the indeterminate
        // (null) state.
        Properties.Settings.Default.ExpertMode = ExpertMode.IsChecked.GetValueOrDefault();
        Properties.Settings.Default.PreBuildCleanup = PreBuildCleanup.IsChecked.GetValueOrDefault();
        Properties.Settings.Default.IntegrateSyspectr = IntegrateSyspectr.IsChecked.GetValueOrDefault();
        // Without Save, the new values last only in memory for this run.
        Properties.Settings.Default.Save();
    }

    private void SettingsChanged(object sender, RoutedEventArgs e)
    {
    }

    private void LogFiles_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets a folder path open in the shell's file browser rather than being
        // run as a program.
        var startInfo = new ProcessStartInfo
        {
            FileName = LogClass.ProgramDataFolder,
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings are written only here, so closing the window any other way leaves the stored
        // values unchanged.
        SaveSettings();
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

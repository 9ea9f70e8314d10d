/*
 * A WPF user control that collects a user name, company and serial number. When the license is
 * optional, a check box decides whether the input grid is enabled; when it is mandatory, the box
 * is hidden and the grid stays enabled. A hyperlink pastes clipboard lines into the fields. The
 * owner is told through UpdateButtonsCallback whenever the input state may have changed.
 */
using MelsaRa.BuildPE.Core;
using MelsaRa.BuildPE.WinApp.Main;
using MelsaRa.BuildPE.WinApp.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace MelsaRa.BuildPE.WinApp.UI.Controls;

public partial class LicenseControl {
    
    /// <summary>
    /// Assigned by the owner after construction, so the constructor's own UpdateLicenseInput call
    /// finds it null; null is simply skipped.
    /// </summary>
    public Action? UpdateButtonsCallback;

    public bool IsOptional { get; set; }
    /// <summary>
    /// An unset (null) check state counts as disabled.
    /// </summary>
    public bool IsLicenseEnteringEnabled => LicenceAvailable.IsChecked.GetValueOrDefault();
    /// <summary>
    /// Any non-empty serial counts; its format is not checked here.
    /// </summary>
    public bool IsLicenseAvailable => !string.IsNullOrEmpty(Serial.Text);

    public LicenseControl(bool isOptional) {
        InitializeComponent();
        IsOptional = isOptional;

        LicenceAvailable.Visibility = IsOptional ? Visibility.Visible : Visibility.Collapsed;

        Explanation.Text = IsOptional ?
            Properties.Resources.LicenseControl_ExplanationOptional :
            Properties.Resources.LicenseControl_ExplanationMandatory;
        // Mandatory means checked, which enables the grid; optional starts unchecked with the grid
        // disabled.
        LicenceAvailable.IsChecked = !IsOptional;

        UpdateLicenseInput();
    }

    /// <summary>
    /// Pastes the clipboard instead of navigating. Two lines fill user and serial; three lines fill
    /// user, company and serial. Any exception is swallowed.
    /// </summary>
    private void Hyperlink_RequestNavigate( object sender, RequestNavigateEventArgs e ) {
        try {
            if (!Clipboard.ContainsText()) {
                return;
            }

            string clipboardText = Clipboard.GetText();
            // Splits on Environment.NewLine only, dropping empty lines, so blank lines do not
            // change the count.
            string[] data = clipboardText.Split( [Environment.NewLine], StringSplitOptions.RemoveEmptyEntries );

            for (int i = 0; i < data.Length; i++) {
                data[i] = CleanStringFromObsoleteChars( data[i] );
            }

            if (data.Length == 2) {
                User.Text = data[0];
                Serial.Text = data[1];
            }

            if (data.Length != 3)
                return;
            User.Text = data[0];
            Serial.Text = data[2];
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex( "^<(.)*>" );

            Company.Text = regex.IsMatch( data[1] ) ? string.Empty : data[1];
        } catch {
        }
    }

    /// <summary>
    /// Keeps the value after a label. For example, "Serial: AB-12" splits into two parts and yields
    /// "AB-12". A line with no colon is kept whole, and a line with three or more parts yields an
    /// empty string.
    /// </summary>
    private static string CleanStringFromObsoleteChars(string? strToClean) {
        if (String.IsNullOrEmpty( strToClean )) {
            return String.Empty;
        }
        string result = String.Empty;

        string[] data = strToClean.Split( [':'], StringSplitOptions.RemoveEmptyEntries );

        switch (data.Length) {
            case 1:
                result = data[0];
                break;
            case 2:
                result = data[1];
                break;
        }

        return result.Trim();
    }

    private void NoLicenceAvailable_Checked(object sender, RoutedEventArgs e) {
        UpdateLicenseInput();
    }

    private void UpdateLicenseInput() {
        if ( !IsLicenseEnteringEnabled ) {
            LicenseGrid.IsEnabled = false;
            LicenseGrid.Opacity = 0.5;
        } else {
            LicenseGrid.IsEnabled = true;
            LicenseGrid.Opacity = 1.0;
        }

        // Tells the owner that the enabled state changed so it can recheck its buttons.
        UpdateButtonsCallback?.Invoke();
    }

    private void SerialText_KeyDown(object sender, KeyEventArgs e) {
        // allow for digits, letters except 'O' and '-'
        if ( e.Key >= Key.D0 && e.Key <= Key.D9 && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift || 
            ( (e.Key >= Key.A && e.Key <= Key.Z && e.Key != Key.O ) || (e.Key == Key.OemMinus && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift) ) ) {
            // Lets through digits without Shift, letters A to Z except O with or without Shift,
            // and minus without Shift. Every other key is marked handled.
            e.Handled = false;
        } else {
            e.Handled = true;
        }
    }

    private void Serial_TextChanged(object sender, TextChangedEventArgs e) {
        UpdateButtonsCallback?.Invoke();
        // Any edit hides the invalid-serial marker until it is checked again.
        NotValid.Visibility = Visibility.Hidden;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
        // Gives the owner a first update once the control is loaded and the callback is likely
        // assigned.
        UpdateButtonsCallback?.Invoke();
    }
}

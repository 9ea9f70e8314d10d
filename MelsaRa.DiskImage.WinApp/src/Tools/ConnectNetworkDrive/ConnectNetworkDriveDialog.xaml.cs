/*
 * Maps a UNC share to a free drive letter, optionally with a user name and password. On
 * construction the drive list is filled with letters not reported by DriveInfo.GetDrives and the
 * user and password fields start disabled. Each input change handler calls UpdateButtons, which
 * re-evaluates IsInputValid to enable or disable OK. OK calls DiskImageEAL.ConnectNetworkDrive and
 * closes the dialog with DialogResult true only on success; a failure shows an error message and
 * leaves the dialog open for another try.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EAL.Lib.Support;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Network;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.ConnectNetworkDrive
{
    using Tools = MelsaRa.DiskImage.Resources.Properties.Tools;

    /// <summary>
    /// Interaktionslogik für ConnectNetworkDriveDialog.xaml
    /// </summary>
    public partial class ConnectNetworkDriveDialog : Window
    {
        /// <summary>
        /// True only when the checkbox is ticked and the user box is non-empty; a null IsChecked
        /// counts as unticked. The password is not checked, so an empty one is allowed.
        /// </summary>
        private bool HasUserCredentials
        {
            get
            {
                return
                (
                    EnableUserPassword.IsChecked.GetValueOrDefault() &&
                    (User.Text.Length > 0)
                );
            }
        }

        /// <summary>
        /// Requires a non-empty UNC path, plus a user name when credentials are enabled. Example:
        /// path filled, checkbox ticked, user empty gives false; the same with the checkbox
        /// unticked gives true.
        /// </summary>
        private bool IsInputValid
        {
            get
            {
                return
                    (
                        (UNCPath.Text.Length > 0) &&
                        (
                            (EnableUserPassword.IsChecked == false) ||
                            (HasUserCredentials)
                        )
                    );
            }
        }

        public ConnectNetworkDriveDialog()
        {
            InitializeComponent();
            this.CenterWindow();

            // Init reads and writes named controls, so it has to run after InitializeComponent.
            Init();
        }

        #region Init

        private void Init()
        {
            // Setting IsChecked in code does not raise the Click event, so UpdateButtons is called
            // explicitly below to sync the fields and the OK button.
            EnableUserPassword.IsChecked = false;

            InitDriveLetters();
            UpdateButtons();
        }

        private void InitDriveLetters()
        {
            DriveLetter.Items.Clear();
            
            var availableLetters = GetAvailableDriveLetters();
            foreach (var letter in availableLetters)
            {
                // Items are stored with a trailing colon so DriveLetter.Text can be passed
                // directly as the local drive name.
                DriveLetter.Items.Add(letter + ":");
            }

            // Standardauswahl auf letztem freiem Buchstaben setzen (meist Z)
            if (DriveLetter.Items.Count > 0)
            {
                // Picks the highest free letter; if only C and D are in use, the last item is
                // "Z:".
                DriveLetter.SelectedIndex = DriveLetter.Items.Count - 1;
            }
        }

        public static List<string> GetAvailableDriveLetters()
        {
            // Character codes 65 to 90, i.e. A through Z.
            var allLetters = Enumerable.Range('A', 26)
                                        .Select(i => (char)i);

            // Drive names look like "C:\", so the first character uppercased is the letter in use;
            // letters already mapped to network shares are excluded as well.
            var usedLetters = DriveInfo.GetDrives()
                                    .Select(d => Char.ToUpper(d.Name[0]))
                                    .ToHashSet();

            return allLetters
                .Where(letter => !usedLetters.Contains(letter))
                .Select(letter => letter.ToString())
                .ToList();
        }
        #endregion

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            if (ConnectNetworkDrive())
            {
                DialogResult = true;
                Close();
            }
        }

        private bool ConnectNetworkDrive()
        {
            if (IsInputValid)
            {
                // Without credentials both user and password go through as null; with them, a null
                // password conversion becomes an empty string.
                uint result = (HasUserCredentials == true) ?
                    DiskImageEAL.ConnectNetworkDrive
                    (
                        DriveLetter.Text,
                        UNCPath.Text,
                        User.Text,
                        SecureStringEx.ConvertToString(Password.SecurePassword) ?? string.Empty
                    )
                    :
                    DiskImageEAL.ConnectNetworkDrive
                    (
                        DriveLetter.Text,
                        UNCPath.Text,
                        null,
                        null
                    );

                if (ErrorHandling.IsSuccess(result))
                {
                    MessageBoxEx.Show
                    (
                        Tools.ConnectNetworkDrive_Connect_Success,
                        Tools.ConnectNetworkDrive_Connect_Success_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information,
                        false
                    );

                    return true;
                }

                Logging.Internals.Log?.Error($"Error connecting network drive: {result}");

                var errorMessages = new Dictionary<ErrorHandling.ExitCodes, string>()
                    {
                        { ErrorHandling.ExitCodes.AccessDenied, Tools.ConnectNetworkDrive_Error_AccessDenied },
                        { ErrorHandling.ExitCodes.BadNetName, Tools.ConnectNetworkDrive_Error_BadNetName },
                        { ErrorHandling.ExitCodes.BadUserName, Tools.ConnectNetworkDrive_Error_BadUserName },
                        { ErrorHandling.ExitCodes.InvalidPassword, Tools.ConnectNetworkDrive_Error_InvalidPassword },
                    };

                string errorMessage;
                // The raw code is cast to the enum so the four specific messages can be looked up.
                // Any other code goes to SmbErrorMapper, and if that returns null the generic text
                // with the numeric code is used, e.g. "... (53)".
                if (!errorMessages.TryGetValue((ErrorHandling.ExitCodes)result, out errorMessage))
                {
                    errorMessage = SmbErrorMapper.GetFriendlyMessage((int)result)
                        ?? $"{Tools.ConnectNetworkDrive_Error_Undefined} ({result})";
                }

                // The hint is appended after a blank line to every failure message, whichever
                // source it came from.
                errorMessage += $"{Environment.NewLine}{Environment.NewLine}{Tools.ConnectNetworkDrive_Error_Hint}";

                MessageBoxEx.Show
                (
                    errorMessage,
                    Tools.ConnectNetworkDrive_Error_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    false
                );
            }

            // Also reached when the input is invalid, in which case no message is shown and the
            // dialog stays open.
            return false;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // User and password are enabled or disabled together, following the checkbox.
            User.IsEnabled = Password.IsEnabled = EnableUserPassword.IsChecked.GetValueOrDefault();
            ButtonOK.IsEnabled = IsInputValid;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UNCPath.Focus();
        }

        private void UNCPath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void DriveLetter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void User_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void EnableUserPassword_Click(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }
    }
}

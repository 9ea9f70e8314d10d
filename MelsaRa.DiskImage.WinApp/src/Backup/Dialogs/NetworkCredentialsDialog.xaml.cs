/*
 * Collects a username and password for one UNC share root, pre-filled from any stored credentials
 * for that root. OK and Test Connection stay disabled until both fields are non-empty. OK saves
 * the credentials and tries a connection without checking the result. A test that connects and
 * finds the share accessible also saves them. The caller reads DialogResult, and can read the
 * entered values afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.DiskImage.Shared.Logic.Network;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Support;
using AppResources = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;

///  <summary>
///  Interaction logic for NetworkCredentialsDialog.xaml
///  </summary>
public partial class NetworkCredentialsDialog : Window
{
    /// <summary>
    /// The key that credentials are looked up and saved under, and the text shown as the target.
    /// </summary>
    public string UncShareRoot { get; }
    public string EnteredUsername => Username.Text;
    public string EnteredPassword => Password.Password;

    public NetworkCredentialsDialog(string uncShareRoot)
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);

        UncShareRoot = uncShareRoot;

        Init();
    }

    private void Init()
    {
        // The resource text is a format string that receives the share root as its first argument.
        ExplanationText.Text = string.Format(AppResources.NetworkCredentialsDialog_Explanation, UncShareRoot);
        TargetPathText.Text = UncShareRoot;

        // Pre-fill with already-saved credentials, if any
        if (NetworkCredentialManager.TryGetCredential(UncShareRoot, out string savedUsername, out string savedPassword))
        {
            // Stored parts may be null, so they become empty strings before UpdateButtons reads
            // their Length.
            Username.Text = savedUsername ?? string.Empty;
            Password.Password = savedPassword ?? string.Empty;
            // Set only after both fields are filled, because their change handlers clear the
            // status text.
            StatusText.Text = AppResources.SummaryBackupControl_NetworkCredentials_Saved;
        }

        // Without saved credentials the fields stay empty here, which leaves both buttons
        // disabled.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        bool hasUsername = Username.Text.Length > 0;
        bool hasPassword = Password.Password.Length > 0;
        // Requires both fields; a username with an empty password still keeps OK disabled.
        ButtonOK.IsEnabled = hasUsername && hasPassword;
        ButtonTestConnection.IsEnabled = hasUsername && hasPassword;
    }

    private void ButtonOK_Click(object sender, RoutedEventArgs e)
    {
        NetworkCredentialManager.SaveCredential(UncShareRoot, Username.Text, Password.Password);
        Logging.Internals.Log?.Info($"NetworkCredentialsDialog: Stored credentials for '{UncShareRoot}'");

        // Connect to the share right away with the entered credentials. Best effort: the result
        // is not checked, the stored credentials remain either way.
        NetworkShareConnector.Connect(UncShareRoot, Username.Text, Password.Password);

        DialogResult = true;
        Close();
    }

    private void ButtonCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ButtonTestConnection_Click(object sender, RoutedEventArgs e)
    {
        // IsShareAccessible runs only if Connect returned true, because && short-circuits.
        if (NetworkShareConnector.Connect(UncShareRoot, Username.Text, Password.Password) &&
            NetworkShareConnector.IsShareAccessible(UncShareRoot))
        {
            // Persist on success too, so the credentials are kept even without pressing OK.
            NetworkCredentialManager.SaveCredential(UncShareRoot, Username.Text, Password.Password);

            StatusText.Foreground = Brushes.Green;
            StatusText.Text = AppResources.SummaryBackupControl_NetworkCredentials_TestConnection_Success;
        }
        else
        {
            StatusText.Foreground = Brushes.Red;
            StatusText.Text = AppResources.SummaryBackupControl_NetworkCredentials_TestConnection_Failed;
        }
    }

    private void Username_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateButtons();
        // Any edit clears the status, so a test result or a "saved" notice never sits beside
        // changed values.
        StatusText.Text = string.Empty;
    }

    private void Password_PasswordChanged(object sender, RoutedEventArgs e)
    {
        UpdateButtons();
        StatusText.Text = string.Empty;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Set focus on username/password
        if (string.IsNullOrEmpty(Username.Text))
        {
            // When a username was pre-filled, focus goes to the password instead.
            Username.Focus();
        }
        else
        {
            Password.Focus();
        }
    }
}

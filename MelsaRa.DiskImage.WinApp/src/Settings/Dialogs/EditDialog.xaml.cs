/*
 * Modal dialog that collects one file or folder path, either prefilled for editing or empty for
 * adding, and hands it back through Path after closing with DialogResult true. The browse buttons
 * and OK all route text through SetPath, which also moves the caret to the end. OK first
 * normalizes folder-style input, then checks the text against a separate backup set and keeps the
 * dialog open while the check fails.
 */
using TextResources = MelsaRa.DiskImage.Resources.Properties.Resources;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskImage.WinApp.UI.Settings.Dialogs;

/// <summary>
/// Interaction logic for EditDialog.xaml
/// </summary>
public partial class EditDialog : Window {
    public string Path => EditDialog_TextBox.Text;
    /// <summary>
    /// Created only so IsInputValid can call its IsValidBackupCriteria check; it is not returned or
    /// used for anything else.
    /// </summary>
    EAL.Lib.BackupSet BackupSetForCheck;

    public EditDialog(FileFolderObject? fileFolderObject) {
        InitializeComponent();
        // A null object and an object with a null Path both take the add branch; otherwise the
        // existing path is shown with the caret after its last character.
        if (fileFolderObject?.Path != null) {
            Title = TextResources.EditDialog_Title_Edit;
            EditDialog_TextBox.Text = fileFolderObject?.Path;
            EditDialog_TextBox.CaretIndex = fileFolderObject?.Path?.Length ?? 0;
        } else {
            Title = TextResources.EditDialog_Title_Add;
        }
        this.CenterWindow();
        BackupSetForCheck = EAL.Lib.BackupSet.CreateBackupSet("Test");
    }

    private void EditDialog_TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
    }

    private void OKButton_Click(object sender, RoutedEventArgs e) {

        // Normalization runs before validation, so the text that is checked, and the Path read
        // afterwards, is the normalized form.
        NormalizeFolderInput();

        // Check input
        if (!IsInputValid) {
            // Builds the character list shown in the error message from InvalidChars, with any
            // whitespace removed.
            var invalidChars = System.Text.RegularExpressions.Regex.Replace(new string(InvalidChars), @"\s+", "");
            MessageBoxEx.Show(
                    string.Format(TextResources.EditDialog_WrongInput_Template, invalidChars),
                    TextResources.EditDialog_WrongInput_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }

    private bool IsInputValid {
        // Null or empty text is rejected before the backup-set check is reached.
        get => ((EditDialog_TextBox.Text != null) && (EditDialog_TextBox.Text.Length > 0) && BackupSetForCheck.IsValidBackupCriteria(EditDialog_TextBox.Text));
    }

    private char[] InvalidChars => ['/', '"', '<', '>', '|'];

    private void BrowseForFile_Click(object sender, RoutedEventArgs e) {
        var path = FileDialogs.BrowseForFile();
        if (path == null) {
            return;
        }

        SetPath(path);
    }

    private void BrowseForFolder_Click(object sender, RoutedEventArgs e) {
        var path = FileDialogs.BrowseForFolder();
        if (path == null) {
            return;
        }

        // The chosen folder is converted with AsFolderRule before it is shown, so the text box
        // does not hold the raw dialog path.
        SetPath(FileFolderObject.AsFolderRule(path));
    }

    /// <summary>
    /// Normalizes the typed text when it conforms to the folder rule and puts the
    /// result back into the text box. Input that yields no normalized form is left
    /// untouched and falls through to the regular input validation instead.
    /// </summary>
    private void NormalizeFolderInput() {
        var normalized = FileFolderObject.NormalizeFolderRule(EditDialog_TextBox.Text);
        if (normalized != null && normalized != EditDialog_TextBox.Text) {
            SetPath(normalized);
        }
    }

    private void SetPath(string path) {
        EditDialog_TextBox.Text = path;
        EditDialog_TextBox.CaretIndex = path.Length;
    }
}

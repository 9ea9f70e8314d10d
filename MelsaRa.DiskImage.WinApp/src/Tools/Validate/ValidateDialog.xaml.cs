/*
 * Checks one backup file for integrity in a three-stage WPF window: Start, then Running, then
 * Result. On Start, the typed or browsed path is resolved against the configuration and summarised
 * as facts. Starting the check picks the BackupFile and may ask for and pre-check a password. Run
 * then launches a worker thread whose DoProcessing reports percentages and one final Outcome
 * through a Progress object created on the UI thread. That handler either shows the verdict or
 * asks for a password and calls Run again. Cancel and closing both go through AbortRun, which acts
 * only while the worker thread is alive.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Support;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.Shared.Lib.UI.Converter;
using AbstractVolumes = MelsaRa.Shared.FileSystem.AbstractVolumes;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.Validate
{
    using Properties = MelsaRa.DiskImage.Resources.Properties;
    using UiProperties = MelsaRa.Shared.Lib.UI.Properties;

    /// <summary>
    /// Validates the integrity of one backup file, end to end.
    ///
    /// A three-step wizard (a stepper header over one stage): choose a file -
    /// run the check - see the result.
    /// </summary>
    public partial class ValidateDialog : Window
    {
        /// <summary>How the wizard presents itself.</summary>
        private enum Stage
        {
            /// <summary>
            /// GoToStage shows StartTab, CheckTab or ResultTab for these values, and UpdateStepper
            /// marks them as step 1, 2 or 3.
            /// </summary>
            Start,
            Running,
            Result
        }

        /// <summary>
        /// Counts the password prompts that followed an engine rejection during one start.
        /// StartCheckCoreAsync resets it, and AskForPasswordAndRetry increments it and passes it to
        /// ValidationVerdictClassifier.ShouldAskForPassword, which limits how many retries happen.
        /// </summary>
        private int _passwordPromptsAfterRejection;
        /// <summary>
        /// Set when the engine rejects a run that had a non-null password. It chooses between the
        /// "wrong password" texts and the "password required" texts in both the footer and the
        /// result.
        /// </summary>
        private bool _lastRejectedPasswordWasEntered;

        /// <summary>How the check ended, whatever the engine reported.</summary>
        private enum Outcome
        {
            /// <summary>
            /// DoProcessing reports Succeeded, Failed, Cancelled or PasswordRejected. The progress
            /// handler routes PasswordRejected to AskForPasswordAndRetry instead of the result
            /// page, and that method ends with PasswordMissing when no retry is made.
            /// </summary>
            Succeeded,
            Failed,
            Cancelled,
            PasswordRejected,

            /// <summary>No password the engine accepts was given for the file.</summary>
            PasswordMissing
        }

        #region Private members

        /// <summary>
        /// Event handlers read this to decide what the primary and cancel buttons do, so it must
        /// change only through GoToStage.
        /// </summary>
        private Stage _stage;
        /// <summary>
        /// The version handed in by the caller. UpdateFacts uses it whenever it is set.
        /// StartCheckCoreAsync uses it only when its Filename matches the path text, ignoring case.
        /// </summary>
        private readonly BackupFile _knownVersion;
        /// <summary>
        /// Holds the configured version of the file being checked, or null when the version was
        /// read from the file itself. RecordValidationSuccess stamps and saves only this object.
        /// </summary>
        private BackupFile _versionToRecord;
        /// <summary>
        /// A new source is made for each run, because a cancelled source cannot be reused. Its
        /// token reaches the virtual disk validator, and its cancel flag feeds the verdict
        /// classifier.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// AbortRun looks at this to tell whether there is anything to cancel.
        /// </summary>
        private Thread _workerThread;
        /// <summary>
        /// Set by the progress handler on the first report that carries an outcome. Later reports
        /// are dropped while it is set. Run resets it for each new run, retries included.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Restarted by every Run and stopped by ShowResult, so the elapsed time and the shown
        /// duration cover only the latest run.
        /// </summary>
        private readonly Stopwatch _runClock = new Stopwatch();
        /// <summary>
        /// Ticks on the UI thread once a second to refresh the elapsed text. Run starts it;
        /// ShowResult and OnClosing stop it.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        /// <summary>
        /// Evaluated on every read, so each use asks NetworkAwareFile.Exists again rather than
        /// reusing an earlier answer.
        /// </summary>
        private bool IsPathUsable => NetworkAwareFile.Exists(PathTextBox.Text);

        /// <summary>
        /// Text shown in a done stepper circle. StyleStep pairs it with the icon font.
        /// </summary>
        private const string GlyphCheckMark = "\uE73E";
        /// <summary>
        /// Resource keys of the result icon templates. ShowResult binds them with
        /// SetResourceReference.
        /// </summary>
        private const string IconSucceeded = "Status.Success28";
        private const string IconFailed = "Status.Error28";
        private const string IconCancelled = "Status.Warning28";
        private const string IconPasswordNeeded = "Backup.Locked28";

        #endregion Private members

        /// <summary>
        /// Creates the dialog. When the caller already has the backup version on
        /// hand, the dialog validates that version instead of looking the
        /// filename up in the configuration.
        /// </summary>
        public ValidateDialog(BackupFile knownVersion = null)
        {
            // Must run before any named control is touched below.
            InitializeComponent();

            WindowEx.CenterWindow(this);
            _elapsedTimer.Tick += (_, _) => UpdateElapsed();
            _knownVersion = knownVersion;

            // Only a non-empty filename fills the path and hides the picker. A known version
            // without a filename keeps the picker visible, yet _knownVersion still drives the
            // facts and the start description.
            if (!string.IsNullOrEmpty(knownVersion?.Filename))
            {
                PathTextBox.Text = knownVersion.Filename;
                FilePickerRow.Visibility = Visibility.Collapsed;
            }

            // The starting text depends on whether the file is already given
            // or still has to be picked.
            StartDescription.Text = _knownVersion != null
                ? Properties.Tools.ValidateWizard_Start_Description
                : Properties.Tools.ValidateWizard_Start_Description_Pick;

            // Builds the first page: stepper, file facts and buttons.
            GoToStage(Stage.Start);
        }

        #region Visual state

        /// <summary>Moves the wizard to a stage: its page, its stepper marker, its file facts on the first stage, and its buttons.</summary>
        private void GoToStage(Stage stage)
        {
            _stage = stage;
            // Result, and any other value, selects the result tab.
            Pages.SelectedItem = stage switch
            {
                Stage.Start => StartTab,
                Stage.Running => CheckTab,
                _ => ResultTab
            };

            // File facts are refreshed only on Start, because they read the configuration and the
            // file system.
            UpdateStepper();
            if (stage == Stage.Start)
            {
                UpdateFacts();
            }
            UpdateButtons();
        }

        /// <summary>Fills the three stepper circles for the current stage: done ones carry a check mark, the current one a number on the accent, the rest muted.</summary>
        private void UpdateStepper()
        {
            // Example for Running (current 2): step 1 counts as done and gets a check mark, step 2
            // is the accented current step, and step 3 stays muted.
            var current = _stage switch
            {
                Stage.Start => 1,
                Stage.Running => 2,
                _ => 3
            };

            StyleStep(1, current, Step1Circle, Step1Number, Step1Label);
            StyleStep(2, current, Step2Circle, Step2Number, Step2Label);
            StyleStep(3, current, Step3Circle, Step3Number, Step3Label);
        }

        /// <summary>
        /// Returns null when the key is missing or does not hold a Brush. Several callers fall back
        /// to the existing brush in that case.
        /// </summary>
        private Brush Themed(string key) => TryFindResource(key) as Brush;

        private void StyleStep(int index, int active, Border circle, TextBlock number, TextBlock label)
        {
            // Example with index 1 and active 3: done is true, so the circle takes the success
            // brush, the number becomes the check glyph in the icon font with white text, and the
            // label is muted at normal weight.
            var done = index < active;
            var current = index == active;
            var accent = Themed("AccentBrush");
            var success = Themed("StatusSuccessDarkBrush");
            var surface = Themed("SurfaceBrush");
            var divider = Themed("DividerStrongBrush");
            var text = Themed("TextPrimaryBrush");
            var muted = Themed("TextMutedBrush");
            var subtle = Themed("TextSubtleBrush");

            circle.Background = current ? accent : done ? success : surface;
            circle.BorderBrush = current ? accent : done ? success : divider;

            number.Text = done ? GlyphCheckMark : index.ToString();
            // The check glyph needs the icon font, so the named family is used when the theme
            // gives none. Numbers use the regular UI font.
            number.FontFamily = done
                ? TryFindResource("AppIconFontFamily") as FontFamily ?? new FontFamily("Segoe MDL2 Assets")
                : new FontFamily("Segoe UI");
            number.Foreground = current || done ? Brushes.White : subtle;
            label.Foreground = current ? text : done ? muted : subtle;
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>Shows the buttons the current stage has; the stage's outcome lives on the page, not in the window's own title.</summary>
        private void UpdateButtons()
        {
            switch (_stage)
            {
                // Start can begin only when the path exists on disk, and focus moves to the start
                // button only when it is enabled. AgainButton is hidden here because Again_Click
                // leads back to this stage.
                case Stage.Start:
                    PrimaryButton.Visibility = Visibility.Visible;
                    PrimaryButton.Style = (Style)TryFindResource("AppPrimaryButtonStyle");
                    PrimaryButton.Content = Properties.Tools.ValidateWizard_Button_Start;
                    PrimaryButton.IsEnabled = IsPathUsable;
                    AgainButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.Content = UiProperties.Resources.Button_Cancel;
                    CancelButton.IsEnabled = true;
                    if (PrimaryButton.IsEnabled)
                    {
                        PrimaryButton.Focus();
                    }

                    break;

                // No primary button while running; Cancel_Click turns the cancel button into an
                // abort of the run.
                case Stage.Running:
                    PrimaryButton.Visibility = Visibility.Collapsed;
                    AgainButton.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.Content = UiProperties.Resources.Button_Cancel;
                    CancelButton.IsEnabled = true;
                    break;

                // AgainButton is not touched here. ShowResult sets it after calling GoToStage, so
                // that call order matters.
                case Stage.Result:
                    PrimaryButton.Visibility = Visibility.Visible;
                    PrimaryButton.Style = (Style)TryFindResource("AppSecondaryButtonStyle");
                    PrimaryButton.Content = UiProperties.Resources.Button_Close;
                    PrimaryButton.IsEnabled = true;
                    PrimaryButton.Focus();
                    CancelButton.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Says the current thing a person should know in the footer: a problem in the dark error tone, anything else in the muted text colour.
        /// </summary>
        private void SetFooterStatus(string text, bool isError = false)
        {
            // A null text clears the footer.
            FooterStatus.Text = text ?? string.Empty;
            // Keeps the current foreground when the theme has no brush for the key.
            FooterStatus.Foreground = (isError
                ? Themed("StatusErrorDarkBrush")
                : Themed("TextMutedBrush")) ?? FooterStatus.Foreground;
        }

        #endregion Visual state

        #region File facts

        /// <summary>
        /// Reads what the configuration already knows about the chosen file.
        /// Nothing is scanned or decrypted - that is what the check itself does.
        /// </summary>
        private void UpdateFacts()
        {
            var path = PathTextBox.Text;
            // A known version always wins. Otherwise the configuration is searched only for a
            // non-empty path.
            var version = _knownVersion
                ?? (path.Length > 0 ? FindConfiguredVersion(path) : null);

            // An empty path gives the neutral "no file" text. A path that does not exist gives the
            // invalid-file message in the error tone.
            if (path.Length == 0 || !IsPathUsable)
            {
                FactsCard.Visibility = Visibility.Collapsed;
                EncryptedNote.Visibility = Visibility.Collapsed;
                SetFooterStatus(
                    path.Length == 0
                        ? Properties.Tools.ValidateWizard_Status_NoFile
                        : string.Format(Properties.Tools.ValidateDialog_Msg_InvalidFile, path),
                    isError: path.Length > 0);
                return;
            }

            FactsCard.Visibility = Visibility.Visible;
            SetFooterStatus(null);

            FactFile.Text = Path.GetFileName(path);
            // GetDirectoryName is null for a root path, and the whole path is shown then.
            FactLocation.Text = Path.GetDirectoryName(path) ?? path;

            FileInfo file = null;
            // The FileInfo constructor throws on a malformed path. The exception is logged, and
            // the facts then come only from the configuration or show as unknown.
            try
            {
                file = new FileInfo(path);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Info($"Could not read file facts for '{path}': {ex.Message}");
            }

            // The backup time from the configuration is preferred; the file's last write time is
            // used only without it.
            var created = version?.BackupTime ?? file?.LastWriteTime;
            FactCreated.Text = created?.ToString("g") ?? Properties.Tools.ValidateWizard_Value_Unknown;

            // The configuration's size comes first; the file on disk only
            // answers when that is unknown.
            var size = version?.Size ?? 0UL;
            // Example: the configuration says 0 and the file holds 1048576 bytes, so the size
            // shown comes from the file. Math.Max keeps the value from going negative before the
            // cast to ulong.
            if (size == 0 && file is { Exists: true })
            {
                size = (ulong)Math.Max(0, file.Length);
            }
            FactSize.Text = Converter.ConvertBytes(size, 1, false)
                ?? Properties.Tools.ValidateWizard_Value_Unknown;

            FactType.Text = DescribeType(version, path);

            // Three states: null when no version is known or it has no encryption data. Otherwise
            // IsAnyParentBackupEncrypted answers for the whole chain.
            var encrypted = version?.Encryption != null ? version.IsAnyParentBackupEncrypted : (bool?)null;
            FactEncryption.Text = encrypted == true
                ? Properties.Tools.ValidateWizard_Value_Encrypted
                : encrypted == false
                    ? Properties.Tools.ValidateWizard_Value_NotEncrypted
                    : Properties.Tools.ValidateWizard_Value_Unknown;
            EncryptedNote.Visibility = encrypted == true ? Visibility.Visible : Visibility.Collapsed;

            // The time is stored in UTC (see RecordValidationSuccess) and shown in local time. A
            // missing value reads as never checked.
            FactLastChecked.Text = version?.LastValidatedUtc?.ToLocalTime().ToString("g")
                ?? Properties.Tools.ValidateWizard_Value_Never;
        }

        private static string DescribeType(BackupFile version, string path)
        {
            if (version != null)
            {
                // Order of precedence: file backup, then virtual disk, then image. An incremental
                // version wraps the chosen word in the incremental format.
                var type = version.IsFileBackup
                    ? Properties.Tools.ImportWizard_Type_FileBackup
                    : version.IsVirtualDisk
                        ? Properties.Tools.ImportWizard_Type_VirtualDisk
                        : Properties.Tools.ImportWizard_Type_Image;
                return version.IsIncremental ? string.Format(Properties.Tools.ValidateWizard_Type_Incremental, type) : type;
            }

            // Not in the configuration: the extension still tells what kind of
            // file it is.
            var extension = Path.GetExtension(path);
            // Example: "Set.VHDX" matches ".vhdx" without regard to case and reads as a virtual
            // disk. A path with no extension, or an unlisted one, reads as unknown.
            var guessed = string.Equals(extension, ".obk", StringComparison.OrdinalIgnoreCase)
                ? Properties.Tools.ImportWizard_Type_FileBackup
                : string.Equals(extension, ".vhd", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(extension, ".vhdx", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(extension, ".avhd", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(extension, ".avhdx", StringComparison.OrdinalIgnoreCase)
                    ? Properties.Tools.ImportWizard_Type_VirtualDisk
                    : string.Equals(extension, ".omg", StringComparison.OrdinalIgnoreCase)
                        ? Properties.Tools.ImportWizard_Type_Image
                        : Properties.Tools.ValidateWizard_Value_Unknown;

            return guessed;
        }

        #endregion File facts

        #region Events

        private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Edits during Running or Result leave the page and buttons as they are.
            if (_stage == Stage.Start)
            {
                UpdateFacts();
                UpdateButtons();
            }
        }

        private void BrowseForFile_Click(object sender, RoutedEventArgs e)
        {
            var path = FileDialogs.BrowseForBackupFile(
                Properties.Tools.BrowseForFile_ValidateFile_Title,
                true,
                true,
                true);

            // Null means the browse dialog was dismissed, and the current path stays.
            if (path != null)
            {
                PathTextBox.Text = path;
            }
        }

        private async void Primary_Click(object sender, RoutedEventArgs e)
        {
            // In Running the primary button is collapsed, so neither branch applies.
            if (_stage == Stage.Start)
            {
                await StartCheckAsync();
            }
            else if (_stage == Stage.Result)
            {
                Close();
            }
        }

        /// <summary>
        /// Keeps the path; GoToStage recomputes the facts and buttons for it.
        /// </summary>
        private void Again_Click(object sender, RoutedEventArgs e) => GoToStage(Stage.Start);

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling a check stops it and stays here, so a cancelled verdict
            // is shown on the panel like any other.
            if (_stage == Stage.Running)
            {
                // One press only: a second press has nothing more to cancel.
                CancelButton.IsEnabled = false;
                // The worker still finishes on its own and reports its verdict, which the progress
                // handler shows.
                AbortRun();
            }
            else
            {
                DialogResult = false;
                Close();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Never leave an engine thread running into a closed dialog.
            AbortRun();
            // Stops the timer so it cannot tick into a window that is closing.
            _elapsedTimer.Stop();
            base.OnClosing(e);
        }

        private void AbortRun()
        {
            // Does nothing once the worker has ended or when no run was started. The token serves
            // the virtual disk path and the classifier, and the engine abort serves the engine
            // paths.
            if (_workerThread?.IsAlive == true)
            {
                _cancellation?.Cancel();
                DiskImageEAL.AbortCurrentProcessing();
            }
        }

        #endregion Events

        #region Validation

        /// <summary>
        /// Starts the check; while a start is being prepared, a second press
        /// does nothing and the start button stays disabled.
        /// </summary>
        private async Task StartCheckAsync()
        {
            // Guards against re-entry, since awaits inside the start hand control back to the
            // dispatcher and a second click could arrive.
            if (_starting)
            {
                return;
            }

            _starting = true;
            PrimaryButton.IsEnabled = false;

            try
            {
                await StartCheckCoreAsync();
            }
            finally
            {
                _starting = false;
                // An early return (invalid file, no password given, or a wrong password) leaves
                // the stage at Start, so the buttons are restored. Once Run has moved to Running,
                // the start buttons must not come back.
                if (_stage == Stage.Start)
                {
                    UpdateButtons();
                }
            }
        }

        /// <summary>Whether a start is already being worked out - a second press has nothing new to add.</summary>
        private bool _starting;

        private async Task StartCheckCoreAsync()
        {
            // These reset only on a fresh start. Retries go straight to Run, so the prompt limit
            // counts across them.
            _passwordPromptsAfterRejection = 0;
            _lastRejectedPasswordWasEntered = false;

            // Example: the known version "D:\B\x.omg" with the path typed as "d:\b\X.OMG" still
            // uses the known version. Any other path is looked up in the configuration.
            var configured = _knownVersion != null
                          && string.Equals(_knownVersion.Filename, PathTextBox.Text, StringComparison.OrdinalIgnoreCase)
                ? _knownVersion
                : FindConfiguredVersion(PathTextBox.Text);

            BackupFile version;
            using (new WaitCursor())
            {
                // A file the configuration doesn't know is read from the file
                // itself.
                version = configured ?? BackupSet.CreateNewBackupFileFromFile(PathTextBox.Text, true);
            }

            // Only a version the configuration holds gets its validation time
            // recorded.
            _versionToRecord = configured;

            if (version is null)
            {
                SetFooterStatus(string.Format(Properties.Tools.ValidateDialog_Msg_InvalidFile, PathTextBox.Text), isError: true);
                return;
            }

            if (version.IsChainEncryptionUnknown)
            {
                // The using declaration keeps the wait cursor until the end of this block, which
                // is after the thread-pool work completes.
                using var checking = new WaitCursor();
                await Task.Run(version.TryLearnChainEncryption);
            }

            SecureString password = null;
            // The same three-state value the facts card uses; the classifier decides from it
            // whether to ask now.
            var encrypted = version.Encryption != null ? version.IsAnyParentBackupEncrypted : (bool?)null;
            if (ValidationVerdictClassifier.NeedsPasswordUpFront(encrypted))
            {
                password = GetPassword();
                if (password == null)
                {
                    // A dismissed password dialog ends the start quietly, and the stage stays at
                    // Start.
                    return;
                }

                AbstractVolumes.PasswordCheckResult passwordCheck;
                using (new WaitCursor())
                {
                    var filenameToCheck = version.Filename;
                    var passwordToCheck = password;
                    // The check runs on the thread pool so the window keeps responding. The locals
                    // fix the values the lambda uses.
                    passwordCheck = await Task.Run(() => AbstractVolumes.CheckPassword(filenameToCheck, passwordToCheck));
                }

                // Only an explicit wrong-password answer stops here. Any other answer goes on to
                // Run, where an engine rejection still leads to the retry path.
                if (passwordCheck == AbstractVolumes.PasswordCheckResult.WrongPassword)
                {
                    SetFooterStatus(Properties.Resources.ManageOneBackupControl_WrongPassword_Text, isError: true);
                    return;
                }
            }

            Run(version, password);
        }

        #region Passwords

        private SecureString GetPassword()
        {
            var dialog = new PasswordDialog(PasswordDialogMode.EnterPasswordForChecking);
            // F1 in the password dialog opens that dialog's own help topic.
            HelpProvider.SetHelpID(dialog, 216);
            // Only a confirmed dialog yields a password; null means the person gave none.
            return dialog.ShowDialog() == true ? dialog.SecurePassword : null;
        }

        #endregion

        /// <summary>Validates the given backup version, with the given password if it has one.</summary>
        private void Run(BackupFile backupFile, SecureString password = null)
        {
            Logging.Internals.Log?.Info($"Prepare validating file: {backupFile.Filename}, Type: {backupFile.FileType}");

            // Each run needs a handler that accepts reports, and a fresh token source that has not
            // been cancelled.
            _finished = false;
            _cancellation = new CancellationTokenSource();

            RunningFileText.Text = Path.GetFileName(backupFile.Filename);
            ProgressBar.Value = 0;
            ProgressPercentText.Text = Properties.Tools.ValidateWizard_Check_Starting;
            SetFooterStatus(null);
            // Restarting the clock makes a retry's timing start from zero.
            _runClock.Restart();
            UpdateElapsed();
            _elapsedTimer.Start();
            GoToStage(Stage.Running);

            // Progress<T> captures the UI thread's synchronization context when it is built here,
            // so this handler runs on the UI thread even though the worker thread reports.
            var progress = new Progress<(int percent, Outcome? outcome)>(state =>
            {
                // The engine callback can race the final Progress post - once
                // the verdict is in, a late percent would put the panel back
                // to a run that no longer exists.
                if (_finished)
                {
                    return;
                }

                if (state.outcome == null)
                {
                    // The percent is whatever the engine or validator reported, shown unchanged.
                    ProgressBar.Value = state.percent;
                    ProgressPercentText.Text = string.Format(Properties.Tools.ValidateWizard_Check_Percent, state.percent);
                }
                else
                {
                    _finished = true;
                    if (state.outcome == Outcome.PasswordRejected)
                    {
                        // A rejection with no password means one is required; a rejection with one
                        // means it was wrong.
                        _lastRejectedPasswordWasEntered = password != null;
                        AskForPasswordAndRetry(backupFile);
                    }
                    else
                    {
                        ShowResult(state.outcome.Value, backupFile);
                    }
                }
            });

            // The lambda captures this run's progress, file and password, so a retry starts a new
            // thread with its own values.
            _workerThread = new Thread(() => DoProcessing(progress, backupFile, password));
            _workerThread.Start();
        }

        /// <summary>After a rejection a password may still fix it, as often as the classifier allows; otherwise the result says a password is missing.</summary>
        private void AskForPasswordAndRetry(BackupFile backupFile)
        {
            Logging.Internals.Log?.Info($"Validation needs a password the engine accepts: {backupFile.Filename} (password entered: {_lastRejectedPasswordWasEntered})");

            // Example: with the counter at 0, the classifier decides whether a first prompt is
            // allowed. Each prompt raises the counter, so repeated rejections eventually end as
            // PasswordMissing.
            if (!ValidationVerdictClassifier.ShouldAskForPassword(_passwordPromptsAfterRejection))
            {
                ShowResult(Outcome.PasswordMissing, backupFile);
                return;
            }

            _passwordPromptsAfterRejection++;

            // The footer explains why the password dialog is about to open before it appears.
            SetFooterStatus(_lastRejectedPasswordWasEntered
                ? Properties.Resources.ManageOneBackupControl_WrongPassword_Text
                : Properties.Tools.ValidateWizard_Status_PasswordRequired,
                isError: _lastRejectedPasswordWasEntered);
            var password = GetPassword();
            if (password == null)
            {
                ShowResult(Outcome.PasswordMissing, backupFile);
                return;
            }
            // Runs again with the new password; the stage stays Running throughout.
            Run(backupFile, password);
        }

        private void UpdateElapsed()
        {
            var elapsed = _runClock.Elapsed;
            // Example: 75 seconds reads "1:15", and 3725 seconds reads "1:02:05".
            var display = elapsed.TotalHours >= 1
                ? elapsed.ToString(@"h\:mm\:ss")
                : elapsed.ToString(@"m\:ss");
            ProgressElapsedText.Text = string.Format(Properties.Tools.ValidateWizard_Check_Elapsed, display);
        }

        private void ShowResult(Outcome outcome, BackupFile backupFile)
        {
            // Stops the clock first, so the duration shown below is fixed.
            _elapsedTimer.Stop();
            _runClock.Stop();

            // Only success touches the restore-verified tracker and the stored validation time.
            if (outcome == Outcome.Succeeded)
            {
                // The same signal a restore gives: the backup is proven readable.
                ProtectionSetupTracker.MarkRestoreVerified();
                RecordValidationSuccess();
            }

            // Each entry holds: headline, body text, icon key, headline brush key, banner
            // background key and banner border key. Both password outcomes share one headline;
            // their body text depends on whether a password was entered. Cancelled, and any other
            // value, uses the muted look.
            var verdict = outcome switch
            {
                Outcome.Succeeded => (
                    Properties.Tools.ValidateWizard_Result_Success_Headline,
                    Properties.Tools.ValidateWizard_Result_Success_Text,
                    IconSucceeded,
                    "StatusSuccessDarkBrush",
                    "StatusSuccessBackgroundBrush",
                    "StatusSuccessBrush"),
                Outcome.Failed => (
                    Properties.Tools.ValidateWizard_Result_Failed_Headline,
                    Properties.Tools.ValidateWizard_Result_Failed_Text,
                    IconFailed,
                    "StatusErrorDarkBrush",
                    "StatusErrorBackgroundBrush",
                    "StatusErrorBorderBrush"),
                Outcome.PasswordRejected or Outcome.PasswordMissing => (
                    Properties.Tools.ValidateWizard_Result_PasswordMissing_Headline,
                    _lastRejectedPasswordWasEntered
                        ? Properties.Tools.ValidateWizard_Result_PasswordWrong_Text
                        : Properties.Tools.ValidateWizard_Result_PasswordMissing_Text,
                    IconPasswordNeeded,
                    "StatusWarningDarkBrush",
                    "StatusWarningBackgroundBrush",
                    "StatusWarningBorderBrush"),
                _ => (
                    Properties.Tools.ValidateWizard_Result_Cancelled_Headline,
                    Properties.Tools.ValidateWizard_Result_Cancelled_Text,
                    IconCancelled,
                    "TextMutedBrush",
                    "SurfaceAltBrush",
                    "DividerBrush")
            };

            (string headline, string text, string icon, string headlineBrushKey, string bannerBrushKey, string borderBrushKey) = verdict;
            ResultHeadline.Text = headline;
            ResultText.Text = text;
            // A resource reference follows later changes to the theme's template.
            ResultIcon.SetResourceReference(ContentControl.ContentTemplateProperty, icon);
            // When a theme key is missing, the current brush stays.
            ResultHeadline.Foreground = Themed(headlineBrushKey) ?? ResultHeadline.Foreground;
            ResultBanner.Background = Themed(bannerBrushKey) ?? ResultBanner.Background;
            ResultBanner.BorderBrush = Themed(borderBrushKey) ?? ResultBanner.BorderBrush;

            ResultFileText.Text = Path.GetFileName(backupFile.Filename);
            var duration = _runClock.Elapsed;
            ResultDurationText.Text = duration.TotalHours >= 1
                ? duration.ToString(@"h\:mm\:ss")
                : duration.ToString(@"m\:ss");
            // The finish time is taken now, in local time.
            ResultFinishedText.Text = DateTime.Now.ToString("g");

            // Must run before AgainButton is set, because UpdateButtons leaves that button alone.
            GoToStage(Stage.Result);

            // Running again lets a problem be fixed and re-checked - the natural
            // next step after anything but a success.
            AgainButton.Visibility = outcome == Outcome.Succeeded ? Visibility.Collapsed : Visibility.Visible;
            // The footer shows the full path, which the result page gives only as a file name.
            SetFooterStatus(backupFile.Filename);
        }

        /// <summary>The configured version of the file at the given location, if there is one: the file as it sits, or reached through its mapped drive form.</summary>
        private static BackupFile FindConfiguredVersion(string filename)
        {
            // Without loaded settings, no file counts as configured.
            var configured = SharedConfig.GlobalSettings?.BackupSets;
            if (configured == null)
            {
                return null;
            }

            var found = configured.FindByFilename(filename);
            if (found == null)
            {
                // The configuration may hold the other spelling for the same
                // place: a UNC path instead of the mapped drive letter.
                var resolved = NetworkDrivePathResolver.ResolveMappedDriveToUnc(filename);
                if (resolved != null && !string.Equals(resolved, filename, StringComparison.OrdinalIgnoreCase))
                {
                    found = configured.FindByFilename(resolved);
                }
            }

            // The search result carries the configured BackupFile as its second item.
            return found?.Item2;
        }

        /// <summary>
        /// Records that the backup was validated successfully. If the backup file isn't known to the configuration, the configuration is not saved.
        /// </summary>
        private void RecordValidationSuccess()
        {
            if (_versionToRecord is null)
            {
                // The backup file wasn't known: No config file update necessary.
                return;
            }

            try
            {
                // The time is stored in UTC; UpdateFacts turns it into local time for display.
                _versionToRecord.LastValidatedUtc = DateTime.UtcNow;
                SharedConfig.GlobalSettings.Save(false);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. The result page still shows success.
                Logging.Internals.Log?.Error($"Could not record validation time for '{_versionToRecord.Filename}': {ex.Message}");
            }
        }

        /// <summary>Whether the engine's last error says the password was invalid.</summary>
        private static bool EngineReportsPasswordInvalid()
        {
            try
            {
                // Reads the engine's last error only after a non-zero engine result (see
                // DoProcessing). Any exception while reading it counts as no password problem.
                return DiskImageEAL.GetEngineError() == DiskImageEAL.EngineErrors.ERROR_PASSWORD_INVALID;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"Engine error state unavailable: {ex.GetType().Name}");
                return false;
            }
        }

        /// <summary>Drives the validation for the version's kind of backup file, reporting percentages until the verdict is final. Runs on its own thread; the progress marshals the reports to the UI thread.</summary>
        /// <param name="progress">Where percentages and, last, the verdict are reported.</param>
        /// <param name="backupFile">What to check.</param>
        /// <param name="password">The password, if the file needs one.</param>
        private void DoProcessing(
            IProgress<(int percent, Outcome? outcome)> progress,
            BackupFile backupFile,
            SecureString password)
        {
            try
            {
                Logging.Internals.Log?.Info($"Validate file: {backupFile.Filename}, Type: {backupFile.FileType}");

                // A missing engine matters only for engine-validated files; virtual disks go
                // through VirtualDiskValidator instead.
                if (App.DiskImageEAL == null && !backupFile.IsVirtualDisk)
                {
                    Logging.Internals.Log?.Error($"DiskImageEAL invalid");
                    progress.Report((100, Outcome.Failed));
                    return;
                }

                int engineResult;
                bool engineReportsPasswordInvalid;

                if (backupFile.IsVirtualDisk)
                {
                    Logging.Internals.Log?.Info($"Validating as virtual disk (Win32): {backupFile.Filename}");
                    VirtualDiskValidationResult vhdResult;
                    try
                    {
                        // Percentages pass straight through to progress. Cancelling the token
                        // surfaces here as OperationCanceledException, which becomes Cancelled
                        // without consulting the classifier.
                        vhdResult = VirtualDiskValidator.Validate(
                            backupFile.Filename,
                            new InlineProgress<int>(percent => progress.Report((percent, null))),
                            _cancellation?.Token ?? CancellationToken.None);
                    }
                    catch (OperationCanceledException)
                    {
                        Logging.Internals.Log?.Info($"Validation cancelled: {backupFile.Filename}");
                        progress.Report((100, Outcome.Cancelled));
                        return;
                    }
                    if (!vhdResult.IsValid)
                    {
                        Logging.Internals.Log?.Info($"Validation failed: {backupFile.Filename}: {vhdResult.FailureReason}");
                    }
                    // Mapped to 0 or -1 so the classifier sees it the same way as an engine
                    // result.
                    engineResult = vhdResult.IsValid ? 0 : -1;
                }
                else if (backupFile.IsFileBackup)
                {
                    Logging.Internals.Log?.Info($"Validating as file backup: {backupFile.Filename}");
                    // The callback is a static slot, set just before the engine call and cleared
                    // after it. The engine's status value is reported as the percent.
                    DiskImageEAL.OnValidateBackupFile = s =>
                    {
                        progress.Report(((int)s.Status, null));
                        return 0;
                    };
                    engineResult = App.DiskImageEAL.ValidateBackup(backupFile.Filename, password);
                    DiskImageEAL.OnValidateBackupFile = null;
                }
                else if (backupFile.IsImage)
                {
                    Logging.Internals.Log?.Info($"Validating as image: {backupFile.Filename}");
                    // Same pattern as the file backup branch, using the image callback slot.
                    DiskImageEAL.OnValidateImagefile = s =>
                    {
                        progress.Report(((int)s.Status, null));
                        return 0;
                    };
                    engineResult = App.DiskImageEAL.ValidateImage(backupFile.Filename, password);
                    DiskImageEAL.OnValidateImagefile = null;
                }
                else
                {
                    Logging.Internals.Log?.Error($"Unknown file type: {backupFile.FileType}");
                    progress.Report((100, Outcome.Failed));
                    return;
                }

                // Virtual disks never count as password problems, and a zero result never triggers
                // the engine error lookup.
                engineReportsPasswordInvalid =
                    engineResult != 0 && !backupFile.IsVirtualDisk && EngineReportsPasswordInvalid();


                // Combines the result, the cancel flag read after the engine returns, and the
                // password flag. Every branch reports 100 with an outcome, which sets _finished in
                // the handler.
                switch (ValidationVerdictClassifier.Classify(
                            engineResult,
                            _cancellation?.IsCancellationRequested == true,
                            engineReportsPasswordInvalid))
                {
                    case ValidationVerdict.Cancelled:
                        Logging.Internals.Log?.Info($"Validation cancelled: {backupFile.Filename}");
                        progress.Report((100, Outcome.Cancelled));
                        return;
                    case ValidationVerdict.PasswordRejected:
                        Logging.Internals.Log?.Info($"Validation stopped, password missing or refused (0x{engineResult:X8}): {backupFile.Filename}");
                        progress.Report((100, Outcome.PasswordRejected));
                        return;
                    case ValidationVerdict.Failed:
                        Logging.Internals.Log?.Info($"Validation failed (0x{engineResult:X8}): {backupFile.Filename}");
                        progress.Report((100, Outcome.Failed));
                        return;
                    default:
                        Logging.Internals.Log?.Info($"Validation succeeded: {backupFile.Filename}");
                        progress.Report((100, Outcome.Succeeded));
                        return;
                }
            }
            catch
            {
                // Any exception still produces a Failed verdict, so the window leaves Running.
                progress.Report((100, Outcome.Failed));
            }
        }

        #endregion Validation
    }
}

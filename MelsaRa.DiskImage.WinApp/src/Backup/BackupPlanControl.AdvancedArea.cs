// BackupPlanControl.AdvancedArea — history, password and verification options behind the "More options" hub.

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.DiskControls.Dialogs;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.EAL.Lib;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties;
using Path = System.IO.Path;

namespace MelsaRa.DiskImage.WinApp.UI.Backup;

public partial class BackupPlanControl
{
    /// <summary>
    /// Tracks whether the options panel is shown. Header clicks and keys toggle it, and a second
    /// copy found in the target folder forces it open.
    /// </summary>
    private bool _moreOptionsOpen;
    /// <summary>
    /// Set once the user picks a history option or saves custom history. From then on no
    /// estimate-based default is applied, even one an estimate already computed. Saved per backup
    /// set in the page state.
    /// </summary>
    private bool _historyChosenByUser;
    /// <summary>
    /// True while a first-shown plan that has not run still waits for an estimate to pick its
    /// default. Cleared by SettleHistory, by any user change, or once the default has been applied.
    /// </summary>
    private bool _historyNeedsDefault;
    /// <summary>
    /// Each estimate takes the next value when it starts. A result whose value is no longer current
    /// on return is dropped, and SettleHistory bumps it so a running estimate is discarded.
    /// </summary>
    private int _historyGeneration;
    /// <summary>
    /// True while RenderHistory rebuilds the choice controls. Selection events raised by the
    /// rebuild therefore reach OnHistoryChosen without being taken as user picks.
    /// </summary>
    private bool _renderingHistory;
    /// <summary>
    /// Inputs of the last finished estimate, including the probed destination space and name. The
    /// custom history dialog gets them; before any estimate finishes it gets inputs built without a
    /// probe.
    /// </summary>
    private HistoryInputs? _historyInputs;

    // The hub starts open or closed as the user's "always show" setting says.
    private void ApplyExpanderDefault()
    {
        var open = SharedConfig.UserSettings.BackupWizardShowAllOptions;
        // Raising the flag keeps AlwaysShowOptionsCheck_Changed from writing the setting back and
        // saving it while the checkbox is only being set from that setting.
        _updatingSwitches = true;
        try
        {
            AlwaysShowOptionsCheck.IsChecked = open;
        }
        finally
        {
            _updatingSwitches = false;
        }

        // Opens or closes the hub to match the setting just applied to the checkbox.
        SetMoreOptionsOpen(open);
    }

    /// <summary>
    /// Keeps the open flag, the panel, the chevron and the accessibility status in step; every open
    /// or close goes through here.
    /// </summary>
    private void SetMoreOptionsOpen(bool open)
    {
        _moreOptionsOpen = open;
        MoreOptionsPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // A 180-degree turn points the chevron the other way while the panel is open.
        MoreOptionsChevronRotation.Angle = open ? 180 : 0;
        // The item status gives screen readers a text for the expanded or collapsed state.
        AutomationProperties.SetItemStatus(MoreOptionsHeader, open ? "expanded" : "collapsed");
    }

    private void MoreOptionsHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SetMoreOptionsOpen(!_moreOptionsOpen);
    }

    private void MoreOptionsHeader_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter and Space toggle the header as a click does. Marking the key handled stops it from
        // bubbling on as a routed event.
        if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Space)
        {
            SetMoreOptionsOpen(!_moreOptionsOpen);
            e.Handled = true;
        }
    }

    private void AlwaysShowOptionsCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Only a change made by the user writes and saves the setting. Changes made while the page
        // sets the checkbox itself are ignored.
        if (_updatingSwitches)
        {
            return;
        }

        SharedConfig.UserSettings.BackupWizardShowAllOptions =
            AlwaysShowOptionsCheck.IsChecked ?? false;
        SharedConfig.UserSettings.Save(false);
    }

    // One-line summary of the options behind the hub, shown on its header.
    private void UpdateMoreOptionsSubtitle()
    {
        if (BackupSet is null)
        {
            return;
        }

        var on = DiskImageResources.Settings.On;
        var off = DiskImageResources.Settings.Off;
        // The history part is Item1 of the description. The encryption part follows the password
        // checkbox rather than whether a password is stored, so it reads "on" before a password is
        // set.
        var parts = new System.Collections.Generic.List<string>
        {
            string.Format(DiskImageResources.Resources.PlanPage_More_History,
                HistoryOptions.Describe(BackupSet.BackupSettings).Item1),
            string.Format(DiskImageResources.Resources.PlanPage_More_Encryption,
                IsPasswordUsed ? on : off)
        };
        // The second copy is listed only while its card is visible. The constructor reruns this
        // method whenever that visibility changes.
        if (SecondCopyControl.Visibility == Visibility.Visible)
        {
            parts.Add(string.Format(DiskImageResources.Resources.PlanPage_More_SecondCopy,
                BackupSet.SecondCopy.IsConfigured ? on : off));
        }

        // File backups get the naming-options wording; drive and computer backups get the
        // name-format wording.
        parts.Add(BackupSet.IsBackupScopeFiles
            ? DiskImageResources.Resources.PlanPage_More_NameOptions
            : DiskImageResources.Resources.PlanPage_More_NameFormat);
        // The result is the parts joined by the resource separator, for example history,
        // encryption, second copy and naming.
        MoreOptionsSubtitle.Text =
            string.Join(DiskImageResources.Resources.PlanPage_More_Separator, parts);
    }

    private void UpdateFormatRow()
    {
        // The property pattern is false when BackupSet is null, so a page without a set shows the
        // drive/computer title.
        FormatTitleText.Text = BackupSet is { IsBackupScopeFiles: true }
            ? DiskImageResources.Resources.PlanPage_Format_Title_Files
            : DiskImageResources.Resources.PlanPage_Format_Title;
    }

    private void ChangeBackupSettings_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Passes no page, so the dialog opens on its default section.
        OpenSettingsDialog(null);
    }

    // One door for the dialog: the row and the naming row open it section-deep.
    public void OpenSettingsDialog(string selectedPage)
    {
        if (BackupSet is null)
        {
            return;
        }

        // The job name is what is typed in the description box, or the set's stored description
        // when the box is blank or whitespace. Locked version options open the dialog read-only.
        var parameter = new BackupOptionsDialog.Parameter
        {
            BackupSettings = BackupSet.BackupSettings,
            IsFileBackup = BackupSet.IsBackupScopeFiles,
            IsReadOnly = BackupSet.AreVersionOptionsLocked,
            BackupJobName = string.IsNullOrWhiteSpace(Description.Text)
                ? BackupSet.Description
                : Description.Text,
            SelectedPage = selectedPage
        };

        var dialog = new BackupOptionsDialog(parameter);
        // Nothing changes unless the dialog is accepted and also reports a change; cancel or an
        // unchanged OK leaves the page as it was.
        if (dialog.ShowDialog(Window.GetWindow(this)) && dialog.HaveSettingsChanged)
        {
            // Stores a clone of the dialog's new settings rather than the dialog's own object.
            BackupSet.BackupSettings = MelsaRa.Shared.Lib.Base.Settings.SettingsEx.Clone(dialog.NewBackupSettings);
            // The order matters. UpdateSettings first refreshes compression and the incremental
            // flag on the new file. The target path then follows the format, folder and template
            // flags before history, validation, password and summaries are redrawn.
            UpdateSettings();
            UpdateTargetPath(dialog.ImageFormatChanged, dialog.TargetFoldersChanged, dialog.TemplateChanged);
            // Not awaited. The estimate logs its own failure and renders whenever it completes.
            _ = RefreshHistoryAsync();
            UpdateValidateUI();
            // UpdateUsePassword unchecks the password box without asking when the new image format
            // cannot encrypt.
            UpdateUsePassword();
            UpdateMoreOptionsSubtitle();
            UpdatePlanSentence();
            // Runs last, after the page has taken over the new settings.
            dialog.PromoteToDefaultsIfRequested();
        }
    }

    // Only a plan that has never run and has no retention set gets a default history.
    private bool IsUnrunPlan =>
        BackupSet is not null && (BackupSet.BackupFiles is null || BackupSet.BackupFiles.Count == 0);

    /// <summary>
    /// Update passes true only when it has just created page state for this set, so the default is
    /// considered once per backup set.
    /// </summary>
    private void UpdateHistoryUI(bool firstShow)
    {
        if (BackupSet is null) return;

        // A first-shown, unrun plan still on keep-all is moved to smart rotation right away. The
        // estimate may later replace this with the default it computes.
        if (firstShow && IsUnrunPlan && BackupSet.BackupSettings.RetentionPolicy.Mode == RetentionMode.KeepAllBackups)
        {
            HistoryChoices.Apply(HistoryChoice.SmartRotation, BackupSet.BackupSettings);
            // Asks the coming estimate to pick a better-fitting default, unless the user chooses
            // first.
            _historyNeedsDefault = true;
        }

        _ = RefreshHistoryAsync();
    }

    /// <summary>Discards a pending history estimate and its default.</summary>
    public void SettleHistory()
    {
        // Bumping the generation makes any running estimate drop its result on return; Commit
        // calls this before writing the plan.
        _historyGeneration++;
        _historyNeedsDefault = false;
    }

    // Probing the destination can take seconds, so the estimate runs off the UI thread.
    private async Task RefreshHistoryAsync()
    {
        // Captures the set so the result can be matched, after the await, against the set then
        // shown.
        var set = BackupSet;
        if (set is null)
        {
            return;
        }

        var generation = ++_historyGeneration;
        // The estimating text appears only while no options are rendered yet. A refresh of
        // existing options keeps them visible instead.
        HistoryEstimatingText.Visibility = HistoryOptionsPanel.Children.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The folder and a settings clone are taken on the UI thread. The background work below
        // then touches no controls and not the live settings.
        var folder = CurrentTargetFolder;
        // The estimate works on a copy of the settings.
        var settings = SettingsEx.Clone(set.BackupSettings);

        var baseInputs = HistoryInputs.For(set, 0, null);

        // Whether to pick a default is decided before the estimate starts.
        var pickDefault = _historyNeedsDefault && !_historyChosenByUser;
        (HistoryOptions Options, HistoryChoice? Default, HistoryInputs Inputs) estimated;
        try
        {
            // Probing, picking the default and building the options all run on a pool thread, and
            // DateTime.Today is read there.
            estimated = await Task.Run(() =>
            {
                var (availableBytes, name) = HistoryOptionsView.ProbeDestination(folder);
                // Available space is the base value plus the probed free space, for example 3,000
                // + 47,000 = 50,000 bytes. If either is null the result is null, and the
                // destination name comes from the probe.
                var inputs = baseInputs with
                {
                    AvailableBytes = availableBytes is null || baseInputs.AvailableBytes is null
                        ? null
                        : baseInputs.AvailableBytes.Value + availableBytes.Value,
                    DestinationName = name
                };
                // A default is computed only if one was wanted when the estimate started.
                // Otherwise Build gets a null choice.
                var choice = pickDefault ? HistoryOptions.DefaultFor(inputs, DateTime.Today) : (HistoryChoice?)null;
                return (HistoryOptions.Build(settings, inputs, DateTime.Today, choice), choice, inputs);
            });
        }
        catch (Exception ex)
        {
            // On failure, the previously rendered options and _historyInputs stay as they were;
            // only the estimating text is hidden.
            Internals.Log?.Error("BackupPlanControl: estimating the history options failed", ex);
            HistoryEstimatingText.Visibility = Visibility.Collapsed;
            return;
        }
        // A newer refresh, a SettleHistory call or a switch to another backup set makes this
        // result stale. It is then dropped without rendering anything.
        if (generation != _historyGeneration || !ReferenceEquals(set, BackupSet))
        {
            return;
        }

        _historyInputs = estimated.Inputs;
        // Rechecked after the await, because the user may have picked an option, or SettleHistory
        // may have cleared the need, while the estimate ran.
        if (estimated.Default is { } pickedDefault && _historyNeedsDefault && !_historyChosenByUser)
        {
            // Writes the default into the live settings. The options rendered below were already
            // built with this choice selected.
            HistoryChoices.Apply(pickedDefault, set.BackupSettings);
            _historyNeedsDefault = false;
        }

        RenderHistory(estimated.Options);
    }

    private void RenderHistory(HistoryOptions options)
    {
        // Set inside try/finally so that an exception while rendering still clears the flag.
        _renderingHistory = true;
        try
        {
            HistoryEstimatingText.Visibility = Visibility.Collapsed;
            // Each callback routes back into this page. A preset pick goes to OnHistoryChosen, a
            // months value goes through OnHistoryChanged into ApplyMonths, and the destination
            // link opens the picker.
            HistoryOptionsView.Render(HistoryOptionsPanel, options, "PlanHistoryChoice",
                OnHistoryChosen,
                months => OnHistoryChanged(() => HistoryChoices.ApplyMonths(months, BackupSet.BackupSettings)),
                FocusDestination);
            HistoryMethodText.Text = options.MethodText;
            // The custom button reads as an edit action while custom is selected, and as a link
            // otherwise.
            HistoryCustomButton.Content = options.Selected == HistoryChoice.Custom
                ? DiskImageResources.Resources.History_Custom_Edit
                : DiskImageResources.Resources.History_Custom_Link;
        }
        finally
        {
            _renderingHistory = false;
        }

        var selectedOption = options.SelectedOption;
        // The fit note shows on the destination picker only when a preset is selected that does
        // not fit or is tight. A custom or unselected choice, or a preset that fits, clears it
        // with null.
        SelectTargetFileControl.CompactFitNote = selectedOption is not null
                                                 && HistoryChoices.Presets.Contains(selectedOption.Choice)
                                                 && selectedOption.Fit is HistoryFit.DoesNotFit or HistoryFit.Tight
            ? string.Format(DiskImageResources.Resources.PlanPage_FitNote, selectedOption.Title)
            : null;
        UpdateMoreOptionsSubtitle();
        UpdatePlanSentence();
    }

    // Shows the destination picker with its list open.
    private void FocusDestination()
    {
        SelectTargetFileControl.BringIntoView();
        // Opens the destination list after scrolling the picker into view.
        SelectTargetFileControl.OpenDestinationList();
    }

    private void OnHistoryChosen(HistoryChoice choice)
    {
        // Custom is skipped because custom history is set through HistoryCustom_Click's dialog.
        // Events raised while rendering are ignored too.
        if (_renderingHistory || BackupSet is null || choice == HistoryChoice.Custom)
        {
            return;
        }

        OnHistoryChanged(() => HistoryChoices.Apply(choice, BackupSet.BackupSettings));
    }

    private void HistoryCustom_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (BackupSet is null)
        {
            return;
        }

        // Without a finished estimate, the dialog gets inputs built from the set alone, with no
        // probed destination.
        var dialog = new CustomHistoryDialog(BackupSet.BackupSettings,
                                             _historyInputs ?? HistoryInputs.For(BackupSet, null, null))
                         {Owner = Window.GetWindow(this)};

        if (dialog.ShowDialog() == true)
        {
            // Applied only on OK, through the same path as a preset pick.
            OnHistoryChanged(() => dialog.Result!.ApplyTo(BackupSet.BackupSettings));
        }
    }

    /// <summary>
    /// Every user history change goes through here. It marks the choice as the user's, so no
    /// default follows, applies it to the live settings, refreshes the new file's flags and the
    /// when area, then re-estimates, which re-renders.
    /// </summary>
    private void OnHistoryChanged(Action apply)
    {
        _historyChosenByUser = true;
        _historyNeedsDefault = false;
        apply();
        UpdateSettings();
        UpdateWhenUI();
        _ = RefreshHistoryAsync();
    }

    private void UpdateValidateUI()
    {
        if (BackupSet is null)
        {
            return;
        }

        // The flag keeps ValidateSwitch_Changed from writing the value straight back while the
        // switch is set from the settings.
        _updatingSwitches = true;
        try
        {
            ValidateSwitch.IsChecked = BackupSet.BackupSettings.ValidateBackups;
        }
        finally
        {
            _updatingSwitches = false;
        }
    }

    private void ValidateSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingSwitches || BackupSet is null)
        {
            return;
        }

        // An indeterminate (null) state counts as off.
        BackupSet.BackupSettings.ValidateBackups = ValidateSwitch.IsChecked ?? false;
    }

    private bool IsPasswordUsed
    {
        // An indeterminate checkbox counts as not used.
        get => UsePassword.IsChecked ?? false;
        set => UsePassword.IsChecked = value;
    }

    private void UsePassword_Checked(object sender, RoutedEventArgs e)
    {
        UpdateUsePassword();
    }

    /// <summary>
    /// Also raised by SetPasswordUsedQuietly and by UpdateUsePassword; both raise the suppression
    /// flag so no prompt appears.
    /// </summary>
    private void UsePassword_Unchecked(object sender, RoutedEventArgs e)
    {
        // Removing a saved password asks first; No checks the box again.
        if (!_suppressPasswordUncheckPrompt && BackupSet?.SecurePassword is not null
            && MessageBoxEx.Show(DiskImageResources.Resources.Confirm_RemovePassword_Text,
                   DiskImageResources.Resources.Confirm_RemovePassword_Title,
                   System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            // Checking the box again raises Checked, which runs UpdateUsePassword. The return
            // skips a second refresh.
            UsePassword.IsChecked = true;
            return;
        }

        UpdateUsePassword();
    }

    private void UpdateUsePassword()
    {
        if (BackupSet is not null)
        {
            // File backups can always encrypt. Drive and computer backups can encrypt only in the
            // one image format tested here; any other format makes this false.
            var formatCapable = BackupSet.IsBackupScopeFiles
                                || (BackupSet.IsBackupScopeDrivesOrComputer
                                    && BackupSet.BackupSettings.ImageFormat == DiskImageEAL.ImageFormat.OODiskImage);

            // A format that cannot encrypt unchecks the box without asking.
            if (!formatCapable && (UsePassword.IsChecked ?? false))
            {
                // Unchecking here raises Unchecked, which re-enters this method. The flag keeps
                // the removal prompt away, and the nested call finds the box unchecked and changes
                // nothing more.
                _suppressPasswordUncheckPrompt = true;
                try
                {
                    UsePassword.IsChecked = false;
                }
                finally
                {
                    _suppressPasswordUncheckPrompt = false;
                }
            }

            var formatChangeable = BackupSet.CanChangeEncryption;
            // A stored password that the set cannot remove locks the checkbox, so it cannot be
            // unchecked.
            var removalUnavailable = BackupSet.SecurePassword is not null && !BackupSet.CanRemovePassword;

            // For example, a capable and changeable format with a stored, unremovable password
            // disables the checkbox while Set password stays enabled.
            UsePassword.IsEnabled = formatCapable && formatChangeable && !removalUnavailable;
            SetPassword.IsEnabled = SetPasswordExplanation.IsEnabled = formatCapable && formatChangeable;
            ProtectionRow.IsEnabled = formatCapable;
            // The locked note shows only when the format could encrypt but the set does not allow
            // changing encryption.
            EncryptionLockedNote.Visibility = formatCapable && !formatChangeable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Runs even without a backup set: the set-password controls follow the checkbox alone.
        SetPassword.Visibility = SetPasswordExplanation.Visibility =
            (UsePassword.IsChecked ?? false) ? Visibility.Visible : Visibility.Collapsed;
        UpdateMoreOptionsSubtitle();
        // IsNextEnabled requires a stored password while the box is checked, so the buttons are
        // refreshed.
        UpdateButtonsCallback?.Invoke();
    }

    private void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (BackupSet is null)
        {
            return;
        }

        var dialog = new PasswordDialog(PasswordDialogMode.Set);
        HelpProvider.SetHelpID(dialog, 216); // Set password
        // Cancel keeps whatever password was stored before.
        if (dialog.ShowDialog() == true)
        {
            BackupSet.SecurePassword = dialog.SecurePassword;
        }

        // Runs after cancel as well: the new file always takes over the set's current encryption.
        if (NewBackupFile is not null)
        {
            NewBackupFile.Encryption = BackupSet.Encryption;
        }

        // Next may now be enabled, since a password exists.
        UpdateButtonsCallback?.Invoke();
    }
}

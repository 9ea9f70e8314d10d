/*
 * Settings-page section that edits SMTP email notification settings held by the disk image service
 * over a named pipe. When the model opens, the section fetches the stored settings into local
 * fields and rows. When the model commits, it sends them back with a bounded blocking wait. Every
 * edit passes through Edit or the password handler and sets _dirty, and Commit only saves when the
 * section is both loaded and dirty. A test action saves the form first and then asks the service
 * for a test email, which leaves the form clean so the later commit does not save again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;

namespace MelsaRa.DiskImage.WinApp.UI.Settings;

internal sealed class EmailNotificationsSection
{
    /// <summary>
    /// Upper limit for the blocking save in Commit; a save still unfinished after this is reported
    /// as a timeout.
    /// </summary>
    private static readonly TimeSpan SaveTimeout = TimeSpan.FromSeconds(5);
    private readonly SettingsModel _model;
    /// <summary>
    /// _loaded turns true only after a successful load, and until then the controls stay disabled
    /// and Commit does nothing. _unavailable is set by a failed load and shows the warning note.
    /// _dirty records any edit since the load or the last test save.
    /// </summary>
    private bool _loaded;
    private bool _unavailable;
    private bool _dirty;
    private bool _testing;
    private bool _enabled;
    private bool _startTls;
    private bool _sendOnSuccess;

    public bool IsTesting => _testing;

    private readonly SettingsTextBox _hostRow;
    private readonly SettingsTextBox _portRow;
    private readonly SettingsTextBox _usernameRow;
    /// <summary>
    /// The password is never filled from the service. An empty box is sent as null, and the row
    /// shows the keep-password hint while the stored settings report HasPassword.
    /// </summary>
    private readonly PasswordBox _password = new()
    {
        MinWidth = 260,
    };
    private readonly SettingsTextBox _fromRow;
    private readonly SettingsTextBox _toRow;

    /// <summary>
    /// _stored holds the last settings received from the service; the string fields below are the
    /// editable copies bound to the text rows.
    /// </summary>
    private EmailNotificationSettingsDto _stored = new();
    private string _host = string.Empty;
    private string _port = string.Empty;
    private string _username = string.Empty;
    private string _from = string.Empty;
    private string _to = string.Empty;

    public EmailNotificationsSection(SettingsModel model)
    {
        _model = model;

        _password.SetResourceReference(FrameworkElement.StyleProperty, "SettingsPasswordBoxStyle");
        // The password box is not a settings row, so it bypasses Edit and marks the form dirty
        // here instead.
        _password.PasswordChanged += (_, _) => _dirty = true;

        _hostRow = TextRow("email.host", Resources.Properties.Settings.Email_SmtpHost, null, () => _host, value => _host = value);
        _portRow = TextRow("email.port", Resources.Properties.Settings.Email_SmtpPort, null, () => _port, value => _port = value);
        _usernameRow = TextRow("email.username", Resources.Properties.Settings.Email_Username, null, () => _username, value => _username = value);
        _fromRow = TextRow("email.from", Resources.Properties.Settings.Email_From, null, () => _from, value => _from = value);
        _toRow = TextRow("email.to", Resources.Properties.Settings.Email_To, Resources.Properties.Settings.Email_To_Info, () => _to, value => _to = value);

        // Settings are fetched again each time the model opens and saved when it commits.
        _model.Opened += async (_, _) => await LoadAsync();
        _model.Committing += (_, _) => Commit();
    }

    public void AddTo(SettingsPage page)
    {
        // Added before the group and visible only after a failed load.
        page.Add(new SettingsNote(() => SettingsNoteState.Warn(Resources.Properties.Settings.Email_ServiceUnavailable))
        {
            VisibleWhen = () => _unavailable,
        });

        var group = new SettingsGroup
        {
            Header = Resources.Properties.Settings.Email_Label,
        };
        // The enable toggle depends only on a successful load, while every other control also
        // requires this toggle to be on, through IsFormEnabled.
        group.Add(new SettingsToggle
        {
            Key = "email.enabled",
            Title = Resources.Properties.Settings.Email_Enabled,
            Description = Resources.Properties.Settings.Email_Description,
            Getter = () => _enabled,
            Setter = value => Edit(() => _enabled = value),
            EnabledWhen = () => _loaded,
        });
        group.Add(_hostRow);
        group.Add(_portRow);
        group.Add(new SettingsToggle
        {
            Key = "email.starttls",
            Title = Resources.Properties.Settings.Email_StartTls,
            Getter = () => _startTls,
            Setter = value => Edit(() => _startTls = value),
            EnabledWhen = IsFormEnabled,
        });
        group.Add(_usernameRow);
        group.Add(new SettingsContent(_password)
        {
            Key = "email.password",
            Title = Resources.Properties.Settings.Email_Password,
            Describe = () => _stored.HasPassword ? Resources.Properties.Settings.Email_KeepPassword : null,
            EnabledWhen = IsFormEnabled,
        });
        group.Add(_fromRow);
        group.Add(_toRow);
        group.Add(new SettingsToggle
        {
            Key = "email.sendonsuccess",
            Title = Resources.Properties.Settings.Email_SendOnSuccess,
            Description = Resources.Properties.Settings.Email_FailuresAlways,
            Getter = () => _sendOnSuccess,
            Setter = value => Edit(() => _sendOnSuccess = value),
            EnabledWhen = IsFormEnabled,
        });
        // Also disabled while a test is running, so tests cannot overlap.
        group.Add(new SettingsAction
        {
            Key = "email.test",
            Title = Resources.Properties.Settings.Email_Test,
            ButtonText = Resources.Properties.Settings.Email_Test,
            Invoke = host => TestAsync(host),
            EnabledWhen = () => IsFormEnabled() && !_testing,
        });
        page.Add(group);
    }

    private bool IsFormEnabled() => _loaded && _enabled;

    /// <summary>
    /// Every text row writes back through Edit, so a change both updates its backing field and
    /// marks the form dirty.
    /// </summary>
    private SettingsTextBox TextRow(
        string key,
        string title,
        string? description,
        Func<string> get,
        Action<string> set) =>
        new()
        {
            Key = key,
            Title = title,
            Description = description,
            Getter = get,
            Setter = value => Edit(() => set(value)),
            EnabledWhen = IsFormEnabled,
            ControlMinWidth = 260,
        };

    private void Edit(Action change)
    {
        change();
        _dirty = true;
    }

    /// <summary>
    /// Each call builds a new client on a named pipe transport with a two-second connect timeout.
    /// </summary>
    private static DiskImageServiceClient CreateClient() => new(new NamedPipeTransport(connectTimeout: TimeSpan.FromSeconds(2)));

    private async Task LoadAsync()
    {
        try
        {
            var dto = await CreateClient().GetEmailNotificationSettingsAsync();
            _stored = dto;
            _enabled = _stored.Enabled;
            _host = _stored.SmtpHost ?? string.Empty;
            _port = _stored.SmtpPort.ToString();
            _startTls = _stored.UseStartTls;
            _username = _stored.Username ?? string.Empty;
            _from = _stored.FromAddress ?? string.Empty;
            _to = _stored.ToAddresses ?? string.Empty;
            _sendOnSuccess = _stored.SendOnSuccess;
            _hostRow.SetValueQuietly(_host);
            _portRow.SetValueQuietly(_port);
            _usernameRow.SetValueQuietly(_username);
            _fromRow.SetValueQuietly(_from);
            _toRow.SetValueQuietly(_to);
            _loaded = true;
        }
        catch (Exception exception)
        {
            Internals.Log?.Warning("Email notification settings unavailable: " + exception.Message);
            // On any failure _loaded stays false, so the form stays disabled and Commit skips
            // saving, while the note reports the service as unavailable.
            _unavailable = true;
        }

        // Runs after both outcomes so the rows, toggles and note reflect the new state.
        _model.Refresh();
    }

    private EmailNotificationSettingsDto BuildSettings()
    {
        // Text that fails to parse leaves 0, and a result of 0 or below falls back to 587. For
        // example "abc" and "-1" give 587, while " 465 " gives 465.
        _ = int.TryParse(_port.Trim(), out var port);

        // Text fields are trimmed. The templates and the operation and result name maps are read
        // from localized resources on every build.
        return new EmailNotificationSettingsDto
        {
            Enabled = _enabled,
            SmtpHost = _host.Trim(),
            SmtpPort = port > 0 ? port : 587,
            UseStartTls = _startTls,
            Username = _username.Trim(),
            Password = _password.Password.Length > 0 ? _password.Password : null,
            FromAddress = _from.Trim(),
            ToAddresses = _to.Trim(),
            SendOnSuccess = _sendOnSuccess,
            SubjectFailedTemplate = Resources.Properties.Settings.EmailTemplate_SubjectFailed,
            SubjectSuccessTemplate = Resources.Properties.Settings.EmailTemplate_SubjectSuccess,
            BodyTemplate = Resources.Properties.Settings.EmailTemplate_Body,
            OperationDisplayNames = new Dictionary<string, string>
            {
                ["Backup"] = Resources.Properties.Settings.EmailValue_Operation_Backup,
                ["Restore"] = Resources.Properties.Settings.EmailValue_Operation_Restore,
                ["Clone"] = Resources.Properties.Settings.EmailValue_Operation_Clone,
                ["Transfer"] = Resources.Properties.Settings.EmailValue_Operation_Transfer,
            },
            ResultDisplayNames = new Dictionary<string, string>
            {
                ["Completed"] = Resources.Properties.Settings.EmailValue_Result_Completed,
                ["CompletedWithWarnings"] = Resources.Properties.Settings.EmailValue_Result_CompletedWithWarnings,
                ["Failed"] = Resources.Properties.Settings.EmailValue_Result_Failed,
            },
        };
    }

    private async Task SaveAsync(EmailNotificationSettingsDto settings)
    {
        // Replaces _stored with what the service returns, so HasPassword and the other stored
        // values follow the save.
        var stored = await CreateClient().SetEmailNotificationSettingsAsync(settings);
        _stored = stored;
    }

    private void Commit()
    {
        // Nothing is sent before a successful load or when nothing was edited, including after a
        // test has already saved the form.
        if (!_loaded || !_dirty)
        {
            return;
        }

        var settings = BuildSettings();

        try
        {
            // Commit is synchronous, so the async call runs on the thread pool and is waited on
            // for at most SaveTimeout. A false result from Wait becomes a TimeoutException so it
            // takes the same error path.
            if (!Task.Run(() => CreateClient().SetEmailNotificationSettingsAsync(settings)).Wait(SaveTimeout))
            {
                throw new TimeoutException();
            }
        }
        catch (Exception exception)
        {
            Internals.Log?.Error("Saving email notification settings failed: " + exception.Message);
            // Wait wraps faults in an AggregateException, so the inner exception is checked first.
            // A service error shows its own message. Anything else, such as a timeout or a
            // connection failure, shows the service-unavailable text.
            var cause = (exception as AggregateException)?.InnerException as DiskImageServiceException
                ?? exception as DiskImageServiceException;
            MessageBoxEx.Show(
                cause is not null
                    ? string.Format(Resources.Properties.Settings.Email_SaveFailed, cause.Message)
                    : Resources.Properties.Settings.Email_ServiceUnavailable,
                Resources.Properties.Settings.Email_Label,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task TestAsync(ISettingsDialogHost host)
    {
        // The flag disables the test button, and Refresh shows that before the first await.
        _testing = true;
        host.Refresh();

        try
        {
            // The on-screen values are saved before the test email is requested.
            await SaveAsync(BuildSettings());

            /*
             * Jiz ulozeny zaznam neukladat jeste jednou v "Ulozit". Po provedenem testu je
             * formular vuci ulozenemu stavu zase cisty.
             */
            _password.Clear();
            _dirty = false;

            var result = await CreateClient().SendTestEmailAsync();
            if (result.Success)
            {
                MessageBoxEx.Show(
                    Resources.Properties.Settings.Email_Test_Success,
                    Resources.Properties.Settings.Email_Label,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBoxEx.Show(
                    string.Format(Resources.Properties.Settings.Email_Test_Failed, result.ErrorMessage),
                    Resources.Properties.Settings.Email_Label,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception exception)
        {
            // A failure in either the save or the send ends here and is shown through the same
            // test-failed text.
            MessageBoxEx.Show(
                string.Format(Resources.Properties.Settings.Email_Test_Failed, exception.Message),
                Resources.Properties.Settings.Email_Label,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Reset in finally so the test button becomes usable again whatever the outcome.
            _testing = false;
            host.Refresh();
        }
    }
}

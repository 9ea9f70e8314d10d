/*
 * Builds two settings dialogs on a shared SettingsModel and SettingsDialog: one for the
 * application and one for a single backup job's options. Each keeps two clones of the caller's
 * settings, a baseline and a working copy. Pages edit the working copy or private fields, and the
 * model's Committing event writes the field-held values out. Callers construct the dialog, call
 * ShowDialog, then read the change flags such as HaveSettingsChanged and RestartApp. The job
 * dialog can also promote its edits into the stored defaults through PromoteToDefaultsIfRequested.
 */
using System.Windows;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Support;
using MelsaRa.DiskImage.WinApp.UI.Settings;
using MelsaRa.DiskImage.WinApp.UI.Settings.Controls;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;

using AppSettings = MelsaRa.DiskImage.Shared.Configuration.SharedConfig;

namespace MelsaRa.DiskImage.WinApp.UI.Dialogs;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;
using Settings = MelsaRa.DiskImage.Resources.Properties.Settings;

public sealed class AppSettingsDialog
{
    // Page keys callers may pass as the initial page.
    public const string PageNotifications = "notifications";
    public const string PageRestoreFolderNames = "restore.foldernames";
    private const string PageAdvanced = "advanced";

    // Sidebar glyphs.
    private const string GlyphNotifications = "\uEA8F";
    private const string GlyphRestoreFolderNames = "\uE8B7";
    private const string GlyphAdvanced = "\uE90F";

    private readonly UserSettings _original;
    private readonly SettingsModel _model;

    private readonly GeneralSettingsPage _general;
    private readonly BackupOptionsPages _backupDefaults;
    // Set once the template control reports an edit; only then does its
    // validity gate the confirm button.
    private bool _restoreFoldersEdited;

    /// <summary>
    /// Created with the dialog; Init is called on it when the restore folder names page is built.
    /// </summary>
    private readonly RestoreFolderTemplateControl _restoreFolders = new();

    /// <summary>
    /// Assigned while the notifications page is built; the confirm predicate uses ?. so it also
    /// copes with null.
    /// </summary>
    private EmailNotificationsSection _email;

    /// <summary>
    /// Machine-wide and global switches live in these fields rather than in NewUserSettings. The
    /// *Original values are what Commit and the restart note compare against.
    /// </summary>
    private readonly bool _showAdvanced;
    private readonly bool _logOriginal;
    private readonly bool _engineLogOriginal;
    private readonly bool _screenOffOriginal;
    private bool _log;
    private bool _engineLog;
    private bool _screenOff;
    private bool _reloadBackupFiles;
    private bool _resetUserSettings;

    public AppSettingsDialog(UserSettings userSettings, string initialPage = null)
    {
        // _original is the baseline for HaveSettingsChanged and NewUserSettings is the copy the
        // pages edit, so no page binds to the caller's instance.
        _original = userSettings.Clone();
        NewUserSettings = userSettings.Clone();

        var global = AppSettings.GlobalSettings;
        // Fortress mode forces logging on and locks it, so seed the displayed
        // switch to its effective value.
        _logOriginal = _log = global.LogEnabled || AppSettings.IsFortressMode;
        // In fortress mode this shows true even when the stored flag is false, and Commit then
        // skips writing, so the stored value is kept.
        _engineLogOriginal = _engineLog = global.LogEngineEnabled || AppSettings.IsFortressMode;
        _reloadBackupFiles = global.ReloadBackupFiles;
        _resetUserSettings = global.ResetUserSettings;
        // Fortress mode shows this switch as off and hides it, and Commit never writes it there.
        _screenOffOriginal = _screenOff = !AppSettings.IsFortressMode && ScreenOffDuringOperationsSetting.IsEnabled();
        // Shift is read once here, so pressing or releasing it later changes neither the advanced
        // page's visibility nor what Commit writes.
        _showAdvanced = NativeMethods.IsShiftKeyPressed;

        // Before any template edit, an invalid template does not disable confirm. After the first
        // TemplateChanged, confirm stays disabled until the control is valid.
        _model = new SettingsModel
        {
            Title = Settings.Title,
            HelpID = 214,
            InitialPageKey = initialPage,
            Width = 940,
            Height = 700,
            MinWidth = 820,
            MinHeight = 640,
            ConfirmEnabledWhen = () => (!_restoreFoldersEdited || _restoreFolders.IsValid)
                                       && _email?.IsTesting != true /* can't save mid-probe */
        };

        _general = AddGeneralPage();

        AddNotificationsPage();

        AddLogPage();
        AddAdvancedPage();

        // Bound to the working copy's backup settings; its edits reach NewUserSettings when Commit
        // calls Apply.
        _backupDefaults = new BackupOptionsPages(NewUserSettings.BackupSettings)
        {
            Section = Settings.Title_BackupDefaults,
            ScopeNote = Settings.BackupDefaults_Banner
        };
        _backupDefaults.AddTo(_model);

        AddRestoreFolderNamesPage();

        // Commit runs only through this event, so the field-held switches are written only when
        // the model commits.
        _model.Committing += (_, _) => Commit();
    }

    public UserSettings NewUserSettings { get; }
    /// <summary>
    /// ResetDismissedMessages mirrors its reset into both copies, so a reset on its own does not
    /// make this true.
    /// </summary>
    public bool HaveSettingsChanged => !SettingsEx.IsIdentical(_original, NewUserSettings);

    public bool AppViewModeChanged => _general.ViewModeChanged;

    /// <summary>
    /// Only Commit sets this; it is meaningful after ShowDialog has returned.
    /// </summary>
    public bool RestartApp { get; private set; }

    public bool ShowDialog(Window owner) => SettingsDialog.Show(_model, owner);

    private GeneralSettingsPage AddGeneralPage()
    {
        var page = _model.AddGeneralPage(new GeneralSettingsAdapter(NewUserSettings),
            SharedGlobals.Localizations,
            new GeneralSettingsPageOptions
            {
                Header = Settings.Tab_Header_General,
                ViewModes = GeneralSettingsPage.AllViewModes,
                LanguageEnabledWhen = () => !AppSettings.IsFortressMode,
                LanguageHint = () => AppSettings.IsFortressMode ? Settings.Language_NotAvailableInRecovery : null
            });

        page.Page.Section = Settings.Section_Application;

        // Bound to _screenOff, not to the settings copy; the value is written by Commit through
        // ScreenOffDuringOperationsSetting.
        page.Page.AddGroup(new SettingsToggle
        {
            Key = "general.screenoff",
            Title = Settings.ScreenOffDuringOperations,
            Description = Settings.ScreenOffDuringOperations_Info,
            Getter = () => _screenOff, Setter = value => _screenOff = value,
            // Hidden in fortress mode, where the switch is forced off.
            VisibleWhen = () => !AppSettings.IsFortressMode
        });

        return page;
    }

    private void AddNotificationsPage()
    {
        var page = new SettingsPage(PageNotifications, Settings.Tab_Header_Notifications, GlyphNotifications)
        {
            Section = Settings.Section_Application
        };

        // Both toggles write straight into the working copy, so they show up in
        // HaveSettingsChanged without needing Commit.
        page.AddGroup(new SettingsToggle
            {
                Key = "notifications.jobresults",
                Title = Settings.NotifyJobResults,
                Description = Settings.NotifyJobResults_Info,
                Getter = () => NewUserSettings.NotifyOnJobResults,
                Setter = value => NewUserSettings.NotifyOnJobResults = value
            },
            new SettingsToggle
            {
                Key = "notifications.ratesystem",
                Title = Settings.RateSystemBackup,
                Description = Settings.RateSystemBackup_Info,
                Getter = () => NewUserSettings.RateSystemBackup,
                Setter = value => NewUserSettings.RateSystemBackup = value
            });

        // Its IsTesting state feeds the model's confirm predicate.
        _email = new EmailNotificationsSection(_model);
        _email.AddTo(page);

        // Runs at once when clicked and does not wait for confirm; see ResetDismissedMessages.
        page.AddGroup(new SettingsAction
        {
            Key = "notifications.resetdismissed",
            Title = Resources.Settings_ResetDismissed_Label,
            Description = Resources.Settings_ResetDismissed_Description,
            ButtonText = Resources.Settings_ResetDismissed_Action,
            Invoke = ResetDismissedMessages
        });

        _model.Pages.Add(page);
    }

    private void AddLogPage()
    {
        // The adapter reads and writes _log and _engineLog; both switches are disabled in fortress
        // mode, which matches Commit skipping them there.
        var page = _model.AddLogPage(new LogSettingsAdapter(this), new LogSettingsPageOptions
        {
            Header = Settings.Tab_Header_Log,
            LogTitle = Settings.EnableLogging,
            LogDescription = Settings.EnableLogging_Info,
            LogEnabledWhen = () => !AppSettings.IsFortressMode,
            DiagnosticTitle = Settings.EnableEngineLogging,
            DiagnosticDescription = Settings.EnableEngineLogging_Info,
            DiagnosticEnabledWhen = () => !AppSettings.IsFortressMode
        });
        page.Section = Settings.Section_Application;
        // Mirrors Commit, which sets RestartApp to true for exactly this case.
        page.Add(new SettingsNote(() => SettingsNoteState.Warn(Settings.SettingsRequireRestart))
        {
            VisibleWhen = () => _engineLog != _engineLogOriginal // prompt only once the switch changes
        });
    }

    private void AddAdvancedPage()
    {
        var page = new SettingsPage(PageAdvanced, Settings.Tab_Header_Advanced, GlyphAdvanced)
        {
            Section = Settings.Section_Application,
            // Shown only when Shift was held while the dialog was opened.
            VisibleWhen = () => _showAdvanced
        };
        // Shown unconditionally because either toggle on this page, when on at commit, requests a
        // restart.
        page.Add(new SettingsNote(() => SettingsNoteState.Warn(Settings.SettingsRequireRestart)));

        page.AddGroup(new SettingsToggle
            {
                Key = "advanced.reloadbackupfiles",
                Title = Settings.ReloadBackupFiles,
                Description = Settings.ReloadBackupFiles_Info,
                Getter = () => _reloadBackupFiles, Setter = value => _reloadBackupFiles = value
            },
            new SettingsToggle
            {
                Key = "advanced.resetusersettings",
                Title = Settings.ResetUserSettings,
                Description = Settings.ResetUserSettings_Info,
                Getter = () => _resetUserSettings, Setter = value => _resetUserSettings = value
            });

        _model.Pages.Add(page);
    }

    private void AddRestoreFolderNamesPage()
    {
        var page = new SettingsPage(PageRestoreFolderNames, Settings.Tab_Header_RestoreFolderNames, GlyphRestoreFolderNames)
        {
            // Listed under the restore defaults section.
            Section = Settings.Title_RestoreDefaults
        };

        page.Add(new SettingsNote(() => SettingsNoteState.Note(Settings.RestoreDefaults_Banner)));
        page.AddParagraph(Settings.Tab_Info_RestoreFolderTemplate);

        // Init is called before the handler is attached.
        _restoreFolders.Init();
        // Each edit copies both template values into the working copy at once, so
        // HaveSettingsChanged and any later commit see them.
        _restoreFolders.TemplateChanged += (_, _) =>
        {
            _restoreFoldersEdited = true;
            NewUserSettings.RestoreTemplatePath = _restoreFolders.TemplatePath;
            NewUserSettings.RestoreTemplateFolderName = _restoreFolders.TemplateFolderName;
            _model.Refresh(); // the List/Restore folder headings echo the name live
        };
        page.Add(new SettingsContentBlock(BackupOptionsPages.InCard(_restoreFolders)));

        _model.Pages.Add(page);
    }

    /// <summary>
    /// Order matters: backup defaults are applied into NewUserSettings first, then the machine and
    /// global switches are applied, and all global changes share one save at the end.
    /// </summary>
    private void Commit()
    {
        _backupDefaults.Apply();

        // |= keeps a restart that is already requested; a language change in fortress mode never
        // requests one.
        RestartApp |= _general.LanguageChanged && !AppSettings.IsFortressMode;

        // The switch is stored under HKLM as ProcessControlFlags.
        if (!AppSettings.IsFortressMode && _screenOff != _screenOffOriginal
            && !ScreenOffDuringOperationsSetting.SetEnabled(_screenOff))
        {
            // A failed write is only logged. The rest of Commit still runs and RestartApp is
            // unaffected. SetEnabled is not called at all in fortress mode or when the switch is
            // unchanged.
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                $@"Settings: could not write ProcessControlFlags under HKLM\{AppSettings.EngineLoggingRegKey}.");
        }

        var global = AppSettings.GlobalSettings;

        // Collects whether any global value was assigned, so global.Save runs at most once and not
        // at all when nothing changed.
        var globalChanged = false;
        // Fortress forces logging on and locks the toggle, so the shown
        // value is not a user choice and is not written.
        if (!AppSettings.IsFortressMode && _log != _logOriginal)
        {
            global.LogEnabled = _log;
            globalChanged = true;
        }

        // The engine trace level takes effect only after a restart.
        if (!AppSettings.IsFortressMode && _engineLog != _engineLogOriginal)
        {
            global.LogEngineEnabled = _engineLog;
            // Assigned rather than OR-ed, since either direction of this switch needs a restart.
            RestartApp = true;
            globalChanged = true;
        }

        // Whenever Shift was held at open, both flags are written and saved even if unchanged, and
        // either one left on requests a restart. Without Shift they are left alone.
        if (_showAdvanced)
        {
            global.ReloadBackupFiles = _reloadBackupFiles;
            global.ResetUserSettings = _resetUserSettings;
            RestartApp |= _reloadBackupFiles;
            RestartApp |= _resetUserSettings;
            GlobalSettings.SaveAdvancedSettings = true;
            globalChanged = true;
        }

        // One write for all changes.
        if (globalChanged)
        {
            global.Save(false);
        }
    }

    /// <summary>
    /// Works on the live AppSettings.UserSettings and saves at once when any message was cleared.
    /// When the live settings are null it returns without showing a message. It also resets both
    /// dialog copies so they stay equal to each other for HaveSettingsChanged.
    /// </summary>
    private void ResetDismissedMessages(ISettingsDialogHost host)
    {
        var settings = AppSettings.UserSettings; // the live file, not the dialog's working copy
        if (settings == null)
        {
            return;
        }

        var cleared = settings.ResetDismissedMessages();

        if (cleared > 0)
        {
            settings.Save(false);

            // Mirror into the dialog's copies.
            NewUserSettings.ResetDismissedMessages();
            _original.ResetDismissedMessages();
        }

        // The box appears whether or not anything was cleared; only the text differs.
        MessageBoxEx.Show(cleared > 0 ? Resources.Settings_ResetDismissed_Done : Resources.Settings_ResetDismissed_Nothing,
            Resources.Settings_ResetDismissed_Label, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Exposes the working copy's language and view mode to the general page.
    private sealed class GeneralSettingsAdapter : IGeneralSettings
    {
        /// <summary>
        /// Writes go straight into the working copy passed in, which is NewUserSettings.
        /// </summary>
        private readonly UserSettings _settings;
        public GeneralSettingsAdapter(UserSettings settings) => _settings = settings;

        public string Language
        {
            get => _settings.Language;
            set => _settings.Language = value;
        }

        public MelsaRa.Shared.Lib.Base.Settings.SettingsBase.AppViewModeEnum AppViewMode
        {
            get => _settings.AppViewMode;
            set => _settings.AppViewMode = value;
        }
    }

    // Binds the log page to the dialog's fields; nothing is written until Commit.
    private sealed class LogSettingsAdapter : ILogSettings
    {
        private readonly AppSettingsDialog _dialog;
        public LogSettingsAdapter(AppSettingsDialog dialog) => _dialog = dialog;

        public bool LogEnabled
        {
            get => _dialog._log;
            set => _dialog._log = value;
        }

        /// <summary>
        /// The diagnostic switch is always offered, with no location given.
        /// </summary>
        public bool HasDiagnosticLog => true;

        public bool DiagnosticLogEnabled
        {
            get => _dialog._engineLog;
            set => _dialog._engineLog = value;
        }

        public string DiagnosticLogLocation => null;
    }
}

/// <summary>
/// Edits one backup job's options on the same settings framework. It keeps a baseline and a working
/// clone, and a footer checkbox lets the user promote the edits into the defaults for new backups.
/// </summary>
public sealed class BackupOptionsDialog
{
    private readonly SettingsModel _model;
    private readonly BackupOptionsPages _pages;
    /// <summary>
    /// Lives in the model's footer; its style is resolved from the "NewCheckBoxStyle" resource in
    /// the constructor.
    /// </summary>
    private readonly System.Windows.Controls.CheckBox _saveAsDefault = new()
    {
        Content = Settings.SaveAsDefaultForNewBackups,
        VerticalAlignment = VerticalAlignment.Center
    };

    public class Parameter
    {
        public bool IsFileBackup { get; set; }
        public bool IsReadOnly { get; set; }
        public string BackupJobName { get; set; }
        public BackupSettings BackupSettings { get; set; } = new();

        // Page key from SettingsModel. Null opens the default page.
        public string SelectedPage { get; set; }
    }

    public BackupOptionsDialog(Parameter parameter)
    {
        // The change flags below compare NewBackupSettings, the copy the pages edit, against this
        // baseline.
        OriginalBackupSettings = parameter.BackupSettings.Clone();
        NewBackupSettings = parameter.BackupSettings.Clone();

        _saveAsDefault.SetResourceReference(FrameworkElement.StyleProperty, "NewCheckBoxStyle");
        _saveAsDefault.Visibility = parameter.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;

        // A null, empty or whitespace-only job name gives the unnamed title; otherwise the name is
        // formatted into Settings.Title_BackupJob.
        _model = new SettingsModel
        {
            Title = string.IsNullOrWhiteSpace(parameter.BackupJobName)
                ? Settings.Title_BackupJob_Unnamed
                : string.Format(Settings.Title_BackupJob, parameter.BackupJobName),
            HelpID = 226,
            InitialPageKey = parameter.SelectedPage,
            FooterContent = _saveAsDefault, // hidden when the options are read-only
            Width = 940,
            Height = 700,
            MinWidth = 820,
            MinHeight = 640
        };

        // Image and file backup are set as opposites, so exactly one of the two is true.
        _pages = new BackupOptionsPages(NewBackupSettings)
        {
            IsFileBackup = parameter.IsFileBackup,
            IsImageBackup = !parameter.IsFileBackup,
            IsReadOnly = parameter.IsReadOnly
        };
        _pages.AddTo(_model);

        // Page edits reach NewBackupSettings through Apply when the model commits.
        _model.Committing += (_, _) => _pages.Apply();
    }

    public BackupSettings OriginalBackupSettings { get; }
    public BackupSettings NewBackupSettings { get; }

    public bool HaveSettingsChanged => !SettingsEx.IsIdentical(OriginalBackupSettings, NewBackupSettings);

    /// <summary>
    /// The template check is true when either the path or the file name differs.
    /// </summary>
    public bool ImageFormatChanged => NewBackupSettings.ImageFormat != OriginalBackupSettings.ImageFormat;

    public bool TargetFoldersChanged => !SettingsEx.IsIdentical(NewBackupSettings.TargetFolders, OriginalBackupSettings.TargetFolders);

    public bool TemplateChanged => NewBackupSettings.TemplatePath != OriginalBackupSettings.TemplatePath
                                   || NewBackupSettings.TemplateFileName != OriginalBackupSettings.TemplateFileName;

    // False when the checkbox is hidden in the read-only view.
    public bool SaveAsDefaultForNewBackups => _saveAsDefault.Visibility == Visibility.Visible
                                               && _saveAsDefault.IsChecked == true;

    public bool ShowDialog(Window owner) => SettingsDialog.Show(_model, owner);

    // Only what the user actually changed in this dialog is promoted: a blanket
    // overwrite of every persisted default would also reset options nobody
    // touched in this session.
    public void PromoteToDefaultsIfRequested()
    {
        // This method does not check what ShowDialog returned; the checkbox state alone decides
        // whether to proceed.
        if (!SaveAsDefaultForNewBackups)
        {
            return;
        }

        // Differences between NewBackupSettings and the baseline go onto the live user settings'
        // backup defaults, and the live settings are then saved.
        NewBackupSettings.ApplyDifferencesTo(OriginalBackupSettings,
            AppSettings.UserSettings.BackupSettings);
        AppSettings.UserSettings.Save(false);
    }
}

/*
 * Builds the five backup-option tabs of the sidebar settings dialog from one BackupSettings object
 * and writes the user's choices back into it. A caller sets the init-only properties, calls AddTo
 * to build the pages, and later calls Apply on OK. Most controls are bound through getter and
 * setter lambdas that read and write the settings directly, so their edits land at once. The
 * excluded-files tab works on a copy that only Apply copies back. On the Format tab the controls
 * share state: the image format gates the technology and compression choices, and _lastCompression
 * remembers the compression type while compression is switched off.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.WinApp.UI.Controls;
using MelsaRa.DiskImage.WinApp.UI.Settings.Controls;
using MelsaRa.Shared.Lib.UI.Settings;

namespace MelsaRa.DiskImage.WinApp.UI.Settings;

/// <summary>
/// The tabs of the backup options — History, Format, Excluded files, File names
/// and After backup — expressed as <see cref="SettingsPage"/>s for the sidebar
/// settings dialog.
/// </summary>
internal sealed class BackupOptionsPages
{
    /// <summary>
    /// Page keys. The Format and After backup pages also use them as prefixes of their control
    /// keys, such as "backup.format.compression".
    /// </summary>
    public const string PageHistory = "backup.history";
    public const string PageFormat = "backup.format";
    public const string PageExcluded = "backup.excluded";
    public const string PageFileNames = "backup.filenames";
    public const string PageAfterBackup = "backup.after";

    // Symbol glyphs of the tabs.
    private const string GlyphHistory = "\uE81C"; // History
    private const string GlyphFormat = "\uE8F1"; // Settings
    private const string GlyphExcluded = "\uE71C"; // Filter
    private const string GlyphFileNames = "\uE8A5"; // Document
    private const string GlyphAfterBackup = "\uE73E"; // CheckMark

    /// <summary>
    /// Every getter, setter and condition lambda below reads this object when it is evaluated, not
    /// once when it is built, so each evaluation sees changes made by other controls.
    /// </summary>
    private readonly BackupSettings _settings;
    /// <summary>
    /// One working control is kept for the life of this object. BuildExcludedPage fills it and puts
    /// it on the page, and Apply reads it back, so both must run on the same instance.
    /// </summary>
    private readonly UI.Controls.ExcludedFilesAndFoldersControl _excluded = new();

    /// <summary>
    /// The compression <see cref="SettingsChoice"/> keeps the last one the user
    /// picked while compression is switched off, so re-enabling it restores that
    /// choice rather than falling back to <c>LZNT1Standard</c>.
    /// </summary>
    private DiskImageEAL.CompressionTypes _lastCompression;

    public BackupOptionsPages(BackupSettings settings)
    {
        _settings = settings;
        // When compression is off there is nothing to remember, so the memory starts at
        // LZNT1Standard. A stored type such as LZNT1Maximum is kept as is, so turning compression
        // on later brings it back.
        _lastCompression = settings.Compression == DiskImageEAL.CompressionTypes.NonCompression
            ? DiskImageEAL.CompressionTypes.LZNT1Standard
            : settings.Compression;
    }

    /// <summary>The section the pages sit in.</summary>
    public string? Section { get; init; }

    /// <summary>Output is a file backup rather than a volume image.</summary>
    public bool IsFileBackup { get; init; }

    /// <summary>Output is an image file, whatever its format.</summary>
    public bool IsImageBackup { get; init; }

    /// <summary>
    /// Shows the options read-only: the format choices and the excluded list are
    /// disabled, and a note says so.
    /// </summary>
    public bool IsReadOnly { get; init; }

    /// <summary>Where the shown options apply when that is narrower than the whole — a note at the head of the History tab.</summary>
    public string? ScopeNote { get; init; }

    /// <summary>Adds the five tabs to <paramref name="model"/>.</summary>
    public void AddTo(SettingsModel model)
    {
        // Pages are added in sidebar order. Building them has side effects: BuildFormatPage may
        // rewrite _settings.Compression and BuildExcludedPage loads the working list, so the init
        // properties must be set before this call.
        model.Pages.Add(BuildHistoryPage());
        model.Pages.Add(BuildFormatPage());
        model.Pages.Add(BuildExcludedPage());
        model.Pages.Add(BuildFileNamesPage());
        model.Pages.Add(BuildAfterBackupPage());
    }

    /// <summary>
    /// Applies the tabs when the user clicks OK. History and Format edit
    /// <see cref="BackupSettings"/> live, and Excluded files edits its working
    /// list, copied onto the settings only when it actually changed.
    /// </summary>
    public void Apply()
    {
        // HasChanged stops an unchanged working copy from overwriting the settings' list. Edits
        // made through the other tabs' setters are already in _settings and need no step here.
        if (_excluded.HasChanged)
        {
            _settings.ExcludedFileObjects.Copy(_excluded.FileFolderList);
        }
    }

    /// <summary>
    /// Section is read when each page is built, so it must be set before AddTo.
    /// </summary>
    private SettingsPage NewPage(string key, string header, string glyph, int helpID) => new(key, header, glyph)
    {
        Section = Section,
        HelpID = helpID,
    };

    private SettingsPage BuildHistoryPage()
    {
        var page = NewPage(PageHistory, Resources.Properties.Resources.HistoryTab_Header, GlyphHistory, 226);
        // The scope note goes first, above the description, and only when a non-empty note was
        // given.
        if (!string.IsNullOrEmpty(ScopeNote))
        {
            page.Add(new SettingsNote(() => SettingsNoteState.Note(ScopeNote)));
        }

        page.AddParagraph(Resources.Properties.Resources.HistoryTab_Description);

        // The editor is loaded from the settings before it is wrapped in a card and placed on the
        // page.
        var editor = new HistoryOptionsEditor();
        editor.Load(_settings);
        page.Add(new SettingsContentBlock(InCard(editor)));

        return page;
    }

    private SettingsPage BuildFormatPage()
    {
        var page = NewPage(PageFormat, Resources.Properties.Settings.Tab_Header_Format, GlyphFormat, 226);
        page.AddParagraph(Resources.Properties.Settings.Tab_Info_Format);
        AddReadOnlyNote(page);

        // Image format.
        var imageFormat = new SettingsChoice
        {
            Key = $"{PageFormat}.imageformat",
            Title = Resources.Properties.Settings.Tab_Title_ImageFormat,
            FallbackValue = DiskImageEAL.ImageFormat.OODiskImage,
            Getter = () => _settings.ImageFormat,
            Setter = value =>
            {
                // Values of another type are ignored, leaving the stored format as it was.
                if (value is not DiskImageEAL.ImageFormat format)
                {
                    return;
                }

                _settings.ImageFormat = format;
                // Forensic and DirectForensic are enabled only for OODiskImage, so a move to VHD
                // or VHDX resets the technology to UsedSectors. For example, Forensic followed by
                // a switch to VHDX leaves ImageType as UsedSectors, and switching back to
                // OODiskImage does not restore Forensic.
                if (format != DiskImageEAL.ImageFormat.OODiskImage)
                {
                    _settings.ImageType = DiskImageEAL.ImageTypes.UsedSectors;
                }
            },
            Describe = () => _settings.ImageFormat switch
            {
                DiskImageEAL.ImageFormat.VHDImage => Resources.Properties.Settings.ImageFormat_VHD_Info,
                DiskImageEAL.ImageFormat.VHDXImage => Resources.Properties.Settings.ImageFormat_VHDX_Info,
                _ => Resources.Properties.Settings.ImageFormat_DiskImage_Info,
            },
            EnabledWhen = () => !IsReadOnly,
            ControlMinWidth = 260,
        }
            .Add(DiskImageEAL.ImageFormat.OODiskImage, Resources.Properties.Settings.ImageFormat_DiskImage)
            .Add(DiskImageEAL.ImageFormat.VHDImage, Resources.Properties.Settings.ImageFormat_VHD)
            .Add(DiskImageEAL.ImageFormat.VHDXImage, Resources.Properties.Settings.ImageFormat_VHDX);

        // Technology: used sectors or forensic.
        var imageType = new SettingsChoice
        {
            Key = $"{PageFormat}.technology",
            Title = Resources.Properties.Settings.Tab_Title_ImageType,
            FallbackValue = DiskImageEAL.ImageTypes.UsedSectors,
            Getter = () => _settings.ImageType,
            Setter = value =>
            {
                // As with the image format, values of another type are ignored.
                if (value is DiskImageEAL.ImageTypes type)
                {
                    _settings.ImageType = type;
                }
            },
            Describe = () => _settings.ImageType switch
            {
                DiskImageEAL.ImageTypes.Forensic => Resources.Properties.Settings.ImageType_Forensic_Info,
                DiskImageEAL.ImageTypes.DirectForensic => Resources.Properties.Settings.ImageType_DirectForensic_Info,
                _ => Resources.Properties.Settings.ImageType_UsedSectors_Info,
            },
            Explain = () => IsRalleTor && !SharedConfig.IsFortressMode
                ? Resources.Properties.Settings.DirectForensic_Hint
                : null,
            EnabledWhen = () => !IsReadOnly,
            ControlMinWidth = 260,
        };
        // UsedSectors is always selectable. Forensic needs the OODiskImage format, and
        // DirectForensic also needs fortress mode. The Explain text above is given exactly in the
        // case where Forensic is open but DirectForensic is not.
        imageType.Options.Add(new SettingsChoiceOption(DiskImageEAL.ImageTypes.UsedSectors, Resources.Properties.Settings.ImageType_UsedSectors));
        imageType.Options.Add(new SettingsChoiceOption(DiskImageEAL.ImageTypes.Forensic, Resources.Properties.Settings.ImageType_Forensic) { EnabledWhen = () => IsRalleTor });
        imageType.Options.Add(new SettingsChoiceOption(DiskImageEAL.ImageTypes.DirectForensic, Resources.Properties.Settings.ImageType_DirectForensic) { EnabledWhen = () => IsRalleTor && SharedConfig.IsFortressMode });

        // The format and technology pair is hidden for file backups. Both VHD notes show only for
        // backups that are not file backups and whose format is not OODiskImage.
        page.Add(new SettingsGroup(imageFormat, imageType) { VisibleWhen = () => !IsFileBackup });
        page.Add(new SettingsNote(() => SettingsNoteState.Note(Resources.Properties.Settings.VHDLimitations_Hint))
        {
            VisibleWhen = () => !IsFileBackup && !IsRalleTor,
        });
        page.Add(new SettingsNote(() => SettingsNoteState.Note(Resources.Properties.Settings.VHDExclusions_Hint))
        {
            VisibleWhen = () => !IsFileBackup && !IsRalleTor,
        });

        // Image backups offer no ZIP deflate compression; a ZIP choice falls back
        // to LZNT1Standard.
        if (IsImageBackup)
        {
            // This coercion changes the stored settings as soon as the page is built, before the
            // user touches anything. It fixes both the live value and the remembered one, since
            // turning compression on would otherwise restore ZIP.
            if (_settings.Compression == DiskImageEAL.CompressionTypes.ZIPDeflateCompression)
            {
                _settings.Compression = DiskImageEAL.CompressionTypes.LZNT1Standard;
            }

            if (_lastCompression == DiskImageEAL.CompressionTypes.ZIPDeflateCompression)
            {
                _lastCompression = DiskImageEAL.CompressionTypes.LZNT1Standard;
            }
        }

        // Turning this on restores the remembered type, and turning it off stores NONE. It is
        // enabled only for the native format and when the options are not read-only.
        var compressionOn = new SettingsToggle
        {
            Key = $"{PageFormat}.compression",
            Title = Resources.Properties.Settings.CompressionType_Enabled,
            Description = Resources.Properties.Settings.CompressionType_Enabled_Info,
            Getter = () => _settings.Compression != DiskImageEAL.CompressionTypes.NonCompression,
            Setter = on => _settings.Compression = on ? _lastCompression : DiskImageEAL.CompressionTypes.NonCompression,
            EnabledWhen = () => !IsReadOnly && IsRalleTor,
        };

        // While compression is off, the choice keeps showing the remembered type instead of
        // NonCompression, which is not among its options.
        var compressionType = new SettingsChoice
        {
            Key = $"{PageFormat}.compressiontype",
            Title = Resources.Properties.Settings.CompressionType,
            FallbackValue = DiskImageEAL.CompressionTypes.LZNT1Standard,
            Getter = () => _settings.Compression == DiskImageEAL.CompressionTypes.NonCompression ? _lastCompression : _settings.Compression,
            Setter = value =>
            {
                if (value is not DiskImageEAL.CompressionTypes compression)
                {
                    return;
                }

                // The pick is always remembered but is written to the settings only when
                // compression is on. For example, with compression off, choosing BZIP2BlockSize9K
                // leaves Compression at NonCompression; turning the toggle on then sets
                // BZIP2BlockSize9K.
                _lastCompression = compression;
                if (_settings.Compression != DiskImageEAL.CompressionTypes.NonCompression)
                {
                    _settings.Compression = compression;
                }
            },
            Describe = () => DescribeCompression(_settings.Compression == DiskImageEAL.CompressionTypes.NonCompression ? _lastCompression : _settings.Compression),
            EnabledWhen = () => !IsReadOnly && IsRalleTor && _settings.Compression != DiskImageEAL.CompressionTypes.NonCompression,
            ControlMinWidth = 260,
        }
            .Add(DiskImageEAL.CompressionTypes.LZNT1Standard, Resources.Properties.Settings.CompressionType_LZNT1Standard)
            .Add(DiskImageEAL.CompressionTypes.LZNT1Maximum, Resources.Properties.Settings.CompressionType_LZNT1Maximum);

        // ZIP is inserted between the LZNT1 and BZIP2 entries, so the option list differs between
        // image backups and other backups. Leaving it out for image backups matches the coercion
        // above.
        if (!IsImageBackup)
        {
            compressionType.Add(DiskImageEAL.CompressionTypes.ZIPDeflateCompression, Resources.Properties.Settings.CompressionType_ZIPDeflateCompression);
        }

        compressionType
            .Add(DiskImageEAL.CompressionTypes.BZIP2BlockSize1K, Resources.Properties.Settings.CompressionType_BZIP2BlockSize1K)
            .Add(DiskImageEAL.CompressionTypes.BZIP2BlockSize4K, Resources.Properties.Settings.CompressionType_BZIP2BlockSize4K)
            .Add(DiskImageEAL.CompressionTypes.BZIP2BlockSize9K, Resources.Properties.Settings.CompressionType_BZIP2BlockSize9K);

        // Both compression controls are enabled only for OODiskImage, but unlike the format group
        // they are not hidden for file backups.
        page.Add(new SettingsGroup(compressionOn, compressionType) { Header = Resources.Properties.Settings.Tab_Title_CompressionType });
        return page;
    }

    private SettingsPage BuildExcludedPage()
    {
        var page = NewPage(PageExcluded, Resources.Properties.Settings.Tab_Header_Contents, GlyphExcluded, 230);
        page.AddParagraph(Resources.Properties.Settings.Tab_Info_ExcludedFilesAndFolders);
        AddReadOnlyNote(page);
        page.Add(new SettingsNote(() => SettingsNoteState.Note(Resources.Properties.Settings.VHDExclusions_Hint))
        {
            VisibleWhen = () => !IsFileBackup && !IsRalleTor,
        });

        // The working list is loaded from the settings each time the page is built, and Update
        // runs only after the copy.
        _excluded.FileFolderList.Copy(_settings.ExcludedFileObjects);
        _excluded.Update();
        // Read-only mode disables the whole control rather than individual entries, and Apply
        // still copies the list if HasChanged reports a change.
        _excluded.IsEnabled = !IsReadOnly;
        page.Add(new SettingsContentBlock(_excluded, fills: true));

        return page;
    }

    private SettingsPage BuildFileNamesPage()
    {
        var page = NewPage(PageFileNames, Resources.Properties.Settings.Tab_Header_FileNames, GlyphFileNames, 230);
        page.AddParagraph(Resources.Properties.Settings.Tab_Info_FileNameTemplate);

        var templates = new FileNameTemplateControl();
        // Init gets the settings before the two template values are assigned. The handler is
        // attached last, so those assignments here cannot write back through it.
        templates.Init(_settings);
        templates.TemplatePath = _settings.TemplatePath;
        templates.TemplateFileName = _settings.TemplateFileName;
        templates.TemplateChanged += (_, _) =>
        {
            // Both values are copied on every change, so the settings always hold the pair as last
            // shown by the control.
            _settings.TemplatePath = templates.TemplatePath;
            _settings.TemplateFileName = templates.TemplateFileName;
        };

        page.Add(new SettingsContentBlock(InCard(templates)));
        return page;
    }

    private SettingsPage BuildAfterBackupPage()
    {
        var page = NewPage(PageAfterBackup, Resources.Properties.Settings.Tab_Header_AfterBackup, GlyphAfterBackup, 226);

        // These toggles write straight to the settings and are not disabled in read-only mode,
        // unlike the Format and Excluded controls.
        page.Add(new SettingsGroup(
            new SettingsToggle
            {
                Key = $"{PageAfterBackup}.validate",
                Title = Resources.Properties.Settings.EnableValidation,
                Description = Resources.Properties.Settings.EnableValidation_Info,
                Getter = () => _settings.ValidateBackups,
                Setter = value => _settings.ValidateBackups = value,
            })
        { Header = Resources.Properties.Settings.Tab_Title_Validation });

        page.Add(new SettingsGroup(
            new SettingsToggle
            {
                Key = $"{PageAfterBackup}.report",
                Title = Resources.Properties.Settings.ReportEnabled,
                Description = Resources.Properties.Settings.ReportEnabled_Info,
                Getter = () => _settings.ReportEnabled,
                Setter = value => _settings.ReportEnabled = value,
            })
        { Header = Resources.Properties.Settings.Tab_Title_Report });

        return page;
    }

    /// <summary>
    /// Wraps a tab's content in the settings dialog's card, so it does not sit on
    /// the page background.
    /// </summary>
    internal static Border InCard(FrameworkElement content)
    {
        var border = new Border
        {
            Child = content,
        };
        // SetResourceReference looks up the keys as dynamic resources. The card takes its style
        // and padding from whatever resource dictionary is in scope where the border is placed,
        // and it follows later changes to those resources.
        border.SetResourceReference(FrameworkElement.StyleProperty, "SettingsDlgCardStyle");
        border.SetResourceReference(Border.PaddingProperty, "SettingsDlgRowPadding");
        return border;
    }

    /// <summary>
    /// This is read on each call, so it follows format changes made through the image format
    /// choice. Many Enabled, Visible and Explain lambdas above depend on it.
    /// </summary>
    private bool IsRalleTor => _settings.ImageFormat == DiskImageEAL.ImageFormat.OODiskImage;

    private void AddReadOnlyNote(SettingsPage page)
    {
        // Only the Format and Excluded pages use this; they are the tabs whose controls read-only
        // mode disables.
        if (IsReadOnly)
        {
            page.Add(new SettingsNote(() => SettingsNoteState.Note(Resources.Properties.Settings.ReadOnlyMode)));
        }
    }

    private static string DescribeCompression(DiskImageEAL.CompressionTypes compression)
    {
        // The default arm covers LZNT1Standard and any other value. Callers pass the remembered
        // type while compression is off, so NonCompression is not passed in from this class.
        return compression switch
        {
            DiskImageEAL.CompressionTypes.LZNT1Maximum => Resources.Properties.Settings.CompressionType_LZNT1Maximum_Info,
            DiskImageEAL.CompressionTypes.ZIPDeflateCompression => Resources.Properties.Settings.CompressionType_ZIPDeflateCompression_Info,
            DiskImageEAL.CompressionTypes.BZIP2BlockSize1K => Resources.Properties.Settings.CompressionType_BZIP2BlockSize1K_Info,
            DiskImageEAL.CompressionTypes.BZIP2BlockSize4K => Resources.Properties.Settings.CompressionType_BZIP2BlockSize4K_Info,
            DiskImageEAL.CompressionTypes.BZIP2BlockSize9K => Resources.Properties.Settings.CompressionType_BZIP2BlockSize9K_Info,
            _ => Resources.Properties.Settings.CompressionType_LZNT1Standard_Info,
        };
    }
}

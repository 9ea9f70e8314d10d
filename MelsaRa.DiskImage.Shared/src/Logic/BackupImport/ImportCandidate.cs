/*
 * Represents one file offered for import as a bindable object. It holds the path, origin and
 * selection, plus a file size and write time read once from disk at construction. Backup metadata
 * and a processing state are assigned later, and their setters raise change notifications for
 * every property derived from them so bound views refresh. Display values prefer the backup
 * metadata and fall back to the file-system values. Key gives a trimmed, case-insensitive identity
 * for matching candidates by path.
 */
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.IO;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Resources.Properties;


namespace MelsaRa.DiskImage.Shared.Logic.BackupImport;

public class ImportCandidate : ObservableObject
{
    public ImportCandidate(string filename, ImportCandidateOrigin origin, bool isAlreadyImported = false)
    {
        Filename = filename;
        Origin = origin;
        IsAlreadyImported = isAlreadyImported;
        // Files already imported start unselected; every other file starts selected.
        _IsSelected = !isAlreadyImported;

        // If reading the file info throws, FileSize stays 0 and FileTime stays null. A missing
        // file gives the same result without an exception.
        try
        {
            var fi = new FileInfo(filename);
            if (fi.Exists)
            {
                FileSize = (ulong)fi.Length;
                FileTime = fi.LastWriteTime;
            }
        }
        catch { /* file gone? ok */ }
    }

    public string Filename { get; }
    public string DisplayName => Path.GetFileName(Filename);
    public string FolderName => Path.GetDirectoryName(Filename) ?? string.Empty;
    public ImportCandidateOrigin Origin { get; }
    public bool IsAlreadyImported { get; }

    private bool _IsSelected;
    public bool IsSelected
    {
        get => _IsSelected;
        // Assignments are ignored for already-imported candidates, so they always remain
        // unselected.
        set { if (IsAlreadyImported) return; SetProperty(ref _IsSelected, value); }
    }

    public bool CanBeSelected => !IsAlreadyImported;

    private BackupFile? _BackupFile;
    public BackupFile? BackupFile
    {
        get => _BackupFile;
        set
        {
            // The derived properties below read _BackupFile directly, so each needs its own
            // notification. A new derived property must be added to this list.
            SetProperty(ref _BackupFile, value);
            // RaisePropertyChanged each derived display value too
            RaisePropertyChanged(nameof(BackupTime));
            RaisePropertyChanged(nameof(Size));
            RaisePropertyChanged(nameof(IsEncrypted));
            RaisePropertyChanged(nameof(IsIncremental));
            RaisePropertyChanged(nameof(HasMetadata));
            RaisePropertyChanged(nameof(DisplayTime));
            RaisePropertyChanged(nameof(DisplaySize));
            RaisePropertyChanged(nameof(DisplayTimeText));
            RaisePropertyChanged(nameof(DisplaySizeText));
            RaisePropertyChanged(nameof(StrategyText));
        }
    }

    private ImportCandidateState _State;
    public ImportCandidateState State
    {
        get => _State;
        set
        {
            // As with BackupFile, each property derived from State is notified explicitly here.
            SetProperty(ref _State, value);
            RaisePropertyChanged(nameof(StateText));
            RaisePropertyChanged(nameof(IsFailed));
            RaisePropertyChanged(nameof(IsDone));
            RaisePropertyChanged(nameof(IsReading));
            RaisePropertyChanged(nameof(IsWaiting));
        }
    }

    private string? _ProblemText;
    public string? ProblemText
    {
        get => _ProblemText;
        set => SetProperty(ref _ProblemText, value);
    }

    private string? _StatusText;
    public string? StatusText
    {
        get => _StatusText;
        set => SetProperty(ref _StatusText, value);
    }

    public bool HasMetadata => _BackupFile != null;
    public DateTime? BackupTime => _BackupFile?.BackupTime;
    public ulong Size => _BackupFile?.Size ?? 0;
    public bool IsEncrypted => _BackupFile?.IsEncrypted ?? false;
    public bool IsIncremental => _BackupFile?.IsIncremental ?? false;

    public ulong FileSize { get; }
    public DateTime? FileTime { get; }

    /// <summary>
    /// With no BackupFile, DisplayTime is the file's last write time and DisplaySize is FileSize.
    /// With metadata, both come from the backup.
    /// </summary>
    public DateTime? DisplayTime => BackupTime ?? FileTime;
    public ulong DisplaySize => _BackupFile?.Size ?? FileSize;

    /// <summary>
    /// Formats with the current culture's short date and time pattern, or shows a dash when no time
    /// is known.
    /// </summary>
    public string DisplayTimeText => DisplayTime?.ToString("g") ?? "—";
    /// <summary>
    /// A null result from the converter becomes an empty string.
    /// </summary>
    public string DisplaySizeText => Converter.ConvertBytes(DisplaySize, 1, false) ?? string.Empty;

    public string TypeText
    {
        get
        {
            var ext = Path.GetExtension(Filename);
            // Extensions are compared case-insensitively. .obk maps to a file backup, the four
            // virtual-disk extensions map to a virtual disk, and anything else, including no
            // extension, maps to an image.
            if (string.Equals(ext, ".obk", StringComparison.OrdinalIgnoreCase))
                return Tools.ImportWizard_Type_FileBackup;
            if (string.Equals(ext, ".vhd", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".vhdx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".avhd", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".avhdx", StringComparison.OrdinalIgnoreCase))
                return Tools.ImportWizard_Type_VirtualDisk;
            return Tools.ImportWizard_Type_Image;
        }
    }

    public bool IsPulledInAsParent => Origin == ImportCandidateOrigin.PulledInAsParent;
    public bool IsFailed => State == ImportCandidateState.Failed;
    public bool IsDone => State == ImportCandidateState.Imported;
    public bool IsReading => State == ImportCandidateState.Reading;
    public bool IsWaiting => State == ImportCandidateState.Pending;

    /// <summary>
    /// Pending and any state not listed here show the waiting text.
    /// </summary>
    public string StateText => State switch
    {
        ImportCandidateState.Reading => Tools.ImportWizard_State_Reading,
        ImportCandidateState.Imported => Tools.ImportWizard_State_Imported,
        ImportCandidateState.Failed => Tools.ImportWizard_State_Failed,
        _ => Tools.ImportWizard_State_Waiting,
    };

    /// <summary>
    /// Without metadata the strategy text is empty.
    /// </summary>
    public string StrategyText => _BackupFile != null
        ? BackupSetViewModel.GetBackupStrategyShortDisplayText(_BackupFile.IsIncremental)
        : string.Empty;

    /// <summary>
    /// For example, " C:\Backups\a.img " becomes "C:\BACKUPS\A.IMG". Key uses the same function, so
    /// keys built with KeyOf match candidates. A null filename throws.
    /// </summary>
    public static string KeyOf(string filename) => filename.Trim().ToUpperInvariant();
    public string Key => KeyOf(Filename);
}

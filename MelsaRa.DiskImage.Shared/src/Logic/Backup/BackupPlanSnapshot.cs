using System;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.Shared.Lib.Base.Settings;
using System.Security;
using MelsaRa.DiskImage.Contracts.DTOs;


namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Snapshot/restore for the live backup plan, used to undo edits on Cancel.
/// Captures schedule, settings, password, run-immediately flag, the selected sources and the
/// second-copy options; <see cref="RestoreTo"/> writes them back into the plan.
///
/// The selected drive/partition and file/folder collections are held by reference and
/// assigned back as the same instances.
/// </summary>
public sealed class BackupPlanSnapshot
{
    // Schedule is cloned, never the shared reference.
    private readonly Schedule? _schedule;
    /// <summary>
    /// The password is kept by reference rather than copied, so disposing or changing that
    /// SecureString later also changes what restore writes back.
    /// </summary>
    private readonly BackupSettings _settings;
    private readonly SecureString? _password;
    private readonly bool _runImmediately;
    private readonly SelectedPartitionCollection _drives;
    private readonly SelectedFileObjectCollection _fileObjects;
    private readonly DateTime? _sourcesChangedUtc;
    private readonly bool _secondCopyEnabled;
    private readonly string? _secondCopyFolder;
    private readonly bool _secondCopyVerify;
    private readonly RemoteDestinationDto? _secondCopyRemote;
    private readonly string? _secondCopyRemoteName;

    private BackupPlanSnapshot(BackupSet set)
    {
        // Cloned so that edits to the live schedule cannot reach into the snapshot.
        _schedule = set.Schedule?.Clone<Schedule>();
        _settings = set.BackupSettings.Clone<BackupSettings>(); // the settings bundle moves as one unit
        _password = set.SecurePassword;
        _runImmediately = set.RunImmediately;
        // Held by reference, so edits made inside these same collection instances are not undone
        // by RestoreTo. Only a reassigned collection is reverted.
        _drives = set.SelectedDrivesAndPartitions;
        _fileObjects = set.SelectedFoldersAndFiles;
        _sourcesChangedUtc = set.SourcesChangedUtc;
        _secondCopyEnabled = set.SecondCopy.Enabled;
        _secondCopyFolder = set.SecondCopy.TargetFolder;
        _secondCopyVerify = set.SecondCopy.Verify;
        // Cloned so that later edits to the live remote destination do not alter the captured one.
        _secondCopyRemote = set.SecondCopy.Remote?.Clone();
        _secondCopyRemoteName = set.SecondCopy.RemoteName;
    }

    /// <summary>
    /// Capture the plan's current state.
    /// </summary>
    public static BackupPlanSnapshot Capture(BackupSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        return new BackupPlanSnapshot(set);
    }

    /// <summary>
    /// Restore the captured state into the plan (Cancel). Schedule and settings are fresh
    /// clones so the capture survives repeated undo cycles.
    /// </summary>
    public void RestoreTo(BackupSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Clones again on every restore, so the plan never shares objects with the snapshot and
        // the snapshot can be restored any number of times.
        set.Schedule = _schedule?.Clone<Schedule>();
        set.BackupSettings = _settings.Clone<BackupSettings>();
        set.SecurePassword = _password;
        set.RunImmediately = _runImmediately;
        set.SelectedDrivesAndPartitions = _drives;  // same instance
        set.SelectedFoldersAndFiles = _fileObjects; // same instance

        set.SourcesChangedUtc = _sourcesChangedUtc;
        set.SecondCopy.Enabled = _secondCopyEnabled;
        set.SecondCopy.TargetFolder = _secondCopyFolder;
        set.SecondCopy.Verify = _secondCopyVerify;
        // Cloned for the same reason, so a restored remote can be edited without changing the
        // snapshot.
        set.SecondCopy.Remote = _secondCopyRemote?.Clone();
        set.SecondCopy.RemoteName = _secondCopyRemoteName;
    }
}

using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Windows;

namespace MelsaRa.DiskImage.TrayApp.Logic;

/// <summary>
/// Polls the system drives while the tray app runs and triggers the hotplug backup when a hotplug
/// capable backup set's drive appears.
/// </summary>
internal sealed class DriveWatcher : IDisposable
{
  /// <summary>
  /// Both the first poll delay and the repeat period; a change here also shifts how soon after
  /// start a drive can trigger a backup.
  /// </summary>
  private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

  private Timer? _timer;

  private int _scanning;

  private DateTime? _startTimeForWatcher;

  private List<DriveIdentifier> _previousDrivesReady = new();

  private readonly Dictionary<string, DriveIdentifier> _driveIdentifierCache = new();

  /// <summary>
  /// Starts polling. Call once the UI dispatcher is running.
  /// </summary>
  public void Init()
  {
    _startTimeForWatcher = DateTime.Now;
    // The first tick fires one interval after start, so the first poll only records the baseline
    // drive list.
    _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
  }

  public void Dispose()
  {
    _timer?.Dispose();
    _timer = null;
  }

  //---------------------------------------------------------------------

  private static bool IsHotplugEnabled
  {
    get
    {
      BackupSetCollection? backupSets = SharedConfig.GlobalSettings.BackupSets;
      return backupSets is not null && backupSets.ToList().Any(p => p.IsHotplug);
    }
  }

  /// <summary>
  /// True once more than five seconds have passed since the watcher was started.
  /// </summary>
  private bool IsLatencyDurationExceeded
  {
    get
    {
      if (_startTimeForWatcher == null)
        return false;

      return (DateTime.Now - (DateTime)_startTimeForWatcher).TotalSeconds > 5;
    }
  }

  private void Poll()
  {
    // Timer callbacks can overlap when a scan takes longer than the interval; the flag lets only
    // one scan run and drops the overlapping tick rather than queuing it.
    if (Interlocked.Exchange(ref _scanning, 1) == 1)
      return;

    try
    {
      UpdateDrives();
    }
    catch (Exception ex)
    {
      Internals.Log?.Debug($"DriveWatcher: scan failed: {ex.Message}");
    }
    finally
    {
      // Reset in finally so a failed scan does not block every later poll.
      Interlocked.Exchange(ref _scanning, 0);
    }
  }

  /// <summary>
  /// Enumerates the ready drives and compares them with the previous poll. When a drive is added
  /// and a backup set shall run a hotplug backup on it, that backup is triggered.
  /// </summary>
  private void UpdateDrives()
  {
    if (!IsHotplugEnabled)
      return;

    List<DriveIdentifier> drivesReady = GetDrivesReady();

    // An empty previous list means no baseline yet, so drives present at start are never treated
    // as plugged in. The five-second check and the session check also suppress triggers right
    // after start and while the session is not active.
    if (_previousDrivesReady.Count > 0 && IsLatencyDurationExceeded && SessionConnection.IsActive)
    {
      foreach (DriveIdentifier drive in GetDrivesAdded(_previousDrivesReady, drivesReady))
      {
        // The cache entry is removed when its key is absent from the set of drive letters, so a
        // drive letter is needed to match later polls.
        if (drive.DriveLetter is null)
          continue;

        // just take the first backup set that shall be run on this drive
        BackupSet? backupSet =
            SharedConfig.GlobalSettings.BackupSets?.ToList().Find(b => b.ShallHotplugRun(drive));

        // RunHotplug touches the UI, so it is marshalled to the dispatcher instead of running on
        // the timer thread.
        if (backupSet is not null)
          Application.Current?.Dispatcher.BeginInvoke(() => MainWindow._mainWindow?.RunHotplug(backupSet));
      }
    }

    // Updated even when nothing was triggered, so a drive already seen is never reported as added
    // a second time.
    _previousDrivesReady = drivesReady;
  }

  private List<DriveIdentifier> GetDrivesReady()
  {
    List<DriveIdentifier> drivesReady = new();

    foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
    {
      // skip network shares up front: touching a disconnected share can hang for tens of seconds
      if (driveInfo.DriveType == DriveType.Network)
        continue;

      bool isReady;
      try
      {
        // IsReady can throw for some devices; a throwing drive counts as not ready and is tried
        // again on the next poll.
        isReady = driveInfo.IsReady;
      }
      catch
      {
        isReady = false;
      }

      if (!isReady)
        continue;

      // reuse the identifier of a drive as long as it stays present
      string key = driveInfo.Name.TrimEnd('\\', '/');
      if (!_driveIdentifierCache.TryGetValue(key, out DriveIdentifier? driveIdentifier))
      {
        driveIdentifier = DriveIdentifier.FromDriveLetter(driveInfo.Name);
        if (driveIdentifier is not null)
          _driveIdentifierCache[key] = driveIdentifier;
      }

      if (driveIdentifier is not null)
        drivesReady.Add(driveIdentifier);
    }

    // forget the cache entries of drives that are not present anymore
    HashSet<string> currentDriveLetters =
        drivesReady.Where(d => d is not null).Select(d => d.DriveLetter)!.ToHashSet();

    // ToList copies the keys first because the dictionary cannot be changed while it is being
    // enumerated.
    foreach (string key in _driveIdentifierCache.Keys.Where(k => !currentDriveLetters.Contains(k)).ToList())
      _driveIdentifierCache.Remove(key);

    return drivesReady;
  }

  private static List<DriveIdentifier> GetDrivesAdded(List<DriveIdentifier> previousDrives, List<DriveIdentifier> newDrives)
  {
    // A drive counts as added only if no previous drive has the same letter, compared
    // case-insensitively; for example, with E: before and E:, F: now, only F: is returned.
    return newDrives.Where(d =>
        !previousDrives.Any(p => string.Equals(p.DriveLetter, d.DriveLetter, StringComparison.OrdinalIgnoreCase)))
        .ToList();
  }
}

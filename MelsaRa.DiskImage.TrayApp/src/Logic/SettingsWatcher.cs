/*
 * Watches either a single settings file or a folder tree of .cfg files and calls a reload callback
 * on the WPF dispatcher when they change. A background thread retries once a second until the
 * folder exists and a FileSystemWatcher can be created. File events go through a debouncer, and
 * the debouncer's action posts the callback at Background priority.
 */
using MelsaRa.DiskImage.Shared.Logic.Support;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskImage.TrayApp.Logic;

internal sealed class SettingsWatcher : IDisposable
{
  public static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(500);

  private FileSystemWatcher? _fileSystemWatcher;

  private readonly Action _reloadSettingsCallback;

  private readonly Debouncer _debouncer;

  private readonly Thread _checkPathThread;

  private readonly string? _pathObject;

  public SettingsWatcher(Action reloadSettingsCallback, string path, bool isFolder)
  {
    _reloadSettingsCallback = reloadSettingsCallback;
    // For a single file, the watcher is placed on its directory and filters by the file name. If
    // GetDirectoryName returns null, as it does for a root path, the setup thread never creates a
    // watcher.
    _pathObject = isFolder ? path : Path.GetDirectoryName(path);
    _debouncer = new Debouncer(DebounceDelay, RaiseReload);

    _checkPathThread = new Thread(() =>
    {
      while (true)
      {
        if (_pathObject is not null && Directory.Exists(_pathObject))
        {
          try
          {
            _fileSystemWatcher = new FileSystemWatcher
            {
              Path = _pathObject,
              IncludeSubdirectories = isFolder,
              NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
              Filter = isFolder ? "*.cfg" : Path.GetFileName(path),
              EnableRaisingEvents = true
            };

            _fileSystemWatcher.Changed += FileWatcher_OnChanged;
            _fileSystemWatcher.Created += FileWatcher_OnChanged;
            _fileSystemWatcher.Deleted += FileWatcher_OnChanged;
            _fileSystemWatcher.Renamed += FileWatcher_OnChanged;
          }
          catch
          {
            Thread.Sleep(1000);
            continue;
          }
        }
        else
        {
          Thread.Sleep(1000);
          continue;
        }

        break;
      }
    })
    {
      IsBackground = true,
      Name = "Settings watcher setup"
    };

    _checkPathThread.Start();
  }

  private void FileWatcher_OnChanged(object source, FileSystemEventArgs e)
  {
    // All four event kinds go to the debouncer, so the callback is never invoked directly on the
    // watcher's event thread.
    _debouncer.Trigger();
  }

  private void RaiseReload()
  {
    // If there is no current Application or dispatcher, the reload is silently dropped.
    Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Background,
        new Action(() => _reloadSettingsCallback.Invoke()));
  }

  public void Dispose()
  {
    _debouncer.Dispose();
    _fileSystemWatcher?.Dispose();
  }
}

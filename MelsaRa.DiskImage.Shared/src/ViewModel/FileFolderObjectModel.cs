/*
 * Wraps each entry of a FileFolderObjectCollection in an observable view model that knows its list
 * position, and keeps those positions in step when entries are reordered. The collection
 * constructor numbers items from zero in enumeration order; MoveUp and MoveDown shift one
 * neighbour and then renumber every item. Each item shows a one-based position and reads the free
 * space of its path's volume root once, caching it until the path changes.
 */
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.Shared.Lib.Fortress;
using MelsaRa.Shared.Lib.Storage;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Collections.ObjectModel;
using System.IO;

namespace MelsaRa.DiskImage.Shared.ViewModel;

public class FileFolderObjectCollectionViewModel : ObservableCollection<FileFolderObjectViewModel>
{
    public FileFolderObjectCollectionViewModel()
    {
    }

    public FileFolderObjectCollectionViewModel(FileFolderObjectCollection fileFolderObjectCollection)
    {
        int count = 0;
        foreach (var item in fileFolderObjectCollection)
        {
            this.Add(new FileFolderObjectViewModel(item, count++));
        }
    }

    public void MoveDown(int index)
    {
        // The last item cannot move down: with Count 3, index 2 fails the check and nothing
        // happens.
        if (index >= 0 && index < this.Count - 1)
        {
            Move(index, index + 1);
            // Move changes the positions of two items, so their stored Index values must be
            // renumbered or the displayed order goes stale.
            RefreshIndex();
        }
    }

    public void MoveUp(int index)
    {
        if (index > 0 && index < this.Count)
        {
            Move(index, index - 1);
            RefreshIndex();
        }
    }

    /// <summary>
    /// Each time the items in this collection are exchanged (MoveUp, MoveDown) the index has to be updated.
    /// </summary>
    public void RefreshIndex()
    {
        foreach (var item in this)
        {
            // IndexOf scans the list for every item, so renumbering takes time that grows with the
            // square of the count.
            item.Index = this.IndexOf(item);
        }
    }
}

public class FileFolderObjectViewModel : ObservableObject
{
    public FileFolderObject FileFolderObject;

    private int _Index;
    private ulong? _FreeSpace;

    public FileFolderObjectViewModel(FileFolderObject fileFolderObject, int index)
    {
        Index = index;
        FileFolderObject = fileFolderObject;
    }

    /// <summary>
    /// One-based position for display: Index 0 shows as 1.
    /// </summary>
    public int DisplayIndex => Index + 1;

    public int Index
    {
        get { return _Index; }
        set
        {
            // Ist ein relevante Änderung?
            if (value != _Index)
            {
                _Index = value;
                RaisePropertyChanged(nameof(Index));
                // DisplayIndex is derived from Index and raises no notice of its own, so its
                // change is announced here.
                RaisePropertyChanged(nameof(DisplayIndex));
            }
            return;
        }
    }

    public string Path
    {
        get
        {
            return FileFolderObject.Path;
        }
        set
        {
            if (FileFolderObject.Path != value)
            {
                FileFolderObject.Path = value;
                // Clearing the cache makes the next FreeSpace read query the new path's volume
                // root.
                _FreeSpace = null;
                RaisePropertyChanged(nameof(Path));
                RaisePropertyChanged(nameof(FreeSpace));
            }
        }
    }

    public ulong FreeSpace
    {
        get
        {
            if (_FreeSpace == null)
            {
                // A missing folder yields 0 rather than an exception.
                if (Directory.Exists(Path))
                {
                    try
                    {
                        string? driveName = System.IO.Path.GetPathRoot(this.Path);
                        if (driveName != null)
                        {
                            // GetPathRoot turns "D:\Backups" into "D:\". A null result also gives
                            // 0, and any exception in the catch below caches 0 as well, which is
                            // not retried until Path changes.
                            _FreeSpace = (ulong)(FileSystemProperties.GetProperties(driveName, 3000)?.FreeBytes ?? 0);
                        }
                        else
                        {
                            _FreeSpace = 0;
                        }
                    }
                    catch
                    {
                        _FreeSpace = 0;
                    }
                }
                else
                {
                    _FreeSpace = 0;
                }
            }
            return _FreeSpace.Value;
        }
    }

    public override string ToString()
    {
        return Path;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.DiskImage.Shared.Configuration;
using stringEx = MelsaRa.Shared.Lib.Base.Support.StringEx;

namespace MelsaRa.DiskImage.Shared.Logic.Info;

/// <summary>
/// Ordered list of backup destinations; order is the preference order used by
/// TargetPath.GetDefaultTargetPath.
/// </summary>
public class TargetPathCollection : List<TargetPath>
{
    /// <summary>
    /// Checks if the file path matches in a case insensitive way this target path
    /// </summary>
    /// <returns>true = file path belongs to this target path's collection</returns>
    public bool Exists( string filePath )
    {
        if( string.IsNullOrWhiteSpace( filePath ) )
        {
            return false;
        }
        // Matching is delegated to StringEx.IsMatch with each stored path as the second argument.
        return this.Any( p => stringEx.IsMatch( filePath, p.Path ) );
    }

    /// <summary>
    /// Adds Targetpath in case it does not yet exist
    /// </summary>
    /// <param name="item">Item to add</param>
    public new void Add( TargetPath item )
    {
        if (item == null)
        {
            return;
        }
        
        // Duplicates are dropped silently, so the earlier entry keeps its position and cloud
        // settings.
        if (this.Exists(item.Path))
        {
            return;
        }
        base.Add(item);
    }

    /// <summary>
    /// Adds path in case it does not yet exist
    /// </summary>
    public void AddPath( string path )
    {
        var tp = new TargetPath( path );
        // A constructor never returns null, so this check never fires.
        if (tp == null)
        {
            return;
        }

        this.Add( tp );
    }

    /// <summary>
    /// Removes path in case it exists
    /// </summary>
    public bool RemovePath( string path )
    {
        // Exact, case-sensitive comparison, unlike Add and Exists; only the first match is
        // removed.
        TargetPath item = Find(p => p.Path == path);
        if( item != null )
        {
            this.Remove( item );
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Edit path in case it exists
    /// </summary>
    public bool EditPath( string oldPath, string newPath )
    {
        TargetPath tp = Find(p => p.Path == oldPath);
        if( tp != null )
        {
            tp.Path = newPath;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Records a just-used backup folder so it surfaces as the default backups folder: an existing
    /// entry for the same folder (case-insensitive, directory-aware) moves to the top
    /// (<paramref name="makeFirst"/>), a missing one is added there (or at the tail).
    /// Returns <c>true</c> when the list changed and must be persisted.
    /// </summary>
    public bool RecordDestination(string folder, bool makeFirst)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        int index = FindIndex(tp => TargetPath.IsSameFolder(tp.Path, folder));
        // Nothing changes when the folder is already first, or already present and makeFirst is
        // false.
        if (index == 0 || (index > 0 && !makeFirst))
        {
            return false;
        }
        if (index > 0)
        {
            var existing = this[index];
            RemoveAt(index);
            Insert(0, existing);
        }
        else
        {
            var added = new TargetPath(folder);
            if (makeFirst)
            {
                Insert(0, added);
            }
            else
            {
                // base.Add skips the Exists check; IsSameFolder already found no matching entry.
                base.Add(added);
            }
        }
        return true;
    }

    /// <summary>
    /// Copies all target paths from source collection
    /// </summary>
    public void Copy(TargetPathCollection folderList)
    {
        this.Clear();
        foreach (TargetPath srcPath in folderList)
        {
            var copy = new TargetPath(srcPath.Path);
            copy.CopyCloudSettingsFrom(srcPath);
            // Goes through the de-duplicating Add, so source entries that match an earlier one are
            // dropped.
            this.Add(copy);
        }
    }

    /// <summary>
    /// Method initializes the target collection with contents from registry and
    /// default target path
    /// </summary>
    public void Init()
    {
        this.Clear();
        AddDefaultPaths();
        AddUNCPathFromRegistry();
    }

    private void AddDefaultPaths()
    {
        // Add available drives by descending free size
        foreach ( DriveInfo drive in DriveInfo.GetDrives()
            .Where(p => p.IsReady)
            .ToList()
            .OrderByDescending(p => p.AvailableFreeSpace)
            .ToList()
            .Where(p => 
                p.DriveType == DriveType.Network || 
                p.DriveType == DriveType.Fixed ||
                p.DriveType == DriveType.Removable))
        {
            // Only the exact name "X:\" is skipped, and only in recovery mode.
            if (SharedConfig.IsFortressMode
                && string.Equals(drive.Name, @"X:\", StringComparison.OrdinalIgnoreCase))
            {
                // WinRE/WinPE run off X:\ — nothing of this live session lives there.
                continue;
            }
            AddPath(drive.Name);
        }
    }

    private void AddUNCPathFromRegistry()
    {
        // Mapped network drives persisted for the current user; RemotePath holds the UNC target,
        // which Add skips when already present.
        using var networkKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Network");
        if (networkKey == null)
        {
            return;
        }
        foreach (var driveLetter in networkKey.GetSubKeyNames())
        {
            using var driveKey = networkKey.OpenSubKey(driveLetter);
            if (driveKey == null)
            {
                continue;
            }

            if (driveKey.GetValue("RemotePath") is string path)
            {
                AddPath(path);
            }
        }
    }
}

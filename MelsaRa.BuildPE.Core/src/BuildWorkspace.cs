using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelsaRa.BuildPE.Core;

/// <summary>
/// Manages the build trees in the BuildPE data folder: every build runs in its own numbered
/// directory, and the trees, mounts, and driver cache earlier builds left behind are removed
/// between builds.
/// </summary>
public static class BuildWorkspace
{
   /// <summary>
   /// A build tree's own name - digits under the OOBP prefix. Any folder in the workspace with such
   /// a name is treated as a build tree and may be removed.
   /// </summary>
   private static readonly Regex BuildTreeName = new(@"^OOBP\d+$", RegexOptions.IgnoreCase);

   /// <summary>
   /// The ticks file's name - digits only.
   /// </summary>
   private static readonly Regex TicksFileName = new(@"^\d{15,}$");

   /// <summary>
   /// The folder name the driver cache keeps under the data folder.
   /// </summary>
   private const string DriverCacheFolderName = "drivers";

   /// <summary>
   /// The lock file held for the run's life inside its own tree - delete-on-close, so a build that
   /// dies takes its claim with it.
   /// </summary>
   private const string LockFileName = "build.lock";

   /// <summary>
   /// The standard mount folder inside each tree.
   /// </summary>
   private const string MountFolderName = "mount";

   /// <summary>
   /// The lock this instance holds on its current build tree.
   /// </summary>
   private static FileStream _lock;

   /// <summary>
   /// The shared driver cache directory, <see cref="DriverCacheFolderName"/> under
   /// <see cref="LogClass.ProgramDataFolder"/>.
   /// </summary>
   public static string DriverCacheDirectory => Path.Combine(LogClass.ProgramDataFolder, DriverCacheFolderName);

   /// <summary>
   /// Run at the start of a build, after the new tree is chosen: drops this instance's claim on its
   /// previous tree and sweeps the workspace - build trees no running build holds, their mounts, the
   /// driver cache, and the ticks files. A running build is recognized by its held lock and left
   /// alone. Then claims the new tree.
   /// </summary>
   public static void PrepareForBuild(string buildTree)
   {
      // The previous claim is dropped first, or this instance's own old tree would read as held
      // and never be swept.
      Release();
      string workspaceRoot = GetWorkspaceRoot();
      if( workspaceRoot != null )
      {
         List<string> removable = new();
         bool runningBuildUntouchable = false;
         foreach( string directory in Directory.GetDirectories(workspaceRoot) )
         {
            // The new tree is skipped, since it is about to be claimed and used.
            if( !BuildTreeName.IsMatch(Path.GetFileName(directory)) || SamePath(directory, buildTree) )
            {
               continue;
            }
            if( IsHeldByRunningBuild(directory) )
            {
               runningBuildUntouchable = true;
               LogClass.WriteToLog("Build tree " + directory + " belongs to a running build - left alone");
            }
            else
            {
               removable.Add(directory);
            }
         }
         // A loaded image hive may belong to a running build; unload only when no held tree is
         // around.
         if( !runningBuildUntouchable && PEHelper.UnloadTempHive() == 0 )
         {
            LogClass.WriteToLog("Unloaded an image hive left loaded by an earlier build");
         }
         foreach( string directory in removable )
         {
            LogClass.WriteToLog("Removing build tree " + directory + " left behind by an earlier build");
            // A tree with an image still mounted is kept, since deleting it would remove files the
            // mount uses.
            if( ReleaseMounts(directory) )
            {
               DeleteDirectory(directory);
            }
         }
         // The ticks files and the driver cache are shared paths; they are removed only while no
         // other build is running.
         if( !runningBuildUntouchable )
         {
            DeleteDirectory(DriverCacheDirectory);
            foreach( string ticksFile in Directory
               .GetFiles(workspaceRoot)
               .Where(f => TicksFileName.IsMatch(Path.GetFileName(f))) )
            {
               DeleteFile(ticksFile);
            }
         }
      }
      // Claimed last, even when the workspace root is not valid, so other instances see this build
      // as running.
      Claim(buildTree);
   }

   /// <summary>
   /// Run after a build finishes, whatever the outcome: unloads a leftover hive when no other build is
   /// running, discards the tree's
   /// mounts and removes the tree when they are gone, drops this instance's claim, and removes the
   /// driver cache once no other build is running.
   /// </summary>
   public static void CleanUpAfterBuild(string buildTree)
   {
      string workspaceRoot = GetWorkspaceRoot();
      // A loaded image hive may belong to another running build.
      if( !OtherBuildRunning(workspaceRoot, buildTree) )
      {
         PEHelper.UnloadTempHive();
      }
      bool mountsReleased = ReleaseMounts(buildTree);
      // The claim must go before deletion, since its open lock file would block the delete.
      Release();
      if( mountsReleased )
      {
         DeleteDirectory(buildTree);
      }
      if( workspaceRoot != null && !OtherBuildRunning(workspaceRoot, buildTree) )
      {
         DeleteDirectory(DriverCacheDirectory);
      }
   }

   private static bool OtherBuildRunning(string workspaceRoot, string buildTree) =>
      workspaceRoot != null &&
      Directory.GetDirectories(workspaceRoot).Any(tree =>
         BuildTreeName.IsMatch(Path.GetFileName(tree)) && !SamePath(tree, buildTree) &&
         IsHeldByRunningBuild(tree));

   /// <summary>
   /// <see cref="LogClass.ProgramDataFolder"/>, but only when it exists and its parent folder is
   /// named BUILDPE; null otherwise.
   /// </summary>
   private static string GetWorkspaceRoot()
   {
      string candidate = LogClass.ProgramDataFolder;
      // The data folder is swept only when its parent is named BUILDPE, so a misconfigured path
      // never has its subfolders deleted.
      if( !string.Equals(Path.GetFileName(Path.GetDirectoryName(candidate.TrimEnd(Path.DirectorySeparatorChar))),
             "BUILDPE", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(candidate) )
      {
         LogClass.WriteToLog("'" + candidate + "' is not the BuildPE data folder - leftovers of earlier " +
            "builds are not removed");
         return null;
      }
      return candidate;
   }

   /// <summary>
   /// Holds an exclusive delete-on-close lock in the tree for the run's life - the per-instance
   /// ownership the sweep checks before taking another instance's tree. Fail-open: if the claim
   /// cannot be taken, the failure is logged and the build goes on.
   /// </summary>
   private static void Claim(string buildTree)
   {
      try
      {
         Directory.CreateDirectory(buildTree);
         // FileShare.None makes any second open fail, which IsHeldByRunningBuild reads as a
         // running build.
         _lock = new FileStream(Path.Combine(buildTree, LockFileName),
            FileMode.Create, FileAccess.ReadWrite, FileShare.None, bufferSize: 1,
            FileOptions.DeleteOnClose);
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
      }
   }

   private static void Release()
   {
      _lock?.Dispose();
      _lock = null;
   }

   /// <summary>
   /// A lock file that cannot be opened shows a living build tree; an absent file shows an
   /// unclaimed one.
   /// </summary>
   private static bool IsHeldByRunningBuild(string tree)
   {
      try
      {
         using FileStream claim = new(Path.Combine(tree, LockFileName),
            FileMode.Open, FileAccess.ReadWrite, FileShare.None);
         return false;
      }
      catch( FileNotFoundException )
      {
         return false;
      }
      catch( DirectoryNotFoundException )
      {
         return false;
      }
      catch( Exception exception ) when( exception is IOException || exception is UnauthorizedAccessException )
      {
         return true;
      }
   }

   /// <summary>
   /// Unmounts every mount under the tree, discarding pending changes - the tree is being removed,
   /// so nothing in it is meant to survive; where an unmount fails, mountpoint cleanup runs once.
   /// The list comes from the registered mounts below the tree, widened with the standard mount
   /// folder. True only when no mount under the tree remains, which is the deletion's go-ahead.
   /// </summary>
    private static bool ReleaseMounts(string tree)
    {
      // The standard mount folder is always included, since a failed query returns null and would
      // otherwise list nothing.
      List<string> roots = new List<string>() { Normalize(Path.Combine(tree, MountFolderName)) };
      roots.AddRange(MountedBelow(tree) ?? Enumerable.Empty<string>());
      roots = roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

      bool cleanupNeeded = false;
      foreach( string path in roots.Where(IsNonEmptyDirectory) )
      {
         try
         {
            // false discards changes to the mounted image instead of committing them.
            PEDismHost.Current.UnmountImage(path, false, null, default);
            LogClass.WriteToLog("Discarded the image mounted at " + path);
         }
         catch( Exception exception )
         {
            LogClass.LogException(exception);
            cleanupNeeded = true;
         }
      }
      if( cleanupNeeded )
      {
         try
         {
            PEDismHost.Current.CleanupMountpoints();
         }
         catch( Exception exception )
         {
            LogClass.LogException(exception);
         }
      }

      // Checked again after the cleanup; a failed query falls back to a non-empty mount folder as
      // proof something is mounted.
      string caught = MountedBelow(tree)?.FirstOrDefault()
         ?? roots.FirstOrDefault(IsNonEmptyDirectory);
      if( caught != null )
      {
         LogClass.WriteToLog(caught + " is still mounted - " + tree +
            " is kept until a later build can discard it");
         return false;
      }
      return true;
   }

   /// <summary>
   /// The registered mount paths below the tree, or null when the query itself failed.
   /// </summary>
   private static List<string> MountedBelow(string tree)
   {
      try
      {
         return PEDismHost.Current.GetMountedImages()
            .Select(m => m.MountPath)
            .Where(p => IsBelow(p, tree))
            .Select(Normalize)
            .ToList();
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         return null;
      }
   }

   /// <summary>
   /// Removes a directory tree, retrying once with file attributes cleared - files in it can be
   /// read-only - and reports a failure rather than propagating it.
   /// </summary>
   private static void DeleteDirectory(string path)
   {
      if( !Directory.Exists(path) )
      {
         return;
      }
      try
      {
         try
         {
            Directory.Delete(path, recursive: true);
         }
         catch( UnauthorizedAccessException )
         {
            foreach( string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories) )
            {
               // Clears read-only so the second delete can remove those files.
               File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, recursive: true);
         }
         LogClass.WriteToLog("Removed " + path);
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
         // A folder the delete could not finish: log what holds it.
         if( exception is IOException && Directory.Exists(path) )
         {
            FileLockDiagnostics.LogHolders(path);
         }
      }
   }

   /// <summary>
   /// Removes a single file, reporting rather than propagating a failure; the rest of the sweep
   /// proceeds.
   /// </summary>
   private static void DeleteFile(string path)
   {
      try
      {
         File.Delete(path);
         LogClass.WriteToLog("Removed " + path);
      }
      catch( Exception exception )
      {
         LogClass.LogException(exception);
      }
   }

   private static bool IsNonEmptyDirectory(string path) =>
      Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();

   private static string Normalize(string path) =>
      Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

   private static bool SamePath(string a, string b) =>
      string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

   private static bool IsBelow(string path, string directory) =>
      !string.IsNullOrEmpty(path) &&
      Normalize(path).StartsWith(Normalize(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}

using System;
using System.Collections.Generic;
using System.IO;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling;

/// <summary>
/// Removes the historical Windows Task Scheduler entries that launched the DiskImage agent
/// <c>/BACKGROUND</c> or <c>/BACKUP:&lt;profile&gt;</c>, including every task carrying the legacy task name.
/// </summary>
/// <remarks>
/// <para>Detection accepts either the legacy task name or an exec action whose program is a DiskImage
/// executable and whose command line contains <c>/BACKGROUND</c> or <c>/BACKUP:</c>.
/// Tasks are enumerated and deleted through the <c>Schedule.Service</c> COM interface (<see cref="Activator"/> +
/// dynamic dispatch), in the root folder and in all subfolders.</para>
/// </remarks>
public static class LegacyOsTaskCleanup {
   // Task Scheduler enumeration flags (schedule.h). 1 = include hidden tasks.
   private const int TASK_ENUM_HIDDEN = 1;

   // TASK_ACTION_* — 0 is "exec" (an application action).
   private const int TASK_ACTION_EXEC = 0;

   private const string BackupSwitch = "/BACKUP:";

   /// <summary>
   /// Removes every scheduled task that belongs to the historical OS agent, in the root folder and in
   /// all subfolders. Safe to call repeatedly and safe to call before the agent has created anything —
   /// listing an empty folder is a no-op.
   /// </summary>
   /// <returns>The number of tasks removed. Never throws — a scheduler hiccup must not abort service start.</returns>
   /// <remarks>Enumeration and deletion both go through the <c>Schedule.Service</c> COM interface. When that
   /// COM class is not registered, nothing is removed and 0 is returned.</remarks>
   public static int RemoveAllApplicationTasks () {
      var removed = 0;
      try {
         Type scheduleType = Type.GetTypeFromProgID("Schedule.Service");
         if (scheduleType == null)
            return 0;
         dynamic service = Activator.CreateInstance(scheduleType);
         service.Connect();
         dynamic root = service.GetFolder(@"\");
         removed = RemoveMatchingTasksInFolderTree(root);
         if (removed > 0)
            Internals.Log?.Info($"LegacyOsTaskCleanup: removed {removed} legacy scheduled task(s) via the Task Scheduler API.");
      } catch (Exception e) {
         // Logged at Debug only, because a missing or denied scheduler is expected on some systems
         // and must not abort startup.
         Internals.Log?.Debug("LegacyOsTaskCleanup: skipped (" + e.Message + ").");
      }
      return removed;
   }

   private static int RemoveMatchingTasksInFolderTree (dynamic folder) {
      var removed = 0;
      try {
         dynamic tasks = folder.GetTasks(TASK_ENUM_HIDDEN);
         var toDelete = new List<string>();
         // Task Scheduler COM collections are 1-based, so the loop runs from 1 through Count
         // inclusive.
         for (int i = 1, count = (int)tasks.Count; i <= count; i++) {
            dynamic task = tasks.Item(i);
            try {
               if (IsLegacyDiskImageTask(task)) {
                  toDelete.Add((string)task.Name);
               }
            } catch (Exception e) {
               Internals.Log?.Debug("LegacyOsTaskCleanup: could not inspect a task: " + e.Message);
            }
         }
         // Names are collected first and deleted afterwards, so the live collection being iterated
         // is never changed mid-loop.
         foreach (string name in toDelete) {
            try {
               // The second argument is reserved by the scheduler API and must be 0.
               folder.DeleteTask(name, 0);
               // Counted only after DeleteTask returns, so the result reports tasks actually
               // removed rather than tasks matched.
               removed++;
            } catch (Exception e) {
               Internals.Log?.Debug($"LegacyOsTaskCleanup: could not delete '{name}': {e.Message}");
            }
         }
      } catch (Exception e) {
         Internals.Log?.Debug(string.Format("LegacyOsTaskCleanup: could not enumerate tasks in '{0}': {1}", TryGetFolderPath(folder), e.Message));
      }

      // Subfolders are walked even when this folder's task list failed, so one unreadable folder
      // does not hide matches deeper in the tree.
      try {
         dynamic subFolders = folder.GetFolders(0);
         for (int i = 1, count = (int)subFolders.Count; i <= count; i++) {
            try {
               // Each subfolder is handled recursively, and a failure in one is logged without
               // stopping its siblings.
               removed += RemoveMatchingTasksInFolderTree(subFolders.Item(i));
            } catch (Exception e) {
               Internals.Log?.Debug("LegacyOsTaskCleanup: could not process a subfolder: " + e.Message);
            }
         }
      } catch (Exception e) {
         Internals.Log?.Debug(string.Format("LegacyOsTaskCleanup: could not enumerate subfolders of '{0}': {1}", TryGetFolderPath(folder), e.Message));
      }
      return removed;
   }

   /// <summary>
   /// Returns false when nothing matches or every property read throws, so a task that cannot be
   /// read is never deleted.
   /// </summary>
   private static bool IsLegacyDiskImageTask (dynamic task) {
      try {
         string name = (string)task.Name;
         if (!string.IsNullOrEmpty(name) && name.StartsWith("O&O DiskImage Task", StringComparison.InvariantCultureIgnoreCase))
            return true;
      } catch { }
      try {
         dynamic definition = task.Definition;
         dynamic actions = definition.Actions;
         for (int i = 1, count = (int)actions.Count; i <= count; i++) {
            dynamic action = actions.Item(i);
            // Compares against the literal 0, the same value as TASK_ACTION_EXEC.
            if ((int)action.Type != 0)
               continue; // skip non-exec actions (ShowMessage / ComHandler / SendEmail)
            string exe = FileNameWithoutExtension((string)action.Path);
            // A null Arguments value becomes empty, so Contains never sees null.
            string args = (string)action.Arguments ?? string.Empty;
            if (!args.Contains("/BACKGROUND", StringComparison.OrdinalIgnoreCase)
                && !args.Contains(BackupSwitch, StringComparison.OrdinalIgnoreCase))
               continue;
            // Known executable names only need either switch. Any other name containing DiskImage
            // needs /BACKUP: too, because /BACKGROUND alone is too loose for a partial name match.
            if (exe.Equals("OODiskImagePremium", StringComparison.InvariantCultureIgnoreCase)
                || exe.Equals("OODiskImagePremiumTray", StringComparison.InvariantCultureIgnoreCase)
                || exe.Equals("OODiskImage", StringComparison.InvariantCultureIgnoreCase)
                || exe.Equals("OODiskImageNotify", StringComparison.InvariantCultureIgnoreCase)
                || (exe.Contains("DiskImage", StringComparison.InvariantCultureIgnoreCase)
                    && args.Contains(BackupSwitch, StringComparison.OrdinalIgnoreCase))) {
               return true;
            }
         }
      } catch { }
      return false;
   }

   private static string FileNameWithoutExtension (string path) {
      if (string.IsNullOrWhiteSpace(path))
         return string.Empty;
      try {
         // Surrounding whitespace and quotes are stripped first. For example,
         // "\"C:\\X\\OODiskImage.exe\" " yields OODiskImage.
         return System.IO.Path.GetFileNameWithoutExtension(path.Trim().Trim('"'));
      } catch {
         return string.Empty;
      }
   }

   private static string TryGetFolderPath (dynamic folder) {
      try {
         return (string)folder.Path;
      } catch {
         // Used only inside log messages, so a failed read must not throw from the catch block
         // that called it.
         return "?";
      }
   }
}

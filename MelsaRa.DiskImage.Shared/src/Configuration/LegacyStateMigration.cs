using System;
using System.IO;

using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.Shared.Lib.Base.Logging;

using Microsoft.Win32;

namespace MelsaRa.DiskImage.Shared.Configuration;

/// <summary>
/// One-time migration of per-user state left behind by older installations: the old settings files and the
/// legacy file-association ProgIDs.
/// </summary>
/// <remarks>
/// Every file migration copies — it never moves — so the legacy file stays in place; the ProgID cleanup
/// only touches per-user (HKCU) keys.
/// </remarks>
public static class LegacyStateMigration
{
    /// <summary>Carries the legacy user/global settings files over to the current names.</summary>
    public static void MigrateSettingsFiles()
    {
        MigrateSettingsFiles(
            SharedConfig.GetAppDataFolder(CommonSettings.SettingsTypeEnum.User),
            SharedConfig.GetAppDataFolder(CommonSettings.SettingsTypeEnum.Global));
    }

    /// <summary>Carries the legacy settings files over inside the given folders (the testable core).</summary>
    /// <param name="userSettingsFolder">The per-user settings folder.</param>
    /// <param name="globalSettingsFolder">The all-users settings folder.</param>
    public static void MigrateSettingsFiles(string userSettingsFolder, string globalSettingsFolder)
    {
        TryCopyLegacyFile(userSettingsFolder, SharedGlobals.LegacyAppConfigFilename, SharedGlobals.AppConfigFilename);
        TryCopyLegacyFile(globalSettingsFolder, SharedGlobals.LegacyAppConfigFilename, SharedGlobals.AppConfigFilename);
        TryCopyLegacyFile(userSettingsFolder, SharedGlobals.LegacyTrayAppConfigFilename, SharedGlobals.TrayAppConfigFilename);
    }

    /// <summary>
    /// Removes the per-user legacy file-association ProgIDs (<c>OODiskImage_OMG</c> /
    /// <c>OODiskImage_OBK</c>) when they are present.
    /// </summary>
    public static void RemoveLegacyFileAssociations()
    {
        TryDeleteProgId(SharedGlobals.LegacyFileAssociationID_DiskImages);
        TryDeleteProgId(SharedGlobals.LegacyFileAssociationID_FileBackups);
    }

    /// <summary>Copies <paramref name="legacyFilename"/> to <paramref name="currentFilename"/> inside <paramref name="folder"/> — only when the legacy file exists and the current one does not.</summary>
    private static void TryCopyLegacyFile(string folder, string legacyFilename, string currentFilename)
    {
        // If a legacy name equals the current one, copying would target the file itself, so that
        // case is skipped.
        if (string.Equals(legacyFilename, currentFilename, StringComparison.OrdinalIgnoreCase))
        {
            return; // same name — there is nothing to migrate
        }

        try
        {
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }

            string current = Path.Combine(folder, currentFilename);

            // An existing current file always wins, so user settings written since are never
            // replaced by older legacy data.
            if (File.Exists(current))
            {
                return; // already migrated (or the user is on the current build) — never clobber
            }

            string legacy = Path.Combine(folder, legacyFilename);

            if (!File.Exists(legacy))
            {
                return; // fresh install — no legacy state to carry over
            }

            // Copy to a temp name first and move that into place, so a crash mid-migration can never leave a
            // half-written current file that the next run would treat as already migrated.
            string tempPath = current + ".migrating";
            // overwrite: true replaces a temp file left behind by an earlier interrupted run.
            File.Copy(legacy, tempPath, overwrite: true);

            try
            {
                // File.Move without overwrite throws if the current file appeared meanwhile; the
                // catch removes the temp file and the outer handler logs the failure.
                File.Move(tempPath, current);
            }
            catch
            {
                TryDelete(tempPath);
                // Rethrows so that the outer handler logs a warning and the success message is
                // skipped.
                throw;
            }

            Internals.Log?.Info($"Settings migration: carried '{legacyFilename}' over to '{currentFilename}' in '{folder}'.");
        }
        catch (Exception ex)
        {
            // Migration is best-effort — a failure must never block application start.
            Internals.Log?.Warning($"Settings migration: could not carry '{legacyFilename}' over to '{currentFilename}' in '{folder}' ({ex.Message}).");
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup — a leftover temp file is harmless (it lacks the current file's name).
        }
    }

    /// <summary>Deletes a per-user (HKCU) ProgID key tree — only when one is actually present.</summary>
    private static void TryDeleteProgId(string progId)
    {
        try
        {
            using RegistryKey? classesKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);

            // Checking first keeps a log line from being written when there is nothing to delete.
            if (classesKey?.OpenSubKey(progId) is null)
            {
                return; // nothing to remove
            }

            classesKey.DeleteSubKeyTree(progId, throwOnMissingSubKey: false);
            Internals.Log?.Info($"File association migration: removed the pre-rename ProgID '{progId}'.");
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"File association migration: could not remove the pre-rename ProgID '{progId}' ({ex.Message}).");
        }
    }
}

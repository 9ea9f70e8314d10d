/*
 * Removes the Fortress Mode boot entry and checks that its payload folder is gone, then clears the
 * recorded identifier and version in the global settings. Remove works on the settings already
 * loaded in the app and returns whether the removal succeeded. RemoveForUninstall loads the
 * settings file from disk itself, also resets the stored recovery state and swallows all errors.
 * Both paths share RemoveArtefacts.
 */
using System;
using System.IO;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Recovery;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.Services
{
    public static class FortressModeRemoval
    {
        /// <summary>
        /// The identifier and version are cleared and saved whatever RemoveArtefacts returns; the
        /// result is only passed back to the caller.
        /// </summary>
        public static bool Remove()
        {
            bool removed = RemoveArtefacts(SharedConfig.GlobalSettings.ExclusiveModeIdentifier);

            SharedConfig.GlobalSettings.ExclusiveModeIdentifier = null;
            SharedConfig.GlobalSettings.ExclusiveModeVersion = null;
            SharedConfig.GlobalSettings.Save(false);

            return removed;
        }

        public static void RemoveForUninstall()
        {
            try
            {
                string configFile = SharedConfig.GlobalSettings.GetConfigFilename();
                // With no settings file, there is no identifier to act on and nothing is touched.
                if (!File.Exists(configFile))
                {
                    Logging.Internals.Log?.Info("FortressModeRemoval: no global configuration; nothing to remove.");
                    return;
                }

                // The `as` cast turns a failed or wrongly typed load into null, which is then
                // skipped.
                var settings = SettingsBase.Load(typeof(GlobalSettings), configFile) as GlobalSettings;
                if (settings == null)
                {
                    Logging.Internals.Log?.Info("FortressModeRemoval: global configuration could not be read; skipping.");
                    return;
                }

                // A missing identifier is only logged; removal still runs with it, and
                // RemoveArtefacts accepts that case.
                if (string.IsNullOrWhiteSpace(settings.ExclusiveModeIdentifier))
                    Logging.Internals.Log?.Debug("FortressModeRemoval: no FortressMode identifier stored.");

                RemoveArtefacts(settings.ExclusiveModeIdentifier);

                settings.ExclusiveModeIdentifier = null;
                settings.ExclusiveModeVersion = null;
                // Resets the per-feature recovery record as well, which Remove does not do.
                settings.RecoveryState.FortressMode.IsConfigured = false;
                settings.RecoveryState.FortressMode.InstallPath = null;
                settings.RecoveryState.FortressMode.Version = null;
                settings.RecoveryState.FortressMode.EmbeddedLicenseFingerprint = null;
                settings.RecoveryState.FortressMode.UpdateReason = FortressModeUpdateReason.None;
                settings.Save(true);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("FortressModeRemoval.RemoveForUninstall: " + ex.Message);
            }
        }

        /// <summary>
        /// This method deletes nothing itself. The payload counts as removed only if its folder no
        /// longer exists after RemoveBootEnvironment. The path is resolved outside the try, so an
        /// error there reaches the caller.
        /// </summary>
        private static bool RemoveArtefacts(string? exclusiveModeIdentifier)
        {
            string payloadDir = WinRE.GetProductPayloadDirectory("OODI");
            try
            {
                bool entryRemoved = WinRE.RemoveBootEnvironment(exclusiveModeIdentifier, "OODI");
                bool payloadRemoved = !Directory.Exists(payloadDir);

                Logging.Internals.Log?.Info($"FortressModeRemoval: boot entry removed: {entryRemoved}, payload removed: {payloadRemoved} ({payloadDir})");

                // For example, with no identifier and the folder gone, the result is true. With an
                // identifier whose entry was not removed, the result is false even if the folder
                // is gone.
                return payloadRemoved && (entryRemoved || string.IsNullOrWhiteSpace(exclusiveModeIdentifier));
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("FortressModeRemoval: removing the FortressMode environment failed — " + ex.Message);
                return false;
            }
        }
    }
}

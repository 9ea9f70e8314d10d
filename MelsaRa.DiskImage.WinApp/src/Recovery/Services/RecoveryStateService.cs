/*
 * Keeps the recovery state stored in the global settings current and writes it to disk. Startup
 * media state is copied into a new object on each read, and its status is derived there: outdated
 * when the media was built by a different major version or its recorded ISO is gone, otherwise
 * configured or not configured. Fortress mode state is detected afresh: the payload WIM must
 * exist, the boot entry must be runnable and an identifier must be recorded. An update reason is
 * then chosen from the captured version and the license fingerprint. The stored state is
 * overwritten and saved only when a detected field differs.
 */
using System;
using System.IO;
using System.Reflection;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Recovery;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.FortressMode.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.Services
{
    /// <summary>
    ///     Stores and retrieves recovery technology state.
    /// </summary>
    public class RecoveryStateService : IRecoveryStateService
    {
        // Details of an unbootable boot entry are logged only once per change.
        private static string _lastLoggedUnbootableEntry;

        // Detection results are cached with bounded staleness; RefreshFortressModeState always
        // detects afresh.
        private static readonly TimeSpan FortressModeDetectionMaxAge = TimeSpan.FromSeconds(30);
        /// <summary>
        /// MinValue makes the first staleness check always fall through to a detection.
        /// </summary>
        private static DateTime _lastFortressModeDetectionUtc = DateTime.MinValue;
        private static readonly object _fortressModeDetectionLock = new();

        /// <summary>
        /// Read on every access, so writes through this property land in the shared global settings
        /// object that Save persists.
        /// </summary>
        private static RecoveryState State => SharedConfig.GlobalSettings.RecoveryState;

        /// <inheritdoc />
        public FortressModeState GetFortressModeState() => State.FortressMode;

        /// <inheritdoc />
        public StartupMediaState GetStartupMediaState()
        {
            // Only copied from here on; the derived Status, UpdateRecommended and MediumMissing
            // are set on the copy, and the stored record is left untouched.
            var raw = State.StartupMedia;
            var state = new StartupMediaState
            {
                IsConfigured = raw.IsConfigured,
                LastUpdatedUtc = raw.LastUpdatedUtc,
                Version = raw.Version,
                MediaType = raw.MediaType,
                TargetDevice = raw.TargetDevice,
                Architecture = raw.Architecture,
                WindowsVersion = raw.WindowsVersion,
            };

            if (state.IsConfigured)
            {
                // Media built by an earlier major version is reported as outdated.
                bool majorOutdated = IsMajorOutdated(state.Version, Product.MajorString);
                // Example: Version "11.2.3" against a current major of "12" gives 11 versus 12, so
                // Outdated. An unparsable major on either side counts as not outdated.
                state.UpdateRecommended = majorOutdated;
                state.Status = majorOutdated ? RecoveryStatus.Outdated : RecoveryStatus.Configured;

                // Checked after the version rule, so a missing ISO overrides a Configured status.
                state.MediumMissing = IsRecordedIsoMissing(state);
                if (state.MediumMissing)
                {
                    // A missing medium means management is required regardless.
                    state.UpdateRecommended = true;
                    state.Status = RecoveryStatus.Outdated;
                }
            }
            else
            {
                state.UpdateRecommended = false;
                state.Status = RecoveryStatus.NotConfigured;
            }

            return state;
        }

        /// <summary>
        ///     Checks whether a recorded ISO no longer exists. Only meaningful for ISO targets; while the
        ///     root of the target path is unavailable, the medium is not reported as missing.
        /// </summary>
        private static bool IsRecordedIsoMissing(StartupMediaState state)
        {
            // USB and unknown targets are never reported missing.
            if (state.MediaType != StartupMediaType.Iso)
            {
                return false;
            }

            try
            {
                string target = state.TargetDevice;
                if (string.IsNullOrEmpty(target) || !Path.IsPathRooted(target))
                {
                    return false;
                }

                // Example: "E:\media\rescue.iso" gives root "E:\". If E: is not present, the
                // result is false, so an unplugged drive does not flag the medium as missing.
                string root = Path.GetPathRoot(target);
                if (string.IsNullOrEmpty(root) || !PathProbe.DirectoryExists(root))
                {
                    return false; // root unavailable
                }

                return !PathProbe.FileExists(target);
            }
            catch
            {
                // Any failure while probing counts as not missing.
                return false;
            }
        }

        /// <inheritdoc />
        public void RefreshFortressModeStateIfStale()
        {
            lock (_fortressModeDetectionLock)
            {
                // The lock is released before the refresh, which takes it again to stamp the time.
                // The lock covers only the timestamp, not the detection itself.
                if (DateTime.UtcNow - _lastFortressModeDetectionUtc < FortressModeDetectionMaxAge)
                {
                    return;
                }
            }

            RefreshFortressModeState();
        }

        /// <inheritdoc />
        public void RefreshFortressModeState()
        {
            lock (_fortressModeDetectionLock)
            {
                // Stamped before detection starts, so stale checks during the next 30 seconds
                // return early even while this detection is still running.
                _lastFortressModeDetectionUtc = DateTime.UtcNow;
            }

            FortressModeState state = State.FortressMode;

            const string productName = "OODI";
            string installPath = WinRE.GetProductPayloadDirectory(productName);
            // The payload is expected at the product payload directory plus "OODI.WIM".
            string payloadWim = Path.Combine(installPath, productName + ".WIM");
            string capturedVersion = SharedConfig.GlobalSettings.ExclusiveModeVersion;
            // Full assembly name of the entry assembly, or empty when there is none. It is
            // compared against the captured name to decide on a rebuild.
            string runningVersion = Assembly.GetEntryAssembly()?.GetName().ToString() ?? string.Empty;

            bool payloadPresent = false;
            // An exception while probing counts as an absent payload.
            try { payloadPresent = Directory.Exists(installPath) && File.Exists(payloadWim); } catch { payloadPresent = false; }

            // A recorded FortressMode boot entry that cannot start the environment does not count
            // as configured.
            bool runnable = true;
            // Inside the fortress or BlueCon environment, the boot entry is not checked and
            // runnable stays true.
            if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
            {
                try
                {
                    string unbootableMessage = WinRE.DescribeUnbootableLoader(
                        SharedConfig.GlobalSettings.ExclusiveModeIdentifier, productName);
                    // A null description means the entry can start. The static last-logged message
                    // keeps a repeated description from being logged on every refresh.
                    runnable = unbootableMessage == null;
                    if (unbootableMessage != null && !string.IsNullOrEmpty(SharedConfig.GlobalSettings.ExclusiveModeIdentifier)
                        && unbootableMessage != _lastLoggedUnbootableEntry)
                    {
                        _lastLoggedUnbootableEntry = unbootableMessage;
                        Internals.Log?.Info($"RecoveryStateService: the FortressMode boot entry cannot start the environment - {unbootableMessage}.");
                    }
                }
                catch { runnable = true; }
            }

            // All three conditions must hold. An empty ExclusiveModeIdentifier alone makes the
            // state not configured.
            bool isConfigured = payloadPresent && runnable && !string.IsNullOrEmpty(SharedConfig.GlobalSettings.ExclusiveModeIdentifier);

            // A license change since the last preparation marks the content stale. Computed only
            // while configured.
            bool licenseStale = isConfigured
                && RecoverySnapshotFingerprint.IsStale(state.EmbeddedLicenseFingerprint, CurrentLicenseFingerprint());

            // Reason priority: a recommended rebuild outranks a license change; a recorded version
            // that can no longer be parsed is reported apart from a plain upgrade.
            FortressModeUpdateReason reason;
            // When not configured, the reason is None even if the license changed, because
            // licenseStale is computed only while configured.
            if (!isConfigured)
            {
                reason = FortressModeUpdateReason.None;
            }
            else if (IntegrationVersion.IsRebuildRecommended(capturedVersion, runningVersion))
            {
                // If the captured version still parses, the rebuild is an Upgrade; if it does not,
                // the reason is Content.
                reason = IntegrationVersion.TryGetVersion(capturedVersion, out _)
                    ? FortressModeUpdateReason.Upgrade
                    : FortressModeUpdateReason.Content;
            }
            else
            {
                reason = licenseStale ? FortressModeUpdateReason.License : FortressModeUpdateReason.None;
            }

            // Any reason other than None marks an update as recommended and, below, the status as
            // Outdated.
            bool needsUpdate = reason != FortressModeUpdateReason.None;

            bool windowsReEnabled = false;
            // Only the boolean result is used; the four out values are discarded. A failure counts
            // as disabled.
            try { windowsReEnabled = WinRE.GetReParameter(out _, out _, out _, out _); }
            catch { windowsReEnabled = false; }

            string installPathString = isConfigured ? installPath : null;
            // The stored version is the Version part of the captured full name, for example
            // "1.2.3".
            string version = isConfigured ? ExtractVersion(capturedVersion) : null;
            RecoveryStatus status = !isConfigured
                ? RecoveryStatus.NotConfigured
                : needsUpdate
                    ? RecoveryStatus.Outdated
                    : RecoveryStatus.Configured;

            // LastUpdatedUtc and the embedded fingerprint are not compared, because detection
            // never changes them.
            if (state.IsConfigured == isConfigured && state.InstallPath == installPathString
                && state.Version == version && state.WindowsReEnabled == windowsReEnabled
                && state.UpdateRecommended == needsUpdate && state.UpdateReason == reason
                && state.Status == status)
            {
                return; // no change - avoid needless persistence
            }

            state.IsConfigured = isConfigured;
            state.InstallPath = installPathString;
            state.Version = version;
            state.WindowsReEnabled = windowsReEnabled;
            state.UpdateRecommended = needsUpdate;
            state.UpdateReason = reason;
            state.Status = status;
            Save();
        }

        /// <inheritdoc />
        public void MarkFortressModeUpdatedNow()
        {
            // The status fields are not recomputed here. The next refresh compares the current
            // license against the fingerprint captured here.
            State.FortressMode.LastUpdatedUtc = DateTime.UtcNow;
            // Capture the current license fingerprint so later license changes register as stale.
            State.FortressMode.EmbeddedLicenseFingerprint = CurrentLicenseFingerprint();
            Save();
        }

        /// <summary>
        ///     Fingerprint of the current license data.
        /// </summary>
        private static string CurrentLicenseFingerprint()
        {
            // Both license values feed the fingerprint, so a change in either one can register as
            // stale.
            return RecoverySnapshotFingerprint.ForLicense(
                SharedConfig.GlobalSettings.License,
                SharedConfig.GlobalSettings.License2);
        }

        /// <inheritdoc />
        public void ClearFortressModeState()
        {
            // Resets the fingerprint and timestamp along with the status, so a later preparation
            // starts without a stale license comparison.
            FortressModeState state = State.FortressMode;

            state.IsConfigured = false;
            state.InstallPath = null;
            state.Version = null;
            state.LastUpdatedUtc = null;
            state.UpdateRecommended = false;
            state.UpdateReason = FortressModeUpdateReason.None;
            state.EmbeddedLicenseFingerprint = null;
            state.Status = RecoveryStatus.NotConfigured;

            Save();
        }

        /// <inheritdoc />
        public void RecordStartupMediaCreated(StartupMediaType mediaType, string targetDevice)
        {
            StartupMediaState state = State.StartupMedia;

            state.IsConfigured = true;
            state.LastUpdatedUtc = DateTime.UtcNow;
            // The full product version is stored, so GetStartupMediaState later compares its
            // leading part against Product.MajorString.
            state.Version = Product.VersionString;
            // Host OS version and architecture are recorded at build time, not those of the target
            // machine.
            state.WindowsVersion = Environment.OSVersion.Version.ToString();
            state.Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
            state.MediaType = mediaType;
            state.TargetDevice = targetDevice;
            state.UpdateRecommended = false;
            state.Status = RecoveryStatus.Configured;

            // Fresh from a media build: drop any cached sighting so it is judged from the medium just built.
            PathProbe.Invalidate(targetDevice);

            Save();
        }

        /// <inheritdoc />
        public void Save()
        {
            // Saves the whole global settings, not only the recovery state.
            SharedConfig.GlobalSettings.Save();
        }

        /// <summary>
        ///     Extracts the <c>Version</c> component from an assembly full name
        ///     (e.g. <c>"Fortress, Version=1.2.3, Culture=neutral, PublicKeyToken=..."</c>), or null.
        /// </summary>
        private static string ExtractVersion(string assemblyFullName)
        {
            if (string.IsNullOrEmpty(assemblyFullName))
            {
                return null;
            }

            // Example: the parts " Version=1.2.3" are trimmed and matched case-insensitively,
            // giving "1.2.3". A name without a Version part gives null.
            foreach (string part in assemblyFullName.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith("Version=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring("Version=".Length);
                }
            }

            return null;
        }

        private static bool IsMajorOutdated(string createdVersion, string currentMajor)
        {
            string createdMajor = MajorOf(createdVersion);
            return createdMajor != null
                && int.TryParse(createdMajor, out int createdMajorNumber)
                && int.TryParse(currentMajor, out int currentMajorNumber)
                && createdMajorNumber != currentMajorNumber;
        }

        private static string MajorOf(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return null;
            }

            // "12.1" gives "12" and "12" stays "12". ".5" has its dot at index 0 and stays ".5",
            // which fails to parse, so it is never outdated.
            int dot = version.IndexOf('.');
            return dot > 0 ? version.Substring(0, dot) : version;
        }
    }
}

/*
 * Starts the WPF desktop application: it parses the command line, runs the one-shot switches that
 * each end in ShutdownApp, and otherwise checks for another instance, loads language and
 * configuration, and opens the main window. A background thread loads the in-process EAL and then
 * probes the Windows Service; the chosen engine is published through EngineReady. Once the engine
 * is ready, credentials and schedules are pushed to the service. The schedule sync waits for the
 * drive list, and AfterAllDrivesRead sends it again when it had to be deferred. Unhandled
 * exceptions are logged and reported, with a recovery dialog in FortressMode, and a requested
 * power action runs after exit.
 */
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.DiskImage.Contracts.Protocol;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Engine;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.Support;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Base.Windows;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LogicPartitions = MelsaRa.DiskImage.Shared.Logic.Partitions;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using DiskControlsBackup = MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.DiskImage.WinApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Keyed on the shared single-instance GUID. IsFirstInstanceOfApplication decides whether
        /// an interactive launch or a maintenance switch may go on, and DeInitialize releases it in
        /// ShutdownApp and before a FortressMode relaunch.
        /// </summary>
        private readonly SingleInstance _singleInstance = new SingleInstance(SharedGlobals.WinAppSingleInstanceGuid);
        /// <summary>
        /// Filled by InitLanguage from the language settings file. It supplies the saved language
        /// and the window position the splash uses, so InitLanguage must run before
        /// ShowSplashScreen.
        /// </summary>
        private BasicUserSettings _basicUserSettings = new BasicUserSettings();
        /// <summary>
        /// Receives the placeholder replacements built in InitLanguage. The replacements are
        /// finished before they are handed over.
        /// </summary>
        private AppResourceManager _appResourceManager = new AppResourceManager();
        /// <summary>
        /// Keeps its state across calls. TryRecoverInFortressMode passes each stray UI error to
        /// Evaluate with the time, whether the main window is loaded and whether a relaunch exit
        /// code exists, and gets back the choices to offer.
        /// </summary>
        private readonly MelsaRa.DiskImage.Shared.Support.FortressModeErrorRecovery _fortressModeErrorRecovery =
            new MelsaRa.DiskImage.Shared.Support.FortressModeErrorRecovery();
        
        // Background mode: named mutex handle held for lifetime of background instance
        private System.Threading.Mutex _backgroundInstanceMutex;
        
        // Static splash window for pre-window initialization
        private static SplashWindow _staticSplash;
        
        // DiskImage background init thread
        private Thread _diskImageInitThread;

        /// <summary>
        /// Parsed once from the startup arguments in Application_Startup. It is static, so other
        /// code reads the same parsed switches, and RestartApp passes its Args on to the new
        /// process.
        /// </summary>
        public static AppParameters Params { get; private set; } = new AppParameters();

        /// <summary>
        /// Set only on the interactive path of Application_Startup. It is null before that and on
        /// every maintenance path, which is why the exception handlers and operation checks reach
        /// it through null-conditional access.
        /// </summary>
        public MainWindow MainWnd { get; set; }

        /// <summary>
        /// True for either background switch. It suppresses message boxes, and it replaces the
        /// single-instance check with the background mutex in Application_Startup.
        /// </summary>
        public static bool RunInBackground
        {
            get
            {
                // Either switch is enough. For example, a launch with only the application switch
                // still counts as a background run.
                return Params.RunApplicationInBackground || Params.RunBackupInBackground;
            }
        }

        public static bool ShutDownAfterProcess { get; set; }

        /// <summary>
        /// Set on the init thread from the in-process engine, in both service and in-process mode,
        /// because disk enumeration always goes through it. It stays null until then, so the rescan
        /// methods test IsInitialized through a null-conditional access.
        /// </summary>
        public static DiskImageEAL DiskImageEAL { get; set; }

        /// <summary>
        /// Engine used by every backup/restore/verify/browse/clone/partition call site.
        /// When the service is available this is a <see cref="ServiceBackedEngine"/>
        /// and the work itself runs in the Windows Service. Environments without a service
        /// (FortressMode, portable) fall back to an in-process <see cref="DirectEalEngine"/>.
        /// </summary>
        public static IDiskImageEngine Engine { get; private set; } = null;

        /// <summary>
        /// Signals whether the engine initialized (or failed to).
        /// </summary>
        private static readonly TaskCompletionSource _engineReadyTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completes when the init thread finishes; it faults when initialization throws.
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        /// that completes the task.
        /// </summary>
        public static Task EngineReady => _engineReadyTcs.Task;
        /// <summary>
        /// Only a successful completion counts. Both a pending task and a faulted one give false.
        /// </summary>
        public static bool IsEngineReady => _engineReadyTcs.Task.IsCompletedSuccessfully;

        // Signals that the physical disk/partition list has been read.
        private static readonly TaskCompletionSource _drivesReadyTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completed through MarkDrivesReady or MarkDrivesFailed. WaitForPartitionsEnumerated waits
        /// on it, and AfterAllDrivesRead reads it through IsDrivesReady.
        /// </summary>
        public static Task DrivesReady => _drivesReadyTcs.Task;
        public static bool IsDrivesReady => _drivesReadyTcs.Task.IsCompletedSuccessfully;

        /// <summary>
        /// TrySetResult, so a second report does nothing. The installer sync and the normal drive
        /// read can both mark the list, and the first completion wins.
        /// </summary>
        internal static void MarkDrivesReady() => _drivesReadyTcs.TrySetResult();
        /// <summary>
        /// A failure makes DrivesReady faulted. WaitForPartitionsEnumerated then stops waiting on
        /// the task and polls the list until its deadline instead.
        /// </summary>
        internal static void MarkDrivesFailed(Exception ex) => _drivesReadyTcs.TrySetException(ex);

        private void ShowSplashScreen()
        {
            // A background backup launch shows no splash.
            if (!Params.RunBackupInBackground)
            {
                // Placed at the saved window position. The splash is kept in a static field until
                // CloseSplashScreen or the main window start uses it.
                _staticSplash = new SplashWindow(SharedGlobals.SplashWindowSettings, _basicUserSettings.WindowPosition);
                _staticSplash.Show(false, false);
            }
        }

        /// <summary>
        /// Closes the splash with a 150 ms delay and clears the field, so a second call does
        /// nothing.
        /// </summary>
        public void CloseSplashScreen()
        {
            if (_staticSplash != null)
            {
                _staticSplash.Close(TimeSpan.FromMilliseconds(150));
                _staticSplash = null;
            }
        }

        /// <summary>
        /// Rescans the disks asynchronously, bounded by the disk enumeration timeout.
        /// </summary>
        public async Task RescanDisksAsync()
        {
            // The rescan runs only when the EAL is initialized. Before the engine is ready, or
            // after it failed, the method returns without doing anything.
            if (DiskImageEAL?.IsInitialized == true)
            {
                Logging.Internals.Log?.Info("Rescanning disks asynchronously");
                try
                {
                    using var ct = new CancellationTokenSource();
                    // The token cancels InitAsync after the configured enumeration timeout. For
                    // example, with a 60-second setting, a disk that hangs ends in the
                    // cancellation branch after 60 s, which logs the timeout.
                    ct.CancelAfter(TimeSpan.FromSeconds(SharedConfig.DiskEnumerationTimeoutSeconds));

                    await SharedGlobals.DiskImageControl.DiskImagePartitionList.InitAsync(DiskImageEAL, ct.Token);

                    Logging.Internals.Log?.Info("Disk rescan completed successfully");
                }
                catch (OperationCanceledException)
                {
                    Logging.Internals.Log?.Error($"Disk rescan timed out after {SharedConfig.DiskEnumerationTimeoutSeconds} seconds");
                }
                catch (Exception ex)
                {
                    // Any other error is logged and swallowed, so the caller's await never throws.
                    Logging.Internals.Log?.Error("Error during disk rescan", ex);
                }
            }
        }

        /// <summary>
        /// Result of the service version/feature handshake made at engine selection;
        /// null when no service was probed or it did not answer.
        /// </summary>
        internal static ServiceCompatibilityResult ServiceCompatibility { get; private set; }

        /// <summary>
        /// Whether the connected service supports uploading second copies to the cloud.
        /// </summary>
        internal static bool ServiceUploadsToCloud => ServiceCompatibility?.IsFeatureSupported("second-copy-cloud") ?? false;

        /// <summary>
        /// Connect timeout of the service probe.
        /// </summary>
        private static readonly TimeSpan ServiceProbeTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Operation timeout of the service probe's version handshake.
        /// </summary>
        private static readonly TimeSpan ServiceInitTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Watchdog over the background engine initialization.
        /// </summary>
        private static readonly TimeSpan EngineInitWatchdog = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Runs once the engine is ready; Engine must be set by then. Credentials go first because
        /// registering the router starts the schedule sync, and the service may run uploads for
        /// those schedules. Both steps return at once in in-process mode.
        /// </summary>
        internal void OnEngineReadyStartupSetup()
        {
            // Push existing credentials to the service before it runs any uploads.
            SyncCredentialsToServiceIfNeeded();

            RegisterScheduleServiceRouterIfNeeded();
        }

        /// <summary>
        /// Starts the engine initialization on a background thread.
        /// </summary>
        private void InitThread()
        {
            // Hands the pending ready task to EngineReadiness before the thread starts, so its
            // readiness is known while init is still running.
            EngineReadiness.Initializing(_engineReadyTcs.Task);
            // EngineInitRunner.Start gets the init delegate, the ready source, the three-minute
            // watchdog and a name. The started thread is kept in _diskImageInitThread.
            _diskImageInitThread = EngineInitRunner.Start(() =>
            {
                try
                {
                    Logging.Internals.Log?.Info("Initializing DiskImage engine...");

                    // Always load the full feature set in-process: it is the backup engine
                    // when no service is available.
                    var local = new DirectEalEngine();
                    // A blocking wait is acceptable here because this delegate runs on the init
                    // thread, not the dispatcher.
                    local.InitializeAsync().GetAwaiter().GetResult();
                    // DiskImageEAL is assigned before Engine, from the local engine, even when the
                    // service will take the backups.
                    DiskImageEAL = local.GetEal();
                    // Engine selection probes the service with short timeouts. When the probe
                    // fails, the in-process engine loaded above is returned.
                    Engine = SelectBackupEngine(local);
                    Logging.Internals.Log?.Info($"DiskImage engine initialized (backups run {(Engine.IsDirectMode ? "in-process" : "in the service")}).");
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown, so the runner sees the failure.
                    Logging.Internals.Log?.Error("DiskImage engine failed to initialize", ex);
                    throw;
                }
            },
            _engineReadyTcs,
            EngineInitWatchdog,
            "DiskImage engine init");
        }

        /// <summary>
        /// Picks the backup engine for this session. Service-first: a running, version-compatible
        /// service takes the backup work. FortressMode, portable and sessions where the service is
        /// unavailable fall through to the in-process EAL. A probe failure or a blocking
        /// compatibility mismatch keeps the in-process engine.
        /// </summary>
        private static IDiskImageEngine SelectBackupEngine(DirectEalEngine directEngine)
        {
            // FortressMode / portable: no Windows Service can exist, so skip the probe entirely.
            if (EngineFactory.ShouldForceDirectMode)
            {
                // FortressMode and portable sessions never probe the pipe; ServiceCompatibility
                // stays null there.
                Logging.Internals.Log?.Info("Engine selection: in-process EAL (FortressMode/portable) — service not used.");
                // Returned without touching ServiceCompatibility, which keeps
                // ServiceUploadsToCloud false.
                return directEngine;
            }

            try
            {
                // Bounded probe with short timeouts, so a stopped service does not stall startup.
                var probeTransport = new NamedPipeTransport(null, ServiceProbeTimeout, ServiceInitTimeout);
                // This client exists only for the probe. A successful session gets its own client
                // with the default timeouts.
                var probeClient = new DiskImageServiceClient(probeTransport);
                var probe = new ServiceBackedEngine(probeClient);

                // Connects and runs the version handshake within the probe timeouts. Any exception
                // ends in the catch below, and the in-process engine is used.
                probe.InitializeAsync().GetAwaiter().GetResult();

                // Stored even when the probe is not ready. This lets
                // ShowServiceCompatibilityMessage report a blocking mismatch after the session
                // falls back to the in-process engine.
                ServiceCompatibility = probe.Compatibility;
                if (ServiceCompatibility != null)
                {
                    string compat = "Engine selection: " + ServiceCompatibility.ToLogString();
                    // A blocking result is logged as a warning and any other result as info. The
                    // text comes from ToLogString in both cases.
                    if (ServiceCompatibility.IsBlocking)
                        Logging.Internals.Log?.Warning(compat);
                    else
                        Logging.Internals.Log?.Info(compat);
                }

                // Only a ready probe hands the backup work to the service. Every other outcome
                // disposes the probe and falls through to the in-process engine.
                if (probe.IsReady)
                {
                    Logging.Internals.Log?.Info("Engine selection: service-backed engine (backups run in the service).");

                    // The session engine gets its own client with default timeouts.
                    var uiClient = new DiskImageServiceClient(new NamedPipeTransport());
                    // ForSession builds the session engine from the new client and the probe.
                    var engine = ServiceBackedEngine.ForSession(uiClient, probe);
                    // The probe is disposed only after ForSession has used it.
                    probe.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    return engine;
                }

                // Told apart only by IsBlocking: a blocking mismatch also means service scheduling
                // is off, while a plain unavailable service is just logged.
                Logging.Internals.Log?.Info(ServiceCompatibility?.IsBlocking == true
                    ? "Engine selection: service is version-incompatible; using in-process EAL for backups and disabling service scheduling."
                    : "Engine selection: service unavailable or its engine is not loaded; using in-process EAL for backups.");
                // The probe is disposed on the non-ready path as well. An exception from the
                // dispose lands in the catch and is logged as a probe failure.
                probe.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Only the message is logged; startup continues with the in-process engine.
                Logging.Internals.Log?.Warning($"Engine selection: service probe failed ({ex.Message}); using in-process EAL for backups.");
            }

            // Every path that does not return a ready service engine ends here.
            return directEngine;
        }

        /// <summary>
        /// Blocking rescan. It first lets a running drive read finish within DriveListReadWait,
        /// then rescans through the EAL, rebuilds the partition list and, when the list is
        /// complete, runs AfterAllDrivesRead.
        /// </summary>
        public void RescanDisks()
        {
            if (DiskImageEAL?.IsInitialized == true)
            {
                // FinishRunningRead gets the enumeration timeout as its wait. A false result means
                // the earlier read is still running, and the rescan is skipped.
                if (!DriveListReader.FinishRunningRead(DriveListReadWait))
                {
                    // A drive does not respond and a disk read still runs. A second rescan
                    // would queue behind it and hang this thread as well.
                    Logging.Internals.Log?.Warning("Rescanning disks skipped: the drives are still being read; a drive does not respond");
                    return;
                }

                Logging.Internals.Log?.Info("Rescanning disks");
                DiskImageEAL?.RescanDisks();

                Logging.Internals.Log?.Info("Updating partitions");

                // Update DiskImagePartitionList
                SharedGlobals.DiskImageControl.DiskImagePartitionList.Init(DiskImageEAL);

                // An incomplete list skips AfterAllDrivesRead, so a deferred schedule sync stays
                // pending until a later complete read.
                if (IsDriveListComplete)
                {
                    AfterAllDrivesRead();
                }
            }
        }

        /// <summary>
        /// Shows the warning at most once per process, and only for a blocking result in an
        /// interactive session.
        /// </summary>
        internal static void ShowServiceCompatibilityMessage()
        {
            ServiceCompatibilityResult compat = ServiceCompatibility;
            if (compat == null || !compat.IsBlocking)
                return;
            if (RunInBackground || _serviceCompatibilityMessageShown)
                return;
            // Set before the box is shown, so a second call while the box is open returns early.
            _serviceCompatibilityMessageShown = true;
            // Missing versions are replaced: the client uses its own version string, and the
            // service uses the resource text for an unknown version.
            string client = string.IsNullOrEmpty(compat.ClientVersion) ? Product.VersionStringComplete : compat.ClientVersion;
            string service = string.IsNullOrEmpty(compat.ServiceVersion) ? MelsaRa.DiskImage.Resources.Properties.Resources.ServiceCompatibility_UnknownVersion : compat.ServiceVersion;

            string message;
            // ClientTooNew and MissingFeatures have their own texts, and MissingFeatures lists the
            // features joined with commas. Every other blocking status uses the text for an
            // outdated service.
            switch (compat.Status)
            {
                case ServiceCompatibilityStatus.ClientTooNew:
                    // UI too new for the running service.
                    message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ServiceCompatibility_ClientOutdated_Msg, client, service);
                    break;
                case ServiceCompatibilityStatus.MissingFeatures:
                    // Service predates required features.
                    message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ServiceCompatibility_MissingFeatures_Msg,
                        client, service, string.Join(", ", compat.MissingFeatures));
                    break;
                default:
                    message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.ServiceCompatibility_ServiceOutdated_Msg, client, service);
                    break;
            }

            // Shown with MessageBoxEx as a warning with an OK button only.
            MessageBoxEx.Show(message, MelsaRa.DiskImage.Resources.Properties.Resources.ServiceCompatibility_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Syncs existing credentials from the local credential store to the service.
        /// This ensures the service has all credentials before any uploads begin.
        /// </summary>
        private void SyncCredentialsToServiceIfNeeded()
        {
            // In in-process mode the backups read the local credential store directly, so nothing
            // is pushed.
            if (Engine.IsDirectMode)
            {
                return;
            }

            try
            {
                var credentials = NetworkCredentialManager.GetAllStoredCredentials();
                // A null list or an empty list ends the sync before anything is logged.
                if (credentials == null || credentials.Count == 0)
                {
                    return;
                }

                Logging.Internals.Log?.Info($"Syncing {credentials.Count} network credential(s) to service...");

                foreach (var credential in credentials)
                {
                    // Remote destination keys go to the service's remote store. A failed store is
                    // logged per credential, and the loop goes on with the next entry.
                    if (RemoteDestinationRules.IsCredentialKey(credential.Target))
                    {
                        // Remote destination credential: upload it to the service's store.
                        try
                        {
                            // Null user names and secrets are sent as empty strings. Each call is
                            // awaited synchronously before the next credential.
                            Engine.StoreRemoteCredentialAsync(new EngineRemoteCredential
                            {
                                Key = credential.Target,
                                Username = credential.Username ?? string.Empty,
                                Secret = credential.Password ?? string.Empty
                            }).GetAwaiter().GetResult();
                        }
                        catch (Exception storeEx)
                        {
                            Logging.Internals.Log?.Warning($"Could not sync the credential for '{credential.Target}' to the service: {storeEx.Message}");
                        }
                        continue;
                    }

                    // Only targets that resolve to a UNC share root are sent as share credentials.
                    // Everything else in the store is left out.
                    if (UncShareRoot.Of(credential.Target) != null)
                    {
                        Engine.StoreNetworkCredentialAsync(new EngineNetworkCredential
                        {
                            UncShareRoot = credential.Target,
                            Username = credential.Username ?? string.Empty,
                            Password = credential.Password ?? string.Empty
                        }).GetAwaiter().GetResult();
                    }
                    // Other entries are not share credentials.
                }

                // Reached only when the whole loop finished without an exception escaping to the
                // outer catch.
                Logging.Internals.Log?.Info("Network credentials synced to service successfully.");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Failed to sync credentials to service", ex);
            }
        }

        /// <summary>
        /// Registers the service schedule router with the backup system.
        /// All schedule operations (create, update, delete, run now) will be
        /// forwarded to the DiskImageService via named pipe.
        /// </summary>
        private void RegisterScheduleServiceRouterIfNeeded()
        {
            // In-process mode leaves no router registered and tears down the cache that
            // StartScheduleStatusEarly may have created.
            if (Engine.IsDirectMode)
            {
                // No service: drop the schedule status cache as well.
                StopScheduleStatus();
                return;
            }

            // The service owns scheduling.
            try
            {
                Logging.Internals.Log?.Info("Registering service schedule router (service mode)");
                // Setting the router makes schedule operations go to the service.
                // AfterAllDrivesRead checks this property to decide whether to send the schedules
                // again.
                Schedule.ServiceRouter = new ServiceScheduleRouter();
                // Reuses the cache started early; one is created only if the early start did not
                // produce one.
                ScheduleStatusCache ??= CreateScheduleStatusProvider();
                Schedule.StatusProvider = ScheduleStatusCache;

                // Fire-and-forget on a pool thread, because the sync blocks for up to 30 seconds
                // waiting for the drive list.
                _ = Task.Run(SyncExistingSchedulesToService);
            }
            catch (Exception ex)
            {
                // A registration error is logged; the session continues without a router or
                // schedule sync.
                Logging.Internals.Log?.Error("Failed to register the service schedule router", ex);
            }
        }

        /// <summary>
        /// Starts the schedule status cache early, so the plan rows know the service's
        /// schedule state from the first UI frame.
        /// </summary>
        private static void StartScheduleStatusEarly()
        {
            if (EngineFactory.ShouldForceDirectMode) return;  // nobody to ask: no service in this environment
            try
            {
                // Created before engine selection has decided anything.
                // RegisterScheduleServiceRouterIfNeeded later keeps it, or removes it when the
                // session runs in-process.
                ScheduleStatusCache = CreateScheduleStatusProvider();
                Schedule.StatusProvider = ScheduleStatusCache;
            }
            catch (Exception ex)
            {
                // A failure only leaves the provider unset; startup goes on.
                Logging.Internals.Log?.Warning("Could not ask the service for the schedules' status at startup: " + ex.Message);
            }
        }

        /// <summary>Stops the schedule status cache when no service is used in this session.</summary>
        private static void StopScheduleStatus()
        {
            // The provider is cleared before the cache is disposed, so Schedule no longer hands
            // out a disposed cache.
            var cache = ScheduleStatusCache;
            if (cache == null) return;
            Schedule.StatusProvider = null;
            ScheduleStatusCache = null;
            cache.Dispose();
        }

        /// <summary>
        /// Set by StartScheduleStatusEarly or RegisterScheduleServiceRouterIfNeeded, and cleared by
        /// StopScheduleStatus.
        /// </summary>
        internal static ScheduleStatusCache ScheduleStatusCache { get; private set; }

        /// <summary>
        /// The status cache: one bulk GetSchedules per pull refreshes every backup set's
        /// service status; the second-copy uploads are pulled from the service's jobs.
        /// </summary>
        private static ScheduleStatusCache CreateScheduleStatusProvider()
        {
            // One pipe client serves both delegates for the lifetime of the cache.
            var client = new DiskImageServiceClient(new NamedPipeTransport());
            // The cache gets three arguments: the schedule fetch, null, and the job fetch for
            // second-copy uploads.
            return new ScheduleStatusCache(async ct =>
            {
                // Bulk variant: one GetSchedules round-trip for the whole list.
                var listDto = await client.GetSchedulesAsync(ct).ConfigureAwait(false);
                var result = new Dictionary<Guid, ScheduleStatus>();

                foreach (var dto in listDto.Definitions)
                {
                    // Entries whose id is not a GUID are skipped, so marker keys never reach the
                    // plan rows.
                    if (!Guid.TryParse(dto.Id, out Guid defGuid)) continue;
                    // The indexer assignment means a repeated GUID keeps its last entry. Missing
                    // removal and own-run lists stay null rather than becoming empty.
                    result[defGuid] = new ScheduleStatus(
                        dto.Enabled,
                        dto.NextRunAtUtc,
                        dto.LastRunAtUtc,
                        dto.LastRunResult,
                        dto.LastRunError,
                        dto.RetentionRemovals?.Select(r => r.FileName).ToList(),
                        SecondCopyResult.FromOutcome(dto.LastSecondCopy, backupFilename: null, backupJobId: dto.LastJobId),
                        dto.LastRunInProgress,
                        dto.LastRunScheduledForUtc,
                        dto.LastRunCompletedAtUtc,
                        dto.OwnRunFiles?.Select(r => r.FileName).ToList());
                }

                return result;
            }, null,
            async ct =>
            {
                // Job list fetched in one call; SecondCopyUpload.ByBackupSet groups it by backup
                // set.
                var listJobs = await client.GetJobsAsync(ct).ConfigureAwait(false);
                return SecondCopyUpload.ByBackupSet(listJobs.Jobs);
            });
        }

        /// <summary>
        /// Removes legacy Task Scheduler tasks that earlier versions created. Not done in
        /// FortressMode or portable mode. Fire-and-forget; does nothing when no legacy tasks exist.
        /// </summary>
        private static void RemoveLegacyOsScheduledTasks()
        {
            // Neither FortressMode nor portable mode removes tasks.
            if (SharedConfig.IsFortressMode || SharedConfig.IsPortable)
            {
                return;
            }

            // Fire-and-forget on a pool thread, so startup does not wait for the Task Scheduler.
            _ = Task.Run(LegacyOsTaskCleanup.RemoveAllApplicationTasks);
        }

        /// <summary>
        /// Releases the single instance and shuts the application down.
        /// </summary>
        public void ShutdownApp()
        {
            // Releases the single-instance claim before Shutdown, so a later launch is not refused
            // as a second instance.
            Logging.Internals.Log?.Info("Initiating safe app shutdown");
            _singleInstance.DeInitialize();
            // Shutdown raises OnExit, which releases the background mutex, closes the log and runs
            // any pending power action.
            Shutdown();
        }

        /// <summary>
        /// A scheduled-backup launch from an earlier version's Task Scheduler task: the run is
        /// forwarded to the Windows Service instead of running in-process.
        /// </summary>
        private static void HandleLegacyScheduledBackupLaunch(Guid backupSetId)
        {
            // Runs on the startup thread before language, configuration or engine are loaded.
            Logging.Internals.Log?.Warning($"Legacy scheduled-backup launch for set {backupSetId}: forwarding to the Windows Service (the in-process path is retired).");

            try
            {
                // Nothing is forwarded without a service. The legacy tasks are also kept, because
                // the finally block skips FortressMode and portable mode.
                if (EngineFactory.ShouldForceDirectMode)
                {
                    // FortressMode/portable: no service — nothing can run it.
                    Logging.Internals.Log?.Error("Legacy scheduled-backup launch: no Windows Service in this environment (FortressMode/portable); nothing was started.");
                    return;
                }

                // A short bound, so an absent service does not keep this launch waiting.
                var result = LegacyScheduledLaunchForwarder.ForwardAsync(
                    new DiskImageServiceClient(new NamedPipeTransport(requestTimeout: TimeSpan.FromSeconds(2))),
                    backupSetId).GetAwaiter().GetResult();
                // The forwarder reports success, outcome and detail. A failure is logged as an
                // error, and no in-process run is started.
                if (result.Succeeded)
                    Logging.Internals.Log?.Info("Legacy scheduled-backup launch: " + result.Detail);
                else
                    Logging.Internals.Log?.Error($"Legacy scheduled-backup launch not forwarded ({result.Outcome}): {result.Detail}");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Legacy scheduled-backup launch failed", ex);
            }
            finally
            {
                // Runs whether forwarding succeeded, failed or threw, but never in FortressMode or
                // portable mode.
                if (!SharedConfig.IsFortressMode && !SharedConfig.IsPortable)
                {
                    LegacyOsTaskCleanup.RemoveAllApplicationTasks();
                }
            }
        }

        /// <summary>
        /// Adopts internal drives that are missing from whole-PC plans into those plans and
        /// persists the change. Called once all drives have been read.
        /// </summary>
        internal static bool AdoptMissingInternalDrivesIntoWholePcPlans()
        {
            // FortressMode never changes plans and reports no change.
            if (SharedConfig.IsFortressMode)
                return false;

            bool changed = false;
            try
            {
                var driveList = SharedGlobals.DiskImageControl.DiskImagePartitionList;
                // Iterates over a snapshot. The |= sets changed once any plan adopts a drive; for
                // example, three plans adopting 0, 2 and 0 drives give true and a single Save.
                foreach (var set in SharedConfig.GlobalSettings.BackupSets.ToList())
                    changed |= set.AdoptMissingInternalDrives(driveList).Count > 0;
                if (changed)
                    SharedConfig.GlobalSettings.Save();
            }
            catch (Exception ex)
            {
                // After an error, the method still returns whatever changed was when it failed,
                // possibly before Save ran.
                Logging.Internals.Log?.Error("Adding internal drives to whole-PC backups failed", ex);
            }
            return changed;
        }

        /// <summary>
        /// Pushes every backup plan's schedule to the service and prunes service schedules
        /// whose plans no longer exist. Runs off the dispatcher: schedule conversion needs
        /// the drive list. Returns true when every schedule was handed to the service cleanly.
        /// </summary>
        private static bool SyncExistingSchedulesToService()
        {
            // synced turns false on a deferral, on a plan whose WriteTask returns false or throws,
            // and on any outer exception. Hot-plug capture and pruning still run when the plan
            // sync was deferred, and their outcome does not affect the result.
            bool synced = true;
            try
            {
                // Conversion needs the drive list; the timed wait runs on this thread.
                WaitForPartitionsEnumerated(TimeSpan.FromSeconds(30));

                // Never start a second disk enumeration: when the drives are not all read yet,
                // the schedule sync is sent once they are.
                if (!MayScheduleSyncUseDriveList())
                {
                    // The deferral is recorded by MayScheduleSyncUseDriveList. AfterAllDrivesRead
                    // then sends the schedules once the list is complete.
                    synced = false;
                    Logging.Internals.Log?.Warning("SyncExistingSchedulesToService: not all drives have been read yet; the schedules are sent to the service once they have.");
                }
                else foreach (var set in SharedConfig.GlobalSettings.BackupSets.ToList())
                {
                    try
                    {
                        // A plan without a schedule gives null, which is not counted as a failure;
                        // only an explicit false is.
                        if (set.Schedule?.WriteTask(set) == false)
                        {
                            synced = false;
                        }
                    }
                    catch (Exception innerEx)
                    {
                        // A plan that throws fails the sync but does not stop the others.
                        synced = false;
                        Logging.Internals.Log?.Debug($"SyncExistingSchedulesToService: WriteTask failed for {set.ID}: {innerEx.Message}");
                    }
                }

                // Capture the drive identifiers of hot-plug plans and save when any changed.
                if (SharedConfig.GlobalSettings.BackupSets.ToList().Count(p => p.IsHotplug && p.CaptureHotplugDriveIdentifier()) > 0)
                    SharedConfig.GlobalSettings.Save();

                // Delete service schedules for plans that no longer exist.
                PruneOrphanedServiceSchedules();
            }
            catch (Exception ex)
            {
                // Any outer exception marks the sync as failed, which keeps the installer path
                // from removing the legacy tasks.
                synced = false;
                Logging.Internals.Log?.Error("SyncExistingSchedulesToService failed", ex);
            }
            return synced;
        }

        // Bound on the installer-time schedule sync (/SYNCSCHEDULES); after it the application
        // quits and its next start syncs the schedules.
        private static readonly TimeSpan InstallerScheduleSyncLimit = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Races the sync against the five-minute limit and always calls ShutdownApp afterwards. A
        /// sync that overran keeps running until the process ends.
        /// </summary>
        private async Task RunInstallerScheduleSyncAsync()
        {
            try
            {
                var sync = SyncSchedulesForInstallerAsync();
                // ConfigureAwait(true) returns to the dispatcher, so ShutdownApp in the finally
                // block runs on the UI thread.
                if (await Task.WhenAny(sync, Task.Delay(InstallerScheduleSyncLimit)).ConfigureAwait(true) != sync)
                {
                    Logging.Internals.Log?.Warning($"/SYNCSCHEDULES: not finished after {InstallerScheduleSyncLimit.TotalMinutes} minutes; the application quits, its next start syncs the schedules.");
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("/SYNCSCHEDULES failed", ex);
            }
            finally
            {
                ShutdownApp();
            }
        }

        /// <summary>
        /// Order: wait for the engine, give up in in-process mode, read the drive list within the
        /// enumeration timeout, adopt drives, mark the drives ready, then sync credentials, router
        /// and schedules on a pool thread. Legacy tasks are removed only when every schedule was
        /// taken.
        /// </summary>
        private async Task SyncSchedulesForInstallerAsync()
        {
            try
            {
                // A faulted engine init rethrows here and ends in the general catch.
                await EngineReady.ConfigureAwait(true);
                if (Engine.IsDirectMode)
                {
                    Logging.Internals.Log?.Warning("/SYNCSCHEDULES: the backup service cannot be used; the schedules are synced at the next start of the application.");
                    return;
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SharedConfig.DiskEnumerationTimeoutSeconds));
                // A timeout raises OperationCanceledException, which the catch below turns into a
                // warning.
                await SharedGlobals.DiskImageControl.DiskImagePartitionList.InitAsync(DiskImageEAL, cts.Token).ConfigureAwait(true);

                AdoptMissingInternalDrivesIntoWholePcPlans();
                // Marking the list ready here lets WaitForPartitionsEnumerated in the sync return
                // at once.
                MarkDrivesReady();

                bool synced = await Task.Run(() =>
                {
                    SyncCredentialsToServiceIfNeeded();
                    // Only the router is set on this path; no status cache is created.
                    Schedule.ServiceRouter = new ServiceScheduleRouter();
                    return SyncExistingSchedulesToService();
                }).ConfigureAwait(true);

                if (synced)
                {
                    Logging.Internals.Log?.Info("/SYNCSCHEDULES: every schedule is with the service; removing the Task Scheduler tasks of earlier versions.");
                    // Legacy tasks are removed only after a complete sync, so a plan the service
                    // did not take keeps its old task.
                    await Task.Run(LegacyOsTaskCleanup.RemoveAllApplicationTasks).ConfigureAwait(true);
                }
                else
                {
                    Logging.Internals.Log?.Warning("/SYNCSCHEDULES: the service did not take every schedule; the rest are synced at the next start of the application.");
                }
            }
            catch (OperationCanceledException)
            {
                // The disks could not be read in time. Nothing is sent, and the next normal start
                // syncs the schedules.
                Logging.Internals.Log?.Warning($"/SYNCSCHEDULES: the disks could not be read within {SharedConfig.DiskEnumerationTimeoutSeconds} seconds; the schedules are synced at the next start of the application.");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("/SYNCSCHEDULES: syncing the schedules failed; they are synced at the next start of the application.", ex);
            }
        }

        /// <summary>
        /// Drops service schedules without a matching plan on disk. Entries whose keys are
        /// not GUIDs are untouched.
        /// </summary>
        private static void PruneOrphanedServiceSchedules()
        {
            // Removal needs a complete local plan list and a reachable service. Every error is
            // logged at debug level and otherwise ignored.
            try
            {
                // Absence is only evidence when the backup-set collection loaded completely.
                if (!SharedConfig.GlobalSettings.BackupSets.LoadCompleted)
                {
                    Logging.Internals.Log?.Warning("PruneOrphanedServiceSchedules: skipped — the backup-set collection did not load completely, so absence is not evidence.");
                    return;
                }

                // A two-second request timeout keeps a stopped service from holding the sync.
                var client = new DiskImageServiceClient(new NamedPipeTransport(requestTimeout: TimeSpan.FromSeconds(2)));
                // An unreachable service means nothing is pruned and no runs are stopped.
                if (!client.IsServiceAvailableAsync().GetAwaiter().GetResult()) return;

                // Compared case-insensitively. Only sets with a plan count, so a set without a
                // plan is treated as absent and its service schedule is removed.
                var planGuids = new HashSet<string>(
                    SharedConfig.GlobalSettings.BackupSets.ToList()
                        .Where(s => s.HasBackupPlan)
                        .Select(s => s.ID.ToString()),
                    System.StringComparer.OrdinalIgnoreCase);

                var list = client.GetSchedulesAsync().GetAwaiter().GetResult();
                int removed = 0;
                foreach (var definition in list.Definitions)
                {
                    if (!Guid.TryParse(definition.Id, out _)) continue;     // marker keys are not GUIDs
                    // A schedule whose GUID matches a local plan is kept; every other GUID entry
                    // is deleted.
                    if (planGuids.Contains(definition.Id)) continue;

                    try
                    {
                        // Each delete is awaited separately. A failed delete is logged at debug
                        // level and the loop moves on.
                        client.DeleteScheduleAsync(definition.Id, true).GetAwaiter().GetResult();
                        removed++;
                        Logging.Internals.Log?.Info($"PruneOrphanedServiceSchedules: removed orphan schedule {definition.Id} ({definition.Name}).");
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Debug($"PruneOrphanedServiceSchedules: delete {definition.Id} failed: {ex.Message}");
                    }
                }
                if (removed > 0)
                    Logging.Internals.Log?.Info($"PruneOrphanedServiceSchedules: removed {removed} orphaned service schedule(s).");

                // The same set of local plans decides which active service runs are stopped.
                StopServiceRunsOfDeletedPlans(client, planGuids);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("PruneOrphanedServiceSchedules failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the service's active backup runs whose plans no longer exist here.
        /// </summary>
        private static void StopServiceRunsOfDeletedPlans(DiskImageServiceClient client, HashSet<string> plansHere)
        {
            // Blocks on the active-job list; an exception propagates to the caller's catch.
            var active = client.GetActiveJobsAsync().GetAwaiter().GetResult();
            // Only backup jobs without context metadata, with a GUID definition id that has no
            // local plan, are treated as orphaned. Distinct means a plan with several jobs is
            // stopped once.
            var orphaned = active.Jobs
                .Where(j => j.Type == Contracts.Enums.JobType.Backup
                            && j.ContextMetadata == null
                            && Guid.TryParse(j.DefinitionId, out _)
                            && !plansHere.Contains(j.DefinitionId))
                .Select(j => j.DefinitionId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (string planId in orphaned)
            {
                try
                {
                    Logging.Internals.Log?.Info($"Stopping the service's run of deleted plan {planId}.");
                    // Deleting the schedule for the plan id is how the run is stopped here.
                    client.DeleteScheduleAsync(planId, true).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Debug($"StopServiceRunsOfDeletedPlans: {planId}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Bounded wait until the drive/partition lists are populated. Blocks the calling
        /// background thread, never the App thread. If the init fails, the sync goes on
        /// after the timeout instead of waiting forever.
        /// </summary>
        private static void WaitForPartitionsEnumerated(TimeSpan timeout)
        {
            // The deadline is fixed before the first wait. For a 30-second timeout where init
            // fails after 2 s, Wait throws early and the loop polls the list every 250 ms for the
            // remaining 28 s.
            var deadline = DateTime.UtcNow + timeout;
            try
            {
                // Success returns at once. A plain timeout leaves no time before the deadline, so
                // the loop is skipped and the warning is logged.
                if (DrivesReady.Wait(timeout))
                    return;
            }
            catch (AggregateException)
            {
                // DrivesReady faulted (init failed); retry on the list until the deadline.
            }

            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // Any entry at all counts as populated, even when the read is not complete.
                    if (SharedGlobals.DiskImageControl.DiskImagePartitionList.Count > 0)
                        return;
                }
                catch
                {
                    // List not ready yet; keep waiting until the deadline.
                }
                // Blocking sleep; this method must only run off the dispatcher.
                Thread.Sleep(250);
            }

            // The sync goes on after the warning, so plans may be converted without their source
            // volumes.
            Logging.Internals.Log?.Warning("SyncExistingSchedulesToService: disk/partition list not populated within timeout; schedule sync may resolve no source volumes.");
        }

        /// <summary>
        /// The log is created only when enabled by file or in FortressMode. The three legacy
        /// cleanups at the end run in every case.
        /// </summary>
        private void InitLog()
        {
            if (GlobalSettings.CheckLogEnabledFromFile || SharedConfig.IsFortressMode)
            {
                if (SharedConfig.IsFortressMode)
                {
                    string startupPath = SharedConfig.StartupPath;

                    // In FortressMode the log files are placed on the RAM drive when it validates.
                    // Otherwise the startup path is used.
                    var fortressInit = FortressModeLoggingManager.InitializeForFortressMode(startupPath, "JalbeVo.log", "JalbeVoEngine.log");

                    // A validated RAM drive log path is authoritative.
                    SharedConfig.LoggingPath = fortressInit.ValidatedPath ?? startupPath;
                }

                // The file name and level come from configuration, so SharedGlobals.Init must have
                // run first.
                Logging.Internals.Log = new Log();
                Logging.Internals.Log?.Initialize(SharedConfig.WinAppLoggingFilename, "OODI", SharedConfig.GlobalSettings.LogLevel, false, false, true);

                // Route the virtual disk and pipe trust messages through the product log.
                VirtualDiskLog.Sink = (level, message) =>
                {
                    // Debug and Warning map to the same log levels; every other level is logged as
                    // info.
                    if (level == VirtualDiskLog.Level.Debug)
                        Logging.Internals.Log?.Debug(message);
                    else if (level == VirtualDiskLog.Level.Warning)
                        Logging.Internals.Log?.Warning(message);
                    else
                        Logging.Internals.Log?.Info(message);
                };
                // Pipe trust messages always go to the error level.
                PipeServerTrust.Log = message => Logging.Internals.Log?.Error(message);

                // The folder is looked up on each call rather than at this point.
                MountedVirtualDiskRegistry.AppDataFolderProvider = () =>
                    SharedConfig.GetAppDataFolder(CommonSettings.SettingsTypeEnum.Data);

                // FortressMode: periodically rescue the session's logs from the RAM disk
                // whenever no operation is running.
                if (SharedConfig.IsFortressMode)
                {
                    FortressModeLoggingManager.LogInitialization();
                    // First pass after five minutes, then every five minutes. A pass is skipped
                    // while an operation runs or its state cannot be read. The timer is kept in a
                    // static field so it stays referenced.
                    _fortressModeLogRescueTimer = new Timer(_ =>
                    {
                        try
                        {
                            if (!IsOperationRunningOrUnknown())
                                FortressModeLoggingManager.CopyLogsOnExit();
                        }
                        catch
                        {
                            // Best-effort rescue: a failed pass must not affect the session.
                        }
                    }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
                }
            }

            // The cleanups run even when logging is off.
            SharedConfig.CleanupLegacyLogsInStartupPath();
            SharedConfig.CleanupLegacyGlobalConfigInStartupPath();
            SharedConfig.CleanupStrayPortableConfigInStartupPath();
        }

        /// <summary>
        /// The command-line code wins over the saved language.
        /// </summary>
        public string LangCode
        {
            get
            {
                // An empty or missing code falls back to the saved language.
                if (string.IsNullOrEmpty(Params.LangCode))
                {
                    return _basicUserSettings.Language;
                }
                else
                {
                    return Params.LangCode;
                }
            }
        }

        /// <summary>
        /// Culture order: the command-line code converted to a culture, then the saved culture,
        /// then the boot-media language.
        /// </summary>
        private void InitLanguage()
        {
            _basicUserSettings.Init(SharedConfig.GetLanguageSettingsFilename());

            var langCode = string.IsNullOrEmpty(Params.LangCode) ? _basicUserSettings.LanguageCulture ?? SharedConfig.GetBootMediaLanguage() : SettingsBase.ConvertLangCodeToCulture(Params.LangCode);
            UICulture.SetCurrentCulture(langCode);                    

            // Placeholders in resource texts are replaced with names and links. Finish is called
            // before the set is handed to the resource manager.
            var replacements = new AppResourceManager.ReplacementTexts();
            replacements.AddReplacement("#APPNAME#", "O&O DiskImage");
            replacements.AddReplacement("#APPNAMEFULL#", SharedGlobals.ApplicationNameFull);
            replacements.AddReplacement("#REGWIZARD#", "O&O RegWizard");
            replacements.AddReplacement("#BLUECON#", "O&O BlueCon");
            replacements.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
            replacements.AddReplacement("#FORTRESSMODE#", MelsaRa.DiskImage.Resources.Properties.Resources.FortressMode);
            replacements.AddReplacement("#COMPANY#", "O&O");
            replacements.AddReplacement("#DISKCOMMANDER#", "O&O DiskCommander");

            replacements.Finish();
            _appResourceManager.SetReplacements(replacements);
        }

        /// <summary>
        /// Sets the destination features offered by this build: multiple destinations,
        /// no cloud destinations for the backup itself, cloud targets for second copies.
        /// </summary>
        private static void InitBackupDestinationFeatures()
        {
            // Multiple destinations are on, cloud destinations for the backup itself are off, and
            // cloud targets are offered for second copies.
            DiskControlsBackup.BackupDestinationFeatures.MultipleDestinations = true;
            DiskControlsBackup.BackupDestinationFeatures.CloudDestinations = false;
            SecondCopy.CloudTargetsOffered = true;
        }

        /// <summary>
        /// Order matters: globals and logging first, then the exception handlers and the parameter
        /// parse, then the maintenance switches. After that come the instance checks, language,
        /// splash, engine start, configuration, the OS check and the main window. Each maintenance
        /// branch returns after ShutdownApp.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Globals are set up first; migration and logging use the paths they provide.
            SharedGlobals.Init();
            InitBackupDestinationFeatures();

            // One-time move of files that earlier versions wrote next to the executable.
            LegacyStateMigration.MigrateSettingsFiles();

            // Logging starts before the parameters are parsed, so every branch below can log.
            InitLog();

            // Attached before any branch, so a crash in a maintenance path is logged too.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            Logging.Internals.Log?.Info("{0} Version {1} started", SharedGlobals.ApplicationName, Product.VersionString);

            // The parse result is kept. An invalid command line is reported only on the
            // interactive path, after configuration and the OS check; the maintenance switches act
            // on what was parsed.
            bool success = Params.ParseParameters(e.Args);

            // Special logging for background mode
            if (Params.RunBackupInBackground || Params.RunApplicationInBackground)
            {
                Logging.Internals.Log?.Info("=== BACKGROUND MODE: Application started for automated execution ===");
                Logging.Internals.Log?.Info($"RunBackupInBackground: {Params.RunBackupInBackground}");
                Logging.Internals.Log?.Info($"RunApplicationInBackground: {Params.RunApplicationInBackground}");
                Logging.Internals.Log?.Info($"Backup ID: {Params.BackupID}");
                Logging.Internals.Log?.Info($"User: {Environment.UserName}");
                Logging.Internals.Log?.Info($"Machine: {Environment.MachineName}");
                Logging.Internals.Log?.Info($"Command line: {Environment.CommandLine}");
            }

            // The legacy launch exits before the instance checks, language or configuration are
            // touched.
            if (Params.RunBackupInBackground)
            {
                HandleLegacyScheduledBackupLaunch(Params.BackupID);
                ShutdownApp();
                return;
            }

            // Installer-supplied maintenance calls.
            if (Params.PrepareUninstall || Params.PrepareUpdate)
            {
                // Language is loaded first so the resource texts in the log messages are
                // localized.
                InitLanguage();

                // The maintenance work runs only when the supplied token passes the installer
                // check. A refused call only logs a warning.
                if (InstallerLaunch.IsAuthorizedMaintenanceCall(Params.MaintenanceToken,
                        "<installer-maintenance-token>"))
                {
                    HandlePrepareOperations();
                }
                else
                {
                    Logging.Internals.Log?.Warning("/PREPAREUNINSTALL and /PREPAREUPDATE are reserved for the installer; nothing was done.");
                }

                ShutdownApp();
                return;
            }

            // Installer schedule sync: token, installed state and instance checks come first, then
            // configuration. The engine is started only when some plan wants a service schedule.
            if (Params.SyncSchedules)
            {
                InitLanguage();

                if (!InstallerLaunch.IsAuthorizedMaintenanceCall(Params.MaintenanceToken,
                        "<installer-maintenance-token>"))
                {
                    Logging.Internals.Log?.Warning("/SYNCSCHEDULES is reserved for the installer; nothing was done.");
                    ShutdownApp();
                    return;
                }

                // A portable configuration is treated as not yet installed; the next start syncs
                // instead.
                if (SharedConfig.IsPortable)
                {
                    Logging.Internals.Log?.Warning("/SYNCSCHEDULES: the product is not registered as installed yet; the schedules are synced at the next start of the application.");
                    ShutdownApp();
                    return;
                }

                // A running instance performs the sync itself.
                if (!_singleInstance.IsFirstInstanceOfApplication())
                {
                    // A running instance syncs on its own start, so this launch only exits.
                    Logging.Internals.Log?.Info("/SYNCSCHEDULES: the application is running and syncs the schedules itself.");
                    ShutdownApp();
                    return;
                }

                // A configuration that cannot be loaded leaves the schedules for the next start.
                if (!SharedConfig.Load(false))
                {
                    Logging.Internals.Log?.Error("/SYNCSCHEDULES: the configuration could not be loaded; the schedules are synced at the next start of the application.");
                    ShutdownApp();
                    return;
                }
                SharedConfig.UpdatePaths();

                // Counts the plans that want a service schedule. Zero ends the run without
                // starting the engine.
                int scheduledSets = SharedConfig.GlobalSettings.BackupSets.ToList().Count(s => s.Schedule?.WantsServiceSchedule(s) == true);
                if (scheduledSets == 0)
                {
                    Logging.Internals.Log?.Info("/SYNCSCHEDULES: no plan runs on a schedule; nothing to sync.");
                    ShutdownApp();
                    return;
                }

                Logging.Internals.Log?.Info($"/SYNCSCHEDULES: handing the schedules of {scheduledSets} plan(s) to the service.");
                // No window opens on this path, so the app is kept alive until
                // RunInstallerScheduleSyncAsync calls ShutdownApp.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                InitThread();
                // Not awaited; the startup handler returns while the sync runs on the dispatcher.
                _ = RunInstallerScheduleSyncAsync();
                return;
            }

            if (Params.Cleanup)
            {
                InitLanguage();

                // Cleanup runs only as the first instance, so configurations are never deleted
                // while another instance runs.
                if (_singleInstance.IsFirstInstanceOfApplication())
                {
                    HandleCleanup();
                }
                else
                {
                    Logging.Internals.Log?.Warning("/CLEANUP refused: another instance of the application is running.");
                    MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.App_Msg_Cleanup_InstanceRunning, MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                ShutdownApp();
                return;
            }

            // /REMOVEALLTASKS removes the service schedules and the legacy Task Scheduler tasks.
            if (Params.RemoveAllTasks)
            {
                InitLanguage();

                Logging.Internals.Log?.Info(MelsaRa.DiskImage.Resources.Properties.Resources.App_RemoveTasks_Description);
                // Service schedules go first, then the legacy tasks. Each step logs its own
                // errors.
                RemoveAllServiceSchedules();
                LegacyOsTaskCleanup.RemoveAllApplicationTasks();

                ShutdownApp();
                return;
            }

            // Background instances are not blocked by the single-instance check, only by
            // another background instance.
            if (RunInBackground)
            {
                // Background launches use the named mutex instead of the single-instance check. A
                // second background instance exits.
                if (!TryAcquireBackgroundInstanceLock())
                {
                    Logging.Internals.Log?.Warning("Another background instance is already running; this launch will exit (backups run in the Windows Service).");
                    ShutdownApp();
                    return;
                }
            }
            else
            {
                // An interactive launch that is not the first instance exits.
                if (!_singleInstance.IsFirstInstanceOfApplication(true))
                {
                    Logging.Internals.Log?.Warning("Another instance of this application is running: this instance will be shut down");
                    ShutdownApp();
                    return;
                }
            }

            InitLanguage();

            // Enabled after language loads and before any window is created.
            NativeWindowFrame.Enable();

            // WPF ends the app when its last window closes. Explicit shutdown mode keeps the
            // choice dialog, the only window here, from ending it, and the mode is restored after
            // a choice.
            if (Params.IsFileOpen)
            {
                Logging.Internals.Log?.Info($"Opening image file from command line: {Params.Filename}");

                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // The dialog is told whether the file name lacks the .obk extension, compared
                // case-insensitively.
                var optDialog = new WinApp.UI.Dialogs.ChooseOptionDialog(!Params.Filename.EndsWith(".obk", StringComparison.InvariantCultureIgnoreCase));
                if (optDialog.ShowDialog() == true)
                {
                    // Restore, Mount and Manage are copied into Params; any other option ends the
                    // app.
                    switch (optDialog.SelectedOption)
                    {
                        case Shared.Configuration.AppParameters.FileOpenAction.Restore:
                            Params.OpenAction = Shared.Configuration.AppParameters.FileOpenAction.Restore;
                            break;

                        case Shared.Configuration.AppParameters.FileOpenAction.Mount:
                            Params.OpenAction = Shared.Configuration.AppParameters.FileOpenAction.Mount;
                            break;

                        case Shared.Configuration.AppParameters.FileOpenAction.Manage:
                            Params.OpenAction = Shared.Configuration.AppParameters.FileOpenAction.Manage;
                            break;

                        default:
                            Logging.Internals.Log?.Info("No valid option selected: application will be shut down");
                            ShutdownApp();
                            return;
                    }
                }
                else
                {
                    Logging.Internals.Log?.Info("File open action cancelled by user: application will be shut down");
                    ShutdownApp();
                    return;
                }

                // Restored only after a valid choice; every other outcome has already shut down.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
            }

            // Runs for any file name, not only the open switch. Explicit shutdown mode covers the
            // share prompt and the message box, and the finally block restores the mode on every
            // return.
            if (!string.IsNullOrEmpty(Params.Filename))
            {
                Logging.Internals.Log?.Info($"File open action selected: {Params.OpenAction.ToString()}");

                var previousShutdownMode = ShutdownMode;
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    // Make sure a network share holding the file is accessible.
                    if (!NetworkShareAccess.EnsureAccessibleWithPrompt(Params.Filename))
                    {
                        Logging.Internals.Log?.Info("Network share for file to open is not accessible or the user cancelled: application will be shut down");
                        ShutdownApp();
                        return;
                    }

                    if (!NetworkAwareFile.Exists(Params.Filename))
                    {
                        Logging.Internals.Log?.Error($"File to open does not exist: {Params.Filename}");
                        MessageBoxEx.Show(
                            string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotFound, Params.Filename),
                            MelsaRa.DiskImage.Resources.Properties.Resources.MainWindow_FileNotFound_Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        ShutdownApp();
                        return;
                    }
                }
                finally
                {
                    ShutdownMode = previousShutdownMode;
                }

                // A file with no chosen action is restored by default.
                if (Params.OpenAction == Shared.Configuration.AppParameters.FileOpenAction.None)
                {
                    Params.OpenAction = Shared.Configuration.AppParameters.FileOpenAction.Restore;
                }
            }

            // Shown before the engine starts, so the splash covers engine and configuration
            // loading.
            ShowSplashScreen();

            // Engine init runs on its thread while configuration loads and the main window is
            // built.
            InitThread();

            // Ask the service for the schedules' status from the first UI frame.
            StartScheduleStatusEarly();

            // Assigns the license client's RSA public key, in XML key form, before configuration
            // and the main window load.
            CryptoClient.PK = "<RSAKeyValue><Modulus>w/gpf/d0u0sEJJGUK2mMMBIf8s64VUF5f7U+5uQaUUdnRQ/8bURmuaK+yeIqlWYhgoAqDkRuCXpp+FbnK4CzAODzxBvdE5d1JNDon7FDYGwc/Uu/9P/CBbzMdOcygYVh00KD8US/ccRPoQ8BlXcG0fObN1GfehYF1EjCMsdY8huJ+wsP7z7nB2gZpH8bBL5hz4p2f90OH2kHrbyjYzF82qeFvNoq0teZGY8qG1m5EnAGIQuSsnTuEvu90dHZqBoVcUZ45m2rrKuqgbMdDZoRM6DESebjuH/9FcM/XqllXMtatZQt5SI86WR72tnBeknoHV32CKS+BP8AM2qLSKhjdFTxDbtXnLNHE8mLW61+nuaOHG/nae5UiS7IrHMVl2jG2F8p9oNDdyB8akpcs9OiQeoS2KbpfjkeqiLlSQXykviRp0mTThIgYPLMA94Z80pGNp7SzSvkiWJ3AV2AT13P4iI8EZ9fD45NyIUlK1cLi2ON5KhEQDqgvtZW1o1lGAckNF5N/P6Julspk4shFQfxA6AsPHaqRGq+u33oaLkDTbSiRgNjda5SG/SNeVAKi/a3D/O0eZ72WYlWrP6QgU6D6dmUS74arx4HOlK+sjcalLKxAhtHPyXtmDaYbZ1eCZSP8z1pyUCnXIvQkkIufs7dywyAJYG84or4GeIDUTBuOUk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

            // Attached here, after the maintenance branches. From here on, UI-thread exceptions go
            // through OnDispatcherUnhandledException.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            // A failed load ends the app. The message box is shown only in interactive sessions.
            if (!SharedConfig.Load(false))
            {
                Logging.Internals.Log?.Error("Application configuration failed to initialize: application will be shut down");
                if (!RunInBackground)
                    MessageBoxEx.Show(
                        MelsaRa.DiskImage.Resources.Properties.Resources.Error_ConfigurationCouldNotBeLoaded_Msg,
                        MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                ShutdownApp();
                return;
            }

            SharedConfig.UpdatePaths();

            // Warn early when the configuration file could not be read.
            var configFile = SharedConfig.GlobalSettings.GetConfigFilename();
            // A read error only warns, and only interactively; startup goes on with whatever was
            // loaded.
            var readError = SettingsBase.GetReadError(configFile);
            if (readError != null && !RunInBackground)
            {
                MessageBoxEx.Show(
                    string.Format(CultureInfo.CurrentCulture, MelsaRa.DiskImage.Resources.Properties.Resources.Error_ConfigurationAccessDenied_Msg, configFile, readError.Message),
                    MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Route every grid's column-layout load/save through the user settings.
            ColumnLayoutPersistence.StoreProvider = () => SharedConfig.UserSettings.ColumnLayout;
            // The providers read the user settings when they are called, so configuration must be
            // loaded before any grid uses them.
            ColumnLayoutPersistence.SaveRequested = () => SharedConfig.UserSettings.Save();

            // Runs only after configuration loaded and only for installed, non-FortressMode
            // sessions.
            RemoveLegacyOsScheduledTasks();

            // A non-desktop Windows ends the app after configuration has already loaded.
            if (!Shared.Support.OSVersionChecker.IsWindowsDesktop)
            {
                Logging.Internals.Log?.Error("Wrong operating system - only Windows Desktop allowed");
                if (!RunInBackground)
                    MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.Error_WrongOSVersion_Msg, MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                ShutdownApp();
                return;
            }

            // The parse result from the start is checked only now; the message includes the usage
            // text.
            if (!success)
            {
                Logging.Internals.Log?.Error($"Wrong or invalid parameters: {Params}");
                if (!RunInBackground)
                    MessageBoxEx.Show(String.Format(CultureInfo.CurrentCulture, MelsaRa.DiskImage.Resources.Properties.Resources.App_Msg_WrongParameter, Environment.CommandLine, MelsaRa.DiskImage.Resources.Properties.Resources.App_CommandLine_Usage), MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                ShutdownApp();
                return;
            }

            Logging.Internals.Log?.Info($"Parameters: {Params}");

            // The splash is made topmost so it stays above the new window until MainWnd.Start
            // finishes.
            MainWnd = new MainWindow();
            Current.MainWindow = MainWnd;
            if (_staticSplash != null)
            {
                _staticSplash.Topmost = true;
            }

            MainWnd.Start();
        }

        /// <summary>
        /// Fatal errors on non-UI threads are logged and, for interactive sessions,
        /// surfaced with a message box.
        /// </summary>
        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The message falls back from the exception text to the object's string and then to a
            // generic text.
            var ex = e.ExceptionObject as Exception;
            string message = ex?.Message ?? e.ExceptionObject?.ToString() ?? MelsaRa.DiskImage.Resources.Properties.Resources.Common_UnknownError;

            if (ex != null)
                Logging.Internals.Log?.Error($"Fatal unhandled exception on a non-UI thread (terminating={e.IsTerminating})", ex);
            else
                Logging.Internals.Log?.Error($"Fatal unhandled exception on a non-UI thread (terminating={e.IsTerminating}): {message}");

            // The process is about to end: rescue the FortressMode logs from the RAM disk.
            if (e.IsTerminating && SharedConfig.IsFortressMode)
            {
                try
                {
                    FortressModeLoggingManager.CopyLogsOnExit();
                }
                catch
                {
                    // Best-effort rescue: a failed copy must not block process termination.
                }
            }

            // No box in background runs or when a power action is pending. None either when the
            // dispatcher already reported this exception, the same instance or its inner one.
            if (!RunInBackground && _PendingPowerAction == null && !IsReportedByDispatcher(ex))
            {
                try
                {
                    string title = $"{SharedGlobals.ApplicationName} {Product.VersionStringComplete}";
                    // A non-exception object gives an HResult of 0 in the text.
                    string text = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.Main_UnhandledException, message, ex?.HResult ?? 0);
                    ShowFatalErrorMessage(text, title);
                }
                catch
                {
                    // Reporting itself must never be the crash.
                }
            }
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Logging.Internals.Log?.Error("Unobserved task exception", e.Exception);
            // Marking it observed keeps the runtime from escalating it; it is only logged.
            e.SetObserved();
        }

        /// <summary>
        /// Checked in order: composition failure, clipboard lock, quota exhaustion, type
        /// initialization, and then the general report. The first four are handled and the app
        /// continues. The general case may try FortressMode recovery first.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (DesktopCompositionHelper.IsDesktopCompositionException(e.Exception.HResult))
            {
                // Software rendering is switched on and a plain WPF message box is used. The error
                // is marked handled.
                DesktopCompositionHelper.EnableSoftwareRendering();
                string text = string.Format(CultureInfo.CurrentCulture, MelsaRa.Shared.Lib.UI.Properties.Resources.Application_DesktopCompositionDisabled, SharedGlobals.WinAppName);
                string caption = SharedGlobals.ApplicationNameFull;

                MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);

                e.Handled = true;
                return;
            }

            // Handle clipboard access errors (CLIPBRD_E_CANT_OPEN: 0x800401D0)
            // This occurs when another application has the clipboard locked
            if (e.Exception is COMException clipboardEx && clipboardEx.HResult == unchecked((int)0x800401D0))
            {
                // The clipboard lock error is logged as a warning and handled.
                Logging.Internals.Log?.Warning("Clipboard operation failed with CLIPBRD_E_CANT_OPEN: " + e.Exception.Message);

                // While a power action is pending the app is closing, so no dialog is shown.
                if (_PendingPowerAction == null)
                {
                    MessageBoxEx.Show(
                        MelsaRa.DiskImage.Resources.Properties.Resources.App_ClipboardCannotBeOpened_Error_Msg,
                        SharedGlobals.WinAppName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                e.Handled = true;
                return;
            }

            // Handle quota exhaustion errors (0x80080005)
            if (Shared.Support.QuotaExhaustionDetector.IsQuotaExhaustion(e.Exception))
            {
                // The HResult is logged as eight hex digits.
                Logging.Internals.Log?.Error($"Quota exhaustion detected (0x{e.Exception.HResult:X8}): {e.Exception.Message}", e.Exception);

                if (_PendingPowerAction == null)
                {
                    string title = $"{SharedGlobals.ApplicationName} {Product.VersionStringComplete}";
                    MessageBoxEx.Show(
                        MelsaRa.DiskImage.Resources.Properties.Resources.App_QuotaExhaustion_Error_Msg,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                e.Handled = true;
                return;
            }

            if (e.Exception is TypeInitializationException typeInitEx)
            {
                // The inner exception's message is preferred when present.
                Logging.Internals.Log?.Error($"Type initialization failed for '{typeInitEx.TypeName}': {typeInitEx.InnerException?.Message ?? typeInitEx.Message}", typeInitEx);

                if (_PendingPowerAction == null)
                {
                    string title = $"{SharedGlobals.ApplicationName} {Product.VersionStringComplete}";
                    MessageBoxEx.Show(
                        MelsaRa.DiskImage.Resources.Properties.Resources.App_TypeInitializationFailed_Error_Msg,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                e.Handled = true;
                return;
            }

            // This general case does not set Handled. WPF then treats the exception as unhandled,
            // and the AppDomain handler sees it.
            string message = string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.Main_UnhandledException, e.Exception.Message, e.Exception.HResult);

            Logging.Internals.Log?.Error(message, e.Exception);

            // FortressMode: a stray UI exception must not strand the operator on a recovery system.
            if (SharedConfig.IsFortressMode && _PendingPowerAction == null)
            {
                // A handled recovery returns here; a false result goes on to the normal report.
                if (TryRecoverInFortressMode(e))
                    return;
            }

            // Recorded before the box is shown, so OnAppDomainUnhandledException can tell it was
            // already reported and shows no second box.
            _exceptionReportedByDispatcher = e.Exception;

            if (_PendingPowerAction == null)
            {
                string title = $"{SharedGlobals.ApplicationName} {Product.VersionStringComplete}";

                MessageBoxEx.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Best-effort check for a running operation; true when it cannot be told.
        /// </summary>
        private bool IsOperationRunningOrUnknown()
        {
            // Runs on the log-rescue timer thread. The check is invoked on the dispatcher with a
            // five-second limit, and only an explicit false counts as idle. Null and any exception
            // mean an operation may be running.
            try
            {
                return Dispatcher.Invoke<bool?>(
                    () => MainWnd?.IsOperationRunning ?? false,
                    DispatcherPriority.Normal,
                    CancellationToken.None,
                    TimeSpan.FromSeconds(5)) != false;
            }
            catch
            {
                // Cannot tell (dispatcher busy or torn down)
                return true;
            }
        }

        /// <summary>
        /// Stores the action and shuts the app down; OnExit runs it after base.OnExit. A restart
        /// always wins. A shutdown in FortressMode or when SharedConfig.IsBlueCon uses the WinRE
        /// variant.
        /// </summary>
        public static void RequestPowerAction(bool restart, bool force = false)
        {
            _PendingPowerAction = () =>
            {
                if (restart)
                {
                    ProcessManager.Restart(force);
                    return;
                }

                if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
                {
                    ProcessManager.ShutdownWinRE(force);
                    return;
                }

                ProcessManager.Shutdown(force);
            };

            // Invoked on the dispatcher, so the method can be called from any thread.
            Current.Dispatcher.Invoke(() => Current.Shutdown());
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // MainWindow's static setup runs before base.OnStartup raises the Startup event.
            WinApp.Main.MainWindow.OnStartup();
            base.OnStartup(e);
        }

        /// <summary>
        /// Exit order: release the background mutex, write the exit log and close it, rescue the
        /// FortressMode logs, call base.OnExit, then run any pending power action. Each cleanup
        /// step is best-effort.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                _backgroundInstanceMutex?.Dispose();
            }
            catch
            {
                // Releasing the background lock is best-effort.
            }
            _backgroundInstanceMutex = null;

            try
            {
                if (RunInBackground)
                {
                    Logging.Internals.Log?.Info("=== BACKGROUND MODE: Application exiting ===");
                    Logging.Internals.Log?.Info($"Exit code: {e.ApplicationExitCode}");
                }

                Logging.Internals.Log?.Info("{0} Version {1} finished", SharedGlobals.ApplicationName, Product.VersionString);

                // Read before the log is closed, so the same value decides both the message and
                // the copy.
                bool isFortressMode = SharedConfig.IsFortressMode;
                if (isFortressMode)
                {
                    Logging.Internals.Log?.Info("FortressMode: rescuing the session's log files from the RAM disk on exit");
                }

                Logging.Internals.Log?.DeInitialize();

                if (isFortressMode)
                {
                    // Copied after DeInitialize, so the log files are closed when they are copied.
                    FortressModeLoggingManager.CopyLogsOnExit();
                }
            }
            catch
            {
                // Exit logging must never prevent the exit.
            }

            base.OnExit(e);

            // Runs last, after WPF has finished its exit handling.
            _PendingPowerAction?.Invoke();
        }

        private bool TryAcquireBackgroundInstanceLock()
        {
            try
            {
                // The name is built from a fixed prefix and the single-instance GUID. The handle
                // stays in the field until OnExit disposes it.
                _backgroundInstanceMutex = new System.Threading.Mutex(false, "RalleTor-Background-" + SharedGlobals.WinAppSingleInstanceGuid.ToString());
                // A zero timeout tests ownership without blocking.
                return _backgroundInstanceMutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this wait, so the launch proceeds.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("TryAcquireBackgroundInstanceLock failed: " + ex.Message);
                // Any other failure lets the background launch proceed rather than exit.
                return true;
            }
        }

        /// <summary>
        /// Both prepare switches terminate the tray processes. Only uninstall also removes the
        /// service schedules, legacy tasks and the FortressMode and PE integrations.
        /// </summary>
        private void HandlePrepareOperations()
        {
            if (Params.PrepareUninstall)
            {
                Logging.Internals.Log?.Info(MelsaRa.DiskImage.Resources.Properties.Resources.App_PrepareUninstall_Description);
            }
            else
            {
                Logging.Internals.Log?.Info(MelsaRa.DiskImage.Resources.Properties.Resources.App_PrepareUpdate_Description);
            }

            try
            {
                // A failure here does not stop the uninstall steps that follow.
                TerminateTrayApp();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("TerminateTrayApp: " + ex.Message);
            }

            if (Params.PrepareUninstall)
            {
                RemoveAllServiceSchedules();
                LegacyOsTaskCleanup.RemoveAllApplicationTasks();
                UI.Recovery.Services.FortressModeRemoval.RemoveForUninstall();
                UI.Recovery.Services.BuildPEIntegrationRemoval.RemoveForUninstall();
            }
        }

        /// <summary>
        /// Deletes every listed service schedule, GUID or not, using the single-argument delete.
        /// The logged count is the number listed; failed deletes are logged at debug level.
        /// </summary>
        private static void RemoveAllServiceSchedules()
        {
            try
            {
                var client = new DiskImageServiceClient(new NamedPipeTransport(requestTimeout: TimeSpan.FromSeconds(2)));
                // Each call gets a two-second request timeout. An unreachable service ends the
                // method with an info line.
                if (!client.IsServiceAvailableAsync().GetAwaiter().GetResult())
                {
                    Logging.Internals.Log?.Info("RemoveAllServiceSchedules: service not available; nothing to remove.");
                    return;
                }

                var list = client.GetSchedulesAsync().GetAwaiter().GetResult();
                foreach (var definition in list.Definitions)
                {
                    try
                    {
                        client.DeleteScheduleAsync(definition.Id).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Debug($"RemoveAllServiceSchedules: delete {definition.Id} failed: {ex.Message}");
                    }
                }

                Logging.Internals.Log?.Info($"RemoveAllServiceSchedules: removed {list.Definitions.Count} service schedule(s)");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("RemoveAllServiceSchedules: " + ex.Message);
            }
        }

        /// <summary>
        /// Nothing is deleted without the destructive confirmation; errors are logged at debug
        /// level.
        /// </summary>
        private void HandleCleanup()
        {
            Logging.Internals.Log?.Info(MelsaRa.DiskImage.Resources.Properties.Resources.App_Cleanup_Description);

            if (!UI.Shared.DestructiveConfirmation.Confirm(MelsaRa.DiskImage.Resources.Properties.Resources.App_Cleanup_Confirmation, MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName, MessageBoxImage.Warning))
            {
                Logging.Internals.Log?.Info("Cleanup cancelled by user");
                return;
            }

            try
            {
                DeleteAllBackupConfigurations();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("DeleteAllBackupConfigurations: " + ex.Message);
            }
        }

        /// <summary>
        /// Every process with that name is killed and given up to five seconds to exit. Each
        /// process object is disposed, whether or not it was killed.
        /// </summary>
        private static void TerminateTrayApp()
        {
            foreach (var process in Process.GetProcessesByName("JalbeVoTray"))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Debug($"TerminateTrayApp: Could not terminate process {process.Id}: {ex.Message}");
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes files matching backup.cfg* in the configuration folder and all its subfolders,
        /// for example backup.cfg and backup.cfg.bak. Files that cannot be deleted are skipped with
        /// a debug line.
        /// </summary>
        private static void DeleteAllBackupConfigurations()
        {
            string folder = SharedConfig.GetAppDataFolder(CommonSettings.SettingsTypeEnum.Config);
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(folder, "backup.cfg*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Debug($"DeleteAllBackupConfigurations: Could not delete {file}: {ex.Message}");
                }
            }
        }

        public void RestartApp()
        {
            // Without a known executable path, nothing happens and the app keeps running.
            if (Product.ExecutablePath != null)
            {
                Logging.Internals.Log?.Info("Restarting app");
                // The new process starts without elevation and gets the same arguments; this
                // instance then shuts down.
                ProcessManager.StartProcess(Product.ExecutablePath, new ProcessManager.Parameters { RunAsAdmin = false, Args = Params.Args });
                ShutdownApp();
            }
        }

        /// <summary>
        /// Set once a restart after an error has been requested in FortressMode.
        /// </summary>
        internal static bool IsRelaunchingAfterError { get; private set; }

        /// <summary>
        /// FortressMode recovery for a stray UI exception. Depending on whether the main window
        /// is loaded and whether the boot script restarts the program on a given exit code, the
        /// operator may continue or restart the program; otherwise the error is reported and
        /// the program ends.
        /// </summary>
        private bool TryRecoverInFortressMode(DispatcherUnhandledExceptionEventArgs e)
        {
            // Once a relaunch is under way, further errors are handled without a dialog.
            if (IsRelaunchingAfterError)
            {
                // An error while closing for the restart: one restart is enough.
                Logging.Internals.Log?.Warning("FortressMode: error while closing for the restart after an earlier error; ignored.");
                e.Handled = true;
                return true;
            }

            // Errors raised while the dialog is open are still counted by Evaluate, with both
            // flags false, but no second dialog opens.
            if (_fortressModeErrorDialogOpen)
            {
                // An error while the dialog is up: count it and resolve without a second dialog.
                _fortressModeErrorRecovery.Evaluate(
                    DateTime.UtcNow, mainWindowLoaded: false, relaunchCodeValid: false);
                e.Handled = true;
                return true;
            }

            // A relaunch exit code from the environment means the boot script restarts the
            // program; without one, restart is not offered.
            int? relaunchExitCode = MelsaRa.DiskImage.Shared.Support.FortressModeErrorRecovery.ParseRelaunchExitCode(
                Environment.GetEnvironmentVariable("OO_RELAUNCH_EXITCODE"));

            var choices = _fortressModeErrorRecovery.Evaluate(
                DateTime.UtcNow,
                mainWindowLoaded: MainWnd?.IsLoaded ?? false,
                relaunchExitCode.HasValue);

            // No choices leaves Handled unset. The caller then reports the error normally, and the
            // program ends.
            if (!choices.Any)
            {
                Logging.Internals.Log?.Warning("FortressMode: the program cannot continue after this error (no main window, or the error keeps recurring) and the boot script does not restart it; the program ends.");
                return false;
            }

            string hint;
            // The hint matches the buttons: continue or restart, continue only, or restart only.
            if (choices.CanContinue && choices.CanRestartProgram)
                hint = MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Hint_ContinueOrRestart;
            else if (choices.CanContinue)
                hint = MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Hint_ContinueOnly;
            else
                hint = MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Hint_RestartOnly;

            // A warning about the running operation is added whenever restart is offered.
            if (choices.CanRestartProgram && IsOperationRunningOnUiThread())
                hint += Environment.NewLine + Environment.NewLine + MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Hint_OperationRunning;

            string message = string.Format(CultureInfo.CurrentCulture,
                MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Msg,
                e.Exception.Message, e.Exception.HResult, hint);
            string title = $"{SharedGlobals.ApplicationName} {Product.VersionStringComplete}";

            // Button1 is Continue, or Restart when continuing is not possible. Button2 appears
            // only when both are possible, and Enter and Escape both pick Button1.
            var options = new MessageBoxEx.MessageBoxButtonOverride
            {
                Button1 = choices.CanContinue
                    ? MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Button_Continue
                    : MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Button_Restart,
                Button2 = choices.CanContinue && choices.CanRestartProgram
                    ? MelsaRa.DiskImage.Resources.Properties.Resources.App_FortressModeError_Button_Restart
                    : null,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button1,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button1
            };

            bool restartChosen;
            // Set for the dialog's lifetime, so nested errors take the no-dialog branch; the
            // finally block clears it.
            _fortressModeErrorDialogOpen = true;
            try
            {
                var result = MessageBoxEx.Show(message, title, options, MessageBoxImage.Error).Item1;
                // Button1 is "Continue" when continuing is possible, "Restart" otherwise.
                restartChosen = choices.CanRestartProgram
                    && (!choices.CanContinue
                        || MessageBoxEx.TranslateMessageBoxResult(result) == MessageBoxEx.MessageBoxButtonOverride.Button.Button2);
            }
            catch (Exception dialogEx)
            {
                Logging.Internals.Log?.Error("FortressMode: the error dialog could not be shown", dialogEx);
                // If the dialog itself fails, a restart is chosen when possible; otherwise the
                // method reports it could not recover.
                if (!choices.CanRestartProgram)
                    return false;
                restartChosen = true;
            }
            finally
            {
                _fortressModeErrorDialogOpen = false;
            }

            // Handled is set only once a choice exists, so WPF keeps running.
            e.Handled = true;
            if (restartChosen)
                RelaunchAfterError(relaunchExitCode.Value);
            else
                Logging.Internals.Log?.Info("FortressMode: continuing after the error at the user's choice.");
            return true;
        }

        private void RelaunchAfterError(int exitCode)
        {
            // Sets the flag before the shutdown is posted, so errors during closing are ignored.
            Logging.Internals.Log?.Warning($"FortressMode: restarting the program after an error at the user's choice (exit code {exitCode}; the boot script starts it again).");
            IsRelaunchingAfterError = true;

            // Posted asynchronously: this runs inside the dispatcher's UnhandledException notification.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _singleInstance.DeInitialize();
                // The exit code is set both in the environment and in Shutdown, for the boot
                // script to read.
                Environment.ExitCode = exitCode;
                Shutdown(exitCode);
            }));
        }

        /// <summary>
        /// Non-throwing check for a running operation, for the unhandled-exception context.
        /// </summary>
        private bool IsOperationRunningOnUiThread()
        {
            try
            {
                // Read directly, without the dispatcher. Any exception counts as an operation
                // running.
                return MainWnd?.IsOperationRunning ?? false;
            }
            catch
            {
                return true;
            }
        }

        private bool IsReportedByDispatcher(Exception exception)
        {
            // True only for the same exception instance, or one wrapping it directly as its inner
            // exception.
            return exception != null
                && _exceptionReportedByDispatcher != null
                && (ReferenceEquals(exception, _exceptionReportedByDispatcher)
                    || ReferenceEquals(exception.InnerException, _exceptionReportedByDispatcher));
        }

        /// <summary>
        /// On the UI thread the box is shown directly. Otherwise it is invoked at Send priority
        /// with a five-second limit. The native box is used when shutdown has started, when the
        /// invoke did not run the delegate, or on any error.
        /// </summary>
        private void ShowFatalErrorMessage(string message, string title)
        {
            bool shown;
            try
            {
                if (Dispatcher.CheckAccess())
                {
                    MessageBoxEx.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!Dispatcher.HasShutdownStarted)
                {
                    shown = false;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Set at the start of the delegate, so it records whether the dispatcher
                        // ran the request at all.
                        shown = true;
                        MessageBoxEx.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }), DispatcherPriority.Send, CancellationToken.None, FatalMessageDispatchTimeout);

                    if (shown)
                        return;
                }
            }
            catch
            {
                // Fall back below when the application dispatcher cannot process the request.
            }

            ShowNativeErrorMessage(message, title);
        }

        private static readonly TimeSpan FatalMessageDispatchTimeout = TimeSpan.FromSeconds(5);

        private static void ShowNativeErrorMessage(string message, string title)
        {
            try
            {
                // No owner window; the flags make the box an error box that is system-modal, in
                // the foreground and topmost.
                NativeMessageBox(IntPtr.Zero, message, title,
                    MB_ICONERROR | MB_SYSTEMMODAL | MB_SETFOREGROUND | MB_TOPMOST);
            }
            catch
            {
                // Fatal error reporting must never prevent process termination.
            }
        }

        /// <summary>
        /// Guards TryRecoverInFortressMode against opening a second dialog from a nested error.
        /// </summary>
        private bool _fortressModeErrorDialogOpen;
        /// <summary>
        /// Last exception the dispatcher handler reported with a box; OnAppDomainUnhandledException
        /// compares against it.
        /// </summary>
        private System.Exception _exceptionReportedByDispatcher;

        // Power action (restart/shutdown) run after the application has exited
        private static Action _PendingPowerAction;

        /// <summary>
        /// FortressMode: periodically copies the session's logs from the RAM disk, so they
        /// survive an abrupt end of the program.
        /// </summary>
        private static Timer _fortressModeLogRescueTimer;

        // Partitions

        private static LogicPartitions.DriveListReader _driveListReader;

        /// <summary>
        /// Lock shared by MayScheduleSyncUseDriveList and AfterAllDrivesRead.
        /// </summary>
        private static readonly object _scheduleSyncGate = new object();
        /// <summary>
        /// Set when a schedule sync found the drive list incomplete; AfterAllDrivesRead reads and
        /// clears it.
        /// </summary>
        private static bool _scheduleSyncWaitsForAllDrives;

        /// <summary>
        /// Reads the drive list; runs <see cref="AfterAllDrivesRead"/> once all drives have been read.
        /// </summary>
        internal static LogicPartitions.DriveListReader DriveListReader =>
            _driveListReader ??= new LogicPartitions.DriveListReader(
                SharedGlobals.DiskImageControl.DiskImagePartitionList,
                driveList => driveList.InitAsync(DiskImageEAL, CancellationToken.None),
                AfterAllDrivesRead);

        /// <summary>
        /// True when the drive list read completed and nothing was skipped.
        /// </summary>
        internal static bool IsDriveListComplete => SharedGlobals.DiskImageControl.DiskImagePartitionList.IsComplete;

        /// <summary>
        /// How long a rescan waits for a running drive read to finish.
        /// </summary>
        internal static TimeSpan DriveListReadWait => TimeSpan.FromSeconds(SharedConfig.DiskEnumerationTimeoutSeconds);

        /// <summary>
        /// Whether the schedule sync may use the drive list now; otherwise it is deferred
        /// until all drives have been read.
        /// </summary>
        private static bool MayScheduleSyncUseDriveList()
        {
            // Testing completeness and setting the flag under one lock means AfterAllDrivesRead
            // either sees the deferral or ran before the list was complete. A deferral is
            // therefore never lost between the two.
            lock (_scheduleSyncGate)
            {
                if (IsDriveListComplete)
                    return true;

                _scheduleSyncWaitsForAllDrives = true;
                return false;
            }
        }

        /// <summary>
        /// Runs once all drives have been read: adopts missing internal drives and sends
        /// the schedules to the service again when needed.
        /// </summary>
        private static void AfterAllDrivesRead()
        {
            // Drives are adopted first, so a sync started below converts the updated plans.
            bool attachments = AdoptMissingInternalDrivesIntoWholePcPlans();

            bool syncDeferred;
            lock (_scheduleSyncGate)
            {
                // Read and cleared together, so one deferral causes at most one new sync.
                syncDeferred = _scheduleSyncWaitsForAllDrives;
                _scheduleSyncWaitsForAllDrives = false;
            }

            // No router means in-process mode or an unfinished registration. The flag has still
            // been cleared.
            if (Schedule.ServiceRouter == null)
                return;

            // Sends again when a sync was deferred, or when drives were adopted after DrivesReady
            // had completed, since an earlier sync may have used the old plans. Adoption before
            // DrivesReady completes does not trigger a sync here.
            if (syncDeferred || (attachments && IsDrivesReady))
            {
                Logging.Internals.Log?.Info("All drives have been read: sending the schedules to the service again");
                _ = System.Threading.Tasks.Task.Run(SyncExistingSchedulesToService);
            }
        }

        /// <summary>
        /// Native installer entry point taking the INF path as a Unicode string.
        /// </summary>
        [DllImport("oodiinst.dll", EntryPoint = "InstallVDDriver", CharSet = CharSet.Unicode)]
        private static extern uint InstallVDDriver(string infFile);

        public static uint InstallVirtualDiskDriver()
        {
            // The INF file is expected next to the executable; the native result is returned
            // unchanged.
            return InstallVDDriver(Path.Combine(AppContext.BaseDirectory, "install-oodivd.inf"));
        }

        /// <summary>
        /// Win32 MessageBoxW, used when WPF cannot show the fatal error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int NativeMessageBox(
            IntPtr hWnd, string text, string caption, uint type);
        /// <summary>
        /// Win32 style flags combined in ShowNativeErrorMessage: error icon, system modal, set
        /// foreground, topmost.
        /// </summary>
        private const uint MB_ICONERROR = 0x00000010;
        private const uint MB_SYSTEMMODAL = 0x00001000;
        private const uint MB_SETFOREGROUND = 0x00010000;
        private const uint MB_TOPMOST = 0x00040000;
        /// <summary>
        /// Set once the compatibility warning has been shown, so it appears at most once per
        /// process.
        /// </summary>
        private static bool _serviceCompatibilityMessageShown;

        public static bool IsVirtualDiskDriverInstalled()
        {
            bool driverInstalled = false;
            try
            {
                // Both service keys must exist under the local machine key.
                using (var oodivd = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OODIVD"))
                using (var oodivdhelp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OODIVDH"))
                {
                    if (oodivd != null && oodivdhelp != null)
                    {
                        driverInstalled = true;
                        oodivd.Close();
                        oodivdhelp.Close();
                    }
                }
            }
            catch
            {
                // Any registry error, such as missing access, reports the driver as not installed.
                driverInstalled = false;
            }

            return driverInstalled;
        }
    }
}

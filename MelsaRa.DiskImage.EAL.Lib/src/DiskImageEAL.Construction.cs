using System;
using System.Linq;
using System.Diagnostics;

using Microsoft.Win32;

using MelsaRa.DiskImage.EAL.Lib.Support;
using System.Security;

namespace MelsaRa.DiskImage.EAL.Lib {
#pragma warning disable IDE1006 // Benennungsstile

    /// <summary>
    /// This part of DiskImageEAL DLL provides construction, logging and registry configuration methods.
    /// </summary>
    public partial class DiskImageEAL {
        /// <summary>
        /// Indicates whether the constructor has registered all engines and initialized the storage.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// The name of the image which was last created by this DiskImageEAL.
        /// </summary>
        public string LastCreatedImageName { get; private set; } = string.Empty;
        /// <summary>
        /// Constructor of the DiskImageEAL instance registering all engines,
        /// initializing all resources, and subsequently detecting all disk devices.
        /// </summary>
        /// <param name="logFile">string optional path/filename of a logging file, so in case a customer had problems, you can receive logging traces of recent operations</param>
        /// <param name="regKey">string optional windows registry key to store configuration settings and the logFile within</param>
        /// <param name="processControlFlags">optional process control flags to be stored under the registry key</param>
        public DiskImageEAL(string? logFile = null, string? regKey = null, ProcessControlFlags? processControlFlags = null) {
            // The registry and environment must be prepared before the engines are registered,
            // since the native engines read them.
            SetLoggingViaRegistry(Registry.LocalMachine, logFile, regKey);
            SetProcessControlFlags(Registry.LocalMachine, regKey, processControlFlags);
            RegisterStorageEngine();
            RegisterImageEngine();
            RegisterBackupEngine();
            // The interfaces are fetched only after all three engines are registered.
            storageInterface = GetStorageInterface();
            imageInterface = GetImageEngineInterface();
            backupInterface = GetBackupEngineInterface();
            // All disks are detected here, before the communication object is set.
            InitializeStorage(); // Performs the full storage initialize and (re)detects all disk drives (scan)
            SetInitializedStorageDevices(0);
            SetCommunicationObject();
            // Once the engines have taken up the log settings, the value and the variable are
            // removed, so later DLLs do not inherit logging.
            if (!string.IsNullOrEmpty(logFile))
                HideLoggingFromLaterDlls(Registry.LocalMachine, regKey);
            // Left false if any earlier step throws, because the constructor does not catch.
            IsInitialized = true;
        }

        internal static void HideLoggingFromLaterDlls(RegistryKey root, string? regKey) {
            RemoveLogFileValue(root, regKey);
            // Only clears the variable for this process.
            Environment.SetEnvironmentVariable(ProcessRegistryBaseKeyVariable, null, EnvironmentVariableTarget.Process);
        }

        internal static void RemoveLogFileValue(RegistryKey root, string? regKey) {
            // A null or empty key means there is nothing to remove.
            if (string.IsNullOrEmpty(regKey))
                return;
            try {
                // A missing key yields null and is skipped; registry errors are ignored.
                using var key = root.OpenSubKey(regKey, writable: true);
                key?.DeleteValue(LogFileValueName, throwOnMissingValue: false);
            } catch {
            }
        }

        void SetLoggingViaEnvVariable(string? loggingPath = null) {
            try {
                // An empty path leaves any existing variable untouched.
                if (!string.IsNullOrEmpty(loggingPath))
                    Environment.SetEnvironmentVariable("LocalLogFile", loggingPath, EnvironmentVariableTarget.Process);
            } catch {
            }
        }
        /// <summary>
        /// Connect a network drive with username and password.
        /// <para></para>
        /// After the connection you can access a network drive as a local path.
        /// </summary>
        public static uint ConnectNetworkDrive(string drive, string netPath, string username, string password) {
            // A bare user name gets a ".\" prefix, so "bob" becomes ".\bob". Names already
            // containing a domain or "@" are kept as given.
            if (username != null && !username.Contains('\\') && !username.Contains('@'))
                username = ".\\" + username;
            var nr = new NativeMethods.NETRESOURCE {
                dwType = NativeMethods.NETRESOURCEType.RESOURCETYPE_ANY,
                lpLocalName = drive,
                lpRemoteName = netPath,
                lpProvider = null
            };
            // The connection is temporary; the Win32 result code is returned as it is, with 0
            // meaning success.
            return NativeMethods.WNetAddConnection2(nr, password, username, NativeMethods.CONNECT.CONNECT_TEMPORARY);
        }

        /// <summary>
        /// store the log files location in registry to be used by following engine dlls.
        /// if a log file is given, it is written below the given registry key and the key is stored in a process environment variable,
        /// otherwise an existing log file value below the key is removed.
        /// </summary>
        /// <param name="logFile">location/path to be used as logging file path, or NULL(NULL) if the log file value should be removed.</param>
        /// <param name="regKey">windows registry key to store configuration settings and the logFile within, or NULL(NULL) if nothing should be changed.</param>
        internal static void SetLoggingViaRegistry(RegistryKey root, string? logFile = null, string? regKey = null) {
            try {
                // A null key changes nothing, not even removal.
                if (!string.IsNullOrEmpty(regKey)) {
                    if (!string.IsNullOrEmpty(logFile)) {
                        using (var key = root.CreateSubKey(regKey, writable: true)) {
                            key.SetValue(LogFileValueName, logFile);
                            // The environment variable is set only after the value is written, so
                            // engines never see a key without the log path.
                            Environment.SetEnvironmentVariable(ProcessRegistryBaseKeyVariable, regKey, EnvironmentVariableTarget.Process);
                        }
                    } else {
                        RemoveLogFileValue(root, regKey);
                    }
                }
            } catch {
            }
        }
        /// <summary>
        /// Configures the process control flags for this logical run and persists the initial flags to the registry.
        /// Should be called before registering the native process control engine.
        /// </summary>
        public static void ConfigureProcessControlFlags(string? regKey, ProcessControlFlags? processControlFlags = null) {
            SetProcessControlFlags(Registry.LocalMachine, regKey, processControlFlags);
        }
        /// <summary>
        /// Stores the process control flags in the registry and the regkey in an environment variable for native engines.
        /// Defaults to 0 when not specified and no value is stored yet.
        /// </summary>
        internal static void SetProcessControlFlags(RegistryKey root, string? regKey = null, ProcessControlFlags? processControlFlags = null) {
            // Without a key, neither the environment nor the registry is touched.
            if (string.IsNullOrEmpty(regKey))
                return;
            // Set before the registry write, so it stays set even if that write fails.
            Environment.SetEnvironmentVariable(ProcessControlRegistryKeyVariable, regKey, EnvironmentVariableTarget.Process);
            try {
                using var key = root.CreateSubKey(regKey, writable: true);
                // Explicit flags always overwrite the stored value; otherwise an existing value is
                // kept and 0 is written only when none exists.
                if (processControlFlags != null)
                    key.SetValue(ProcessControlFlagsValueName, (int)(processControlFlags ?? 0), RegistryValueKind.DWord);
                else if (key.GetValue(ProcessControlFlagsValueName) == null)
                    key.SetValue(ProcessControlFlagsValueName, 0, RegistryValueKind.DWord);
            } catch {
            }
        }
        /// <summary>
        /// transfers logging file settings and other communication object properties to all engines.
        /// </summary>
        public void SetCommunicationObject() {
            // Must follow engine registration, since it uses the three interfaces fetched in the
            // constructor.
            SetCommunicationObject(storageInterface, imageInterface, backupInterface);
        }
    }
#pragma warning restore IDE1006 // Benennungsstile
}

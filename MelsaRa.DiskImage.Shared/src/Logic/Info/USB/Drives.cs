using MelsaRa.Shared.Lib.Base.Drives;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;

namespace MelsaRa.DiskImage.Shared.Logic.Info.USB
{
    /// <summary>
    /// Provides USB drive detection and enumeration functionality.
    /// </summary>
    public class Drives : List<DriveInfo>
    {
        #region Fields

        /// <summary>
        /// Null when the detector could not be created; IsUSBDrive then relies on the WMI list
        /// alone.
        /// </summary>
        private readonly ExternalDriveDetector _detector;
        private readonly string ComputerName = string.Empty;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the Drives class for the given computer.
        /// </summary>
        /// <param name="ComputerName">Target computer name to scan</param>
        public Drives(string ComputerName = "")
        {
            // A null or empty name means the local machine. The name becomes the host part of the
            // WMI path.
            this.ComputerName = string.IsNullOrEmpty(ComputerName) ? Environment.MachineName : ComputerName;

            // A detector failure is only logged, so construction still succeeds and the list is
            // still filled from WMI.
            try
            {
                _detector = new ExternalDriveDetector(this.ComputerName);
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("Could not initialize ExternalDriveDetector, using legacy detection: " + ex.Message);
            }

            // The list is filled once here and never refreshed, so drives attached later are not
            // in it. This scan passes no credentials.
            AddRange(GetUSBDrivesInfo());
        }

        /// <summary>
        /// Initializes a new instance of the Drives class with a pre-configured external drive detector.
        /// </summary>
        /// <param name="detector">Pre-configured external drive detector; if null, one is created for the local machine</param>
        public Drives(ExternalDriveDetector detector)
        {
            // This overload always scans the local machine, whatever the given detector targets.
            ComputerName = Environment.MachineName;

            if (detector == null)
            {
                try
                {
                    detector = new ExternalDriveDetector(ComputerName);
                }
                catch (Exception ex)
                {
                    Internals.Log?.Warning("Could not initialize ExternalDriveDetector, using legacy detection: " + ex.Message);
                }
            }

            _detector = detector;
            AddRange(GetUSBDrivesInfo());
        }

        #endregion

        #region Detection Methods

        /// <summary>
        /// Determines if a logical disk volume is associated with a USB drive.
        /// </summary>
        /// <param name="logicalDiskVolume">The drive letter to check (e.g., "E:")</param>
        /// <returns>True if the volume belongs to a USB drive</returns>
        public bool IsUSBDrive(string logicalDiskVolume)
        {
            // Use enhanced detection if available
            if (_detector != null)
            {
                try
                {
                    // A false answer is not final. The cached list below can still report the
                    // volume as USB, so either source is enough for true.
                    if (_detector.IsUSBDrive(logicalDiskVolume))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Debug($"Enhanced USB detection failed, falling back to legacy: {ex.Message}");
                }
            }

            // Legacy check using cached drive list
            if (!string.IsNullOrEmpty(logicalDiskVolume))
            {
                foreach (DriveInfo drive in this)
                {
                    foreach (DriveInfo.Partition partition in drive.Partitions)
                    {
                        foreach (DriveInfo.LogicalDisk logicalDisk in partition.LogicalDisks)
                        {
                            // The comparison ignores case, so "e:" matches "E:".
                            if (string.Compare(logicalDiskVolume, logicalDisk.LogicalDiskVolume, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Null or empty input ends here unless the detector already returned true.
            return false;
        }

        /// <summary>
        /// Gets detailed information about all USB drives on the local or remote computer.
        /// </summary>
        /// <param name="userName">Optional username for remote access</param>
        /// <param name="password">Optional password for remote access</param>
        /// <param name="domain">Optional domain for remote access</param>
        /// <returns>List of DriveInfo objects representing USB drives</returns>
        public List<DriveInfo> GetUSBDrivesInfo(string userName = "", string password = "", string domain = "")
        {
            // Every failure is caught below, so this method never throws. Drives found before a
            // failure stay in the returned list.
            List<DriveInfo> usbDrives = new List<DriveInfo>();

            try
            {
                ManagementScope scope;
                EnumerationOptions enumOptions;
                SelectQuery query;

                // Setup connection options
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                {
                    // Local connection
                    scope = new ManagementScope($@"\\{ComputerName}\root\CIMV2");
                }
                else
                {
                    // Remote connection with credentials
                    ConnectionOptions con = GetConnectionOptions(userName, password, domain);
                    // Credentials are used only when both user name and password are given. If
                    // either is missing, the scope above connects as the current user.
                    scope = new ManagementScope($@"\\{ComputerName}\root\CIMV2", con);
                }

                // Get enumeration options
                enumOptions = GetEnumerationOptions(false);

                query = new SelectQuery("SELECT * FROM Win32_DiskDrive");

                // Connecting explicitly makes a bad host or a rejected login fail here, before any
                // query runs.
                scope.Connect();

                using (ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher(scope, query, enumOptions))
                {
                    foreach (ManagementObject driveObject in driveSearcher.Get())
                    {
                        string pnpDeviceId = driveObject["PNPDeviceID"]?.ToString();
                        string interfaceType = driveObject["InterfaceType"]?.ToString();
                        string mediaType = driveObject["MediaType"]?.ToString();
                        string model = driveObject["Model"]?.ToString();
                        string caption = driveObject["Caption"]?.ToString();

                        // The checks run in order and the first hit wins. InterfaceType must equal
                        // "USB"; the others only need to contain "USB", or "External" for
                        // MediaType. Case is ignored.
                        bool isUSB = false;

                        // Multiple detection methods for USB drive identification
                        if (!string.IsNullOrEmpty(interfaceType) &&
                            interfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase))
                        {
                            isUSB = true;
                        }
                        else if (!string.IsNullOrEmpty(pnpDeviceId) &&
                                 pnpDeviceId.Contains("USB", StringComparison.OrdinalIgnoreCase))
                        {
                            isUSB = true;
                        }
                        else if (!string.IsNullOrEmpty(mediaType) &&
                                 mediaType.Contains("External", StringComparison.OrdinalIgnoreCase))
                        {
                            isUSB = true;
                        }
                        else if (!string.IsNullOrEmpty(model) &&
                                 model.Contains("USB", StringComparison.OrdinalIgnoreCase))
                        {
                            isUSB = true;
                        }
                        else if (!string.IsNullOrEmpty(caption) &&
                                 caption.Contains("USB", StringComparison.OrdinalIgnoreCase))
                        {
                            isUSB = true;
                        }

                        if (isUSB)
                        {
                            // Create drive information
                            DriveInfo usbDrive = new DriveInfo();
                            usbDrive.GetDiskDriveInfo(driveObject);

                            // Get partition information
                            RelatedObjectQuery partitionQuery = new RelatedObjectQuery(
                                $"Associators of {{Win32_DiskDrive.DeviceID='{driveObject.Properties["DeviceID"].Value}'}} " +
                                $"WHERE AssocClass = Win32_DiskDriveToDiskPartition");

                            // Association queries reuse the same scope and options, so a remote
                            // scan stays on the remote machine.
                            using (ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher(scope, partitionQuery, enumOptions))
                            {
                                foreach (ManagementObject partitionObject in partitionSearcher.Get())
                                {
                                    usbDrive.GetDiskPartitionInfo(partitionObject);

                                    // Get logical disk information (drive letters)
                                    partitionQuery = new RelatedObjectQuery(
                                        $"Associators of {{Win32_DiskPartition.DeviceID='{partitionObject.Properties["DeviceID"].Value}'}} " +
                                        $"WHERE AssocClass = Win32_LogicalDiskToPartition");

                                    // partitionQuery was reassigned above, but the outer searcher
                                    // keeps its own query, so its enumeration is unaffected.
                                    using (ManagementObjectSearcher logicalSearcher = new ManagementObjectSearcher(scope, partitionQuery, enumOptions))
                                    {
                                        foreach (ManagementObject logicalDiskObject in logicalSearcher.Get())
                                        {
                                            usbDrive.GetLogicalDiskInfo(logicalDiskObject);
                                            logicalDiskObject.Dispose();
                                        }
                                    }
                                    partitionObject.Dispose();
                                }

                                // A USB disk with no partitions is still added, with disk-level
                                // data only.
                                usbDrives.Add(usbDrive);
                            }
                            driveObject.Dispose();
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                // The caller gets whatever drives were collected before the error.
                Internals.Log?.Warning($"WMI USB drive enumeration failed: {ex.Message}. Falling back to EAL external drive detection.");
            }
            catch (Exception ex)
            {
                Internals.Log?.Error($"Unexpected error during USB drive enumeration: {ex.Message}", ex);
            }

            return usbDrives;
        }

        #endregion

        #region Connection and Enumeration Options

        /// <summary>
        /// Creates connection options for local access.
        /// </summary>
        /// <returns>ConnectionOptions configured for local access</returns>
        static ConnectionOptions GetConnectionOptions()
        {
            return GetConnectionOptions("", "", "");
        }

        /// <summary>
        /// Creates connection options for remote access with credentials.
        /// </summary>
        /// <param name="userName">Username for authentication</param>
        /// <param name="password">Password for authentication</param>
        /// <param name="domain">Domain for authentication</param>
        /// <returns>ConnectionOptions configured for remote access</returns>
        static ConnectionOptions GetConnectionOptions(string userName, string password, string domain)
        {
            // The infinite timeout means a call to an unresponsive host can block the caller
            // indefinitely. PacketPrivacy encrypts the WMI traffic. An empty domain leaves
            // Authority empty, so the default is used; otherwise it reads NTLMDOMAIN:name.
            ConnectionOptions con = new ConnectionOptions
            {
                EnablePrivileges = true,
                Timeout = ManagementOptions.InfiniteTimeout,
                Authentication = AuthenticationLevel.PacketPrivacy,
                Impersonation = ImpersonationLevel.Impersonate,
                Username = userName,
                Password = password,
                Authority = !string.IsNullOrEmpty(domain) ? "NTLMDOMAIN:" + domain : string.Empty
            };
            return con;
        }

        /// <summary>
        /// Creates enumeration options for WMI queries.
        /// </summary>
        /// <param name="DeepScan">Whether to perform deep enumeration</param>
        /// <returns>EnumerationOptions for WMI queries</returns>
        static EnumerationOptions GetEnumerationOptions(bool DeepScan)
        {
            // Results are forward-only and semisynchronous. With Rewindable false, each Get()
            // result can be walked only once. DirectRead limits the query to the named class and
            // excludes its subclasses.
            return new EnumerationOptions()
            {
                Rewindable = false,
                ReturnImmediately = true,
                DirectRead = true,
                EnumerateDeep = DeepScan
            };
        }

        #endregion
    }

}

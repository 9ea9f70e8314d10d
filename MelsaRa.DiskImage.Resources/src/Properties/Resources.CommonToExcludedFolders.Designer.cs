namespace MelsaRa.DiskImage.Resources.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown Error.
        /// </summary>
        public static string Common_UnknownError {
            get {
                return ResourceManager.GetString("Common_UnknownError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {1}, {2} {3} at {4} MHz.
        /// </summary>
        public static string ComputerControl_CPUInfo {
            get {
                return ResourceManager.GetString("ComputerControl_CPUInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} (Version {1}).
        /// </summary>
        public static string ComputerControl_OSInfo {
            get {
                return ResourceManager.GetString("ComputerControl_OSInfo", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to If you don&apos;t have a password defined for the backup you may use the backup without the job file.
        /// </summary>
        public static string Confirm_RemovePassword_Text {
            get {
                return ResourceManager.GetString("Confirm_RemovePassword_Text", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Do you really want to remove the password from the job file?.
        /// </summary>
        public static string Confirm_RemovePassword_Title {
            get {
                return ResourceManager.GetString("Confirm_RemovePassword_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You are about to clone all volumes/disks of the source PC to the destination. Continue?.
        /// </summary>
        public static string Confirm_StartClone_Message {
            get {
                return ResourceManager.GetString("Confirm_StartClone_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You are about to restore the backup of the source PC to the destination PC &quot;{0}&quot;. Continue?.
        /// </summary>
        public static string Confirm_StartRestore_Drives_Message {
            get {
                return ResourceManager.GetString("Confirm_StartRestore_Drives_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You are about to restore the backup of the source PC &quot;{0}&quot; to the destination PC &quot;{1}&quot;. Continue?.
        /// </summary>
        public static string Confirm_StartRestore_PC_Message {
            get {
                return ResourceManager.GetString("Confirm_StartRestore_PC_Message", resourceCulture);
            }
        }

        public static string Confirm_Title {
            get {
                return ResourceManager.GetString("Confirm_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The task is scheduled but the user is not logged in. To save credentials enter a valid domain/email and password..
        /// </summary>
        public static string CreateBackup_CredentialsRequired_Msg {
            get {
                return ResourceManager.GetString("CreateBackup_CredentialsRequired_Msg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Credentials are required.
        /// </summary>
        public static string CreateBackup_CredentialsRequired_Title {
            get {
                return ResourceManager.GetString("CreateBackup_CredentialsRequired_Title", resourceCulture);
            }
        }

        public static string CreateBackup_NotAllDrivesRead_Msg {
            get {
                return ResourceManager.GetString("CreateBackup_NotAllDrivesRead_Msg", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Virtual Disk Selection.
        /// </summary>
        public static string CreateBackup_VirtualDiskSelection_Title {
            get {
                return ResourceManager.GetString("CreateBackup_VirtualDiskSelection_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Your user account is not a member of the &apos;backup operators&apos; group..
        /// </summary>
        public static string CurrentUserNotBackupOperator {
            get {
                return ResourceManager.GetString("CurrentUserNotBackupOperator", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Every {0} version.
        /// </summary>
        public static string CustomHistory_Cadence_EveryN {
            get {
                return ResourceManager.GetString("CustomHistory_Cadence_EveryN", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Month.
        /// </summary>
        public static string CustomHistory_Cadence_Month {
            get {
                return ResourceManager.GetString("CustomHistory_Cadence_Month", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Never.
        /// </summary>
        public static string CustomHistory_Cadence_Never {
            get {
                return ResourceManager.GetString("CustomHistory_Cadence_Never", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Week.
        /// </summary>
        public static string CustomHistory_Cadence_Week {
            get {
                return ResourceManager.GetString("CustomHistory_Cadence_Week", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Change backup method or versions.
        /// </summary>
        public static string CustomHistory_ChangeBackups {
            get {
                return ResourceManager.GetString("CustomHistory_ChangeBackups", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to daily for the last {0}.
        /// </summary>
        public static string CustomHistory_Daily_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_Daily_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to , then every {0} versions.
        /// </summary>
        public static string CustomHistory_EveryN_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_EveryN_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to thereafter.
        /// </summary>
        public static string CustomHistory_EveryN_Suffix {
            get {
                return ResourceManager.GetString("CustomHistory_EveryN_Suffix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {0} versions:.
        /// </summary>
        public static string CustomHistory_FixedNumber_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_FixedNumber_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to but always at least {0}.
        /// </summary>
        public static string CustomHistory_Floor_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_Floor_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Prevent backup sets from expiring.
        /// </summary>
        public static string CustomHistory_Keep_Everything {
            get {
                return ResourceManager.GetString("CustomHistory_Keep_Everything", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Retained sets stay on disk until you delete them manually.
        /// </summary>
        public static string CustomHistory_Keep_Everything_Description {
            get {
                return ResourceManager.GetString("CustomHistory_Keep_Everything_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Set a specific number of backup sets to keep.
        /// </summary>
        public static string CustomHistory_Keep_FixedNumber {
            get {
                return ResourceManager.GetString("CustomHistory_Keep_FixedNumber", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Retains a fixed number of backup sets.
        /// </summary>
        public static string CustomHistory_Keep_FixedNumber_Description {
            get {
                return ResourceManager.GetString("CustomHistory_Keep_FixedNumber_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Define how long backup sets are kept.
        /// </summary>
        public static string CustomHistory_Keep_History {
            get {
                return ResourceManager.GetString("CustomHistory_Keep_History", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Retains grandfather-father-son style versions.
        /// </summary>
        public static string CustomHistory_Keep_History_Description {
            get {
                return ResourceManager.GetString("CustomHistory_Keep_History_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Method.
        /// </summary>
        public static string CustomHistory_Method {
            get {
                return ResourceManager.GetString("CustomHistory_Method", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Automatic.
        /// </summary>
        public static string CustomHistory_Method_Automatic {
            get {
                return ResourceManager.GetString("CustomHistory_Method_Automatic", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Manual.
        /// </summary>
        public static string CustomHistory_Method_Manual {
            get {
                return ResourceManager.GetString("CustomHistory_Method_Manual", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FORTRESS will start a full backup if it can&apos;t detect a full backup.
        /// </summary>
        public static string CustomHistory_Method_Manual_Description {
            get {
                return ResourceManager.GetString("CustomHistory_Method_Manual_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {0} on {1}: monthly for the last {2}.
        /// </summary>
        public static string CustomHistory_Monthly_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_Monthly_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to per {0}.
        /// </summary>
        public static string CustomHistory_NewFull {
            get {
                return ResourceManager.GetString("CustomHistory_NewFull", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to differential.
        /// </summary>
        public static string CustomHistory_Strategy_Differential {
            get {
                return ResourceManager.GetString("CustomHistory_Strategy_Differential", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to full.
        /// </summary>
        public static string CustomHistory_Strategy_Full {
            get {
                return ResourceManager.GetString("CustomHistory_Strategy_Full", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to incremental.
        /// </summary>
        public static string CustomHistory_Strategy_Incremental {
            get {
                return ResourceManager.GetString("CustomHistory_Strategy_Incremental", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {0}.
        /// </summary>
        public static string CustomHistory_Subtitle {
            get {
                return ResourceManager.GetString("CustomHistory_Subtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Custom version history.
        /// </summary>
        public static string CustomHistory_Summary {
            get {
                return ResourceManager.GetString("CustomHistory_Summary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Choose versions to keep.
        /// </summary>
        public static string CustomHistory_Title {
            get {
                return ResourceManager.GetString("CustomHistory_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to days.
        /// </summary>
        public static string CustomHistory_Unit_Days {
            get {
                return ResourceManager.GetString("CustomHistory_Unit_Days", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to months.
        /// </summary>
        public static string CustomHistory_Unit_Months {
            get {
                return ResourceManager.GetString("CustomHistory_Unit_Months", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to versions.
        /// </summary>
        public static string CustomHistory_Unit_Versions {
            get {
                return ResourceManager.GetString("CustomHistory_Unit_Versions", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to weeks.
        /// </summary>
        public static string CustomHistory_Unit_Weeks {
            get {
                return ResourceManager.GetString("CustomHistory_Unit_Weeks", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to years.
        /// </summary>
        public static string CustomHistory_Unit_Years {
            get {
                return ResourceManager.GetString("CustomHistory_Unit_Years", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Weekdays count ISO weeks starting on &apos;{0}&apos;, the first day of your week..
        /// </summary>
        public static string CustomHistory_WeekdayNote {
            get {
                return ResourceManager.GetString("CustomHistory_WeekdayNote", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to , weekly {0} on {1} for the last {2}.
        /// </summary>
        public static string CustomHistory_Weekly_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_Weekly_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to What to keep.
        /// </summary>
        public static string CustomHistory_WhatToKeep {
            get {
                return ResourceManager.GetString("CustomHistory_WhatToKeep", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to , yearly {0} on {1} for the last {2}.
        /// </summary>
        public static string CustomHistory_Yearly_Prefix {
            get {
                return ResourceManager.GetString("CustomHistory_Yearly_Prefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You might want to check Pro features..
        /// </summary>
        public static string Dashboard_ActionCard_TrialBadge_Tooltip {
            get {
                return ResourceManager.GetString("Dashboard_ActionCard_TrialBadge_Tooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Change.
        /// </summary>
        public static string Dashboard_BackupDestination_Action_Change {
            get {
                return ResourceManager.GetString("Dashboard_BackupDestination_Action_Change", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string Dashboard_BackupDestination_Action_Open {
            get {
                return ResourceManager.GetString("Dashboard_BackupDestination_Action_Open", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Backup destination.
        /// </summary>
        public static string Dashboard_BackupDestination_Title {
            get {
                return ResourceManager.GetString("Dashboard_BackupDestination_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Where your PC&apos;s backups land and whether you have a second copy off-site. The 3-2-1 rule: three copies, on two different kinds of media, with one off-site..
        /// </summary>
        public static string Dashboard_Explanation {
            get {
                return ResourceManager.GetString("Dashboard_Explanation", resourceCulture);
            }
        }

        public static string Dashboard_Journey_BackupVersions {
            get {
                return ResourceManager.GetString("Dashboard_Journey_BackupVersions", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to copies complete&lt;/b&gt;.
        /// </summary>
        public static string Dashboard_Journey_Completed {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Completed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 3-2-1 copies: {0} of 3.
        /// </summary>
        public static string Dashboard_Journey_Copies {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Copies", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The rule recommends having 3 copies of your backup.&lt;br&gt;Current copies: {0}&lt;br/&gt;Missing copies: {1}&lt;br/&gt;Your backup could be further improved by adding&lt;br/&gt;more backups..
        /// </summary>
        public static string Dashboard_Journey_Copies_Desc {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Copies_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Destinations.
        /// </summary>
        public static string Dashboard_Journey_Destinations {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Destinations", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 3-2-1 locations: {0} of 2.
        /// </summary>
        public static string Dashboard_Journey_Locations {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Locations", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The rule recommends having your backup at two locations.&lt;br&gt;Current locations: {0}&lt;br/&gt;Missing locations: {1}&lt;br/&gt;Your backup could be further improved by adding&lt;br/&gt;another (external) location..
        /// </summary>
        public static string Dashboard_Journey_Locations_Desc {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Locations_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Not configured.
        /// </summary>
        public static string Dashboard_Journey_NotConfigured {
            get {
                return ResourceManager.GetString("Dashboard_Journey_NotConfigured", resourceCulture);
            }
        }

        public static string Dashboard_Journey_Offsite {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Offsite", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Automatic synchronisation can be configured on pro systems..
        /// </summary>
        public static string Dashboard_Journey_Offsite_Desc {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Offsite_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the Destinations page.
        /// </summary>
        public static string Dashboard_Journey_SetupOffsite {
            get {
                return ResourceManager.GetString("Dashboard_Journey_SetupOffsite", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Copy data at one or more destinations. Secure automatic synchronization with OS-Cloud (Coming soon).
        /// </summary>
        public static string Dashboard_Journey_Title {
            get {
                return ResourceManager.GetString("Dashboard_Journey_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restore data to a client computer.
        /// </summary>
        public static string Dashboard_ProtectionStatus_Action_Restore {
            get {
                return ResourceManager.GetString("Dashboard_ProtectionStatus_Action_Restore", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Create a backup copy now.
        /// </summary>
        public static string Dashboard_ProtectionStatus_Action_RunBackupNow {
            get {
                return ResourceManager.GetString("Dashboard_ProtectionStatus_Action_RunBackupNow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No backup has been created yet. Click the 3rd option to create one..
        /// </summary>
        public static string Dashboard_RecentBackups_Empty {
            get {
                return ResourceManager.GetString("Dashboard_RecentBackups_Empty", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Recent backups.
        /// </summary>
        public static string Dashboard_RecentBackups_Title {
            get {
                return ResourceManager.GetString("Dashboard_RecentBackups_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Recent backups (Version {0}).
        /// </summary>
        public static string Dashboard_RecentBackups_Title2 {
            get {
                return ResourceManager.GetString("Dashboard_RecentBackups_Title2", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to View all {0}+ backup version(s).
        /// </summary>
        public static string Dashboard_RecentBackups_ViewAll {
            get {
                return ResourceManager.GetString("Dashboard_RecentBackups_ViewAll", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to View all {0} backup sets in version browser.
        /// </summary>
        public static string Dashboard_RecentBackups_ViewAllSets {
            get {
                return ResourceManager.GetString("Dashboard_RecentBackups_ViewAllSets", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string Dashboard_SetupChecklist_Dismiss {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Dismiss", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Back up this computer.
        /// </summary>
        public static string Dashboard_SetupChecklist_FirstBackup_Desc {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_FirstBackup_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Create your first backup.
        /// </summary>
        public static string Dashboard_SetupChecklist_FirstBackup_Title {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_FirstBackup_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Not now.
        /// </summary>
        public static string Dashboard_SetupChecklist_NotNow {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_NotNow", resourceCulture);
            }
        }

        public static string Dashboard_SetupChecklist_Progress {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Progress", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Go to DiskCommander.
        /// </summary>
        public static string Dashboard_SetupChecklist_Schedule_Action {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Schedule_Action", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Run backups automatically.
        /// </summary>
        public static string Dashboard_SetupChecklist_Schedule_Desc {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Schedule_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Schedule regular backups.
        /// </summary>
        public static string Dashboard_SetupChecklist_Schedule_Title {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Schedule_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Go to System Tools.
        /// </summary>
        public static string Dashboard_SetupChecklist_StartupMedia_Action {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_StartupMedia_Action", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to A bootable USB drive in case Windows won&apos;t start.
        /// </summary>
        public static string Dashboard_SetupChecklist_StartupMedia_Desc {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_StartupMedia_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Create a startup media.
        /// </summary>
        public static string Dashboard_SetupChecklist_StartupMedia_Title {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_StartupMedia_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Get started - {0} of 4 steps done.
        /// </summary>
        public static string Dashboard_SetupChecklist_Title {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to View backups.
        /// </summary>
        public static string Dashboard_SetupChecklist_Verify_Action {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Verify_Action", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Check your backup can actually be restored.
        /// </summary>
        public static string Dashboard_SetupChecklist_Verify_Desc {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Verify_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Test a restore.
        /// </summary>
        public static string Dashboard_SetupChecklist_Verify_Title {
            get {
                return ResourceManager.GetString("Dashboard_SetupChecklist_Verify_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Clone one disk to another disk..
        /// </summary>
        public static string Dashboard_SystemTools_CloneDisk_Description {
            get {
                return ResourceManager.GetString("Dashboard_SystemTools_CloneDisk_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to I want to clone my disk now....
        /// </summary>
        public static string Dashboard_SystemTools_CloneDisk_Title {
            get {
                return ResourceManager.GetString("Dashboard_SystemTools_CloneDisk_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Create media on an external drive or CD / DVD..
        /// </summary>
        public static string Dashboard_SystemTools_RescueMedia_Description {
            get {
                return ResourceManager.GetString("Dashboard_SystemTools_RescueMedia_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to I want to use my Rescue Media &amp; Disk Commander now....
        /// </summary>
        public static string Dashboard_SystemTools_RescueMedia_Title {
            get {
                return ResourceManager.GetString("Dashboard_SystemTools_RescueMedia_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to System tools.
        /// </summary>
        public static string Dashboard_SystemTools_Title {
            get {
                return ResourceManager.GetString("Dashboard_SystemTools_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Dashboard.
        /// </summary>
        public static string Dashboard_Title {
            get {
                return ResourceManager.GetString("Dashboard_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restore_{0:dd.MM.yyyy-HH.mm.ss}.
        /// </summary>
        public static string DefaultRestoreFolder_Template {
            get {
                return ResourceManager.GetString("DefaultRestoreFolder_Template", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please choose a maximum volume size below or equal to {0}..
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Error_AboveMaximum {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Error_AboveMaximum", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please choose a minimum volume size above or equal to {0}..
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Error_BelowMinimum {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Error_BelowMinimum", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please enter a valid whole number..
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Error_InvalidNumber {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Error_InvalidNumber", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please choose a valid unit (MB, GB or TB)..
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Error_InvalidUnit {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Error_InvalidUnit", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please select a unit..
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Error_SelectUnit {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Error_SelectUnit", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The specified value is too large..
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Error_ValueTooLarge {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Error_ValueTooLarge", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to When your backup set spans multiple drives or DVDs you need to define a maximum size that will be set on the target device:.
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Explanation {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Explanation", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Maximum Size.
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_MaximumSize {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_MaximumSize", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Minimum Size.
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_MinimumSize {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_MinimumSize", resourceCulture);
              }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Target Size.
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_TargetSize {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_TargetSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Define Target Size.
        /// </summary>
        public static string DefineTargetVolumeSizeDialog_Title {
            get {
                return ResourceManager.GetString("DefineTargetVolumeSizeDialog_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete {0}?.
        /// </summary>
        public static string DeleteBackupDialog_AreYouSure {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_AreYouSure", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Delete Backup.
        /// </summary>
        public static string DeleteBackupDialog_DeleteBackups {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_DeleteBackups", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The deletion of a backup is non-reversible!.
        /// </summary>
        public static string DeleteBackupDialog_DeleteBackupsWarning {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_DeleteBackupsWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Delete Reports.
        /// </summary>
        public static string DeleteBackupDialog_DeleteReports {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_DeleteReports", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Delete Scheduled Task.
        /// </summary>
        public static string DeleteBackupDialog_DeleteTask {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_DeleteTask", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This computer is assigned to one directory in Fortress Mode and therefore needs to keep it&apos;s scheduled backup task..
        /// </summary>
        public static string DeleteBackupDialog_FortressMode_TaskScheduled_Warning_1 {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_FortressMode_TaskScheduled_Warning_1", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This computer is assigned to {0} directories in Fortress Mode and therefore needs to keep it&apos;s scheduled backup task..
        /// </summary>
        public static string DeleteBackupDialog_FortressMode_TaskScheduled_Warning_N {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_FortressMode_TaskScheduled_Warning_N", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This computer seems to have a running backup task scheduled, which means that a newly created backup will be overwritten on the next run. If you are using it in follow-up mode then the next run will break..
        /// </summary>
        public static string DeleteBackupDialog_Message_1 {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_Message_1", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to These {0} computers have running backup tasks scheduled, which means that newly created backups will be overwritten on the next run. If you are using it in follow-up mode then the next run will break..
        /// </summary>
        public static string DeleteBackupDialog_Message_N {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_Message_N", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Replace or create a backup.
        /// </summary>
        public static string DeleteBackupDialog_Title_1 {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_Title_1", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Replace or create backups.
        /// </summary>
        public static string DeleteBackupDialog_Title_N {
            get {
                return ResourceManager.GetString("DeleteBackupDialog_Title_N", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restore from immutable backup when DISKCommander is available in a persistent slot..
        /// </summary>
        public static string DiskCommander_Advertisement_Description {
            get {
                return ResourceManager.GetString("DiskCommander_Advertisement_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Do you want to use it when a restore is needed?.
        /// </summary>
        public static string DiskCommander_Advertisement_Title {
            get {
                return ResourceManager.GetString("DiskCommander_Advertisement_Title", resourceCulture);
            }
        }

        public static string DiskCommander_DownloadButton {
            get {
                return ResourceManager.GetString("DiskCommander_DownloadButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Launch DiskCommander.
        /// </summary>
        public static string DiskCommander_LaunchButton {
            get {
                return ResourceManager.GetString("DiskCommander_LaunchButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to DISKCommander.exe could not be started:
        ///
        ///{0}.
        /// </summary>
        public static string DiskCommander_LaunchError_Msg {
            get {
                return ResourceManager.GetString("DiskCommander_LaunchError_Msg", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Launch error.
        /// </summary>
        public static string DiskCommander_LaunchError_Title {
            get {
                return ResourceManager.GetString("DiskCommander_LaunchError_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Drive.
        /// </summary>
        public static string DiskImagePartition_Drive {
            get {
                return ResourceManager.GetString("DiskImagePartition_Drive", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Drive ({0}).
        /// </summary>
        public static string DiskImagePartition_Drive_Template {
            get {
                return ResourceManager.GetString("DiskImagePartition_Drive_Template", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to GPT.
        /// </summary>
        public static string DiskImagePartition_DriveType_GPT {
            get {
                return ResourceManager.GetString("DiskImagePartition_DriveType_GPT", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Dynamic Disk (LDM).
        /// </summary>
        public static string DiskImagePartition_DriveType_LDM {
            get {
                return ResourceManager.GetString("DiskImagePartition_DriveType_LDM", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to MBR.
        /// </summary>
        public static string DiskImagePartition_DriveType_MBR {
            get {
                return ResourceManager.GetString("DiskImagePartition_DriveType_MBR", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Empty Space ({0}).
        /// </summary>
        public static string DiskImagePartition_EmptySpace_Template {
            get {
                return ResourceManager.GetString("DiskImagePartition_EmptySpace_Template", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Boot.
        /// </summary>
        public static string DiskImagePartition_Info_Boot {
            get {
                return ResourceManager.GetString("DiskImagePartition_Info_Boot", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Hidden.
        /// </summary>
        public static string DiskImagePartition_Info_Hidden {
            get {
                return ResourceManager.GetString("DiskImagePartition_Info_Hidden", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to System.
        /// </summary>
        public static string DiskImagePartition_Info_System {
            get {
                return ResourceManager.GetString("DiskImagePartition_Info_System", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Partition.
        /// </summary>
        public static string DiskImagePartition_Partition {
            get {
                return ResourceManager.GetString("DiskImagePartition_Partition", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Partition {0}.
        /// </summary>
        public static string DiskImagePartition_Partition_Number {
            get {
                return ResourceManager.GetString("DiskImagePartition_Partition_Number", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Partition {0} ({1}).
        /// </summary>
        public static string DiskImagePartition_Partition_Template {
            get {
                return ResourceManager.GetString("DiskImagePartition_Partition_Template", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unallocated.
        /// </summary>
        public static string DiskImagePartition_Unallocated {
            get {
                return ResourceManager.GetString("DiskImagePartition_Unallocated", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please note that the parent disk volume is only available when the source type of the image is a whole volume and not individual partitions/volumes..
        /// </summary>
        public static string DiskImagePartitionControl_OnlyAsInformation {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_OnlyAsInformation", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You just selected the parent disk image as target volume. Be careful about the meaning of this selection: you are going to restore the data of the partition to the position of its parent drive. Use this option only if you are going to restore to a complete new drive or to an unallocated drive area!.
        /// </summary>
        public static string DiskImagePartitionControl_ParentAsTargetSelected {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ParentAsTargetSelected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The target volume isn&apos;t available. You can&apos;t restore to the parent drive when it has partitions inside..
        /// </summary>
        public static string DiskImagePartitionControl_TargetNotAvailable {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_TargetNotAvailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You just selected a volume of type &apos;Unused&apos; as target. Be careful about the meaning of this selection: you are going to restore the boot sector or the MBR to this volume. Use this option only if your backup content is such a  boot code!.
        /// </summary>
        public static string DiskImagePartitionControl_UnusedVolume_ParentAsTargetSelected {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_UnusedVolume_ParentAsTargetSelected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Not configured.
        /// </summary>
        public static string DisplayLastRun_Never {
            get {
                return ResourceManager.GetString("DisplayLastRun_Never", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Browse for file.
        /// </summary>
        public static string EditDialog_BrowseForFile {
            get {
                return ResourceManager.GetString("EditDialog_BrowseForFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Browse for folder.
        /// </summary>
        public static string EditDialog_BrowseForFolder {
            get {
                return ResourceManager.GetString("EditDialog_BrowseForFolder", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Ctrl + V or drag &amp; drop.
        /// </summary>
        public static string EditDialog_Info {
            get {
                return ResourceManager.GetString("EditDialog_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to New Entry.
        /// </summary>
        public static string EditDialog_Title_Add {
            get {
                return ResourceManager.GetString("EditDialog_Title_Add", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Edit Entry.
        /// </summary>
        public static string EditDialog_Title_Edit {
            get {
                return ResourceManager.GetString("EditDialog_Title_Edit", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sorry, but the input {0} is not valid. Please check your input..
        /// </summary>
        public static string EditDialog_WrongInput_Template {
            get {
                return ResourceManager.GetString("EditDialog_WrongInput_Template", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Wrong input.
        /// </summary>
        public static string EditDialog_WrongInput_Title {
            get {
                return ResourceManager.GetString("EditDialog_WrongInput_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Data into the image has changed since the creation of the incremental/differential. This could point to an sophisticated attack, a specific way of clone protection or read errors!.
        /// </summary>
        public static string EngineConfirm_DataInImageChanged_Message {
            get {
                return ResourceManager.GetString("EngineConfirm_DataInImageChanged_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sophisticated ransomware attack?.
        /// </summary>
        public static string EngineConfirm_DataInImageChanged_Title {
            get {
                return ResourceManager.GetString("EngineConfirm_DataInImageChanged_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Security relevant parts of the boot sector changed since the creation of the incremental/differential BackUp!.
        /// </summary>
        public static string EngineConfirm_DataProtectionChanged_Message {
            get {
                return ResourceManager.GetString("EngineConfirm_DataProtectionChanged_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Boot Protection changed?.
        /// </summary>
        public static string EngineConfirm_DataProtectionChanged_Title {
            get {
                return ResourceManager.GetString("EngineConfirm_DataProtectionChanged_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Select &apos;Yes&apos; to start the process with the missing parts, select &apos;No&apos; to abort the operation..
        /// </summary>
        public static string EngineConfirm_MissingPart_DialogTitle {
            get {
                return ResourceManager.GetString("EngineConfirm_MissingPart_DialogTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The data has been changed so much since last start of BackUp service that it won&apos;t work more accurate - a full snapshot is required. Please reboot.
        /// </summary>
        public static string EngineConfirm_SnapshotCacheOverflow_Message {
            get {
                return ResourceManager.GetString("EngineConfirm_SnapshotCacheOverflow_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Full Snapshot needed?.
        /// </summary>
        public static string EngineConfirm_SnapshotCacheOverflow_Title {
            get {
                return ResourceManager.GetString("EngineConfirm_SnapshotCacheOverflow_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sorry, but {0} seems to be unreadable. Usually it is obvious to break a incremental/differential backup down when it contains unreadable parts. Would you like to break up?.
        /// </summary>
        public static string EngineConfirm_UnreadablePart_Message {
            get {
                return ResourceManager.GetString("EngineConfirm_UnreadablePart_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unreadable parts found!.
        /// </summary>
        public static string EngineConfirm_UnreadablePart_Title {
            get {
                return ResourceManager.GetString("EngineConfirm_UnreadablePart_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please Choose what to do with the source.
        /// </summary>
        public static string EngineConfirm_UnreadableSourceDevice_Message {
            get {
                return ResourceManager.GetString("EngineConfirm_UnreadableSourceDevice_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Uninitialized Source Volume.
        /// </summary>
        public static string EngineConfirm_UnreadableSourceDevice_Title {
            get {
                return ResourceManager.GetString("EngineConfirm_UnreadableSourceDevice_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The credentials provided in the system settings don&apos;t have administrative permissions.
        /// </summary>
        public static string Error_ConfigurationAccessDenied_Msg {
            get {
                return ResourceManager.GetString("Error_ConfigurationAccessDenied_Msg", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The configuration data used with the backup couldn&apos;t be loaded. Please check your input or your settings..
        /// </summary>
        public static string Error_ConfigurationCouldNotBeLoaded_Msg {
            get {
                return ResourceManager.GetString("Error_ConfigurationCouldNotBeLoaded_Msg", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The path &apos;{0}&apos; you have entered is invalid..
        /// </summary>
        public static string Error_InvalidDrivePath_Text {
            get {
                return ResourceManager.GetString("Error_InvalidDrivePath_Text", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Invalid path.
        /// </summary>
        public static string Error_InvalidDrivePath_Title {
            get {
                return ResourceManager.GetString("Error_InvalidDrivePath_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The key seems to be valid but it couldn&apos;t be saved..
        /// </summary>
        public static string Error_LicenseNotSaved_Msg {
            get {
                return ResourceManager.GetString("Error_LicenseNotSaved_Msg", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The backup set could not be renamed..
        /// </summary>
        public static string Error_RenameBackupSet {
            get {
                return ResourceManager.GetString("Error_RenameBackupSet", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The schedule couldn&apos;t be sent to the target tool (FORTRESS/DISKCommander)..
        /// </summary>
        public static string Error_ScheduleNotSent {
            get {
                return ResourceManager.GetString("Error_ScheduleNotSent", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The other app refused the schedule.
        /// </summary>
        public static string Error_ScheduleServiceRefused {
            get {
                return ResourceManager.GetString("Error_ScheduleServiceRefused", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The other app could not confirm the schedule.
        /// </summary>
        public static string Error_ScheduleServiceSyncFailed {
            get {
                return ResourceManager.GetString("Error_ScheduleServiceSyncFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No sources found!.
        /// </summary>
        public static string Error_ScheduleSourcesNotFound {
            get {
                return ResourceManager.GetString("Error_ScheduleSourcesNotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t get details from other service..
        /// </summary>
        public static string Error_ScheduleSyncDetails {
            get {
                return ResourceManager.GetString("Error_ScheduleSyncDetails", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The task scheduler wan&apos;t able to create or delete the backup task-
        ///
        ///Please make sure FORTRESS is running as an admin!.
        /// </summary>
        public static string Error_TaskSchedulerFailed {
            get {
                return ResourceManager.GetString("Error_TaskSchedulerFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Access denied. Make sure FORTRESS is running as Administrator and your account has backup operator rights..
        /// </summary>
        public static string Error_UserFacing_AccessDenied {
            get {
                return ResourceManager.GetString("Error_UserFacing_AccessDenied", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reference:.
        /// </summary>
        public static string Error_UserFacing_DetailsLabel {
            get {
                return ResourceManager.GetString("Error_UserFacing_DetailsLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t read from or write to your drives or the backup storage. Check the cables, the destination space and free drive letters..
        /// </summary>
        public static string Error_UserFacing_DeviceIo {
            get {
                return ResourceManager.GetString("Error_UserFacing_DeviceIo", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Backup source not found. Check that the selected drives exist..
        /// </summary>
        public static string Error_UserFacing_NotFound {
            get {
                return ResourceManager.GetString("Error_UserFacing_NotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Backup process timed out. Check drive and network stability, then retry with a smaller portion..
        /// </summary>
        public static string Error_UserFacing_Timeout {
            get {
                return ResourceManager.GetString("Error_UserFacing_Timeout", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The backup failed unexpectedly. Please try again or contact support..
        /// </summary>
        public static string Error_UserFacing_Unexpected {
            get {
                return ResourceManager.GetString("Error_UserFacing_Unexpected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sorry, but it seems that your Windows Version does not support the needed function! You need at least Windows Vista (Windows 7 32bit or 64bit recommended)..
        /// </summary>
        public static string Error_WrongOSVersion_Msg {
            get {
                return ResourceManager.GetString("Error_WrongOSVersion_Msg", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Add new folder to the exclusion list.
        /// </summary>
        public static string ExcludedFolders_AddFolder_ToolTip {
            get {
                return ResourceManager.GetString("ExcludedFolders_AddFolder_ToolTip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Edit the selected folder.
        /// </summary>
        public static string ExcludedFolders_Edit_ToolTip {
            get {
                return ResourceManager.GetString("ExcludedFolders_Edit_ToolTip", resourceCulture);
            }
        }
    }
}

namespace MelsaRa.DiskImage.Resources.Properties {

    public partial class Resources {

        public static string SelectTargetPartitionDialog_SystemRestoreHint_Detail {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SystemRestoreHint_Detail", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SystemRestoreHint_DetailReady {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SystemRestoreHint_DetailReady", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SystemRestoreHint_Title {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SystemRestoreHint_Title", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SystemVolume {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SystemVolume", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_Title {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_Title", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_Title_Disk {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_Title_Disk", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_TooSmall {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_TooSmall", resourceCulture);
            }
        }

        public static string ServiceBackup_NetworkDestinationUnreachable_Error {
            get {
                return ResourceManager.GetString("ServiceBackup_NetworkDestinationUnreachable_Error", resourceCulture);
            }
        }

        public static string ServiceBusy_BackupOfPlanRunning_Message {
            get {
                return ResourceManager.GetString("ServiceBusy_BackupOfPlanRunning_Message", resourceCulture);
            }
        }

        public static string ServiceBusy_OperationRunning_Message {
            get {
                return ResourceManager.GetString("ServiceBusy_OperationRunning_Message", resourceCulture);
            }
        }

        public static string ServiceClone_NoMappings_Error {
            get {
                return ResourceManager.GetString("ServiceClone_NoMappings_Error", resourceCulture);
            }
        }

        public static string ServiceClone_TargetsMismatch_Error {
            get {
                return ResourceManager.GetString("ServiceClone_TargetsMismatch_Error", resourceCulture);
            }
        }

        public static string ServiceCompatibility_ClientOutdated_Msg {
            get {
                return ResourceManager.GetString("ServiceCompatibility_ClientOutdated_Msg", resourceCulture);
            }
        }

        public static string ServiceCompatibility_MissingFeatures_Msg {
            get {
                return ResourceManager.GetString("ServiceCompatibility_MissingFeatures_Msg", resourceCulture);
            }
        }

        public static string ServiceCompatibility_ServiceOutdated_Msg {
            get {
                return ResourceManager.GetString("ServiceCompatibility_ServiceOutdated_Msg", resourceCulture);
            }
        }

        public static string ServiceCompatibility_Title {
            get {
                return ResourceManager.GetString("ServiceCompatibility_Title", resourceCulture);
            }
        }

        public static string ServiceCompatibility_UnknownVersion {
            get {
                return ResourceManager.GetString("ServiceCompatibility_UnknownVersion", resourceCulture);
            }
        }

        public static string ServiceRestore_NoMappings_Error {
            get {
                return ResourceManager.GetString("ServiceRestore_NoMappings_Error", resourceCulture);
            }
        }

        public static string ServiceRestore_TargetsMismatch_Error {
            get {
                return ResourceManager.GetString("ServiceRestore_TargetsMismatch_Error", resourceCulture);
            }
        }

        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }

        public static string Settings_ResetDismissed_Action {
            get {
                return ResourceManager.GetString("Settings_ResetDismissed_Action", resourceCulture);
            }
        }

        public static string Settings_ResetDismissed_Description {
            get {
                return ResourceManager.GetString("Settings_ResetDismissed_Description", resourceCulture);
            }
        }

        public static string Settings_ResetDismissed_Done {
            get {
                return ResourceManager.GetString("Settings_ResetDismissed_Done", resourceCulture);
            }
        }

        public static string Settings_ResetDismissed_Label {
            get {
                return ResourceManager.GetString("Settings_ResetDismissed_Label", resourceCulture);
            }
        }

        public static string Settings_ResetDismissed_Nothing {
            get {
                return ResourceManager.GetString("Settings_ResetDismissed_Nothing", resourceCulture);
            }
        }

        public static string ShellHint_BackupSetupDiscarded {
            get {
                return ResourceManager.GetString("ShellHint_BackupSetupDiscarded", resourceCulture);
            }
        }

        public static string ShellHint_CloneSetupDiscarded {
            get {
                return ResourceManager.GetString("ShellHint_CloneSetupDiscarded", resourceCulture);
            }
        }

        public static string ShellHint_RestoreSetupDiscarded {
            get {
                return ResourceManager.GetString("ShellHint_RestoreSetupDiscarded", resourceCulture);
            }
        }

        public static string ShowContent_EALInitFailed_Msg {
            get {
                return ResourceManager.GetString("ShowContent_EALInitFailed_Msg", resourceCulture);
            }
        }

        public static string ShowContent_EALInitFailed_Title {
            get {
                return ResourceManager.GetString("ShowContent_EALInitFailed_Title", resourceCulture);
            }
        }

        public static string ShowEmptySpaces {
            get {
                return ResourceManager.GetString("ShowEmptySpaces", resourceCulture);
            }
        }

        public static string SimplifiedView_Capacity {
            get {
                return ResourceManager.GetString("SimplifiedView_Capacity", resourceCulture);
            }
        }

        public static string SimplifiedView_Detailed {
            get {
                return ResourceManager.GetString("SimplifiedView_Detailed", resourceCulture);
            }
        }

        public static string SimplifiedView_FreeSpace {
            get {
                return ResourceManager.GetString("SimplifiedView_FreeSpace", resourceCulture);
            }
        }

        public static string SimplifiedView_HidePartitions {
            get {
                return ResourceManager.GetString("SimplifiedView_HidePartitions", resourceCulture);
            }
        }

        public static string SimplifiedView_Model {
            get {
                return ResourceManager.GetString("SimplifiedView_Model", resourceCulture);
            }
        }

        public static string SimplifiedView_Modern {
            get {
                return ResourceManager.GetString("SimplifiedView_Modern", resourceCulture);
            }
        }

        public static string SimplifiedView_Modern_Online {
            get {
                return ResourceManager.GetString("SimplifiedView_Modern_Online", resourceCulture);
            }
        }

        public static string SimplifiedView_ModernLegend_Primary {
            get {
                return ResourceManager.GetString("SimplifiedView_ModernLegend_Primary", resourceCulture);
            }
        }

        public static string SimplifiedView_ModernLegend_System {
            get {
                return ResourceManager.GetString("SimplifiedView_ModernLegend_System", resourceCulture);
            }
        }

        public static string SimplifiedView_ModernLegend_Unallocated {
            get {
                return ResourceManager.GetString("SimplifiedView_ModernLegend_Unallocated", resourceCulture);
            }
        }

        public static string SimplifiedView_PartitionCount_Template {
            get {
                return ResourceManager.GetString("SimplifiedView_PartitionCount_Template", resourceCulture);
            }
        }

        public static string SimplifiedView_Partitions {
            get {
                return ResourceManager.GetString("SimplifiedView_Partitions", resourceCulture);
            }
        }

        public static string SimplifiedView_PartitionStyle {
            get {
                return ResourceManager.GetString("SimplifiedView_PartitionStyle", resourceCulture);
            }
        }

        public static string SimplifiedView_SelectedDrive {
            get {
                return ResourceManager.GetString("SimplifiedView_SelectedDrive", resourceCulture);
            }
        }

        public static string SimplifiedView_ShowPartitionDetails {
            get {
                return ResourceManager.GetString("SimplifiedView_ShowPartitionDetails", resourceCulture);
            }
        }

        public static string SimplifiedView_ShowPartitions {
            get {
                return ResourceManager.GetString("SimplifiedView_ShowPartitions", resourceCulture);
            }
        }

        public static string SimplifiedView_Simplified {
            get {
                return ResourceManager.GetString("SimplifiedView_Simplified", resourceCulture);
            }
        }

        public static string SimplifiedView_Total {
            get {
                return ResourceManager.GetString("SimplifiedView_Total", resourceCulture);
            }
        }

        public static string SimplifiedView_Type {
            get {
                return ResourceManager.GetString("SimplifiedView_Type", resourceCulture);
            }
        }

        public static string SimplifiedView_Usage {
            get {
                return ResourceManager.GetString("SimplifiedView_Usage", resourceCulture);
            }
        }

        public static string SimplifiedView_Used {
            get {
                return ResourceManager.GetString("SimplifiedView_Used", resourceCulture);
            }
        }

        public static string SimplifiedView_UsedSpace {
            get {
                return ResourceManager.GetString("SimplifiedView_UsedSpace", resourceCulture);
            }
        }

        public static string SimplifiedView_ViewMode {
            get {
                return ResourceManager.GetString("SimplifiedView_ViewMode", resourceCulture);
            }
        }

        public static string SplashScreen_Initializing {
            get {
                return ResourceManager.GetString("SplashScreen_Initializing", resourceCulture);
            }
        }

        public static string Startup_BackupEngineCouldNotBeStarted_Msg {
            get {
                return ResourceManager.GetString("Startup_BackupEngineCouldNotBeStarted_Msg", resourceCulture);
            }
        }

        public static string Startup_BackupEngineNotAvailable_Msg {
            get {
                return ResourceManager.GetString("Startup_BackupEngineNotAvailable_Msg", resourceCulture);
            }
        }

        public static string Startup_Error_Title {
            get {
                return ResourceManager.GetString("Startup_Error_Title", resourceCulture);
            }
        }

        public static string Startup_ErrorDuringStartup_Msg {
            get {
                return ResourceManager.GetString("Startup_ErrorDuringStartup_Msg", resourceCulture);
            }
        }

        public static string StartupMediaOverview_Architecture_Label {
            get {
                return ResourceManager.GetString("StartupMediaOverview_Architecture_Label", resourceCulture);
            }
        }

        public static string StartupMediaOverview_LastCreated_Label {
            get {
                return ResourceManager.GetString("StartupMediaOverview_LastCreated_Label", resourceCulture);
            }
        }

        public static string StartupMediaOverview_MediaType_Label {
            get {
                return ResourceManager.GetString("StartupMediaOverview_MediaType_Label", resourceCulture);
            }
        }

        public static string StartupMediaOverview_Status_Created {
            get {
                return ResourceManager.GetString("StartupMediaOverview_Status_Created", resourceCulture);
            }
        }

        public static string StartupMediaOverview_Status_NotCreated {
            get {
                return ResourceManager.GetString("StartupMediaOverview_Status_NotCreated", resourceCulture);
            }
        }

        public static string StartupMediaOverview_Status_RecreateRecommended {
            get {
                return ResourceManager.GetString("StartupMediaOverview_Status_RecreateRecommended", resourceCulture);
            }
        }

        public static string StartupMediaOverview_TargetDevice_Label {
            get {
                return ResourceManager.GetString("StartupMediaOverview_TargetDevice_Label", resourceCulture);
            }
        }

        public static string StartupMediaOverview_Version_Label {
            get {
                return ResourceManager.GetString("StartupMediaOverview_Version_Label", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_FilesOnly_1 {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_FilesOnly_1", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_FilesOnly_N {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_FilesOnly_N", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_Folders_1 {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_Folders_1", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_Folders_N {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_Folders_N", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_FoldersOnly_1 {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_FoldersOnly_1", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_FoldersOnly_N {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_FoldersOnly_N", resourceCulture);
            }
        }

        public static string StatsHelper_SelectFiles_Status_None {
            get {
                return ResourceManager.GetString("StatsHelper_SelectFiles_Status_None", resourceCulture);
            }
        }

        public static string StatusBar_NoBackupsAvailable {
            get {
                return ResourceManager.GetString("StatusBar_NoBackupsAvailable", resourceCulture);
            }
        }

        public static string StatusBarControl_Clone {
            get {
                return ResourceManager.GetString("StatusBarControl_Clone", resourceCulture);
            }
        }

        public static string StatusBarControl_CreateBackup {
            get {
                return ResourceManager.GetString("StatusBarControl_CreateBackup", resourceCulture);
            }
        }

        public static string StatusBarControl_CreateImage {
            get {
                return ResourceManager.GetString("StatusBarControl_CreateImage", resourceCulture);
            }
        }

        public static string StatusBarControl_DeleteBackup {
            get {
                return ResourceManager.GetString("StatusBarControl_DeleteBackup", resourceCulture);
            }
        }

        public static string StatusBarControl_DeleteReport {
            get {
                return ResourceManager.GetString("StatusBarControl_DeleteReport", resourceCulture);
            }
        }

        public static string StatusBarControl_ImportBackup {
            get {
                return ResourceManager.GetString("StatusBarControl_ImportBackup", resourceCulture);
            }
        }

        public static string StatusBarControl_RestoreBackup {
            get {
                return ResourceManager.GetString("StatusBarControl_RestoreBackup", resourceCulture);
            }
        }

        public static string StatusBarControl_RestoreImage {
            get {
                return ResourceManager.GetString("StatusBarControl_RestoreImage", resourceCulture);
            }
        }

        public static string StatusBarControl_ValidateBackup {
            get {
                return ResourceManager.GetString("StatusBarControl_ValidateBackup", resourceCulture);
            }
        }

        public static string StatusBarControl_ValidateImage {
            get {
                return ResourceManager.GetString("StatusBarControl_ValidateImage", resourceCulture);
            }
        }

        public static string StatusControlWindow_Title {
            get {
                return ResourceManager.GetString("StatusControlWindow_Title", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Automation_Off {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Automation_Off", resourceCulture);
            }
        }

        public static string SummaryBackupControl_BackupCompression {
            get {
                return ResourceManager.GetString("SummaryBackupControl_BackupCompression", resourceCulture);
            }
        }

        public static string SummaryBackupControl_BackupCompression_Activated {
            get {
                return ResourceManager.GetString("SummaryBackupControl_BackupCompression_Activated", resourceCulture);
            }
        }

        public static string SummaryBackupControl_BackupCompression_NotActivated {
            get {
                return ResourceManager.GetString("SummaryBackupControl_BackupCompression_NotActivated", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Card_BackupOptions {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Card_BackupOptions", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Card_BackupOptions_Subtitle {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Card_BackupOptions_Subtitle", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Computer_Explanation {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Computer_Explanation", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Computer_Title {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Computer_Title", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Description {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Description", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Drives_Title {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Drives_Title", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Files_Title {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Files_Title", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Hotplug_Switch_Title {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Hotplug_Switch_Title", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_EnterLink {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_EnterLink", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_Notice {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_Notice", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_Password {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_Password", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_Saved {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_Saved", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_TestConnection {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_TestConnection", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_TestConnection_Failed {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_TestConnection_Failed", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_TestConnection_Success {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_TestConnection_Success", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NetworkCredentials_Username {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NetworkCredentials_Username", resourceCulture);
            }
        }

        public static string SummaryBackupControl_NextRun {
            get {
                return ResourceManager.GetString("SummaryBackupControl_NextRun", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Password_Activated {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Password_Activated", resourceCulture);
            }
        }

        public static string SummaryBackupControl_PrimaryDeviation_Notice {
            get {
                return ResourceManager.GetString("SummaryBackupControl_PrimaryDeviation_Notice", resourceCulture);
            }
        }

        public static string SummaryBackupControl_PrimaryDeviation_SourceDisk_Notice {
            get {
                return ResourceManager.GetString("SummaryBackupControl_PrimaryDeviation_SourceDisk_Notice", resourceCulture);
            }
        }

        public static string SummaryBackupControl_PrimaryDeviation_WindowsDisk_Notice {
            get {
                return ResourceManager.GetString("SummaryBackupControl_PrimaryDeviation_WindowsDisk_Notice", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Schedule_Switch_Title {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Schedule_Switch_Title", resourceCulture);
            }
        }

        public static string SummaryBackupControl_SetPassword {
            get {
                return ResourceManager.GetString("SummaryBackupControl_SetPassword", resourceCulture);
            }
        }

        public static string SummaryBackupControl_SetPassword_Explanation {
            get {
                return ResourceManager.GetString("SummaryBackupControl_SetPassword_Explanation", resourceCulture);
            }
        }

        public static string SummaryBackupControl_Storage_EstimatedSize {
            get {
                return ResourceManager.GetString("SummaryBackupControl_Storage_EstimatedSize", resourceCulture);
            }
        }

        public static string SummaryCloneControl_Explanation {
            get {
                return ResourceManager.GetString("SummaryCloneControl_Explanation", resourceCulture);
            }
        }

        public static string SummaryCloneControl_Title {
            get {
                return ResourceManager.GetString("SummaryCloneControl_Title", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Card_Destination_Title {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Card_Destination_Title", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Computer_Explanation {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Computer_Explanation", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Computer_Title {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Computer_Title", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Drives_Explanation {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Drives_Explanation", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Drives_Title {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Drives_Title", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Files_Explanation {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Files_Explanation", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_Files_Title {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_Files_Title", resourceCulture);
            }
        }

        public static string SummaryRestoreControl_NotRestored_Title {
            get {
                return ResourceManager.GetString("SummaryRestoreControl_NotRestored_Title", resourceCulture);
            }
        }

        public static string SupportData_Category_AppLogs {
            get {
                return ResourceManager.GetString("SupportData_Category_AppLogs", resourceCulture);
            }
        }

        public static string SupportData_Category_CloneReports {
            get {
                return ResourceManager.GetString("SupportData_Category_CloneReports", resourceCulture);
            }
        }

        public static string SupportData_Category_EventLog {
            get {
                return ResourceManager.GetString("SupportData_Category_EventLog", resourceCulture);
            }
        }

        public static string SupportData_Category_Plan {
            get {
                return ResourceManager.GetString("SupportData_Category_Plan", resourceCulture);
            }
        }

        public static string SupportData_Category_Service {
            get {
                return ResourceManager.GetString("SupportData_Category_Service", resourceCulture);
            }
        }

        public static string SupportData_Category_Settings {
            get {
                return ResourceManager.GetString("SupportData_Category_Settings", resourceCulture);
            }
        }

        public static string SupportData_Group_CrashDumps {
            get {
                return ResourceManager.GetString("SupportData_Group_CrashDumps", resourceCulture);
            }
        }

        public static string SupportData_Group_Settings {
            get {
                return ResourceManager.GetString("SupportData_Group_Settings", resourceCulture);
            }
        }

        public static string System {
            get {
                return ResourceManager.GetString("System", resourceCulture);
            }
        }

        public static string SystemInfo_OS_32bit {
            get {
                return ResourceManager.GetString("SystemInfo_OS_32bit", resourceCulture);
            }
        }

        public static string SystemInfo_OS_64bit {
            get {
                return ResourceManager.GetString("SystemInfo_OS_64bit", resourceCulture);
            }
        }

        public static string SystemInfo_PROC_x64 {
            get {
                return ResourceManager.GetString("SystemInfo_PROC_x64", resourceCulture);
            }
        }

        public static string SystemInfo_PROC_x86 {
            get {
                return ResourceManager.GetString("SystemInfo_PROC_x86", resourceCulture);
            }
        }

        public static string TabItem_Backup {
            get {
                return ResourceManager.GetString("TabItem_Backup", resourceCulture);
            }
        }

        public static string TabItem_BackupDestinations {
            get {
                return ResourceManager.GetString("TabItem_BackupDestinations", resourceCulture);
            }
        }

        public static string TabItem_Reports {
            get {
                return ResourceManager.GetString("TabItem_Reports", resourceCulture);
            }
        }

        public static string TabItem_Restore {
            get {
                return ResourceManager.GetString("TabItem_Restore", resourceCulture);
            }
        }

        public static string TabItem_Tasks {
            get {
                return ResourceManager.GetString("TabItem_Tasks", resourceCulture);
            }
        }

        public static string TabItem_Tools {
            get {
                return ResourceManager.GetString("TabItem_Tools", resourceCulture);
            }
        }

        public static string TargetPathControl_BackupImageFile_Template {
            get {
                return ResourceManager.GetString("TargetPathControl_BackupImageFile_Template", resourceCulture);
            }
        }

        public static string TaskbarIcon_Tooltip_Template {
            get {
                return ResourceManager.GetString("TaskbarIcon_Tooltip_Template", resourceCulture);
            }
        }

        public static string TaskCollectionViewModel_Count_0 {
            get {
                return ResourceManager.GetString("TaskCollectionViewModel_Count_0", resourceCulture);
            }
        }

        public static string TaskCollectionViewModel_Summary {
            get {
                return ResourceManager.GetString("TaskCollectionViewModel_Summary", resourceCulture);
            }
        }

        public static string TaskFilter_All {
            get {
                return ResourceManager.GetString("TaskFilter_All", resourceCulture);
            }
        }

        public static string TaskFilter_Automatic {
            get {
                return ResourceManager.GetString("TaskFilter_Automatic", resourceCulture);
            }
        }

        public static string TaskFilter_Manual {
            get {
                return ResourceManager.GetString("TaskFilter_Manual", resourceCulture);
            }
        }

        public static string TaskFilter_Scheduled {
            get {
                return ResourceManager.GetString("TaskFilter_Scheduled", resourceCulture);
            }
        }

        public static string TasksTab_Automated {
            get {
                return ResourceManager.GetString("TasksTab_Automated", resourceCulture);
            }
        }

        public static string TasksTab_Hotplug {
            get {
                return ResourceManager.GetString("TasksTab_Hotplug", resourceCulture);
            }
        }

        public static string TasksTab_Manual {
            get {
                return ResourceManager.GetString("TasksTab_Manual", resourceCulture);
            }
        }

        public static string TasksTabControl_Explanation {
            get {
                return ResourceManager.GetString("TasksTabControl_Explanation", resourceCulture);
            }
        }

        public static string TasksTabControl_Title {
            get {
                return ResourceManager.GetString("TasksTabControl_Title", resourceCulture);
            }
        }

        public static string ToolsListControl_Explanation {
            get {
                return ResourceManager.GetString("ToolsListControl_Explanation", resourceCulture);
            }
        }

        public static string ToolsListControl_Title {
            get {
                return ResourceManager.GetString("ToolsListControl_Title", resourceCulture);
            }
        }

        public static string Tray_SecondCopyFailing {
            get {
                return ResourceManager.GetString("Tray_SecondCopyFailing", resourceCulture);
            }
        }

        public static string Tray_SecondCopyUploading {
            get {
                return ResourceManager.GetString("Tray_SecondCopyUploading", resourceCulture);
            }
        }

        public static string TrialBarControl_Notification_1Day {
            get {
                return ResourceManager.GetString("TrialBarControl_Notification_1Day", resourceCulture);
            }
        }

        public static string TrialBarControl_Notification_Expired {
            get {
                return ResourceManager.GetString("TrialBarControl_Notification_Expired", resourceCulture);
            }
        }

        public static string TrialBarControl_Notification_nDays {
            get {
                return ResourceManager.GetString("TrialBarControl_Notification_nDays", resourceCulture);
            }
        }

        public static string TrialBarControl_RegisterNow {
            get {
                return ResourceManager.GetString("TrialBarControl_RegisterNow", resourceCulture);
            }
        }

        public static string TrialNotice_Clone_Text {
            get {
                return ResourceManager.GetString("TrialNotice_Clone_Text", resourceCulture);
            }
        }

        public static string TrialNotice_EnterLicense {
            get {
                return ResourceManager.GetString("TrialNotice_EnterLicense", resourceCulture);
            }
        }

        public static string TrialNotice_Title {
            get {
                return ResourceManager.GetString("TrialNotice_Title", resourceCulture);
            }
        }

        public static string TrialNotice_Tools_Text {
            get {
                return ResourceManager.GetString("TrialNotice_Tools_Text", resourceCulture);
            }
        }

        public static string UninstallProfessionalEditionDialog_DoNotAskAgain {
            get {
                return ResourceManager.GetString("UninstallProfessionalEditionDialog_DoNotAskAgain", resourceCulture);
            }
        }

        public static string UninstallProfessionalEditionDialog_Message {
            get {
                return ResourceManager.GetString("UninstallProfessionalEditionDialog_Message", resourceCulture);
            }
        }

        public static string UninstallProfessionalEditionDialog_Title {
            get {
                return ResourceManager.GetString("UninstallProfessionalEditionDialog_Title", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Explanation {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Explanation", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_DriveNotUnmounted {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_DriveNotUnmounted", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_DriverPendingRemoval {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_DriverPendingRemoval", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_NoImagesMounted {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_NoImagesMounted", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_NoImagesMounted_Title {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_NoImagesMounted_Title", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_UnmountingFailed {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_UnmountingFailed", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_UnmountingFailed_Title {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_UnmountingFailed_Title", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_UnmountingSucceeded {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_UnmountingSucceeded", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Msg_UnmountingSucceeded_Title {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Msg_UnmountingSucceeded_Title", resourceCulture);
            }
        }

        public static string UnmountImageDialog_Title {
            get {
                return ResourceManager.GetString("UnmountImageDialog_Title", resourceCulture);
            }
        }

        public static string UnmountImageDialog_VirtualDisk_Model {
            get {
                return ResourceManager.GetString("UnmountImageDialog_VirtualDisk_Model", resourceCulture);
            }
        }

        public static string UnusedVolume_Drive {
            get {
                return ResourceManager.GetString("UnusedVolume_Drive", resourceCulture);
            }
        }
    }
}

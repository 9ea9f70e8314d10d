namespace MelsaRa.DiskImage.Resources.Properties {
    public partial class Resources {
        
        public static string RecoveryOverview_FortressMode_WhenNeeded {
            get {
                return ResourceManager.GetString("RecoveryOverview_FortressMode_WhenNeeded", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_Button {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_Button", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_Description {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_Description", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_Hint_Requirements {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_Hint_Requirements", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_MediumMissing {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_MediumMissing", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_Outdated {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_Outdated", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_Ready {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_Ready", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_Title {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_Title", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_StartupMedia_WhenNeeded {
            get {
                return ResourceManager.GetString("RecoveryOverview_StartupMedia_WhenNeeded", resourceCulture);
            }
        }
        
        public static string RecoveryOverview_Title {
            get {
                return ResourceManager.GetString("RecoveryOverview_Title", resourceCulture);
            }
        }
        
        public static string RefreshDrives_ToolTip {
            get {
                return ResourceManager.GetString("RefreshDrives_ToolTip", resourceCulture);
            }
        }
        
        public static string Remove_1Item_Msg {
            get {
                return ResourceManager.GetString("Remove_1Item_Msg", resourceCulture);
            }
        }
        
        public static string Remove_Items_Title {
            get {
                return ResourceManager.GetString("Remove_Items_Title", resourceCulture);
            }
        }
        
        public static string Remove_nItems_Msg {
            get {
                return ResourceManager.GetString("Remove_nItems_Msg", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_DuplicateName_Text {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_DuplicateName_Text", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_DuplicateName_Title {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_DuplicateName_Title", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_EmptyName_Text {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_EmptyName_Text", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_EmptyName_Title {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_EmptyName_Title", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_Explanation {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_Explanation", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_InvalidChars_Text {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_InvalidChars_Text", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_InvalidChars_Title {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_InvalidChars_Title", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_NameLabel {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_NameLabel", resourceCulture);
            }
        }
        
        public static string RenameBackupSetDialog_Title {
            get {
                return ResourceManager.GetString("RenameBackupSetDialog_Title", resourceCulture);
            }
        }
        
        public static string Report_History_Template {
            get {
                return ResourceManager.GetString("Report_History_Template", resourceCulture);
            }
        }
        
        public static string ReportDialog_Action_CopySummary {
            get {
                return ResourceManager.GetString("ReportDialog_Action_CopySummary", resourceCulture);
            }
        }
        
        public static string ReportDialog_Action_OpenBackupLocation {
            get {
                return ResourceManager.GetString("ReportDialog_Action_OpenBackupLocation", resourceCulture);
            }
        }
        
        public static string ReportDialog_Action_OpenImage {
            get {
                return ResourceManager.GetString("ReportDialog_Action_OpenImage", resourceCulture);
            }
        }
        
        public static string ReportDialog_BackupType_Full {
            get {
                return ResourceManager.GetString("ReportDialog_BackupType_Full", resourceCulture);
            }
        }
        
        public static string ReportDialog_BackupType_Incremental {
            get {
                return ResourceManager.GetString("ReportDialog_BackupType_Incremental", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_Errors {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_Errors", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_IncrementalFallback {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_IncrementalFallback", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_IncrementalFallback_Reason {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_IncrementalFallback_Reason", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_None {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_None", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_None_Sub {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_None_Sub", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_SecondCopy {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_SecondCopy", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_SecondCopy_Cancelled {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_SecondCopy_Cancelled", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_SecondCopy_Failed {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_SecondCopy_Failed", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_SourcesSkipped {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_SourcesSkipped", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_SourcesSkipped_NoDetails {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_SourcesSkipped_NoDetails", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_SourcesSkipped_Reason {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_SourcesSkipped_Reason", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_Title {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_Title", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_Unknown {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_Unknown", resourceCulture);
            }
        }
        
        public static string ReportDialog_Issues_Warnings {
            get {
                return ResourceManager.GetString("ReportDialog_Issues_Warnings", resourceCulture);
            }
        }
        
        public static string ReportDialog_NotAvailable {
            get {
                return ResourceManager.GetString("ReportDialog_NotAvailable", resourceCulture);
            }
        }
        
        public static string ReportDialog_Overview_BackupSize {
            get {
                return ResourceManager.GetString("ReportDialog_Overview_BackupSize", resourceCulture);
            }
        }
        
        public static string ReportDialog_Overview_BackupType {
            get {
                return ResourceManager.GetString("ReportDialog_Overview_BackupType", resourceCulture);
            }
        }
        
        public static string ReportDialog_Overview_Destination {
            get {
                return ResourceManager.GetString("ReportDialog_Overview_Destination", resourceCulture);
            }
        }
        
        public static string ReportDialog_Overview_Duration {
            get {
                return ResourceManager.GetString("ReportDialog_Overview_Duration", resourceCulture);
            }
        }
        
        public static string ReportDialog_Overview_Result {
            get {
                return ResourceManager.GetString("ReportDialog_Overview_Result", resourceCulture);
            }
        }
        
        public static string ReportDialog_Overview_StartedBy {
            get {
                return ResourceManager.GetString("ReportDialog_Overview_StartedBy", resourceCulture);
            }
        }
        
        public static string ReportDialog_Performance_AvgWriteSpeed {
            get {
                return ResourceManager.GetString("ReportDialog_Performance_AvgWriteSpeed", resourceCulture);
            }
        }
        
        public static string ReportDialog_ProtectedItems_Drive {
            get {
                return ResourceManager.GetString("ReportDialog_ProtectedItems_Drive", resourceCulture);
            }
        }
        
        public static string ReportDialog_ProtectedItems_FileBackup {
            get {
                return ResourceManager.GetString("ReportDialog_ProtectedItems_FileBackup", resourceCulture);
            }
        }
        
        public static string ReportDialog_ProtectedItems_Partition {
            get {
                return ResourceManager.GetString("ReportDialog_ProtectedItems_Partition", resourceCulture);
            }
        }
        
        public static string ReportDialog_ProtectedItems_Title {
            get {
                return ResourceManager.GetString("ReportDialog_ProtectedItems_Title", resourceCulture);
            }
        }
        
        public static string ReportDialog_Result_Cancelled {
            get {
                return ResourceManager.GetString("ReportDialog_Result_Cancelled", resourceCulture);
            }
        }
        
        public static string ReportDialog_Result_CompletedWithWarnings {
            get {
                return ResourceManager.GetString("ReportDialog_Result_CompletedWithWarnings", resourceCulture);
            }
        }
        
        public static string ReportDialog_Result_Failed {
            get {
                return ResourceManager.GetString("ReportDialog_Result_Failed", resourceCulture);
            }
        }
        
        public static string ReportDialog_Result_Successful {
            get {
                return ResourceManager.GetString("ReportDialog_Result_Successful", resourceCulture);
            }
        }
        
        public static string ReportDialog_Status_Badge_Errors {
            get {
                return ResourceManager.GetString("ReportDialog_Status_Badge_Errors", resourceCulture);
            }
        }
        
        public static string ReportDialog_Status_Badge_NoErrors {
            get {
                return ResourceManager.GetString("ReportDialog_Status_Badge_NoErrors", resourceCulture);
            }
        }
        
        public static string ReportDialog_Status_Badge_Warnings {
            get {
                return ResourceManager.GetString("ReportDialog_Status_Badge_Warnings", resourceCulture);
            }
        }
        
        public static string ReportDialog_Status_Error_Title {
            get {
                return ResourceManager.GetString("ReportDialog_Status_Error_Title", resourceCulture);
            }
        }
        
        public static string ReportDialog_Status_Success_Title {
            get {
                return ResourceManager.GetString("ReportDialog_Status_Success_Title", resourceCulture);
            }
        }
        
        public static string ReportDialog_Status_Warning_Title {
            get {
                return ResourceManager.GetString("ReportDialog_Status_Warning_Title", resourceCulture);
            }
        }
        
        public static string ReportDialog_Tab_Summary {
            get {
                return ResourceManager.GetString("ReportDialog_Tab_Summary", resourceCulture);
            }
        }
        
        public static string ReportFileCollectionViewModel_Count_0 {
            get {
                return ResourceManager.GetString("ReportFileCollectionViewModel_Count_0", resourceCulture);
            }
        }
        
        public static string ReportFileCollectionViewModel_Count_1 {
            get {
                return ResourceManager.GetString("ReportFileCollectionViewModel_Count_1", resourceCulture);
            }
        }
        
        public static string ReportFileCollectionViewModel_Count_N {
            get {
                return ResourceManager.GetString("ReportFileCollectionViewModel_Count_N", resourceCulture);
            }
        }
        
        public static string ReportHistory_Delete_Tooltip {
            get {
                return ResourceManager.GetString("ReportHistory_Delete_Tooltip", resourceCulture);
            }
        }
        
        public static string ReportHistory_DeleteAll {
            get {
                return ResourceManager.GetString("ReportHistory_DeleteAll", resourceCulture);
            }
        }
        
        public static string ReportHistory_DeleteAll_Confirm {
            get {
                return ResourceManager.GetString("ReportHistory_DeleteAll_Confirm", resourceCulture);
            }
        }
        
        public static string ReportHistory_DeleteAll_Title {
            get {
                return ResourceManager.GetString("ReportHistory_DeleteAll_Title", resourceCulture);
            }
        }
        
        public static string ReportHistory_DeleteAll_Tooltip {
            get {
                return ResourceManager.GetString("ReportHistory_DeleteAll_Tooltip", resourceCulture);
            }
        }
        
        public static string ReportHistory_Filter_Close {
            get {
                return ResourceManager.GetString("ReportHistory_Filter_Close", resourceCulture);
            }
        }
        
        public static string ReportHistory_Filter_Reset {
            get {
                return ResourceManager.GetString("ReportHistory_Filter_Reset", resourceCulture);
            }
        }
        
        public static string ReportHistory_Filter_Status {
            get {
                return ResourceManager.GetString("ReportHistory_Filter_Status", resourceCulture);
            }
        }
        
        public static string ReportHistory_Filter_Title {
            get {
                return ResourceManager.GetString("ReportHistory_Filter_Title", resourceCulture);
            }
        }
        
        public static string ReportHistory_Filter_Type {
            get {
                return ResourceManager.GetString("ReportHistory_Filter_Type", resourceCulture);
            }
        }
        
        public static string ReportHistory_Loading {
            get {
                return ResourceManager.GetString("ReportHistory_Loading", resourceCulture);
            }
        }
        
        public static string ReportHistory_Status_Error {
            get {
                return ResourceManager.GetString("ReportHistory_Status_Error", resourceCulture);
            }
        }
        
        public static string ReportHistory_Status_OK {
            get {
                return ResourceManager.GetString("ReportHistory_Status_OK", resourceCulture);
            }
        }
        
        public static string ReportHistory_Status_Warning {
            get {
                return ResourceManager.GetString("ReportHistory_Status_Warning", resourceCulture);
            }
        }
        
        public static string ReportHistory_StatusSummary {
            get {
                return ResourceManager.GetString("ReportHistory_StatusSummary", resourceCulture);
            }
        }
        
        public static string ReportListControl_Empty_Text {
            get {
                return ResourceManager.GetString("ReportListControl_Empty_Text", resourceCulture);
            }
        }
        
        public static string ReportListControl_Empty_Title {
            get {
                return ResourceManager.GetString("ReportListControl_Empty_Title", resourceCulture);
            }
        }
        
        public static string ReportsControl_Explanation {
            get {
                return ResourceManager.GetString("ReportsControl_Explanation", resourceCulture);
            }
        }
        
        public static string ReportsControl_Title {
            get {
                return ResourceManager.GetString("ReportsControl_Title", resourceCulture);
            }
        }
        
        public static string ReportsOverview_Filter {
            get {
                return ResourceManager.GetString("ReportsOverview_Filter", resourceCulture);
            }
        }
        
        public static string ReportsOverview_Recent_Data {
            get {
                return ResourceManager.GetString("ReportsOverview_Recent_Data", resourceCulture);
            }
        }
        
        public static string ReportsOverview_Recent_Date {
            get {
                return ResourceManager.GetString("ReportsOverview_Recent_Date", resourceCulture);
            }
        }
        
        public static string ReportsOverview_Recent_Duration {
            get {
                return ResourceManager.GetString("ReportsOverview_Recent_Duration", resourceCulture);
            }
        }
        
        public static string ReportsOverview_Recent_Initiated {
            get {
                return ResourceManager.GetString("ReportsOverview_Recent_Initiated", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_ArmFailed {
            get {
                return ResourceManager.GetString("RestartAndRestore_ArmFailed", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_Button {
            get {
                return ResourceManager.GetString("RestartAndRestore_Button", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_Confirm {
            get {
                return ResourceManager.GetString("RestartAndRestore_Confirm", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_ImageMissing {
            get {
                return ResourceManager.GetString("RestartAndRestore_ImageMissing", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_MarkerFailed {
            get {
                return ResourceManager.GetString("RestartAndRestore_MarkerFailed", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_NotReady {
            get {
                return ResourceManager.GetString("RestartAndRestore_NotReady", resourceCulture);
            }
        }
        
        public static string RestartAndRestore_RestartFailed {
            get {
                return ResourceManager.GetString("RestartAndRestore_RestartFailed", resourceCulture);
            }
        }
        
        public static string RestartIntoRecovery_Button {
            get {
                return ResourceManager.GetString("RestartIntoRecovery_Button", resourceCulture);
            }
        }
        
        public static string RestartIntoRecovery_Confirm {
            get {
                return ResourceManager.GetString("RestartIntoRecovery_Confirm", resourceCulture);
            }
        }
        
        public static string RestartIntoRecovery_OperationRunning {
            get {
                return ResourceManager.GetString("RestartIntoRecovery_OperationRunning", resourceCulture);
            }
        }
        
        public static string RestartIntoRecovery_ServiceStateUnknown {
            get {
                return ResourceManager.GetString("RestartIntoRecovery_ServiceStateUnknown", resourceCulture);
            }
        }
        
        public static string Restore_ContentBlocked_CannotOpen_Text {
            get {
                return ResourceManager.GetString("Restore_ContentBlocked_CannotOpen_Text", resourceCulture);
            }
        }
        
        public static string Restore_ContentBlocked_Title {
            get {
                return ResourceManager.GetString("Restore_ContentBlocked_Title", resourceCulture);
            }
        }
        
        public static string Restore_ContentBlocked_WrongPassword_Text {
            get {
                return ResourceManager.GetString("Restore_ContentBlocked_WrongPassword_Text", resourceCulture);
            }
        }
        
        public static string Restore_ContentLocked_Text {
            get {
                return ResourceManager.GetString("Restore_ContentLocked_Text", resourceCulture);
            }
        }
        
        public static string Restore_ContentLocked_Title {
            get {
                return ResourceManager.GetString("Restore_ContentLocked_Title", resourceCulture);
            }
        }
        
        public static string Restore_NotEnoughDiskSpace {
            get {
                return ResourceManager.GetString("Restore_NotEnoughDiskSpace", resourceCulture);
            }
        }
        
        public static string Restore_Source_FromSecondCopy {
            get {
                return ResourceManager.GetString("Restore_Source_FromSecondCopy", resourceCulture);
            }
        }
        
        public static string Restore_Status_RestorePointCount_1 {
            get {
                return ResourceManager.GetString("Restore_Status_RestorePointCount_1", resourceCulture);
            }
        }
        
        public static string Restore_Status_RestorePointCount_N {
            get {
                return ResourceManager.GetString("Restore_Status_RestorePointCount_N", resourceCulture);
            }
        }
        
        public static string Restore_Target_Invalid {
            get {
                return ResourceManager.GetString("Restore_Target_Invalid", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Confirm_DeleteReport {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Confirm_DeleteReport", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_CreateBackup {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_CreateBackup", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_Drives_Text {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_Drives_Text", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_Drives_Title {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_Drives_Title", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_PC_Text {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_PC_Text", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_PC_Title {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_PC_Title", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_Text {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_Text", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_EmptyState_Title {
            get {
                return ResourceManager.GetString("RestoreBackupSet_EmptyState_Title", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_HealthBadge_Failed {
            get {
                return ResourceManager.GetString("RestoreBackupSet_HealthBadge_Failed", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_HealthBadge_Healthy {
            get {
                return ResourceManager.GetString("RestoreBackupSet_HealthBadge_Healthy", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_HealthBadge_Paused {
            get {
                return ResourceManager.GetString("RestoreBackupSet_HealthBadge_Paused", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_HealthBadge_Running {
            get {
                return ResourceManager.GetString("RestoreBackupSet_HealthBadge_Running", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_HealthBadge_Warning {
            get {
                return ResourceManager.GetString("RestoreBackupSet_HealthBadge_Warning", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_ImportInfoText {
            get {
                return ResourceManager.GetString("RestoreBackupSet_ImportInfoText", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_NoRestorePoints {
            get {
                return ResourceManager.GetString("RestoreBackupSet_NoRestorePoints", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_NotScheduled {
            get {
                return ResourceManager.GetString("RestoreBackupSet_NotScheduled", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_NRestorePoints {
            get {
                return ResourceManager.GetString("RestoreBackupSet_NRestorePoints", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_OneRestorePoint {
            get {
                return ResourceManager.GetString("RestoreBackupSet_OneRestorePoint", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Refresh {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Refresh", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_RestorePointStatus_OK {
            get {
                return ResourceManager.GetString("RestoreBackupSet_RestorePointStatus_OK", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Status_Disconnected {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Status_Disconnected", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Status_Failed {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Status_Failed", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Status_NoBackups {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Status_NoBackups", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Status_Successful {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Status_Successful", resourceCulture);
            }
        }
        
        public static string RestoreBackupSet_Status_Warnings {
            get {
                return ResourceManager.GetString("RestoreBackupSet_Status_Warnings", resourceCulture);
            }
        }
        
        public static string RestoreFiles_Explanation {
            get {
                return ResourceManager.GetString("RestoreFiles_Explanation", resourceCulture);
            }
        }
        
        public static string RestoreHero_Body_InRecovery {
            get {
                return ResourceManager.GetString("RestoreHero_Body_InRecovery", resourceCulture);
            }
        }
        
        public static string RestoreHero_Body_NoRecoveryStart {
            get {
                return ResourceManager.GetString("RestoreHero_Body_NoRecoveryStart", resourceCulture);
            }
        }
        
        public static string RestoreHero_Body_Nothing {
            get {
                return ResourceManager.GetString("RestoreHero_Body_Nothing", resourceCulture);
            }
        }
        
        public static string RestoreHero_Body_Ready {
            get {
                return ResourceManager.GetString("RestoreHero_Body_Ready", resourceCulture);
            }
        }
        
        public static string RestoreHero_Body_SystemNotCovered {
            get {
                return ResourceManager.GetString("RestoreHero_Body_SystemNotCovered", resourceCulture);
            }
        }
        
        public static string RestoreHero_Fact_Reachable {
            get {
                return ResourceManager.GetString("RestoreHero_Fact_Reachable", resourceCulture);
            }
        }
        
        public static string RestoreHero_Fact_Reachable_Value {
            get {
                return ResourceManager.GetString("RestoreHero_Fact_Reachable_Value", resourceCulture);
            }
        }
        
        public static string RestoreHero_Headline_InRecovery {
            get {
                return ResourceManager.GetString("RestoreHero_Headline_InRecovery", resourceCulture);
            }
        }
        
        public static string RestoreHero_Headline_NoRecoveryStart {
            get {
                return ResourceManager.GetString("RestoreHero_Headline_NoRecoveryStart", resourceCulture);
            }
        }
        
        public static string RestoreHero_Headline_Nothing {
            get {
                return ResourceManager.GetString("RestoreHero_Headline_Nothing", resourceCulture);
            }
        }
        
        public static string RestoreHero_Headline_Ready {
            get {
                return ResourceManager.GetString("RestoreHero_Headline_Ready", resourceCulture);
            }
        }
        
        public static string RestoreHero_Headline_SystemNotCovered {
            get {
                return ResourceManager.GetString("RestoreHero_Headline_SystemNotCovered", resourceCulture);
            }
        }
        
        public static string RestoreHero_Level_Fortress_Installed {
            get {
                return ResourceManager.GetString("RestoreHero_Level_Fortress_Installed", resourceCulture);
            }
        }
        
        public static string RestoreHero_Level_LicenseChanged {
            get {
                return ResourceManager.GetString("RestoreHero_Level_LicenseChanged", resourceCulture);
            }
        }
        
        public static string RestoreHero_Level_Outdated {
            get {
                return ResourceManager.GetString("RestoreHero_Level_Outdated", resourceCulture);
            }
        }
        
        public static string RestoreHero_Level_RecoveryEnvironment {
            get {
                return ResourceManager.GetString("RestoreHero_Level_RecoveryEnvironment", resourceCulture);
            }
        }
        
        public static string RestoreHero_Level_StartupMedium {
            get {
                return ResourceManager.GetString("RestoreHero_Level_StartupMedium", resourceCulture);
            }
        }
        
        public static string RestoreHero_Level_VersionUnknown {
            get {
                return ResourceManager.GetString("RestoreHero_Level_VersionUnknown", resourceCulture);
            }
        }
        
        public static string RestoreHero_Meta_FromBackup {
            get {
                return ResourceManager.GetString("RestoreHero_Meta_FromBackup", resourceCulture);
            }
        }
        
        public static string RestoreHero_Symbol_ToolTip {
            get {
                return ResourceManager.GetString("RestoreHero_Symbol_ToolTip", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_BackupFile {
            get {
                return ResourceManager.GetString("RestoreImagesControl_BackupFile", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_BackupNumber {
            get {
                return ResourceManager.GetString("RestoreImagesControl_BackupNumber", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_BackupStrategy {
            get {
                return ResourceManager.GetString("RestoreImagesControl_BackupStrategy", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_CreationTime {
            get {
                return ResourceManager.GetString("RestoreImagesControl_CreationTime", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_Dependency {
            get {
                return ResourceManager.GetString("RestoreImagesControl_Dependency", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_Empty_Text {
            get {
                return ResourceManager.GetString("RestoreImagesControl_Empty_Text", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_Empty_Title {
            get {
                return ResourceManager.GetString("RestoreImagesControl_Empty_Title", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_Name {
            get {
                return ResourceManager.GetString("RestoreImagesControl_Name", resourceCulture);
            }
        }
        
        public static string RestoreImagesControl_Size {
            get {
                return ResourceManager.GetString("RestoreImagesControl_Size", resourceCulture);
            }
        }
        
        public static string RestoreImagesInfoControl_Content {
            get {
                return ResourceManager.GetString("RestoreImagesInfoControl_Content", resourceCulture);
            }
        }
        
        public static string RestoreImagesInfoControl_ParentBackups {
            get {
                return ResourceManager.GetString("RestoreImagesInfoControl_ParentBackups", resourceCulture);
            }
        }
        
        public static string RestoreImagesInfoControl_Report {
            get {
                return ResourceManager.GetString("RestoreImagesInfoControl_Report", resourceCulture);
            }
        }
        
        public static string RestoreInfo_ParentBackups_Header {
            get {
                return ResourceManager.GetString("RestoreInfo_ParentBackups_Header", resourceCulture);
            }
        }
        
        public static string RestoreInfo_PartitionInformation_Header {
            get {
                return ResourceManager.GetString("RestoreInfo_PartitionInformation_Header", resourceCulture);
            }
        }
        
        public static string RestoreInfoDialog_CopyToClipboard_Failed {
            get {
                return ResourceManager.GetString("RestoreInfoDialog_CopyToClipboard_Failed", resourceCulture);
            }
        }
        
        public static string RestoreInfoDialog_ReportOnly_Title {
            get {
                return ResourceManager.GetString("RestoreInfoDialog_ReportOnly_Title", resourceCulture);
            }
        }
        
        public static string RestoreInfoDialog_ReportOnly_Title_Clone {
            get {
                return ResourceManager.GetString("RestoreInfoDialog_ReportOnly_Title_Clone", resourceCulture);
            }
        }
        
        public static string RestoreInfoDialog_ReportOnly_Title_Restore {
            get {
                return ResourceManager.GetString("RestoreInfoDialog_ReportOnly_Title_Restore", resourceCulture);
            }
        }
        
        public static string RestoreInfoDialog_Title {
            get {
                return ResourceManager.GetString("RestoreInfoDialog_Title", resourceCulture);
            }
        }
        
        public static string RestoreListControl_CloneDiskConflict_Msg {
            get {
                return ResourceManager.GetString("RestoreListControl_CloneDiskConflict_Msg", resourceCulture);
            }
        }
        
        public static string RestoreListControl_DiskTargetOverlap_Msg {
            get {
                return ResourceManager.GetString("RestoreListControl_DiskTargetOverlap_Msg", resourceCulture);
            }
        }
        
        public static string RestoreListControl_TargetsChanged_Msg {
            get {
                return ResourceManager.GetString("RestoreListControl_TargetsChanged_Msg", resourceCulture);
            }
        }
        
        public static string RestoreListControl_TargetsChanged_Title {
            get {
                return ResourceManager.GetString("RestoreListControl_TargetsChanged_Title", resourceCulture);
            }
        }
        
        public static string RestoreOverview_Source_Available {
            get {
                return ResourceManager.GetString("RestoreOverview_Source_Available", resourceCulture);
            }
        }
    }
}

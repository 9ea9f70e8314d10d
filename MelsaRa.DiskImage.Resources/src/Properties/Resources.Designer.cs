namespace MelsaRa.DiskImage.Resources.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public partial class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.DiskImage.Resources.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        public static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        public static string ActionCard_Clone_Benefit1 {
            get {
                return ResourceManager.GetString("ActionCard_Clone_Benefit1", resourceCulture);
            }
        }
        public static string ActionCard_Clone_Benefit2 {
            get {
                return ResourceManager.GetString("ActionCard_Clone_Benefit2", resourceCulture);
            }
        }
        public static string ActionCard_Clone_Benefit3 {
            get {
                return ResourceManager.GetString("ActionCard_Clone_Benefit3", resourceCulture);
            }
        }
        public static string ActionCard_PrepareRecovery_Title {
            get {
                return ResourceManager.GetString("ActionCard_PrepareRecovery_Title", resourceCulture);
            }
        }
        public static string ActionCard_Recovery_Benefit1 {
            get {
                return ResourceManager.GetString("ActionCard_Recovery_Benefit1", resourceCulture);
            }
        }
        public static string ActionCard_Recovery_Benefit2 {
            get {
                return ResourceManager.GetString("ActionCard_Recovery_Benefit2", resourceCulture);
            }
        }
        public static string ActionCard_Recovery_Benefit3 {
            get {
                return ResourceManager.GetString("ActionCard_Recovery_Benefit3", resourceCulture);
            }
        }
        public static string ActionCard_RescueMedia_Benefit1 {
            get {
                return ResourceManager.GetString("ActionCard_RescueMedia_Benefit1", resourceCulture);
            }
        }
        public static string ActionCard_RescueMedia_Benefit2 {
            get {
                return ResourceManager.GetString("ActionCard_RescueMedia_Benefit2", resourceCulture);
            }
        }
        public static string ActionCard_RescueMedia_Benefit3 {
            get {
                return ResourceManager.GetString("ActionCard_RescueMedia_Benefit3", resourceCulture);
            }
        }
        public static string ActionsControl_BackupDrives {
            get {
                return ResourceManager.GetString("ActionsControl_BackupDrives", resourceCulture);
            }
        }
        public static string ActionsControl_BackupDrives_Info {
            get {
                return ResourceManager.GetString("ActionsControl_BackupDrives_Info", resourceCulture);
            }
        }
        public static string ActionsControl_BackupFiles {
            get {
                return ResourceManager.GetString("ActionsControl_BackupFiles", resourceCulture);
            }
        }
        public static string ActionsControl_BackupFiles_Info {
            get {
                return ResourceManager.GetString("ActionsControl_BackupFiles_Info", resourceCulture);
            }
        }
        public static string ActionsControl_BackupPC {
            get {
                return ResourceManager.GetString("ActionsControl_BackupPC", resourceCulture);
            }
        }
        public static string ActionsControl_BackupPC_Info {
            get {
                return ResourceManager.GetString("ActionsControl_BackupPC_Info", resourceCulture);
            }
        }
        public static string ActionsControl_Clone {
            get {
                return ResourceManager.GetString("ActionsControl_Clone", resourceCulture);
            }
        }
        public static string ActionsControl_Clone_Info {
            get {
                return ResourceManager.GetString("ActionsControl_Clone_Info", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCancelled {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCancelled", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompleted {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompleted", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompletedAsFull {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompletedAsFull", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompletedSecondCopyCancelled {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompletedSecondCopyCancelled", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompletedSecondCopyFailed {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompletedSecondCopyFailed", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompletedSourcesSkipped {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompletedSourcesSkipped", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompletedSuccessfully {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompletedSuccessfully", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupCompletedUploadContinues {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupCompletedUploadContinues", resourceCulture);
            }
        }
        public static string ActiveOperation_BackupFailed {
            get {
                return ResourceManager.GetString("ActiveOperation_BackupFailed", resourceCulture);
            }
        }
        public static string ActiveOperation_CloneCancelled {
            get {
                return ResourceManager.GetString("ActiveOperation_CloneCancelled", resourceCulture);
            }
        }
        public static string ActiveOperation_CloneCompleted {
            get {
                return ResourceManager.GetString("ActiveOperation_CloneCompleted", resourceCulture);
            }
        }
        public static string ActiveOperation_CloneCompletedSuccessfully {
            get {
                return ResourceManager.GetString("ActiveOperation_CloneCompletedSuccessfully", resourceCulture);
            }
        }
        public static string ActiveOperation_CloneFailed {
            get {
                return ResourceManager.GetString("ActiveOperation_CloneFailed", resourceCulture);
            }
        }
        public static string ActiveOperation_Complete {
            get {
                return ResourceManager.GetString("ActiveOperation_Complete", resourceCulture);
            }
        }
        public static string ActiveOperation_CurrentAction {
            get {
                return ResourceManager.GetString("ActiveOperation_CurrentAction", resourceCulture);
            }
        }
        public static string ActiveOperation_CurrentSpeed {
            get {
                return ResourceManager.GetString("ActiveOperation_CurrentSpeed", resourceCulture);
            }
        }
        public static string ActiveOperation_ElapsedTime {
            get {
                return ResourceManager.GetString("ActiveOperation_ElapsedTime", resourceCulture);
            }
        }
        public static string ActiveOperation_EstimatedFinishTime {
            get {
                return ResourceManager.GetString("ActiveOperation_EstimatedFinishTime", resourceCulture);
            }
        }
        public static string ActiveOperation_FinishedAt {
            get {
                return ResourceManager.GetString("ActiveOperation_FinishedAt", resourceCulture);
            }
        }
        public static string ActiveOperation_OperationCompleted {
            get {
                return ResourceManager.GetString("ActiveOperation_OperationCompleted", resourceCulture);
            }
        }
        public static string ActiveOperation_OperationDetails {
            get {
                return ResourceManager.GetString("ActiveOperation_OperationDetails", resourceCulture);
            }
        }
        public static string ActiveOperation_OperationFailed {
            get {
                return ResourceManager.GetString("ActiveOperation_OperationFailed", resourceCulture);
            }
        }
        public static string ActiveOperation_ProcessedData {
            get {
                return ResourceManager.GetString("ActiveOperation_ProcessedData", resourceCulture);
            }
        }
        public static string ActiveOperation_ProgressInformation {
            get {
                return ResourceManager.GetString("ActiveOperation_ProgressInformation", resourceCulture);
            }
        }
        public static string ActiveOperation_RestoreCancelled {
            get {
                return ResourceManager.GetString("ActiveOperation_RestoreCancelled", resourceCulture);
            }
        }
        public static string ActiveOperation_RestoreCompleted {
            get {
                return ResourceManager.GetString("ActiveOperation_RestoreCompleted", resourceCulture);
            }
        }
        public static string ActiveOperation_RestoreCompletedSuccessfully {
            get {
                return ResourceManager.GetString("ActiveOperation_RestoreCompletedSuccessfully", resourceCulture);
            }
        }
        public static string ActiveOperation_RestoreFailed {
            get {
                return ResourceManager.GetString("ActiveOperation_RestoreFailed", resourceCulture);
            }
        }
        public static string ActiveOperation_ServiceUnreachable {
            get {
                return ResourceManager.GetString("ActiveOperation_ServiceUnreachable", resourceCulture);
            }
        }
        public static string ActiveOperation_ShutdownAfterFinished {
            get {
                return ResourceManager.GetString("ActiveOperation_ShutdownAfterFinished", resourceCulture);
            }
        }
        public static string ActiveOperation_StatusCloningDrive {
            get {
                return ResourceManager.GetString("ActiveOperation_StatusCloningDrive", resourceCulture);
            }
        }
        public static string ActiveOperation_StatusCreatingBackup {
            get {
                return ResourceManager.GetString("ActiveOperation_StatusCreatingBackup", resourceCulture);
            }
        }
        public static string ActiveOperation_StatusRestoringBackup {
            get {
                return ResourceManager.GetString("ActiveOperation_StatusRestoringBackup", resourceCulture);
            }
        }
        public static string ActiveOperation_StatusValidating {
            get {
                return ResourceManager.GetString("ActiveOperation_StatusValidating", resourceCulture);
            }
        }
        public static string ActiveOperation_Title {
            get {
                return ResourceManager.GetString("ActiveOperation_Title", resourceCulture);
            }
        }
        public static string ActiveOperation_Title_Backup {
            get {
                return ResourceManager.GetString("ActiveOperation_Title_Backup", resourceCulture);
            }
        }
        public static string ActiveOperation_Title_Clone {
            get {
                return ResourceManager.GetString("ActiveOperation_Title_Clone", resourceCulture);
            }
        }
        public static string ActiveOperation_Title_Restore {
            get {
                return ResourceManager.GetString("ActiveOperation_Title_Restore", resourceCulture);
            }
        }
        public static string ActiveOperation_TotalDuration {
            get {
                return ResourceManager.GetString("ActiveOperation_TotalDuration", resourceCulture);
            }
        }
        public static string ActiveOperation_ValidateAfterBackup {
            get {
                return ResourceManager.GetString("ActiveOperation_ValidateAfterBackup", resourceCulture);
            }
        }
        public static string Activity_Status_Failed {
            get {
                return ResourceManager.GetString("Activity_Status_Failed", resourceCulture);
            }
        }
        public static string Activity_Status_Succeeded {
            get {
                return ResourceManager.GetString("Activity_Status_Succeeded", resourceCulture);
            }
        }
        public static string Activity_Status_Warning {
            get {
                return ResourceManager.GetString("Activity_Status_Warning", resourceCulture);
            }
        }
        public static string AddLocalFolder_UsbDrive_DisplayName {
            get {
                return ResourceManager.GetString("AddLocalFolder_UsbDrive_DisplayName", resourceCulture);
            }
        }
        public static string App_Cleanup_Confirmation {
            get {
                return ResourceManager.GetString("App_Cleanup_Confirmation", resourceCulture);
            }
        }
        public static string App_Cleanup_Description {
            get {
                return ResourceManager.GetString("App_Cleanup_Description", resourceCulture);
            }
        }
        public static string App_ClipboardCannotBeOpened_Error_Msg {
            get {
                return ResourceManager.GetString("App_ClipboardCannotBeOpened_Error_Msg", resourceCulture);
            }
        }
        public static string App_CommandLine_Usage {
            get {
                return ResourceManager.GetString("App_CommandLine_Usage", resourceCulture);
            }
        }
        public static string App_FortressModeError_Button_Continue {
            get {
                return ResourceManager.GetString("App_FortressModeError_Button_Continue", resourceCulture);
            }
        }
        public static string App_FortressModeError_Button_Restart {
            get {
                return ResourceManager.GetString("App_FortressModeError_Button_Restart", resourceCulture);
            }
        }
        public static string App_FortressModeError_Hint_ContinueOnly {
            get {
                return ResourceManager.GetString("App_FortressModeError_Hint_ContinueOnly", resourceCulture);
            }
        }
        public static string App_FortressModeError_Hint_ContinueOrRestart {
            get {
                return ResourceManager.GetString("App_FortressModeError_Hint_ContinueOrRestart", resourceCulture);
            }
        }
        public static string App_FortressModeError_Hint_OperationRunning {
            get {
                return ResourceManager.GetString("App_FortressModeError_Hint_OperationRunning", resourceCulture);
            }
        }
        public static string App_FortressModeError_Hint_RestartOnly {
            get {
                return ResourceManager.GetString("App_FortressModeError_Hint_RestartOnly", resourceCulture);
            }
        }
        public static string App_FortressModeError_Msg {
            get {
                return ResourceManager.GetString("App_FortressModeError_Msg", resourceCulture);
            }
        }
        public static string App_Msg_Cleanup_InstanceRunning {
            get {
                return ResourceManager.GetString("App_Msg_Cleanup_InstanceRunning", resourceCulture);
            }
        }
        public static string App_Msg_ResetApplication {
            get {
                return ResourceManager.GetString("App_Msg_ResetApplication", resourceCulture);
            }
        }
        public static string App_Msg_WrongParameter {
            get {
                return ResourceManager.GetString("App_Msg_WrongParameter", resourceCulture);
            }
        }
        public static string App_PrepareUninstall_Description {
            get {
                return ResourceManager.GetString("App_PrepareUninstall_Description", resourceCulture);
            }
        }
        public static string App_PrepareUpdate_Description {
            get {
                return ResourceManager.GetString("App_PrepareUpdate_Description", resourceCulture);
            }
        }
        public static string App_QuotaExhaustion_Error_Msg {
            get {
                return ResourceManager.GetString("App_QuotaExhaustion_Error_Msg", resourceCulture);
            }
        }
        public static string App_RemoveTasks_Description {
            get {
                return ResourceManager.GetString("App_RemoveTasks_Description", resourceCulture);
            }
        }
        public static string App_Title_UnregisteredTrial {
            get {
                return ResourceManager.GetString("App_Title_UnregisteredTrial", resourceCulture);
            }
        }
        public static string App_TypeInitializationFailed_Error_Msg {
            get {
                return ResourceManager.GetString("App_TypeInitializationFailed_Error_Msg", resourceCulture);
            }
        }
        public static string AppClose_JobKeepsRunning_Msg {
            get {
                return ResourceManager.GetString("AppClose_JobKeepsRunning_Msg", resourceCulture);
            }
        }
        public static string AppClose_JobKeepsRunning_Title {
            get {
                return ResourceManager.GetString("AppClose_JobKeepsRunning_Title", resourceCulture);
            }
        }
        public static string ApplicationName {
            get {
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }
        public static string ApplicationName_FortressMode {
            get {
                return ResourceManager.GetString("ApplicationName_FortressMode", resourceCulture);
            }
        }
        public static string Backup_ExistingTask_CreateSeparate {
            get {
                return ResourceManager.GetString("Backup_ExistingTask_CreateSeparate", resourceCulture);
            }
        }
        public static string Backup_ExistingTask_Detail {
            get {
                return ResourceManager.GetString("Backup_ExistingTask_Detail", resourceCulture);
            }
        }
        public static string Backup_ExistingTask_Notice {
            get {
                return ResourceManager.GetString("Backup_ExistingTask_Notice", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_BackupStrategy {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_BackupStrategy", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_BaseFilename {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_BaseFilename", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_ErrorDefiningTargetPartition_Msg {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_ErrorDefiningTargetPartition_Msg", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_Info_CreatingVHD {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_Info_CreatingVHD", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_Info_RestoringDrive {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_Info_RestoringDrive", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_Source {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_Source", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_TargetPath {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_TargetPath", resourceCulture);
            }
        }
        public static string BackupDescription_Files_Neutral {
            get {
                return ResourceManager.GetString("BackupDescription_Files_Neutral", resourceCulture);
            }
        }
        public static string BackupDescription_FilesN {
            get {
                return ResourceManager.GetString("BackupDescription_FilesN", resourceCulture);
            }
        }
        public static string BackupDestination_Count {
            get {
                return ResourceManager.GetString("BackupDestination_Count", resourceCulture);
            }
        }
        public static string BackupDestination_FreeSpace {
            get {
                return ResourceManager.GetString("BackupDestination_FreeSpace", resourceCulture);
            }
        }
        public static string BackupDestination_LocalDisk_DisplayName {
            get {
                return ResourceManager.GetString("BackupDestination_LocalDisk_DisplayName", resourceCulture);
            }
        }
        public static string BackupDestination_NotConfigured {
            get {
                return ResourceManager.GetString("BackupDestination_NotConfigured", resourceCulture);
            }
        }
        public static string BackupDestination_NotReachable {
            get {
                return ResourceManager.GetString("BackupDestination_NotReachable", resourceCulture);
            }
        }
        public static string BackupDestination_NotReachable_Detail {
            get {
                return ResourceManager.GetString("BackupDestination_NotReachable_Detail", resourceCulture);
            }
        }
        public static string BackupDestination_OtherCount {
            get {
                return ResourceManager.GetString("BackupDestination_OtherCount", resourceCulture);
            }
        }
        public static string BackupDestination_Title {
            get {
                return ResourceManager.GetString("BackupDestination_Title", resourceCulture);
            }
        }
        public static string BackupDestination_TotalSpace {
            get {
                return ResourceManager.GetString("BackupDestination_TotalSpace", resourceCulture);
            }
        }
        public static string BackupDestinations_Detail_UsedByBackups {
            get {
                return ResourceManager.GetString("BackupDestinations_Detail_UsedByBackups", resourceCulture);
            }
        }
        public static string BackupDestinations_DialogSubtitle {
            get {
                return ResourceManager.GetString("BackupDestinations_DialogSubtitle", resourceCulture);
            }
        }
        public static string BackupDestinations_DialogTitle {
            get {
                return ResourceManager.GetString("BackupDestinations_DialogTitle", resourceCulture);
            }
        }
        public static string BackupDestinations_OtherData {
            get {
                return ResourceManager.GetString("BackupDestinations_OtherData", resourceCulture);
            }
        }
        public static string BackupDrives_SaveFile_Title {
            get {
                return ResourceManager.GetString("BackupDrives_SaveFile_Title", resourceCulture);
            }
        }
        public static string BackupDrivesControl_FileSystem {
            get {
                return ResourceManager.GetString("BackupDrivesControl_FileSystem", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Free {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Free", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Info {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Info", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Name {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Name", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Size {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Size", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Target {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Target", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Type {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Type", resourceCulture);
            }
        }
        public static string BackupDrivesControl_UsedSpaceSize {
            get {
                return ResourceManager.GetString("BackupDrivesControl_UsedSpaceSize", resourceCulture);
            }
        }
        public static string BackupFileCollectionViewModel_Count_0 {
            get {
                return ResourceManager.GetString("BackupFileCollectionViewModel_Count_0", resourceCulture);
            }
        }
        public static string BackupFileCollectionViewModel_Count_1 {
            get {
                return ResourceManager.GetString("BackupFileCollectionViewModel_Count_1", resourceCulture);
            }
        }
        public static string BackupFileCollectionViewModel_Count_N {
            get {
                return ResourceManager.GetString("BackupFileCollectionViewModel_Count_N", resourceCulture);
            }
        }
        public static string BackupFileCollectionViewModel_Size {
            get {
                return ResourceManager.GetString("BackupFileCollectionViewModel_Size", resourceCulture);
            }
        }
        public static string BackupHero_Fact_Plans {
            get {
                return ResourceManager.GetString("BackupHero_Fact_Plans", resourceCulture);
            }
        }
        public static string BackupHero_Fact_Plans_Value {
            get {
                return ResourceManager.GetString("BackupHero_Fact_Plans_Value", resourceCulture);
            }
        }
        public static string BackupHero_Fact_Versions {
            get {
                return ResourceManager.GetString("BackupHero_Fact_Versions", resourceCulture);
            }
        }
        public static string BackupHero_Fact_Versions_Value {
            get {
                return ResourceManager.GetString("BackupHero_Fact_Versions_Value", resourceCulture);
            }
        }
        public static string BackupItemsDataGrid_Header_FileLengthTotal {
            get {
                return ResourceManager.GetString("BackupItemsDataGrid_Header_FileLengthTotal", resourceCulture);
            }
        }
        public static string BackupListControl_Backup_Error {
            get {
                return ResourceManager.GetString("BackupListControl_Backup_Error", resourceCulture);
            }
        }
        public static string BackupListControl_Backup_FileDeleted {
            get {
                return ResourceManager.GetString("BackupListControl_Backup_FileDeleted", resourceCulture);
            }
        }
        public static string BackupListControl_Backup_Relocated {
            get {
                return ResourceManager.GetString("BackupListControl_Backup_Relocated", resourceCulture);
            }
        }
        public static string BackupListControl_Backup_Warning {
            get {
                return ResourceManager.GetString("BackupListControl_Backup_Warning", resourceCulture);
            }
        }
        public static string BackupMaintenance_Cancelling {
            get {
                return ResourceManager.GetString("BackupMaintenance_Cancelling", resourceCulture);
            }
        }
        public static string BackupMaintenance_Delete_Cancelled_Text {
            get {
                return ResourceManager.GetString("BackupMaintenance_Delete_Cancelled_Text", resourceCulture);
            }
        }
        public static string BackupMaintenance_Delete_Cancelled_Title {
            get {
                return ResourceManager.GetString("BackupMaintenance_Delete_Cancelled_Title", resourceCulture);
            }
        }
        public static string BackupMaintenance_Delete_Title {
            get {
                return ResourceManager.GetString("BackupMaintenance_Delete_Title", resourceCulture);
            }
        }
        public static string BackupMaintenance_Move_Cancelled_Text {
            get {
                return ResourceManager.GetString("BackupMaintenance_Move_Cancelled_Text", resourceCulture);
            }
        }
        public static string BackupMaintenance_Move_Cancelled_Title {
            get {
                return ResourceManager.GetString("BackupMaintenance_Move_Cancelled_Title", resourceCulture);
            }
        }
        public static string BackupMaintenance_Move_Title {
            get {
                return ResourceManager.GetString("BackupMaintenance_Move_Title", resourceCulture);
            }
        }
        public static string BackupMaintenance_Progress_Steps {
            get {
                return ResourceManager.GetString("BackupMaintenance_Progress_Steps", resourceCulture);
            }
        }
        public static string BackupMaintenance_Step_Reports {
            get {
                return ResourceManager.GetString("BackupMaintenance_Step_Reports", resourceCulture);
            }
        }
        public static string BackupMaintenance_Step_Task {
            get {
                return ResourceManager.GetString("BackupMaintenance_Step_Task", resourceCulture);
            }
        }
        public static string BackupOptions_EncryptionLocked_Note {
            get {
                return ResourceManager.GetString("BackupOptions_EncryptionLocked_Note", resourceCulture);
            }
        }
        public static string BackupOptions_Validate_Subtitle {
            get {
                return ResourceManager.GetString("BackupOptions_Validate_Subtitle", resourceCulture);
            }
        }
        public static string BackupOptions_Validate_Title {
            get {
                return ResourceManager.GetString("BackupOptions_Validate_Title", resourceCulture);
            }
        }
        public static string BackupOverview_AllBackups {
            get {
                return ResourceManager.GetString("BackupOverview_AllBackups", resourceCulture);
            }
        }
        public static string BackupOverview_Explanation {
            get {
                return ResourceManager.GetString("BackupOverview_Explanation", resourceCulture);
            }
        }
        public static string BackupOverview_Section_Automatic_Action {
            get {
                return ResourceManager.GetString("BackupOverview_Section_Automatic_Action", resourceCulture);
            }
        }
        public static string BackupOverview_Summary_Destination {
            get {
                return ResourceManager.GetString("BackupOverview_Summary_Destination", resourceCulture);
            }
        }
        public static string BackupOverview_Summary_Failed {
            get {
                return ResourceManager.GetString("BackupOverview_Summary_Failed", resourceCulture);
            }
        }
        public static string BackupOverview_Summary_LastRun {
            get {
                return ResourceManager.GetString("BackupOverview_Summary_LastRun", resourceCulture);
            }
        }
        public static string BackupOverview_Summary_LastRun_Never {
            get {
                return ResourceManager.GetString("BackupOverview_Summary_LastRun_Never", resourceCulture);
            }
        }
        public static string BackupOverview_Tag_Hotplug {
            get {
                return ResourceManager.GetString("BackupOverview_Tag_Hotplug", resourceCulture);
            }
        }
        public static string BackupOverview_Task_History {
            get {
                return ResourceManager.GetString("BackupOverview_Task_History", resourceCulture);
            }
        }
        public static string BackupOverview_Task_LastRun {
            get {
                return ResourceManager.GetString("BackupOverview_Task_LastRun", resourceCulture);
            }
        }
        public static string BackupOverview_Task_NeedsAttention {
            get {
                return ResourceManager.GetString("BackupOverview_Task_NeedsAttention", resourceCulture);
            }
        }
        public static string BackupOverview_Task_NeverRun {
            get {
                return ResourceManager.GetString("BackupOverview_Task_NeverRun", resourceCulture);
            }
        }
        public static string BackupOverview_Task_NextRun {
            get {
                return ResourceManager.GetString("BackupOverview_Task_NextRun", resourceCulture);
            }
        }
        public static string BackupOverview_Task_NotConnected {
            get {
                return ResourceManager.GetString("BackupOverview_Task_NotConnected", resourceCulture);
            }
        }
        public static string BackupOverview_Task_NoVersionsLeft {
            get {
                return ResourceManager.GetString("BackupOverview_Task_NoVersionsLeft", resourceCulture);
            }
        }
        public static string BackupOverview_Task_RunFailed {
            get {
                return ResourceManager.GetString("BackupOverview_Task_RunFailed", resourceCulture);
            }
        }
        public static string BackupOverview_Task_RunSucceeded {
            get {
                return ResourceManager.GetString("BackupOverview_Task_RunSucceeded", resourceCulture);
            }
        }
        public static string BackupOverview_Task_ScheduleOff {
            get {
                return ResourceManager.GetString("BackupOverview_Task_ScheduleOff", resourceCulture);
            }
        }
        public static string BackupOverview_Task_SomeUnreachable {
            get {
                return ResourceManager.GetString("BackupOverview_Task_SomeUnreachable", resourceCulture);
            }
        }
        public static string BackupOverview_Task_Versions {
            get {
                return ResourceManager.GetString("BackupOverview_Task_Versions", resourceCulture);
            }
        }
        public static string BackupOverview_Task_Versions_One {
            get {
                return ResourceManager.GetString("BackupOverview_Task_Versions_One", resourceCulture);
            }
        }
        public static string BackupOverview_Title {
            get {
                return ResourceManager.GetString("BackupOverview_Title", resourceCulture);
            }
        }
        public static string BackupOverview_Utilities_Title {
            get {
                return ResourceManager.GetString("BackupOverview_Utilities_Title", resourceCulture);
            }
        }
        public static string BackupPlans_NewPlan {
            get {
                return ResourceManager.GetString("BackupPlans_NewPlan", resourceCulture);
            }
        }
        public static string BackupResult_Incremental_Changed_Template {
            get {
                return ResourceManager.GetString("BackupResult_Incremental_Changed_Template", resourceCulture);
            }
        }
        public static string BackupResult_Incremental_HardlyChanged_Template {
            get {
                return ResourceManager.GetString("BackupResult_Incremental_HardlyChanged_Template", resourceCulture);
            }
        }
        public static string BackupRun_PasswordMissing_EnterNow_Text {
            get {
                return ResourceManager.GetString("BackupRun_PasswordMissing_EnterNow_Text", resourceCulture);
            }
        }
        public static string BackupRun_PasswordMissing_Text {
            get {
                return ResourceManager.GetString("BackupRun_PasswordMissing_Text", resourceCulture);
            }
        }
        public static string BackupRun_PasswordMissing_Title {
            get {
                return ResourceManager.GetString("BackupRun_PasswordMissing_Title", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_And {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_And", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Computer {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Computer", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Drives_1 {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Drives_1", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Drives_N {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Drives_N", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Files_1 {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Files_1", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Files_N {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Files_N", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Folders_1 {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Folders_1", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Folders_N {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Folders_N", resourceCulture);
            }
        }
        public static string BackupSet_BackupName_Imported {
            get {
                return ResourceManager.GetString("BackupSet_BackupName_Imported", resourceCulture);
            }
        }
        public static string BackupAndRestoreProgressControl_Validation {
            get {
                return ResourceManager.GetString("BackupAndRestoreProgressControl_Validation", resourceCulture);
            }
        }
        public static string BackupDrivesControl_PartitionTable {
            get {
                return ResourceManager.GetString("BackupDrivesControl_PartitionTable", resourceCulture);
            }
        }
        public static string BackupDrivesControl_StorageUtil {
            get {
                return ResourceManager.GetString("BackupDrivesControl_StorageUtil", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Suitable {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Suitable", resourceCulture);
            }
        }
        public static string BackupDrivesControl_Used {
            get {
                return ResourceManager.GetString("BackupDrivesControl_Used", resourceCulture);
            }
        }
        public static string BackupDrives_LoadDrives {
            get {
                return ResourceManager.GetString("BackupDrives_LoadDrives", resourceCulture);
            }
        }
        public static string BackupDrives_ShowPartitionMap {
            get {
                return ResourceManager.GetString("BackupDrives_ShowPartitionMap", resourceCulture);
            }
        }
        public static string BackupDrives_ShowUnmappedSpace {
            get {
                return ResourceManager.GetString("BackupDrives_ShowUnmappedSpace", resourceCulture);
            }
        }
        public static string CheckAndRepairWindow_Mode {
            get {
                return ResourceManager.GetString("CheckAndRepairWindow_Mode", resourceCulture);
            }
        }
        public static string CheckAndRepair_DiskInfo_Header {
            get {
                return ResourceManager.GetString("CheckAndRepair_DiskInfo_Header", resourceCulture);
            }
        }
        public static string DiskImagePartitionControl_ModernShowSuitableOnly {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ModernShowSuitableOnly", resourceCulture);
            }
        }
        public static string DiskImagePartitionControl_ModernViewMenu {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ModernViewMenu", resourceCulture);
            }
        }
        public static string DiskImagePartitionControl_ViewModeDetailed {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ViewModeDetailed", resourceCulture);
            }
        }
        public static string DiskImagePartitionControl_ViewModeLabel {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ViewModeLabel", resourceCulture);
            }
        }
        public static string DiskImagePartitionControl_ViewModeModern {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ViewModeModern", resourceCulture);
            }
        }
        public static string DiskImagePartitionControl_ViewModeSimplified {
            get {
                return ResourceManager.GetString("DiskImagePartitionControl_ViewModeSimplified", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_Mount_Action {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_Mount_Action", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_Mount_Body {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_Mount_Body", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_Mount_Title {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_Mount_Title", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_Schedule_Action {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_Schedule_Action", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_Schedule_Body {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_Schedule_Body", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_Schedule_Title {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_Schedule_Title", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_StartupMedia_Action {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_StartupMedia_Action", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_StartupMedia_Body {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_StartupMedia_Body", resourceCulture);
            }
        }
        public static string PostBackupNextSteps_StartupMedia_Title {
            get {
                return ResourceManager.GetString("PostBackupNextSteps_StartupMedia_Title", resourceCulture);
            }
        }
        public static string ProgressControl_DataProcessed {
            get {
                return ResourceManager.GetString("ProgressControl_DataProcessed", resourceCulture);
            }
        }
        public static string ProgressControl_Errors_Label {
            get {
                return ResourceManager.GetString("ProgressControl_Errors_Label", resourceCulture);
            }
        }
        public static string ProgressControl_Operation {
            get {
                return ResourceManager.GetString("ProgressControl_Operation", resourceCulture);
            }
        }
        public static string ProgressControl_Shutdown_CheckBox {
            get {
                return ResourceManager.GetString("ProgressControl_Shutdown_CheckBox", resourceCulture);
            }
        }
        public static string ProgressControl_Shutdown_CheckBox_ToolTip {
            get {
                return ResourceManager.GetString("ProgressControl_Shutdown_CheckBox_ToolTip", resourceCulture);
            }
        }
        public static string ProgressControl_ValidateAfterBackup {
            get {
                return ResourceManager.GetString("ProgressControl_ValidateAfterBackup", resourceCulture);
            }
        }
        public static string ProgressControl_ValidateAfterBackup_ToolTip {
            get {
                return ResourceManager.GetString("ProgressControl_ValidateAfterBackup_ToolTip", resourceCulture);
            }
        }
        public static string ResultLabel_Description {
            get {
                return ResourceManager.GetString("ResultLabel_Description", resourceCulture);
            }
        }
        public static string ResultLabel_Source {
            get {
                return ResourceManager.GetString("ResultLabel_Source", resourceCulture);
            }
        }
        public static string ResultLabel_Status {
            get {
                return ResourceManager.GetString("ResultLabel_Status", resourceCulture);
            }
        }
        public static string ResultLabel_Target {
            get {
                return ResourceManager.GetString("ResultLabel_Target", resourceCulture);
            }
        }
        public static string SelectTargetPartitionDialog_SystemReserved_Explanation {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SystemReserved_Explanation", resourceCulture);
            }
        }
        public static string SelectTargetPartitionDialog_SystemReserved_Explanation_Header {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SystemReserved_Explanation_Header", resourceCulture);
            }
        }
        public static string Shell_BackupAlreadyRunning_Text {
            get {
                return ResourceManager.GetString("Shell_BackupAlreadyRunning_Text", resourceCulture);
            }
        }
    }
}

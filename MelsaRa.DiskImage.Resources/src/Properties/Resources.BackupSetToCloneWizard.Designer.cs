namespace MelsaRa.DiskImage.Resources.Properties;

public partial class Resources {
    
    public static string BackupSet_BackupName_More {
        get {
            return ResourceManager.GetString("BackupSet_BackupName_More", resourceCulture);
        }
    }
    
    public static string BackupSet_BackupName_None {
        get {
            return ResourceManager.GetString("BackupSet_BackupName_None", resourceCulture);
        }
    }
    
    public static string BackupSet_BackupName_Objects_N {
        get {
            return ResourceManager.GetString("BackupSet_BackupName_Objects_N", resourceCulture);
        }
    }
    
    public static string BackupSet_Changes_Template {
        get {
            return ResourceManager.GetString("BackupSet_Changes_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_Differential_Template {
        get {
            return ResourceManager.GetString("BackupSet_Differential_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_DirectForensic_Template {
        get {
            return ResourceManager.GetString("BackupSet_DirectForensic_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_Forensic_Template {
        get {
            return ResourceManager.GetString("BackupSet_Forensic_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_Full_Template {
        get {
            return ResourceManager.GetString("BackupSet_Full_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_Full2_Template {
        get {
            return ResourceManager.GetString("BackupSet_Full2_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_Incremental_Template {
        get {
            return ResourceManager.GetString("BackupSet_Incremental_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_UsedSectors_Template {
        get {
            return ResourceManager.GetString("BackupSet_UsedSectors_Template", resourceCulture);
        }
    }
    
    public static string BackupSet_UsedSectorsWithForensic_Template {
        get {
            return ResourceManager.GetString("BackupSet_UsedSectorsWithForensic_Template", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_AddSchedule {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_AddSchedule", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_DeleteBackup {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_DeleteBackup", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_DeleteTask {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_DeleteTask", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_EditSchedule {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_EditSchedule", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_MoveBackup {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_MoveBackup", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_OpenLocation {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_OpenLocation", resourceCulture);
        }
    }

    public static string BackupSetCard_Action_PauseSchedule {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_PauseSchedule", resourceCulture);
        }
    }

    public static string BackupSetCard_Action_Pin {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_Pin", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Action_Properties {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_Properties", resourceCulture);
        }
    }

    public static string BackupSetCard_Action_ResumeSchedule {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_ResumeSchedule", resourceCulture);
        }
    }

    public static string BackupSetCard_Action_Unpin {
        get {
            return ResourceManager.GetString("BackupSetCard_Action_Unpin", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_Contains {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_Contains", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_LastAvailableVersion {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_LastAvailableVersion", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_LastBackup {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_LastBackup", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_LastRun {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_LastRun", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_NextBackup {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_NextBackup", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_NextRun {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_NextRun", resourceCulture);
        }
    }

    public static string BackupSetCard_Block_RestorePoints {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_RestorePoints", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_Schedule {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_Schedule", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Block_Size {
        get {
            return ResourceManager.GetString("BackupSetCard_Block_Size", resourceCulture);
        }
    }
    
    public static string BackupSetCard_DeleteTask_Msg {
        get {
            return ResourceManager.GetString("BackupSetCard_DeleteTask_Msg", resourceCulture);
        }
    }
    
    public static string BackupSetCard_DeleteTask_Title {
        get {
            return ResourceManager.GetString("BackupSetCard_DeleteTask_Title", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Encrypted_Tooltip {
        get {
            return ResourceManager.GetString("BackupSetCard_Encrypted_Tooltip", resourceCulture);
        }
    }
    
    public static string BackupSetCard_LatestPrefix {
        get {
            return ResourceManager.GetString("BackupSetCard_LatestPrefix", resourceCulture);
        }
    }
    
    public static string BackupSetCard_NextRun_ManualOnly {
        get {
            return ResourceManager.GetString("BackupSetCard_NextRun_ManualOnly", resourceCulture);
        }
    }
    
    public static string BackupSetCard_OverflowMenu_AutomationName {
        get {
            return ResourceManager.GetString("BackupSetCard_OverflowMenu_AutomationName", resourceCulture);
        }
    }
    
    public static string BackupSetCard_RetrySecondCopy {
        get {
            return ResourceManager.GetString("BackupSetCard_RetrySecondCopy", resourceCulture);
        }
    }
    
    public static string BackupSetCard_SecondCopyCancelled {
        get {
            return ResourceManager.GetString("BackupSetCard_SecondCopyCancelled", resourceCulture);
        }
    }
    
    public static string BackupSetCard_SecondCopyFailed {
        get {
            return ResourceManager.GetString("BackupSetCard_SecondCopyFailed", resourceCulture);
        }
    }
    
    public static string BackupSetCard_SecondCopyFailed_NoReason {
        get {
            return ResourceManager.GetString("BackupSetCard_SecondCopyFailed_NoReason", resourceCulture);
        }
    }
    
    public static string BackupSetCard_SecondCopyRetrying {
        get {
            return ResourceManager.GetString("BackupSetCard_SecondCopyRetrying", resourceCulture);
        }
    }
    
    public static string BackupSetCard_SecondCopyUploading {
        get {
            return ResourceManager.GetString("BackupSetCard_SecondCopyUploading", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Status_NotReachable {
        get {
            return ResourceManager.GetString("BackupSetCard_Status_NotReachable", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Type_Encrypted {
        get {
            return ResourceManager.GetString("BackupSetCard_Type_Encrypted", resourceCulture);
        }
    }

    public static string BackupSetCard_Unavailable_NoRestorePoints {
        get {
            return ResourceManager.GetString("BackupSetCard_Unavailable_NoRestorePoints", resourceCulture);
        }
    }

    public static string BackupSetCard_Unavailable_NotAccessible {
        get {
            return ResourceManager.GetString("BackupSetCard_Unavailable_NotAccessible", resourceCulture);
        }
    }

    public static string BackupSetCard_Unavailable_Title {
        get {
            return ResourceManager.GetString("BackupSetCard_Unavailable_Title", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Warning_CheckSchedule {
        get {
            return ResourceManager.GetString("BackupSetCard_Warning_CheckSchedule", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Warning_NoRestorableBase_Tooltip {
        get {
            return ResourceManager.GetString("BackupSetCard_Warning_NoRestorableBase_Tooltip", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Warning_VersionsMissing {
        get {
            return ResourceManager.GetString("BackupSetCard_Warning_VersionsMissing", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Warning_VersionsMissing_Tooltip_1 {
        get {
            return ResourceManager.GetString("BackupSetCard_Warning_VersionsMissing_Tooltip_1", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Warning_VersionsMissing_Tooltip_N {
        get {
            return ResourceManager.GetString("BackupSetCard_Warning_VersionsMissing_Tooltip_N", resourceCulture);
        }
    }
    
    public static string BackupSetCard_Warning_VersionsUnreachable {
        get {
            return ResourceManager.GetString("BackupSetCard_Warning_VersionsUnreachable", resourceCulture);
        }
    }
    
    public static string BackupSetCollectionViewModel_Count_0_0 {
        get {
            return ResourceManager.GetString("BackupSetCollectionViewModel_Count_0_0", resourceCulture);
        }
    }
    
    public static string BackupSetCollectionViewModel_Count_1_1 {
        get {
            return ResourceManager.GetString("BackupSetCollectionViewModel_Count_1_1", resourceCulture);
        }
    }
    
    public static string BackupSetCollectionViewModel_Count_1_N {
        get {
            return ResourceManager.GetString("BackupSetCollectionViewModel_Count_1_N", resourceCulture);
        }
    }
    
    public static string BackupSetCollectionViewModel_Count_N_1 {
        get {
            return ResourceManager.GetString("BackupSetCollectionViewModel_Count_N_1", resourceCulture);
        }
    }
    
    public static string BackupSetCollectionViewModel_Count_N_N {
        get {
            return ResourceManager.GetString("BackupSetCollectionViewModel_Count_N_N", resourceCulture);
        }
    }

    public static string BackupSetCollectionViewModel_Size {
        get {
            return ResourceManager.GetString("BackupSetCollectionViewModel_Size", resourceCulture);
        }
    }

    public static string BackupSetControl_ChangeSchedule {
        get {
            return ResourceManager.GetString("BackupSetControl_ChangeSchedule", resourceCulture);
        }
    }
    
    public static string BackupSetControl_ClickToOpenScheduleDialog {
        get {
            return ResourceManager.GetString("BackupSetControl_ClickToOpenScheduleDialog", resourceCulture);
        }
    }
    
    public static string BackupSetControl_Count_0 {
        get {
            return ResourceManager.GetString("BackupSetControl_Count_0", resourceCulture);
        }
    }
    
    public static string BackupSetControl_Count_1 {
        get {
            return ResourceManager.GetString("BackupSetControl_Count_1", resourceCulture);
        }
    }
    
    public static string BackupSetControl_Count_N {
        get {
            return ResourceManager.GetString("BackupSetControl_Count_N", resourceCulture);
        }
    }
    
    public static string BackupSetControl_FileType_FileBackup {
        get {
            return ResourceManager.GetString("BackupSetControl_FileType_FileBackup", resourceCulture);
        }
    }
    
    public static string BackupSetControl_FileType_Image {
        get {
            return ResourceManager.GetString("BackupSetControl_FileType_Image", resourceCulture);
        }
    }
    
    public static string BackupSetControl_FileType_Unknown {
        get {
            return ResourceManager.GetString("BackupSetControl_FileType_Unknown", resourceCulture);
        }
    }
    
    public static string BackupSetControl_FileType_VHD {
        get {
            return ResourceManager.GetString("BackupSetControl_FileType_VHD", resourceCulture);
        }
    }
    
    public static string BackupSetControl_FileType_VHDX {
        get {
            return ResourceManager.GetString("BackupSetControl_FileType_VHDX", resourceCulture);
        }
    }
    
    public static string BackupSetControl_LastRun {
        get {
            return ResourceManager.GetString("BackupSetControl_LastRun", resourceCulture);
        }
    }
    
    public static string BackupSetControl_NextRun {
        get {
            return ResourceManager.GetString("BackupSetControl_NextRun", resourceCulture);
        }
    }
    
    public static string BackupSetControl_Selected_Template {
        get {
            return ResourceManager.GetString("BackupSetControl_Selected_Template", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Error_Detail {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Error_Detail", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Error_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Error_Text", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Error_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Error_Title", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_InUseBy {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_InUseBy", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Msg {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Msg", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Success_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Success_Text", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Success_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Success_Title", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteBackup_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteBackup_Title", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteExistingBackups_Msg {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteExistingBackups_Msg", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_DeleteExistingBackups_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_DeleteExistingBackups_Title", resourceCulture);
        }
    }
    
    public static string BackupSetManageControl_Explanation {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Explanation", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_Confirm_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_Confirm_Text", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_Confirm_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_Confirm_Title", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_FilenameAlreadyExists_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_FilenameAlreadyExists_Text", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_FilenameAlreadyExists_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_FilenameAlreadyExists_Title", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_NotEnoughSpaceAvailable_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_NotEnoughSpaceAvailable_Text", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_NotEnoughSpaceAvailable_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_NotEnoughSpaceAvailable_Title", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_OperationCancelled_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_OperationCancelled_Text", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_OperationCancelled_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_OperationCancelled_Title", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_OperationSucceeded_Text {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_OperationSucceeded_Text", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Move_OperationSucceeded_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Move_OperationSucceeded_Title", resourceCulture);
        }
    }

    public static string BackupSetManageControl_Title {
        get {
            return ResourceManager.GetString("BackupSetManageControl_Title", resourceCulture);
        }
    }
    
    public static string BackupSetViewModel_Drive {
        get {
            return ResourceManager.GetString("BackupSetViewModel_Drive", resourceCulture);
        }
    }
    
    public static string BackupSetViewModel_Region {
        get {
            return ResourceManager.GetString("BackupSetViewModel_Region", resourceCulture);
        }
    }
    
    public static string BackupSetViewModel_System {
        get {
            return ResourceManager.GetString("BackupSetViewModel_System", resourceCulture);
        }
    }
    
    public static string BackupSetViewModel_Volume {
        get {
            return ResourceManager.GetString("BackupSetViewModel_Volume", resourceCulture);
        }
    }
    
    public static string BackupSetViewModel_Windows {
        get {
            return ResourceManager.GetString("BackupSetViewModel_Windows", resourceCulture);
        }
    }
    
    public static string BackupSize_Format {
        get {
            return ResourceManager.GetString("BackupSize_Format", resourceCulture);
        }
    }

    public static string BackupSource_NoneFound {
        get {
            return ResourceManager.GetString("BackupSource_NoneFound", resourceCulture);
        }
    }

    public static string BackupSource_NotAttached {
        get {
            return ResourceManager.GetString("BackupSource_NotAttached", resourceCulture);
        }
    }

    public static string BackupSource_OnDisk {
        get {
            return ResourceManager.GetString("BackupSource_OnDisk", resourceCulture);
        }
    }

    public static string BackupSource_Partition {
        get {
            return ResourceManager.GetString("BackupSource_Partition", resourceCulture);
        }
    }

    public static string BackupSource_RecoveryPartition {
        get {
            return ResourceManager.GetString("BackupSource_RecoveryPartition", resourceCulture);
        }
    }
    
    public static string BackupStatus_Active {
        get {
            return ResourceManager.GetString("BackupStatus_Active", resourceCulture);
        }
    }
    
    public static string BackupStatus_Successful {
        get {
            return ResourceManager.GetString("BackupStatus_Successful", resourceCulture);
        }
    }
    
    public static string BackupStrategy_Differential {
        get {
            return ResourceManager.GetString("BackupStrategy_Differential", resourceCulture);
        }
    }
    
    public static string BackupStrategy_Full {
        get {
            return ResourceManager.GetString("BackupStrategy_Full", resourceCulture);
        }
    }
    
    public static string BackupStrategy_Incremental {
        get {
            return ResourceManager.GetString("BackupStrategy_Incremental", resourceCulture);
        }
    }
    
    public static string BackupTab_CreateBackup_Title {
        get {
            return ResourceManager.GetString("BackupTab_CreateBackup_Title", resourceCulture);
        }
    }
    
    public static string BackupTab_FullPC_Description {
        get {
            return ResourceManager.GetString("BackupTab_FullPC_Description", resourceCulture);
        }
    }
    
    public static string BackupTab_FullPC_Title {
        get {
            return ResourceManager.GetString("BackupTab_FullPC_Title", resourceCulture);
        }
    }
    
    public static string BackupTab_Includes {
        get {
            return ResourceManager.GetString("BackupTab_Includes", resourceCulture);
        }
    }
    
    public static string BackupTab_PersonalFiles_Description {
        get {
            return ResourceManager.GetString("BackupTab_PersonalFiles_Description", resourceCulture);
        }
    }

    public static string BackupTab_PersonalFiles_Title {
        get {
            return ResourceManager.GetString("BackupTab_PersonalFiles_Title", resourceCulture);
        }
    }
    
    public static string BackupTab_SystemDrive_Description {
        get {
            return ResourceManager.GetString("BackupTab_SystemDrive_Description", resourceCulture);
        }
    }
    
    public static string BackupTab_SystemDrive_Title {
        get {
            return ResourceManager.GetString("BackupTab_SystemDrive_Title", resourceCulture);
        }
    }
    
    public static string BackupType_Drives_Neutral {
        get {
            return ResourceManager.GetString("BackupType_Drives_Neutral", resourceCulture);
        }
    }
    
    public static string BackupType_Drives1 {
        get {
            return ResourceManager.GetString("BackupType_Drives1", resourceCulture);
        }
    }
    
    public static string BackupType_Drives1_System {
        get {
            return ResourceManager.GetString("BackupType_Drives1_System", resourceCulture);
        }
    }
    
    public static string BackupType_DrivesN {
        get {
            return ResourceManager.GetString("BackupType_DrivesN", resourceCulture);
        }
    }
    
    public static string BackupType_DrivesN_WithSystem {
        get {
            return ResourceManager.GetString("BackupType_DrivesN_WithSystem", resourceCulture);
        }
    }
    
    public static string BackupUtilities_Explanation {
        get {
            return ResourceManager.GetString("BackupUtilities_Explanation", resourceCulture);
        }
    }

    public static string BackupVersion_Full {
        get {
            return ResourceManager.GetString("BackupVersion_Full", resourceCulture);
        }
    }
    
    public static string BackupVersion_Incremental {
        get {
            return ResourceManager.GetString("BackupVersion_Incremental", resourceCulture);
        }
    }

    public static string Breadcrumb_Step_Backup {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_Backup", resourceCulture);
        }
    }
    
    public static string Breadcrumb_Step_Clone {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_Clone", resourceCulture);
        }
    }
    
    public static string Breadcrumb_Step_Completed {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_Completed", resourceCulture);
        }
    }

    public static string Breadcrumb_Step_Options {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_Options", resourceCulture);
        }
    }
    
    public static string Breadcrumb_Step_Restore {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_Restore", resourceCulture);
        }
    }
    
    public static string Breadcrumb_Step_SelectDrivesPartitions {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_SelectDrivesPartitions", resourceCulture);
        }
    }
    
    public static string Breadcrumb_Step_SelectFilesAndFolders {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_SelectFilesAndFolders", resourceCulture);
        }
    }
    
    public static string Breadcrumb_Step_SelectRestorePoint {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_SelectRestorePoint", resourceCulture);
        }
    }

    public static string Breadcrumb_Step_Summary {
        get {
            return ResourceManager.GetString("Breadcrumb_Step_Summary", resourceCulture);
        }
    }
    
    public static string BrowseForFile_MountImageFile_Title {
        get {
            return ResourceManager.GetString("BrowseForFile_MountImageFile_Title", resourceCulture);
        }
    }
    
    public static string BrowseForFile_OpenFile_Title {
        get {
            return ResourceManager.GetString("BrowseForFile_OpenFile_Title", resourceCulture);
        }
    }
    
    public static string BrowseForFile_Title {
        get {
            return ResourceManager.GetString("BrowseForFile_Title", resourceCulture);
        }
    }
    
    public static string BrowseForFolder_Title {
        get {
            return ResourceManager.GetString("BrowseForFolder_Title", resourceCulture);
        }
    }
    
    public static string Button_BrowseForFile {
        get {
            return ResourceManager.GetString("Button_BrowseForFile", resourceCulture);
        }
    }
    
    public static string Button_BrowseForFolder {
        get {
            return ResourceManager.GetString("Button_BrowseForFolder", resourceCulture);
        }
    }
    
    public static string Button_Delete {
        get {
            return ResourceManager.GetString("Button_Delete", resourceCulture);
        }
    }
    
    public static string Button_DoNotShowAgain {
        get {
            return ResourceManager.GetString("Button_DoNotShowAgain", resourceCulture);
        }
    }
    
    public static string Button_Finish {
        get {
            return ResourceManager.GetString("Button_Finish", resourceCulture);
        }
    }
    
    public static string Button_ImportBackup {
        get {
            return ResourceManager.GetString("Button_ImportBackup", resourceCulture);
        }
    }
    
    public static string Button_Mount {
        get {
            return ResourceManager.GetString("Button_Mount", resourceCulture);
        }
    }

    public static string Button_No {
        get {
            return ResourceManager.GetString("Button_No", resourceCulture);
        }
    }

    public static string Button_OpenReport {
        get {
            return ResourceManager.GetString("Button_OpenReport", resourceCulture);
        }
    }

    public static string Button_OpenTargetFolder {
        get {
            return ResourceManager.GetString("Button_OpenTargetFolder", resourceCulture);
        }
    }

    public static string Button_RefreshDrives {
        get {
            return ResourceManager.GetString("Button_RefreshDrives", resourceCulture);
        }
    }

    public static string Button_RefreshDrives_ToolTip {
        get {
            return ResourceManager.GetString("Button_RefreshDrives_ToolTip", resourceCulture);
        }
    }

    public static string Button_Restore {
        get {
            return ResourceManager.GetString("Button_Restore", resourceCulture);
        }
    }

    public static string Button_Retry {
        get {
            return ResourceManager.GetString("Button_Retry", resourceCulture);
        }
    }

    public static string Button_SaveBackup {
        get {
            return ResourceManager.GetString("Button_SaveBackup", resourceCulture);
        }
    }

    public static string Button_SaveReportAs {
        get {
            return ResourceManager.GetString("Button_SaveReportAs", resourceCulture);
        }
    }

    public static string Button_SetPassword {
        get {
            return ResourceManager.GetString("Button_SetPassword", resourceCulture);
        }
    }

    public static string Button_ShowImageInfo {
        get {
            return ResourceManager.GetString("Button_ShowImageInfo", resourceCulture);
        }
    }
    
    public static string Button_StartBackup {
        get {
            return ResourceManager.GetString("Button_StartBackup", resourceCulture);
        }
    }
    
    public static string Button_StartBackupAgain {
        get {
            return ResourceManager.GetString("Button_StartBackupAgain", resourceCulture);
        }
    }
    
    public static string Button_StartClone {
        get {
            return ResourceManager.GetString("Button_StartClone", resourceCulture);
        }
    }
    
    public static string Button_StartRestore {
        get {
            return ResourceManager.GetString("Button_StartRestore", resourceCulture);
        }
    }
    
    public static string Button_Tools {
        get {
            return ResourceManager.GetString("Button_Tools", resourceCulture);
        }
    }
    
    public static string Button_Unmount {
        get {
            return ResourceManager.GetString("Button_Unmount", resourceCulture);
        }
    }

    public static string Button_Yes {
        get {
            return ResourceManager.GetString("Button_Yes", resourceCulture);
        }
    }

    public static string ChooseOptionDialog_Message {
        get {
            return ResourceManager.GetString("ChooseOptionDialog_Message", resourceCulture);
        }
    }
    
    public static string ChooseOptionDialog_OptionMount {
        get {
            return ResourceManager.GetString("ChooseOptionDialog_OptionMount", resourceCulture);
        }
    }

    public static string ChooseOptionDialog_OptionOpen {
        get {
            return ResourceManager.GetString("ChooseOptionDialog_OptionOpen", resourceCulture);
        }
    }

    public static string ChooseOptionDialog_OptionRestore {
        get {
            return ResourceManager.GetString("ChooseOptionDialog_OptionRestore", resourceCulture);
        }
    }
    
    public static string ChooseOptionDialog_Title {
        get {
            return ResourceManager.GetString("ChooseOptionDialog_Title", resourceCulture);
        }
    }
    
    public static string CloneMigrateOverview_CloneDisk_Benefit1 {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_CloneDisk_Benefit1", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_CloneDisk_Benefit2 {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_CloneDisk_Benefit2", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_CloneDisk_Benefit3 {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_CloneDisk_Benefit3", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_CloneDisk_Description {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_CloneDisk_Description", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_CloneDisk_Title {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_CloneDisk_Title", resourceCulture);
        }
    }
    
    public static string CloneMigrateOverview_ClonePartition_Benefit1 {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_ClonePartition_Benefit1", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_ClonePartition_Benefit2 {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_ClonePartition_Benefit2", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_ClonePartition_Benefit3 {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_ClonePartition_Benefit3", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_ClonePartition_Description {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_ClonePartition_Description", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_ClonePartition_Title {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_ClonePartition_Title", resourceCulture);
        }
    }
    
    public static string CloneMigrateOverview_Explanation {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_Explanation", resourceCulture);
        }
    }

    public static string CloneMigrateOverview_MigrateInfo_Text {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_MigrateInfo_Text", resourceCulture);
        }
    }
    
    public static string CloneMigrateOverview_MigrateInfo_Title {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_MigrateInfo_Title", resourceCulture);
        }
    }
    
    public static string CloneMigrateOverview_StartBackup {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_StartBackup", resourceCulture);
        }
    }
    
    public static string CloneMigrateOverview_Title {
        get {
            return ResourceManager.GetString("CloneMigrateOverview_Title", resourceCulture);
        }
    }
    
    public static string CloneTab_Explanation {
        get {
            return ResourceManager.GetString("CloneTab_Explanation", resourceCulture);
        }
    }
    
    public static string CloneTab_Title {
        get {
            return ResourceManager.GetString("CloneTab_Title", resourceCulture);
        }
    }
    
    public static string CloneWizard_NoFittingTarget_Notice {
        get {
            return ResourceManager.GetString("CloneWizard_NoFittingTarget_Notice", resourceCulture);
        }
    }
}

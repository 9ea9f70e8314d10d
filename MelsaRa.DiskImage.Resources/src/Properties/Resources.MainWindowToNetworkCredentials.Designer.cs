namespace MelsaRa.DiskImage.Resources.Properties {
    using System.Resources;
    
    
    public partial class Resources {
        
        public static string MainWindow_InvalidLicenseNoInternet_Title {
            get {
                return ResourceManager.GetString("MainWindow_InvalidLicenseNoInternet_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_NetworkAuthFailed {
            get {
                return ResourceManager.GetString("MainWindow_NetworkAuthFailed", resourceCulture);
            }
        }
        
        public static string MainWindow_NetworkAuthFailed_Title {
            get {
                return ResourceManager.GetString("MainWindow_NetworkAuthFailed_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_ProfessionalEdition_Uninstall_Error {
            get {
                return ResourceManager.GetString("MainWindow_ProfessionalEdition_Uninstall_Error", resourceCulture);
            }
        }
        
        public static string MainWindow_ProfessionalEdition_Uninstall_Error_Title {
            get {
                return ResourceManager.GetString("MainWindow_ProfessionalEdition_Uninstall_Error_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_RegWizardNeedsNetwork_Text {
            get {
                return ResourceManager.GetString("MainWindow_RegWizardNeedsNetwork_Text", resourceCulture);
            }
        }
        
        public static string MainWindow_RegWizardNeedsNetwork_Title {
            get {
                return ResourceManager.GetString("MainWindow_RegWizardNeedsNetwork_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_StatusBar_BackupsScheduleLastRun_Template {
            get {
                return ResourceManager.GetString("MainWindow_StatusBar_BackupsScheduleLastRun_Template", resourceCulture);
            }
        }
        
        public static string MainWindow_StatusBar_BackupsScheduleNextRun_Hotplug {
            get {
                return ResourceManager.GetString("MainWindow_StatusBar_BackupsScheduleNextRun_Hotplug", resourceCulture);
            }
        }
        
        public static string MainWindow_StatusBar_BackupsScheduleNextRun_None {
            get {
                return ResourceManager.GetString("MainWindow_StatusBar_BackupsScheduleNextRun_None", resourceCulture);
            }
        }
        
        public static string MainWindow_TaskbarItemInfo_Description {
            get {
                return ResourceManager.GetString("MainWindow_TaskbarItemInfo_Description", resourceCulture);
            }
        }
        
        public static string MainWindow_TrialExpiredRecovery_Text {
            get {
                return ResourceManager.GetString("MainWindow_TrialExpiredRecovery_Text", resourceCulture);
            }
        }
        
        public static string MainWindow_TrialExpiredRecovery_Title {
            get {
                return ResourceManager.GetString("MainWindow_TrialExpiredRecovery_Title", resourceCulture);
            }
        }
        
        public static string ManageBackupsControl_Explanation {
            get {
                return ResourceManager.GetString("ManageBackupsControl_Explanation", resourceCulture);
            }
        }
        
        public static string ManageBackupsControl_Title {
            get {
                return ResourceManager.GetString("ManageBackupsControl_Title", resourceCulture);
            }
        }
        
        public static string ManageHistory_Change {
            get {
                return ResourceManager.GetString("ManageHistory_Change", resourceCulture);
            }
        }
        
        public static string ManageHistory_Leaving_Label {
            get {
                return ResourceManager.GetString("ManageHistory_Leaving_Label", resourceCulture);
            }
        }
        
        public static string ManageHistory_Leaving_Many {
            get {
                return ResourceManager.GetString("ManageHistory_Leaving_Many", resourceCulture);
            }
        }
        
        public static string ManageHistory_Leaving_None {
            get {
                return ResourceManager.GetString("ManageHistory_Leaving_None", resourceCulture);
            }
        }
        
        public static string ManageHistory_Leaving_One {
            get {
                return ResourceManager.GetString("ManageHistory_Leaving_One", resourceCulture);
            }
        }
        
        public static string ManageHistory_Row_Label {
            get {
                return ResourceManager.GetString("ManageHistory_Row_Label", resourceCulture);
            }
        }
        
        public static string ManageHistory_Row_Value {
            get {
                return ResourceManager.GetString("ManageHistory_Row_Value", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Action_RestoreDrives {
            get {
                return ResourceManager.GetString("ManageOneBackup_Action_RestoreDrives", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Action_RestoreFiles {
            get {
                return ResourceManager.GetString("ManageOneBackup_Action_RestoreFiles", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Badge_BaseImage {
            get {
                return ResourceManager.GetString("ManageOneBackup_Badge_BaseImage", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Badge_LatestVersion {
            get {
                return ResourceManager.GetString("ManageOneBackup_Badge_LatestVersion", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_ChangePassword {
            get {
                return ResourceManager.GetString("ManageOneBackup_ChangePassword", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_DeleteFiles_FolderMissing_Text {
            get {
                return ResourceManager.GetString("ManageOneBackup_DeleteFiles_FolderMissing_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_DeleteFiles_FolderMissing_Title {
            get {
                return ResourceManager.GetString("ManageOneBackup_DeleteFiles_FolderMissing_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Encryption_PasswordMissing {
            get {
                return ResourceManager.GetString("ManageOneBackup_Encryption_PasswordMissing", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Encryption_PasswordMissing_Tooltip {
            get {
                return ResourceManager.GetString("ManageOneBackup_Encryption_PasswordMissing_Tooltip", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_EnterPassword {
            get {
                return ResourceManager.GetString("ManageOneBackup_EnterPassword", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_EnterPassword_RestoreFormat_Text {
            get {
                return ResourceManager.GetString("ManageOneBackup_EnterPassword_RestoreFormat_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_EnterPassword_Unverified_Text {
            get {
                return ResourceManager.GetString("ManageOneBackup_EnterPassword_Unverified_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Method_Label {
            get {
                return ResourceManager.GetString("ManageOneBackup_Method_Label", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Method_Tooltip {
            get {
                return ResourceManager.GetString("ManageOneBackup_Method_Tooltip", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_NoPlan_Imported {
            get {
                return ResourceManager.GetString("ManageOneBackup_NoPlan_Imported", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_NoPlan_TaskDeleted {
            get {
                return ResourceManager.GetString("ManageOneBackup_NoPlan_TaskDeleted", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Options_Label {
            get {
                return ResourceManager.GetString("ManageOneBackup_Options_Label", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Options_NoCompression {
            get {
                return ResourceManager.GetString("ManageOneBackup_Options_NoCompression", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Options_NotValidated {
            get {
                return ResourceManager.GetString("ManageOneBackup_Options_NotValidated", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Options_Validated {
            get {
                return ResourceManager.GetString("ManageOneBackup_Options_Validated", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_RunHistory_Empty {
            get {
                return ResourceManager.GetString("ManageOneBackup_RunHistory_Empty", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_RunHistory_Title {
            get {
                return ResourceManager.GetString("ManageOneBackup_RunHistory_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_SetPassword {
            get {
                return ResourceManager.GetString("ManageOneBackup_SetPassword", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Source_FullNext {
            get {
                return ResourceManager.GetString("ManageOneBackup_Source_FullNext", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Source_FullNext_Tooltip {
            get {
                return ResourceManager.GetString("ManageOneBackup_Source_FullNext_Tooltip", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Source_Label {
            get {
                return ResourceManager.GetString("ManageOneBackup_Source_Label", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Browse {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Browse", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Checked {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Checked", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Cancel {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Cancel", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Chosen {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Chosen", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Download {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Download", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Downloaded {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Downloaded", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_DownloadFirst {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_DownloadFirst", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Downloading {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Downloading", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Failed {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Failed", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_NoSpace {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_NoSpace", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_Only {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_Only", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_RemoveDownload {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_RemoveDownload", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_CloudCopy_RemoveFailed {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_CloudCopy_RemoveFailed", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_FromSecondCopy_Chosen {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_FromSecondCopy_Chosen", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_FromSecondCopy_Only {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_FromSecondCopy_Only", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Gone_CancelledRun {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Gone_CancelledRun", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Gone_FailedRun {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Gone_FailedRun", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Gone_History {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Gone_History", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Gone_RetentionPolicy {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Gone_RetentionPolicy", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Gone_Unknown {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Gone_Unknown", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Gone_UserRequest {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Gone_UserRequest", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_More {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_More", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_NotChecked {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_NotChecked", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_NotReachable_Title {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_NotReachable_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Offline {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Offline", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_RemoveEntry {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_RemoveEntry", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_RemoveEntry_Error_Text {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_RemoveEntry_Error_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_RemoveEntry_Error_Title {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_RemoveEntry_Error_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_RemoveEntry_Text {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_RemoveEntry_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_RemoveEntry_Title {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_RemoveEntry_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_SecondCopy_OpenFailed {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_SecondCopy_OpenFailed", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_UseOwnFile {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_UseOwnFile", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_UseSecondCopy {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_UseSecondCopy", resourceCulture);
            }
        }
        
        public static string ManageOneBackup_Version_Validate {
            get {
                return ResourceManager.GetString("ManageOneBackup_Version_Validate", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_Backup_Computer {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_Backup_Computer", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_Backup_Drives {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_Backup_Drives", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_Backup_Files {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_Backup_Files", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_CannotOpen_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_CannotOpen_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_CannotOpen_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_CannotOpen_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_Compression {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_Compression", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteBackup_Error_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteBackup_Error_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteBackup_Error_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteBackup_Error_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteBackup_Success_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteBackup_Success_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteBackup_Success_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteBackup_Success_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteDependingBackups_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteDependingBackups_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteDependingBackups_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteDependingBackups_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteExistingBackups_Msg {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteExistingBackups_Msg", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteExistingBackups_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteExistingBackups_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteReport_Error_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteReport_Error_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteReport_Error_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteReport_Error_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteReport_Msg {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteReport_Msg", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteReport_Success_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteReport_Success_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteReport_Success_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteReport_Success_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_DeleteReport_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_DeleteReport_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_Encryption {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_Encryption", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_NoBaseBackup_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_NoBaseBackup_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_NoBaseBackup_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_NoBaseBackup_Title", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_RenameBackupSet {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_RenameBackupSet", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_ViewReport {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_ViewReport", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_WrongPassword_Text {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_WrongPassword_Text", resourceCulture);
            }
        }
        
        public static string ManageOneBackupControl_WrongPassword_Title {
            get {
                return ResourceManager.GetString("ManageOneBackupControl_WrongPassword_Title", resourceCulture);
            }
        }
        
        public static string Menu_Exit {
            get {
                return ResourceManager.GetString("Menu_Exit", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_FileObjects_N_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_FileObjects_N_Template", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_Files_1_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_Files_1_Template", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_Files_N_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_Files_N_Template", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_Folders_1_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_Folders_1_Template", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_Folders_N_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_Folders_N_Template", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_Incremental_Expected_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_Incremental_Expected_Template", resourceCulture);
            }
        }
        
        public static string MinimumSizeRequired_Incremental_Template {
            get {
                return ResourceManager.GetString("MinimumSizeRequired_Incremental_Template", resourceCulture);
            }
        }
        
        public static string ModernView_PartitionMap {
            get {
                return ResourceManager.GetString("ModernView_PartitionMap", resourceCulture);
            }
        }
        
        public static string ModernView_Refresh {
            get {
                return ResourceManager.GetString("ModernView_Refresh", resourceCulture);
            }
        }
        
        public static string ModernView_ShowEmptyAreas {
            get {
                return ResourceManager.GetString("ModernView_ShowEmptyAreas", resourceCulture);
            }
        }
        
        public static string ModernView_ShowSuitableOnly {
            get {
                return ResourceManager.GetString("ModernView_ShowSuitableOnly", resourceCulture);
            }
        }
        
        public static string ModernView_ViewMenu {
            get {
                return ResourceManager.GetString("ModernView_ViewMenu", resourceCulture);
            }
        }
        
        public static string MountImage_Msg_MountedAs {
            get {
                return ResourceManager.GetString("MountImage_Msg_MountedAs", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Explanation {
            get {
                return ResourceManager.GetString("MountImageDialog_Explanation", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_AccessDenied {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_AccessDenied", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_AlreadyMounted {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_AlreadyMounted", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_AlreadyMounted_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_AlreadyMounted_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_Cancelling {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_Cancelling", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_DriveLetterInUse {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_DriveLetterInUse", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_DriverPendingRemoval {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_DriverPendingRemoval", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_EALNotInitialized {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_EALNotInitialized", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_FileBackupNotMountable {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_FileBackupNotMountable", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_FileNotFound {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_FileNotFound", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_FileTypeNotMountable {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_FileTypeNotMountable", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_InvalidFile {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_InvalidFile", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_InvalidFile_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_InvalidFile_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_IOError {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_IOError", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountError {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountError", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountFailureDetails {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountFailureDetails", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingCancelled {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingCancelled", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingCancelled_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingCancelled_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingFailed {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingFailed", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingFailed_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingFailed_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingSucceeded {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingSucceeded", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingSucceeded_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingSucceeded_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_MountingTimeout {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_MountingTimeout", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_NotMountable_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_NotMountable_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_NoVolumeSelected {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_NoVolumeSelected", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_UnknownVolume {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_UnknownVolume", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VirtualDiskMounted {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VirtualDiskMounted", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VirtualDiskOffline {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VirtualDiskOffline", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VolumeBitLockerLocked {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VolumeBitLockerLocked", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VolumeCouldNotBeMounted {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VolumeCouldNotBeMounted", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VolumeMountFailed {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VolumeMountFailed", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VolumeNotAccessible {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VolumeNotAccessible", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Msg_VolumesNotBroughtOnline {
            get {
                return ResourceManager.GetString("MountImageDialog_Msg_VolumesNotBroughtOnline", resourceCulture);
            }
        }
        
        public static string MountImageDialog_Title {
            get {
                return ResourceManager.GetString("MountImageDialog_Title", resourceCulture);
            }
        }
        
        public static string MountImageDialog_VirtualDisk_Explanation {
            get {
                return ResourceManager.GetString("MountImageDialog_VirtualDisk_Explanation", resourceCulture);
            }
        }
        
        public static string MountImageDialog_VirtualDisk_ReadOnly {
            get {
                return ResourceManager.GetString("MountImageDialog_VirtualDisk_ReadOnly", resourceCulture);
            }
        }
        
        public static string Msg_AskToRestartApp {
            get {
                return ResourceManager.GetString("Msg_AskToRestartApp", resourceCulture);
            }
        }
        
        public static string Msg_AskToRestartApp_Title {
            get {
                return ResourceManager.GetString("Msg_AskToRestartApp_Title", resourceCulture);
            }
        }
        
        public static string Nav_AllBackups {
            get {
                return ResourceManager.GetString("Nav_AllBackups", resourceCulture);
            }
        }
        
        public static string Nav_Clone {
            get {
                return ResourceManager.GetString("Nav_Clone", resourceCulture);
            }
        }
        
        public static string Nav_CloneMigrate {
            get {
                return ResourceManager.GetString("Nav_CloneMigrate", resourceCulture);
            }
        }
        
        public static string Nav_DrivesPartitions {
            get {
                return ResourceManager.GetString("Nav_DrivesPartitions", resourceCulture);
            }
        }
        
        public static string Nav_EntirePC {
            get {
                return ResourceManager.GetString("Nav_EntirePC", resourceCulture);
            }
        }
        
        public static string Nav_Files {
            get {
                return ResourceManager.GetString("Nav_Files", resourceCulture);
            }
        }
        
        public static string Nav_FullSystemRestore {
            get {
                return ResourceManager.GetString("Nav_FullSystemRestore", resourceCulture);
            }
        }
        
        public static string Nav_Operation {
            get {
                return ResourceManager.GetString("Nav_Operation", resourceCulture);
            }
        }
        
        public static string Nav_Recovery {
            get {
                return ResourceManager.GetString("Nav_Recovery", resourceCulture);
            }
        }
        
        public static string Nav_Start {
            get {
                return ResourceManager.GetString("Nav_Start", resourceCulture);
            }
        }
        
        public static string Nav_Utilities {
            get {
                return ResourceManager.GetString("Nav_Utilities", resourceCulture);
            }
        }
        
        public static string NetworkCredentialsDialog_DomainHint {
            get {
                return ResourceManager.GetString("NetworkCredentialsDialog_DomainHint", resourceCulture);
            }
        }
    }
}

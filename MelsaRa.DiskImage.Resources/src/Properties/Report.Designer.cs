namespace MelsaRa.DiskImage.Resources.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Usage", "CA1801:ReviewUnusedParameters")]
    public class Report {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Report() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.DiskImage.Resources.Properties.Report", typeof(Report).Assembly);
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
        
        public static string Clipboard_Notice {
            get {
                return ResourceManager.GetString("Clipboard_Notice", resourceCulture);
            }
        }
        
        public static string Colon {
            get {
                return ResourceManager.GetString("Colon", resourceCulture);
            }
        }
        
        public static string Error_DataInImageChanged {
            get {
                return ResourceManager.GetString("Error_DataInImageChanged", resourceCulture);
            }
        }
        
        public static string Error_DataProtectionChanged {
            get {
                return ResourceManager.GetString("Error_DataProtectionChanged", resourceCulture);
            }
        }
        
        public static string Error_ImagePartMissing {
            get {
                return ResourceManager.GetString("Error_ImagePartMissing", resourceCulture);
            }
        }
        
        public static string Error_ImagePartUnreadable {
            get {
                return ResourceManager.GetString("Error_ImagePartUnreadable", resourceCulture);
            }
        }
        
        public static string Error_SnapshotCacheOverflow {
            get {
                return ResourceManager.GetString("Error_SnapshotCacheOverflow", resourceCulture);
            }
        }
        
        public static string Error_TargetVolumeSizeBelowMinimum {
            get {
                return ResourceManager.GetString("Error_TargetVolumeSizeBelowMinimum", resourceCulture);
            }
        }
        
        public static string Error_TargetVolumeSizeHandlerMissing {
            get {
                return ResourceManager.GetString("Error_TargetVolumeSizeHandlerMissing", resourceCulture);
            }
        }
        
        public static string Error_TargetVolumeSizeParametersInvalid {
            get {
                return ResourceManager.GetString("Error_TargetVolumeSizeParametersInvalid", resourceCulture);
            }
        }
        
        public static string Error_UnreadableSourceDevice {
            get {
                return ResourceManager.GetString("Error_UnreadableSourceDevice", resourceCulture);
            }
        }
        
        public static string FullBackupReason_BaseMissesSources {
            get {
                return ResourceManager.GetString("FullBackupReason_BaseMissesSources", resourceCulture);
            }
        }
        
        public static string FullBackupReason_BaseNotMatchingThisComputer {
            get {
                return ResourceManager.GetString("FullBackupReason_BaseNotMatchingThisComputer", resourceCulture);
            }
        }
        
        public static string FullBackupReason_ChainLimitReached {
            get {
                return ResourceManager.GetString("FullBackupReason_ChainLimitReached", resourceCulture);
            }
        }
        
        public static string FullBackupReason_DestinationUnreachable {
            get {
                return ResourceManager.GetString("FullBackupReason_DestinationUnreachable", resourceCulture);
            }
        }
        
        public static string FullBackupReason_EarlierVersionsUnreadable {
            get {
                return ResourceManager.GetString("FullBackupReason_EarlierVersionsUnreadable", resourceCulture);
            }
        }
        
        public static string FullBackupReason_ForcedByUser {
            get {
                return ResourceManager.GetString("FullBackupReason_ForcedByUser", resourceCulture);
            }
        }
        
        public static string FullBackupReason_NewMonth {
            get {
                return ResourceManager.GetString("FullBackupReason_NewMonth", resourceCulture);
            }
        }
        
        public static string FullBackupReason_NewWeek {
            get {
                return ResourceManager.GetString("FullBackupReason_NewWeek", resourceCulture);
            }
        }
        
        public static string FullBackupReason_NoEarlierVersion {
            get {
                return ResourceManager.GetString("FullBackupReason_NoEarlierVersion", resourceCulture);
            }
        }
        
        public static string FullBackupReason_NoFullBackupFound {
            get {
                return ResourceManager.GetString("FullBackupReason_NoFullBackupFound", resourceCulture);
            }
        }
        
        public static string FullBackupReason_SourcesChanged {
            get {
                return ResourceManager.GetString("FullBackupReason_SourcesChanged", resourceCulture);
            }
        }
        
        public static string FullBackupReason_VirtualDisk {
            get {
                return ResourceManager.GetString("FullBackupReason_VirtualDisk", resourceCulture);
            }
        }
        
        public static string Info_DestinationDiskLeftOut {
            get {
                return ResourceManager.GetString("Info_DestinationDiskLeftOut", resourceCulture);
            }
        }
        
        public static string Info_ImagePartLocated {
            get {
                return ResourceManager.GetString("Info_ImagePartLocated", resourceCulture);
            }
        }
        
        public static string Info_OverwriteTargetData {
            get {
                return ResourceManager.GetString("Info_OverwriteTargetData", resourceCulture);
            }
        }
        
        public static string Info_TargetDiskContainsPartitions {
            get {
                return ResourceManager.GetString("Info_TargetDiskContainsPartitions", resourceCulture);
            }
        }
        
        public static string InitiationSource_HotplugEvent {
            get {
                return ResourceManager.GetString("InitiationSource_HotplugEvent", resourceCulture);
            }
        }
        
        public static string InitiationSource_Manual {
            get {
                return ResourceManager.GetString("InitiationSource_Manual", resourceCulture);
            }
        }
        
        public static string InitiationSource_ScheduledTask {
            get {
                return ResourceManager.GetString("InitiationSource_ScheduledTask", resourceCulture);
            }
        }
        
        public static string Phase_Backup {
            get {
                return ResourceManager.GetString("Phase_Backup", resourceCulture);
            }
        }
        
        public static string Phase_BackupCurrentFile {
            get {
                return ResourceManager.GetString("Phase_BackupCurrentFile", resourceCulture);
            }
        }
        
        public static string Phase_BackupValidation {
            get {
                return ResourceManager.GetString("Phase_BackupValidation", resourceCulture);
            }
        }
        
        public static string Phase_Cancelled {
            get {
                return ResourceManager.GetString("Phase_Cancelled", resourceCulture);
            }
        }
        
        public static string Phase_Clone {
            get {
                return ResourceManager.GetString("Phase_Clone", resourceCulture);
            }
        }
        
        public static string Phase_CloneProcessUsedSectors {
            get {
                return ResourceManager.GetString("Phase_CloneProcessUsedSectors", resourceCulture);
            }
        }
        
        public static string Phase_CopyToSecondDestination {
            get {
                return ResourceManager.GetString("Phase_CopyToSecondDestination", resourceCulture);
            }
        }
        
        public static string Phase_CreateBackup {
            get {
                return ResourceManager.GetString("Phase_CreateBackup", resourceCulture);
            }
        }
        
        public static string Phase_DeleteBackup {
            get {
                return ResourceManager.GetString("Phase_DeleteBackup", resourceCulture);
            }
        }
        
        public static string Phase_EndGlobalProcessing {
            get {
                return ResourceManager.GetString("Phase_EndGlobalProcessing", resourceCulture);
            }
        }
        
        public static string Phase_FileBackup {
            get {
                return ResourceManager.GetString("Phase_FileBackup", resourceCulture);
            }
        }
        
        public static string Phase_FileRestore {
            get {
                return ResourceManager.GetString("Phase_FileRestore", resourceCulture);
            }
        }
        
        public static string Phase_Finished {
            get {
                return ResourceManager.GetString("Phase_Finished", resourceCulture);
            }
        }
        
        public static string Phase_FinishedWithErrors {
            get {
                return ResourceManager.GetString("Phase_FinishedWithErrors", resourceCulture);
            }
        }
        
        public static string Phase_ImageBackup {
            get {
                return ResourceManager.GetString("Phase_ImageBackup", resourceCulture);
            }
        }
        
        public static string Phase_ImageRestore {
            get {
                return ResourceManager.GetString("Phase_ImageRestore", resourceCulture);
            }
        }
        
        public static string Phase_ImageValidation {
            get {
                return ResourceManager.GetString("Phase_ImageValidation", resourceCulture);
            }
        }
        
        public static string Phase_InitializeBackupFile {
            get {
                return ResourceManager.GetString("Phase_InitializeBackupFile", resourceCulture);
            }
        }
        
        public static string Phase_InitializeFloppyDisks {
            get {
                return ResourceManager.GetString("Phase_InitializeFloppyDisks", resourceCulture);
            }
        }
        
        public static string Phase_InitializeOpticalDisks {
            get {
                return ResourceManager.GetString("Phase_InitializeOpticalDisks", resourceCulture);
            }
        }
        
        public static string Phase_InitializeStorageDisks {
            get {
                return ResourceManager.GetString("Phase_InitializeStorageDisks", resourceCulture);
            }
        }
        
        public static string Phase_InitializeStorageVolumes {
            get {
                return ResourceManager.GetString("Phase_InitializeStorageVolumes", resourceCulture);
            }
        }
        
        public static string Phase_Initializing {
            get {
                return ResourceManager.GetString("Phase_Initializing", resourceCulture);
            }
        }
        
        public static string Phase_ProcessForensicSectors {
            get {
                return ResourceManager.GetString("Phase_ProcessForensicSectors", resourceCulture);
            }
        }
        
        public static string Phase_ProcessImageRestore {
            get {
                return ResourceManager.GetString("Phase_ProcessImageRestore", resourceCulture);
            }
        }
        
        public static string Phase_ProcessUsedSectors {
            get {
                return ResourceManager.GetString("Phase_ProcessUsedSectors", resourceCulture);
            }
        }
        
        public static string Phase_ProcessValidatePartitionSectors {
            get {
                return ResourceManager.GetString("Phase_ProcessValidatePartitionSectors", resourceCulture);
            }
        }
        
        public static string Phase_ProcessValidateSystemSectors {
            get {
                return ResourceManager.GetString("Phase_ProcessValidateSystemSectors", resourceCulture);
            }
        }
        
        public static string Phase_ReadDataFromBackup {
            get {
                return ResourceManager.GetString("Phase_ReadDataFromBackup", resourceCulture);
            }
        }
        
        public static string Phase_ReadingBackupFile {
            get {
                return ResourceManager.GetString("Phase_ReadingBackupFile", resourceCulture);
            }
        }
        
        public static string Phase_ReadSectors {
            get {
                return ResourceManager.GetString("Phase_ReadSectors", resourceCulture);
            }
        }
        
        public static string Phase_Restore {
            get {
                return ResourceManager.GetString("Phase_Restore", resourceCulture);
            }
        }
        
        public static string Phase_RestoreCurrentFile {
            get {
                return ResourceManager.GetString("Phase_RestoreCurrentFile", resourceCulture);
            }
        }
        
        public static string Phase_ScanForExcludedFilesAndFolders {
            get {
                return ResourceManager.GetString("Phase_ScanForExcludedFilesAndFolders", resourceCulture);
            }
        }
        
        public static string Phase_ScanForFileRecordEntries {
            get {
                return ResourceManager.GetString("Phase_ScanForFileRecordEntries", resourceCulture);
            }
        }
        
        public static string Phase_ScanForNamedFilesAndFolders {
            get {
                return ResourceManager.GetString("Phase_ScanForNamedFilesAndFolders", resourceCulture);
            }
        }
        
        public static string Phase_Start {
            get {
                return ResourceManager.GetString("Phase_Start", resourceCulture);
            }
        }
        
        public static string Phase_StartGlobalProcessing {
            get {
                return ResourceManager.GetString("Phase_StartGlobalProcessing", resourceCulture);
            }
        }
        
        public static string Phase_StartImageRestore {
            get {
                return ResourceManager.GetString("Phase_StartImageRestore", resourceCulture);
            }
        }
        
        public static string Phase_ValidateBackupFile {
            get {
                return ResourceManager.GetString("Phase_ValidateBackupFile", resourceCulture);
            }
        }
        
        public static string Phase_ValidateImagefile {
            get {
                return ResourceManager.GetString("Phase_ValidateImagefile", resourceCulture);
            }
        }
        
        public static string Report_AverageWriteSpeed {
            get {
                return ResourceManager.GetString("Report_AverageWriteSpeed", resourceCulture);
            }
        }
        
        public static string Report_BaseFilename {
            get {
                return ResourceManager.GetString("Report_BaseFilename", resourceCulture);
            }
        }
        
        public static string Report_CurrentDrive {
            get {
                return ResourceManager.GetString("Report_CurrentDrive", resourceCulture);
            }
        }
        
        public static string Report_CurrentFile_Progress {
            get {
                return ResourceManager.GetString("Report_CurrentFile_Progress", resourceCulture);
            }
        }
        
        public static string Report_CurrentFile_WithBytes {
            get {
                return ResourceManager.GetString("Report_CurrentFile_WithBytes", resourceCulture);
            }
        }
        
        public static string Report_ExcludedElements {
            get {
                return ResourceManager.GetString("Report_ExcludedElements", resourceCulture);
            }
        }
        
        public static string Report_FullBackupReason {
            get {
                return ResourceManager.GetString("Report_FullBackupReason", resourceCulture);
            }
        }
        
        public static string Report_Heading_Log {
            get {
                return ResourceManager.GetString("Report_Heading_Log", resourceCulture);
            }
        }
        
        public static string Report_Heading_Summary {
            get {
                return ResourceManager.GetString("Report_Heading_Summary", resourceCulture);
            }
        }
        
        public static string Report_InitiationSource {
            get {
                return ResourceManager.GetString("Report_InitiationSource", resourceCulture);
            }
        }
        
        public static string Report_Progress {
            get {
                return ResourceManager.GetString("Report_Progress", resourceCulture);
            }
        }
        
        public static string Report_ProgressBytesOnly {
            get {
                return ResourceManager.GetString("Report_ProgressBytesOnly", resourceCulture);
            }
        }
        
        public static string Report_ProgressWithBytes {
            get {
                return ResourceManager.GetString("Report_ProgressWithBytes", resourceCulture);
            }
        }
        
        public static string Report_Result {
            get {
                return ResourceManager.GetString("Report_Result", resourceCulture);
            }
        }
        
        public static string Report_RetentionPolicy {
            get {
                return ResourceManager.GetString("Report_RetentionPolicy", resourceCulture);
            }
        }
        
        public static string Report_SecondCopy_Cancelled {
            get {
                return ResourceManager.GetString("Report_SecondCopy_Cancelled", resourceCulture);
            }
        }
        
        public static string Report_SecondCopy_Copied {
            get {
                return ResourceManager.GetString("Report_SecondCopy_Copied", resourceCulture);
            }
        }
        
        public static string Report_SecondCopy_Failed {
            get {
                return ResourceManager.GetString("Report_SecondCopy_Failed", resourceCulture);
            }
        }
        
        public static string Report_SecondCopy_Uploading {
            get {
                return ResourceManager.GetString("Report_SecondCopy_Uploading", resourceCulture);
            }
        }
        
        public static string Report_TargetPath {
            get {
                return ResourceManager.GetString("Report_TargetPath", resourceCulture);
            }
        }
        
        public static string ReportType_Error {
            get {
                return ResourceManager.GetString("ReportType_Error", resourceCulture);
            }
        }
        
        public static string ReportType_Info {
            get {
                return ResourceManager.GetString("ReportType_Info", resourceCulture);
            }
        }
        
        public static string ReportType_Warning {
            get {
                return ResourceManager.GetString("ReportType_Warning", resourceCulture);
            }
        }
        
        public static string Warning_DataInImageChangedContinued {
            get {
                return ResourceManager.GetString("Warning_DataInImageChangedContinued", resourceCulture);
            }
        }
        
        public static string Warning_DataProtectionChangedContinued {
            get {
                return ResourceManager.GetString("Warning_DataProtectionChangedContinued", resourceCulture);
            }
        }
        
        public static string Warning_ImagePartUnreadableIgnored {
            get {
                return ResourceManager.GetString("Warning_ImagePartUnreadableIgnored", resourceCulture);
            }
        }
        
        public static string Warning_IncrementalFailedCreatingFull {
            get {
                return ResourceManager.GetString("Warning_IncrementalFailedCreatingFull", resourceCulture);
            }
        }
        
        public static string Warning_SnapshotCacheOverflowContinued {
            get {
                return ResourceManager.GetString("Warning_SnapshotCacheOverflowContinued", resourceCulture);
            }
        }
        
        public static string Warning_SourcesSkipped {
            get {
                return ResourceManager.GetString("Warning_SourcesSkipped", resourceCulture);
            }
        }
        
        public static string Warning_TargetDeviceFullContinued {
            get {
                return ResourceManager.GetString("Warning_TargetDeviceFullContinued", resourceCulture);
            }
        }
        
        public static string Warning_TargetFreeSpaceUnknown {
            get {
                return ResourceManager.GetString("Warning_TargetFreeSpaceUnknown", resourceCulture);
            }
        }
        
        public static string Warning_UnreadableSourceDeviceSkipped {
            get {
                return ResourceManager.GetString("Warning_UnreadableSourceDeviceSkipped", resourceCulture);
            }
        }
    }
}

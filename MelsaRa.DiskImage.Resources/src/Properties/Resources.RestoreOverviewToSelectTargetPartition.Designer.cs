namespace MelsaRa.DiskImage.Resources.Properties {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde automatisch von der StronglyTypedResourceBuilder-Klasse
    // generiert (über ein Tool wie ResGen oder Visual Studio).
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen dann ResGen
    // mit der /str-Option erneut aus, oder erstellen Sie Ihr VS-Projekt neu.
    public partial class Resources {

        /// <summary>
        /// Each property reads its text anew on every access, so a change of culture between two
        /// reads gives two different texts. Callers that cache the result keep the old language.
        /// </summary>
        public static string RestoreOverview_Source_Latest {
            get {
                // The key must match the resource name exactly, including case, because
                // ResourceManager lookups are case-sensitive by default. If a property is renamed
                // without renaming the resource, or the other way round, GetString returns null
                // rather than failing at build time.
                return ResourceManager.GetString("RestoreOverview_Source_Latest", resourceCulture);
            }
        }

        public static string RestoreOverview_Source_On {
            get {
                return ResourceManager.GetString("RestoreOverview_Source_On", resourceCulture);
            }
        }

        public static string RestoreOverview_Source_Range {
            get {
                return ResourceManager.GetString("RestoreOverview_Source_Range", resourceCulture);
            }
        }

        public static string RestoreOverview_Source_Unavailable {
            get {
                return ResourceManager.GetString("RestoreOverview_Source_Unavailable", resourceCulture);
            }
        }

        public static string RestoreOverview_Sources_Title {
            get {
                return ResourceManager.GetString("RestoreOverview_Sources_Title", resourceCulture);
            }
        }

        public static string RestoreOverview_Summary_GoBackTo {
            get {
                return ResourceManager.GetString("RestoreOverview_Summary_GoBackTo", resourceCulture);
            }
        }

        public static string RestoreOverview_Summary_History {
            get {
                return ResourceManager.GetString("RestoreOverview_Summary_History", resourceCulture);
            }
        }

        public static string RestoreOverview_Summary_History_Short {
            get {
                return ResourceManager.GetString("RestoreOverview_Summary_History_Short", resourceCulture);
            }
        }

        public static string RestoreOverview_Summary_Newest {
            get {
                return ResourceManager.GetString("RestoreOverview_Summary_Newest", resourceCulture);
            }
        }

        public static string RestoreOverview_Utilities_Title {
            get {
                return ResourceManager.GetString("RestoreOverview_Utilities_Title", resourceCulture);
            }
        }

        public static string RestoreTabControl_Explanation {
            get {
                return ResourceManager.GetString("RestoreTabControl_Explanation", resourceCulture);
            }
        }

        public static string RestoreTabControl_Title {
            get {
                return ResourceManager.GetString("RestoreTabControl_Title", resourceCulture);
            }
        }

        public static string RestoreTarget_Blocked_NeedsRecovery {
            get {
                return ResourceManager.GetString("RestoreTarget_Blocked_NeedsRecovery", resourceCulture);
            }
        }

        public static string RestoreTarget_Blocked_RestartToRestore {
            get {
                return ResourceManager.GetString("RestoreTarget_Blocked_RestartToRestore", resourceCulture);
            }
        }

        public static string RestoreToDisk_IdentifierCollision_Msg {
            get {
                return ResourceManager.GetString("RestoreToDisk_IdentifierCollision_Msg", resourceCulture);
            }
        }

        public static string RestoreToDisk_RegenerateDiskId_Label {
            get {
                return ResourceManager.GetString("RestoreToDisk_RegenerateDiskId_Label", resourceCulture);
            }
        }

        public static string RestoreToDisk_RegenerateDiskId_Tooltip {
            get {
                return ResourceManager.GetString("RestoreToDisk_RegenerateDiskId_Tooltip", resourceCulture);
            }
        }

        public static string RestoreUtilities_Explanation {
            get {
                return ResourceManager.GetString("RestoreUtilities_Explanation", resourceCulture);
            }
        }

        public static string RestoreWizard_PartialRestore_Msg {
            get {
                return ResourceManager.GetString("RestoreWizard_PartialRestore_Msg", resourceCulture);
            }
        }

        public static string RestoreWizard_PartialRestore_Title {
            get {
                return ResourceManager.GetString("RestoreWizard_PartialRestore_Title", resourceCulture);
            }
        }

        public static string RestoreWizard_VirtualDiskWholeDiskOnly_Title {
            get {
                return ResourceManager.GetString("RestoreWizard_VirtualDiskWholeDiskOnly_Title", resourceCulture);
            }
        }

        public static string RunningPlan_Blocked_Message {
            get {
                return ResourceManager.GetString("RunningPlan_Blocked_Message", resourceCulture);
            }
        }

        public static string RunningPlan_Locked_Tooltip {
            get {
                return ResourceManager.GetString("RunningPlan_Locked_Tooltip", resourceCulture);
            }
        }

        public static string RunningPlan_Notice_ShowProgress {
            get {
                return ResourceManager.GetString("RunningPlan_Notice_ShowProgress", resourceCulture);
            }
        }

        public static string RunningPlan_Notice_Title {
            get {
                return ResourceManager.GetString("RunningPlan_Notice_Title", resourceCulture);
            }
        }

        /// <summary>
        /// The error and success texts for saving a report come as title and text pairs. Both
        /// members of a pair should be read under the same culture so that one dialog does not mix
        /// two languages.
        /// </summary>
        public static string SaveReportAs_Error_Text {
            get {
                return ResourceManager.GetString("SaveReportAs_Error_Text", resourceCulture);
            }
        }

        public static string SaveReportAs_Error_Title {
            get {
                return ResourceManager.GetString("SaveReportAs_Error_Title", resourceCulture);
            }
        }

        /// <summary>
        /// If this text is assigned to a file dialog's Filter, it must consist of
        /// "description|pattern" pairs joined by '|'. An odd number of segments makes the dialog
        /// throw ArgumentException, so translations must keep every '|' in place.
        /// </summary>
        public static string SaveReportAs_Filter {
            get {
                return ResourceManager.GetString("SaveReportAs_Filter", resourceCulture);
            }
        }

        public static string SaveReportAs_Success_Text {
            get {
                return ResourceManager.GetString("SaveReportAs_Success_Text", resourceCulture);
            }
        }

        public static string SaveReportAs_Success_Title {
            get {
                return ResourceManager.GetString("SaveReportAs_Success_Title", resourceCulture);
            }
        }

        public static string SaveReportAs_Title {
            get {
                return ResourceManager.GetString("SaveReportAs_Title", resourceCulture);
            }
        }

        /// <summary>
        /// As a suffix, this text is appended to another text, so any leading space or separator it
        /// needs has to be part of the translated value itself.
        /// </summary>
        public static string Schedule_PausedSuffix {
            get {
                return ResourceManager.GetString("Schedule_PausedSuffix", resourceCulture);
            }
        }

        public static string SecondCopy_ChangeDestination {
            get {
                return ResourceManager.GetString("SecondCopy_ChangeDestination", resourceCulture);
            }
        }

        public static string SecondCopy_ChangeFolder {
            get {
                return ResourceManager.GetString("SecondCopy_ChangeFolder", resourceCulture);
            }
        }

        public static string SecondCopy_Cloud_Invalid_Text {
            get {
                return ResourceManager.GetString("SecondCopy_Cloud_Invalid_Text", resourceCulture);
            }
        }

        public static string SecondCopy_Cloud_Invalid_Title {
            get {
                return ResourceManager.GetString("SecondCopy_Cloud_Invalid_Title", resourceCulture);
            }
        }

        /// <summary>
        /// This text and the one below it are separate notes for a cloud target. Keeping them as
        /// separate keys lets either be shown alone.
        /// </summary>
        public static string SecondCopy_Cloud_PlainHttp {
            get {
                return ResourceManager.GetString("SecondCopy_Cloud_PlainHttp", resourceCulture);
            }
        }

        public static string SecondCopy_Cloud_Unencrypted {
            get {
                return ResourceManager.GetString("SecondCopy_Cloud_Unencrypted", resourceCulture);
            }
        }

        public static string SecondCopy_CloudConnectionTestNote {
            get {
                return ResourceManager.GetString("SecondCopy_CloudConnectionTestNote", resourceCulture);
            }
        }

        public static string SecondCopy_CloudValue {
            get {
                return ResourceManager.GetString("SecondCopy_CloudValue", resourceCulture);
            }
        }

        public static string SecondCopy_EditConnection {
            get {
                return ResourceManager.GetString("SecondCopy_EditConnection", resourceCulture);
            }
        }

        public static string SecondCopy_Explanation {
            get {
                return ResourceManager.GetString("SecondCopy_Explanation", resourceCulture);
            }
        }

        public static string SecondCopy_MirrorNote {
            get {
                return ResourceManager.GetString("SecondCopy_MirrorNote", resourceCulture);
            }
        }

        public static string SecondCopy_RetryFailed {
            get {
                return ResourceManager.GetString("SecondCopy_RetryFailed", resourceCulture);
            }
        }

        public static string SecondCopy_SameAsTarget_Text {
            get {
                return ResourceManager.GetString("SecondCopy_SameAsTarget_Text", resourceCulture);
            }
        }

        public static string SecondCopy_SameAsTarget_Title {
            get {
                return ResourceManager.GetString("SecondCopy_SameAsTarget_Title", resourceCulture);
            }
        }

        public static string SecondCopy_SameDisk_Warning {
            get {
                return ResourceManager.GetString("SecondCopy_SameDisk_Warning", resourceCulture);
            }
        }

        public static string SecondCopy_Switch_Title {
            get {
                return ResourceManager.GetString("SecondCopy_Switch_Title", resourceCulture);
            }
        }

        public static string SecondCopy_Unavailable_NoCloud {
            get {
                return ResourceManager.GetString("SecondCopy_Unavailable_NoCloud", resourceCulture);
            }
        }

        public static string SecondCopy_Unavailable_NoService {
            get {
                return ResourceManager.GetString("SecondCopy_Unavailable_NoService", resourceCulture);
            }
        }

        /// <summary>
        /// The upload texts form a set: nearly finished, hours, minutes, percent only, and full
        /// progress. Translations of the set should stay consistent, because the texts can replace
        /// one another in the same place as the upload advances.
        /// </summary>
        public static string SecondCopy_Upload_AlmostDone {
            get {
                return ResourceManager.GetString("SecondCopy_Upload_AlmostDone", resourceCulture);
            }
        }

        /// <summary>
        /// If this text holds composite format placeholders such as {0}, every translation must
        /// keep the same indices. A missing index still formats, but an index beyond the supplied
        /// arguments makes string.Format throw FormatException.
        /// </summary>
        public static string SecondCopy_Upload_Hours {
            get {
                return ResourceManager.GetString("SecondCopy_Upload_Hours", resourceCulture);
            }
        }

        public static string SecondCopy_Upload_Minutes {
            get {
                return ResourceManager.GetString("SecondCopy_Upload_Minutes", resourceCulture);
            }
        }

        public static string SecondCopy_Upload_PercentOnly {
            get {
                return ResourceManager.GetString("SecondCopy_Upload_PercentOnly", resourceCulture);
            }
        }

        /// <summary>
        /// The same placeholder rule applies here. The numbers that fill the text are supplied by
        /// the caller, so translations must not add indices that the caller does not pass.
        /// </summary>
        public static string SecondCopy_Upload_Progress {
            get {
                return ResourceManager.GetString("SecondCopy_Upload_Progress", resourceCulture);
            }
        }

        public static string SecondCopy_Verify {
            get {
                return ResourceManager.GetString("SecondCopy_Verify", resourceCulture);
            }
        }

        public static string SelectDrivesForCloningControl_Explanation {
            get {
                return ResourceManager.GetString("SelectDrivesForCloningControl_Explanation", resourceCulture);
            }
        }

        public static string SelectDrivesForCloningControl_Title {
            get {
                return ResourceManager.GetString("SelectDrivesForCloningControl_Title", resourceCulture);
            }
        }

        public static string SelectDrivesForImagingControl_Explanation {
            get {
                return ResourceManager.GetString("SelectDrivesForImagingControl_Explanation", resourceCulture);
            }
        }

        public static string SelectDrivesForImagingControl_Title {
            get {
                return ResourceManager.GetString("SelectDrivesForImagingControl_Title", resourceCulture);
            }
        }

        public static string SelectFilesControl_Source_GeneralHeader {
            get {
                return ResourceManager.GetString("SelectFilesControl_Source_GeneralHeader", resourceCulture);
            }
        }

        public static string SelectFilesForBackupControl_Explanation {
            get {
                return ResourceManager.GetString("SelectFilesForBackupControl_Explanation", resourceCulture);
            }
        }

        public static string SelectFilesForBackupControl_Title {
            get {
                return ResourceManager.GetString("SelectFilesForBackupControl_Title", resourceCulture);
            }
        }

        public static string SelectFilesToRestoreFromBackupControl_Explanation {
            get {
                return ResourceManager.GetString("SelectFilesToRestoreFromBackupControl_Explanation", resourceCulture);
            }
        }

        public static string SelectFilesToRestoreFromBackupControl_Title {
            get {
                return ResourceManager.GetString("SelectFilesToRestoreFromBackupControl_Title", resourceCulture);
            }
        }

        public static string SelectImagesToTargets_SystemBlocked_Text {
            get {
                return ResourceManager.GetString("SelectImagesToTargets_SystemBlocked_Text", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_AtLeastOneSourceHasNoFittingTarget_Msg {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_AtLeastOneSourceHasNoFittingTarget_Msg", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_AtLeastOneSourceHasNoFittingTarget_Title {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_AtLeastOneSourceHasNoFittingTarget_Title", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_Explanation {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_Explanation", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_NoVolumesInBackup_Msg {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_NoVolumesInBackup_Msg", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_NoVolumesInBackup_Title {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_NoVolumesInBackup_Title", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_SystemVolumes_Explanation {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_SystemVolumes_Explanation", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_Title {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_Title", resourceCulture);
            }
        }

        public static string SelectImagesToTargetsControl_VirtualDiskAttached_Msg {
            get {
                return ResourceManager.GetString("SelectImagesToTargetsControl_VirtualDiskAttached_Msg", resourceCulture);
            }
        }

        /// <summary>
        /// The SelectionSummary texts cover every combination of none, one or several drives with
        /// none, one or several partitions. A new combination needs its own key in every culture,
        /// not a variation built inside one text.
        /// </summary>
        public static string SelectionSummary_HiddenPartitionsIncluded {
            get {
                return ResourceManager.GetString("SelectionSummary_HiddenPartitionsIncluded", resourceCulture);
            }
        }

        public static string SelectionSummary_MultipleDrivesMultiplePartitionsSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_MultipleDrivesMultiplePartitionsSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_MultipleDrivesOnePartitionSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_MultipleDrivesOnePartitionSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_MultipleDrivesSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_MultipleDrivesSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_MultiplePartitionsSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_MultiplePartitionsSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_NoSelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_NoSelectionHelperText", resourceCulture);
            }
        }

        public static string SelectionSummary_NoSelectionSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_NoSelectionSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_OneDriveMultiplePartitionsSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_OneDriveMultiplePartitionsSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_OneDriveOnePartitionSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_OneDriveOnePartitionSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_OneDriveSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_OneDriveSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_OnePartitionSelectedSummary {
            get {
                return ResourceManager.GetString("SelectionSummary_OnePartitionSelectedSummary", resourceCulture);
            }
        }

        public static string SelectionSummary_SelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_SelectionHelperText", resourceCulture);
            }
        }

        /// <summary>
        /// The source texts for cloning mirror the restore and target families key for key. Adding
        /// a case to one family without adding it to the others leaves the missing culture lookups
        /// returning null.
        /// </summary>
        public static string SelectionSummary_Source_Clone_MultipleDrives {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_MultipleDrives", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_MultipleDrivesMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_MultipleDrivesMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_MultipleDrivesOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_MultipleDrivesOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_MultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_MultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_NoSelection {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_NoSelection", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_NoSelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_NoSelectionHelperText", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_OneDrive {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_OneDrive", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_OneDriveMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_OneDriveMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_OneDriveOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_OneDriveOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_OnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_OnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Clone_SelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Clone_SelectionHelperText", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_MultipleDrives {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_MultipleDrives", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_MultipleDrivesMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_MultipleDrivesMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_MultipleDrivesOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_MultipleDrivesOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_MultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_MultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_NoSelection {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_NoSelection", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_NoSelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_NoSelectionHelperText", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_OneDrive {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_OneDrive", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_OneDriveMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_OneDriveMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_OneDriveOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_OneDriveOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_OnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_OnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Source_Restore_SelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Source_Restore_SelectionHelperText", resourceCulture);
            }
        }

        /// <summary>
        /// The clone target family has no NoSelectionHelperText of its own. The shared
        /// SelectionSummary_Target_NoSelectionHelperText below serves both the clone and the
        /// restore targets.
        /// </summary>
        public static string SelectionSummary_Target_Clone_MultipleDrives {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_MultipleDrives", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_MultipleDrivesMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_MultipleDrivesMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_MultipleDrivesOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_MultipleDrivesOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_MultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_MultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_NoSelection {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_NoSelection", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_OneDrive {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_OneDrive", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_OneDriveMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_OneDriveMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_OneDriveOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_OneDriveOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_OnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_OnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Clone_SelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Clone_SelectionHelperText", resourceCulture);
            }
        }

        /// <summary>
        /// This single helper text is shared by clone and restore targets. Wording it for only one
        /// of the two operations would mislead on the other.
        /// </summary>
        public static string SelectionSummary_Target_NoSelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_NoSelectionHelperText", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_MultipleDrives {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_MultipleDrives", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_MultipleDrivesMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_MultipleDrivesMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_MultipleDrivesOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_MultipleDrivesOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_MultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_MultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_NoSelection {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_NoSelection", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_OneDrive {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_OneDrive", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_OneDriveMultiplePartitions {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_OneDriveMultiplePartitions", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_OneDriveOnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_OneDriveOnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_OnePartition {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_OnePartition", resourceCulture);
            }
        }

        public static string SelectionSummary_Target_Restore_SelectionHelperText {
            get {
                return ResourceManager.GetString("SelectionSummary_Target_Restore_SelectionHelperText", resourceCulture);
            }
        }

        public static string SelectRestoreFolderControl_MinimumSizeRequired {
            get {
                return ResourceManager.GetString("SelectRestoreFolderControl_MinimumSizeRequired", resourceCulture);
            }
        }

        public static string SelectRestoreFolderControl_TargetFolder {
            get {
                return ResourceManager.GetString("SelectRestoreFolderControl_TargetFolder", resourceCulture);
            }
        }

        public static string SelectSourceTargetControl_NotAssigned {
            get {
                return ResourceManager.GetString("SelectSourceTargetControl_NotAssigned", resourceCulture);
            }
        }

        /// <summary>
        /// This text and its _Extension companion are presumably joined into one filter entry.
        /// Translate the description, but keep the extension pattern usable as a wildcard.
        /// </summary>
        public static string SelectTargetFolder_SaveFileDialog_AllFiles_Filter {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_AllFiles_Filter", resourceCulture);
            }
        }

        /// <summary>
        /// If used as the pattern part of a file dialog filter, this value must not contain '|', or
        /// it would split the filter into an extra segment.
        /// </summary>
        public static string SelectTargetFolder_SaveFileDialog_AllFiles_Filter_Extension {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_AllFiles_Filter_Extension", resourceCulture);
            }
        }

        /// <summary>
        /// The filter texts below follow the same "description|pattern" rule when handed to a file
        /// dialog. Combined filters can be built by joining entries with '|'.
        /// </summary>
        public static string SelectTargetFolder_SaveFileDialog_Backup_Filter {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_Backup_Filter", resourceCulture);
            }
        }

        public static string SelectTargetFolder_SaveFileDialog_Image_Filter {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_Image_Filter", resourceCulture);
            }
        }

        public static string SelectTargetFolder_SaveFileDialog_ImageAndBackup_Filter {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_ImageAndBackup_Filter", resourceCulture);
            }
        }

        public static string SelectTargetFolder_SaveFileDialog_VHD_Filter {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_VHD_Filter", resourceCulture);
            }
        }

        public static string SelectTargetFolder_SaveFileDialog_VHDX_Filter {
            get {
                return ResourceManager.GetString("SelectTargetFolder_SaveFileDialog_VHDX_Filter", resourceCulture);
            }
        }

        /// <summary>
        /// The target partition dialog texts come in partition and _Disk variants, such as
        /// CloneResult and RestoreResult, or InfoText and InfoText_Disk. Choosing between the two
        /// variants is the caller's job, so both must exist in every culture.
        /// </summary>
        public static string SelectTargetPartitionDialog_AlreadyAssigned {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_AlreadyAssigned", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_ChangeTarget {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_ChangeTarget", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_ChooseTarget {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_ChooseTarget", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_CloneResult {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_CloneResult", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_CloneResult_Disk {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_CloneResult_Disk", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_CloneSourceDisk {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_CloneSourceDisk", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_DiskTargetOverlap {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_DiskTargetOverlap", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_FreeSpace {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_FreeSpace", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_HostsSourceImage {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_HostsSourceImage", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_InfoText {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_InfoText", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_InfoText_Disk {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_InfoText_Disk", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_KindMismatch {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_KindMismatch", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_MountedImage {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_MountedImage", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_NoSelection {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_NoSelection", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_NotSuitable {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_NotSuitable", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_OpenRecovery {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_OpenRecovery", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_RemoveTarget {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_RemoveTarget", resourceCulture);
            }
        }

        /// <summary>
        /// As a confirmation text, this is presumably shown before a target assignment is removed.
        /// Translations should keep it phrased as a question the user can answer.
        /// </summary>
        public static string SelectTargetPartitionDialog_RemoveTargetConfirmation {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_RemoveTargetConfirmation", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_RestoreResult {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_RestoreResult", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_RestoreResult_Disk {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_RestoreResult_Disk", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_RunningOsDisk {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_RunningOsDisk", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SelectTarget {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SelectTarget", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SourceImageDiskUnknown {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SourceImageDiskUnknown", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SourceLabel {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SourceLabel", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SourcePartition {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SourcePartition", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_Suitable {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_Suitable", resourceCulture);
            }
        }

        public static string SelectTargetPartitionDialog_SuitableColumn {
            get {
                return ResourceManager.GetString("SelectTargetPartitionDialog_SuitableColumn", resourceCulture);
            }
        }
    }
}

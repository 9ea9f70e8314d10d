#pragma warning disable 1591

namespace MelsaRa.DiskImage.Resources.Properties {
    
    
    public partial class Resources {
        
        public static string ExcludedFolders_Remove_ToolTip {
            get {
                return ResourceManager.GetString("ExcludedFolders_Remove_ToolTip", resourceCulture);
            }
        }
        
        public static string ExcludedFolders_Reset {
            get {
                return ResourceManager.GetString("ExcludedFolders_Reset", resourceCulture);
            }
        }
        
        public static string ExcludedFolders_Reset_Msg {
            get {
                return ResourceManager.GetString("ExcludedFolders_Reset_Msg", resourceCulture);
            }
        }
        
        public static string ExcludedFolders_Reset_Title {
            get {
                return ResourceManager.GetString("ExcludedFolders_Reset_Title", resourceCulture);
            }
        }
        
        public static string ExcludedFolders_VirtualDiskWarning {
            get {
                return ResourceManager.GetString("ExcludedFolders_VirtualDiskWarning", resourceCulture);
            }
        }
        
        public static string ExcludedFoldersDataGrid_Header_Folder {
            get {
                return ResourceManager.GetString("ExcludedFoldersDataGrid_Header_Folder", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFile_AlreadyExists {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFile_AlreadyExists", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFile_AlreadyExists_Title {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFile_AlreadyExists_Title", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFile_NetworkPath {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFile_NetworkPath", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFile_NetworkPath_Title {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFile_NetworkPath_Title", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFolder_AlreadyExists {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFolder_AlreadyExists", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFolder_AlreadyExists_Title {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFolder_AlreadyExists_Title", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFolder_NetworkPath {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFolder_NetworkPath", resourceCulture);
            }
        }
        
        public static string FoldersControl_Msg_AddFolder_NetworkPath_Title {
            get {
                return ResourceManager.GetString("FoldersControl_Msg_AddFolder_NetworkPath_Title", resourceCulture);
            }
        }
        
        public static string FoldersControl_Remove_1Item_Msg {
            get {
                return ResourceManager.GetString("FoldersControl_Remove_1Item_Msg", resourceCulture);
            }
        }
        
        public static string FoldersControl_Remove_Items_Title {
            get {
                return ResourceManager.GetString("FoldersControl_Remove_Items_Title", resourceCulture);
            }
        }
        
        public static string FoldersControl_Remove_nItems_Msg {
            get {
                return ResourceManager.GetString("FoldersControl_Remove_nItems_Msg", resourceCulture);
            }
        }
        
        public static string FortressMode {
            get {
                return ResourceManager.GetString("FortressMode", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Configure_Button {
            get {
                return ResourceManager.GetString("FortressModeOverview_Configure_Button", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Deactivate_Button {
            get {
                return ResourceManager.GetString("FortressModeOverview_Deactivate_Button", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Deactivate_Confirm {
            get {
                return ResourceManager.GetString("FortressModeOverview_Deactivate_Confirm", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Deactivate_Failed {
            get {
                return ResourceManager.GetString("FortressModeOverview_Deactivate_Failed", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_InstallLocation_Label {
            get {
                return ResourceManager.GetString("FortressModeOverview_InstallLocation_Label", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_LastUpdated_Label {
            get {
                return ResourceManager.GetString("FortressModeOverview_LastUpdated_Label", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Status_Installed {
            get {
                return ResourceManager.GetString("FortressModeOverview_Status_Installed", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Status_NotInstalled {
            get {
                return ResourceManager.GetString("FortressModeOverview_Status_NotInstalled", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Status_UpdateRecommended {
            get {
                return ResourceManager.GetString("FortressModeOverview_Status_UpdateRecommended", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_Version_Label {
            get {
                return ResourceManager.GetString("FortressModeOverview_Version_Label", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_WindowsRe_Disabled {
            get {
                return ResourceManager.GetString("FortressModeOverview_WindowsRe_Disabled", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_WindowsRe_Enabled {
            get {
                return ResourceManager.GetString("FortressModeOverview_WindowsRe_Enabled", resourceCulture);
            }
        }
        
        public static string FortressModeOverview_WindowsReStatus_Label {
            get {
                return ResourceManager.GetString("FortressModeOverview_WindowsReStatus_Label", resourceCulture);
            }
        }
        
        public static string FullSystemHero_Headline_Ready {
            get {
                return ResourceManager.GetString("FullSystemHero_Headline_Ready", resourceCulture);
            }
        }
        
        public static string General_LastModified {
            get {
                return ResourceManager.GetString("General_LastModified", resourceCulture);
            }
        }
        
        public static string Grouping_LastMonth {
            get {
                return ResourceManager.GetString("Grouping_LastMonth", resourceCulture);
            }
        }
        
        public static string Grouping_LastWeek {
            get {
                return ResourceManager.GetString("Grouping_LastWeek", resourceCulture);
            }
        }
        
        public static string Grouping_Older {
            get {
                return ResourceManager.GetString("Grouping_Older", resourceCulture);
            }
        }
        
        public static string Grouping_Pinned {
            get {
                return ResourceManager.GetString("Grouping_Pinned", resourceCulture);
            }
        }
        
        public static string Grouping_ThisMonth {
            get {
                return ResourceManager.GetString("Grouping_ThisMonth", resourceCulture);
            }
        }
        
        public static string Grouping_ThisWeek {
            get {
                return ResourceManager.GetString("Grouping_ThisWeek", resourceCulture);
            }
        }
        
        public static string Grouping_Today {
            get {
                return ResourceManager.GetString("Grouping_Today", resourceCulture);
            }
        }
        
        public static string Grouping_Yesterday {
            get {
                return ResourceManager.GetString("Grouping_Yesterday", resourceCulture);
            }
        }
        
        public static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }
        
        public static string History_Card_AutomationName {
            get {
                return ResourceManager.GetString("History_Card_AutomationName", resourceCulture);
            }
        }
        
        public static string History_Card_Title {
            get {
                return ResourceManager.GetString("History_Card_Title", resourceCulture);
            }
        }
        
        public static string History_ChooseDestination {
            get {
                return ResourceManager.GetString("History_ChooseDestination", resourceCulture);
            }
        }
        
        public static string History_Custom_Daily {
            get {
                return ResourceManager.GetString("History_Custom_Daily", resourceCulture);
            }
        }
        
        public static string History_Custom_Edit {
            get {
                return ResourceManager.GetString("History_Custom_Edit", resourceCulture);
            }
        }
        
        public static string History_Custom_LastN {
            get {
                return ResourceManager.GetString("History_Custom_LastN", resourceCulture);
            }
        }
        
        public static string History_Custom_Link {
            get {
                return ResourceManager.GetString("History_Custom_Link", resourceCulture);
            }
        }
        
        public static string History_Custom_Monthly {
            get {
                return ResourceManager.GetString("History_Custom_Monthly", resourceCulture);
            }
        }
        
        public static string History_Custom_Weekly {
            get {
                return ResourceManager.GetString("History_Custom_Weekly", resourceCulture);
            }
        }
        
        public static string History_Custom_Yearly {
            get {
                return ResourceManager.GetString("History_Custom_Yearly", resourceCulture);
            }
        }
        
        public static string History_DatePattern_Day {
            get {
                return ResourceManager.GetString("History_DatePattern_Day", resourceCulture);
            }
        }
        
        public static string History_DatePattern_Short {
            get {
                return ResourceManager.GetString("History_DatePattern_Short", resourceCulture);
            }
        }
        
        public static string History_DatePattern_ShortWithYear {
            get {
                return ResourceManager.GetString("History_DatePattern_ShortWithYear", resourceCulture);
            }
        }
        
        public static string History_Destination_Fallback {
            get {
                return ResourceManager.GetString("History_Destination_Fallback", resourceCulture);
            }
        }
        
        public static string History_DoesNotFit {
            get {
                return ResourceManager.GetString("History_DoesNotFit", resourceCulture);
            }
        }
        
        public static string History_DoesNotFit_RoomFor {
            get {
                return ResourceManager.GetString("History_DoesNotFit_RoomFor", resourceCulture);
            }
        }
        
        public static string History_Estimating {
            get {
                return ResourceManager.GetString("History_Estimating", resourceCulture);
            }
        }
        
        public static string History_Example {
            get {
                return ResourceManager.GetString("History_Example", resourceCulture);
            }
        }
        
        public static string History_Example_LastN {
            get {
                return ResourceManager.GetString("History_Example_LastN", resourceCulture);
            }
        }
        
        public static string History_Example_MonthlyBackTo {
            get {
                return ResourceManager.GetString("History_Example_MonthlyBackTo", resourceCulture);
            }
        }
        
        public static string History_Example_WeeklyBackTo {
            get {
                return ResourceManager.GetString("History_Example_WeeklyBackTo", resourceCulture);
            }
        }
        
        public static string History_Example_WithOlder {
            get {
                return ResourceManager.GetString("History_Example_WithOlder", resourceCulture);
            }
        }
        
        public static string History_Example_WithTiers {
            get {
                return ResourceManager.GetString("History_Example_WithTiers", resourceCulture);
            }
        }
        
        public static string History_Example_YearlyBackTo {
            get {
                return ResourceManager.GetString("History_Example_YearlyBackTo", resourceCulture);
            }
        }
        
        public static string History_KeepEverything_NoCapacity {
            get {
                return ResourceManager.GetString("History_KeepEverything_NoCapacity", resourceCulture);
            }
        }
        
        public static string History_KeepEverything_Warning {
            get {
                return ResourceManager.GetString("History_KeepEverything_Warning", resourceCulture);
            }
        }
        
        public static string History_KeepMonths {
            get {
                return ResourceManager.GetString("History_KeepMonths", resourceCulture);
            }
        }
        
        public static string History_List_LastSeparator {
            get {
                return ResourceManager.GetString("History_List_LastSeparator", resourceCulture);
            }
        }
        
        public static string History_List_Separator {
            get {
                return ResourceManager.GetString("History_List_Separator", resourceCulture);
            }
        }
        
        public static string History_Method {
            get {
                return ResourceManager.GetString("History_Method", resourceCulture);
            }
        }
        
        public static string History_Method_Changes_Differential {
            get {
                return ResourceManager.GetString("History_Method_Changes_Differential", resourceCulture);
            }
        }
        
        public static string History_Method_Changes_Incremental {
            get {
                return ResourceManager.GetString("History_Method_Changes_Incremental", resourceCulture);
            }
        }
        
        public static string History_Method_Full_EveryN {
            get {
                return ResourceManager.GetString("History_Method_Full_EveryN", resourceCulture);
            }
        }
        
        public static string History_Method_Full_Never {
            get {
                return ResourceManager.GetString("History_Method_Full_Never", resourceCulture);
            }
        }
        
        public static string History_Method_Full_StartOfMonth {
            get {
                return ResourceManager.GetString("History_Method_Full_StartOfMonth", resourceCulture);
            }
        }
        
        public static string History_Method_Full_StartOfWeek {
            get {
                return ResourceManager.GetString("History_Method_Full_StartOfWeek", resourceCulture);
            }
        }
        
        public static string History_Method_FullOnly {
            get {
                return ResourceManager.GetString("History_Method_FullOnly", resourceCulture);
            }
        }
        
        public static string History_Method_Single {
            get {
                return ResourceManager.GetString("History_Method_Single", resourceCulture);
            }
        }
        
        public static string History_Method_Value {
            get {
                return ResourceManager.GetString("History_Method_Value", resourceCulture);
            }
        }
        
        public static string History_Option_Custom_Title {
            get {
                return ResourceManager.GetString("History_Option_Custom_Title", resourceCulture);
            }
        }
        
        public static string History_Option_KeepEverything_Description {
            get {
                return ResourceManager.GetString("History_Option_KeepEverything_Description", resourceCulture);
            }
        }
        
        public static string History_Option_KeepEverything_Title {
            get {
                return ResourceManager.GetString("History_Option_KeepEverything_Title", resourceCulture);
            }
        }
        
        public static string History_Option_Month_Description {
            get {
                return ResourceManager.GetString("History_Option_Month_Description", resourceCulture);
            }
        }
        
        public static string History_Option_Month_Title {
            get {
                return ResourceManager.GetString("History_Option_Month_Title", resourceCulture);
            }
        }
        
        public static string History_Option_Quarter_Description {
            get {
                return ResourceManager.GetString("History_Option_Quarter_Description", resourceCulture);
            }
        }
        
        public static string History_Option_Quarter_Title {
            get {
                return ResourceManager.GetString("History_Option_Quarter_Title", resourceCulture);
            }
        }
        
        public static string History_Option_Week_Description {
            get {
                return ResourceManager.GetString("History_Option_Week_Description", resourceCulture);
            }
        }
        
        public static string History_Option_Week_Title {
            get {
                return ResourceManager.GetString("History_Option_Week_Title", resourceCulture);
            }
        }
        
        public static string History_Option_Year_Description {
            get {
                return ResourceManager.GetString("History_Option_Year_Description", resourceCulture);
            }
        }
        
        public static string History_Option_Year_Title {
            get {
                return ResourceManager.GetString("History_Option_Year_Title", resourceCulture);
            }
        }
        
        public static string History_Recommended {
            get {
                return ResourceManager.GetString("History_Recommended", resourceCulture);
            }
        }
        
        public static string History_Size {
            get {
                return ResourceManager.GetString("History_Size", resourceCulture);
            }
        }
        
        public static string History_Size_DoesNotFit {
            get {
                return ResourceManager.GetString("History_Size_DoesNotFit", resourceCulture);
            }
        }
        
        public static string History_Size_PerMonth {
            get {
                return ResourceManager.GetString("History_Size_PerMonth", resourceCulture);
            }
        }
        
        public static string History_Size_Tight {
            get {
                return ResourceManager.GetString("History_Size_Tight", resourceCulture);
            }
        }
        
        public static string History_Tight {
            get {
                return ResourceManager.GetString("History_Tight", resourceCulture);
            }
        }
        
        public static string HistoryDialog_Title {
            get {
                return ResourceManager.GetString("HistoryDialog_Title", resourceCulture);
            }
        }
        
        public static string HistoryTab_Description {
            get {
                return ResourceManager.GetString("HistoryTab_Description", resourceCulture);
            }
        }
        
        public static string HistoryTab_Header {
            get {
                return ResourceManager.GetString("HistoryTab_Header", resourceCulture);
            }
        }
        
        public static string HistoryTab_Title {
            get {
                return ResourceManager.GetString("HistoryTab_Title", resourceCulture);
            }
        }
        
        public static string Home_Actions_Title {
            get {
                return ResourceManager.GetString("Home_Actions_Title", resourceCulture);
            }
        }
        
        public static string Home_Concern_BackupsUnavailable {
            get {
                return ResourceManager.GetString("Home_Concern_BackupsUnavailable", resourceCulture);
            }
        }
        
        public static string Home_Concern_BackupsUnavailable_Action {
            get {
                return ResourceManager.GetString("Home_Concern_BackupsUnavailable_Action", resourceCulture);
            }
        }
        
        public static string Home_Concern_Dismiss {
            get {
                return ResourceManager.GetString("Home_Concern_Dismiss", resourceCulture);
            }
        }
        
        public static string Home_Concern_Dismiss_Tooltip {
            get {
                return ResourceManager.GetString("Home_Concern_Dismiss_Tooltip", resourceCulture);
            }
        }
        
        public static string Home_Concern_LastRunFailed {
            get {
                return ResourceManager.GetString("Home_Concern_LastRunFailed", resourceCulture);
            }
        }
        
        public static string Home_Concern_LastRunFailed_Action {
            get {
                return ResourceManager.GetString("Home_Concern_LastRunFailed_Action", resourceCulture);
            }
        }
        
        public static string Home_Concern_NoFortressMode {
            get {
                return ResourceManager.GetString("Home_Concern_NoFortressMode", resourceCulture);
            }
        }
        
        public static string Home_Concern_NoFortressMode_Action {
            get {
                return ResourceManager.GetString("Home_Concern_NoFortressMode_Action", resourceCulture);
            }
        }
        
        public static string Home_Concern_NoStartupMedia {
            get {
                return ResourceManager.GetString("Home_Concern_NoStartupMedia", resourceCulture);
            }
        }
        
        public static string Home_Concern_NoStartupMedia_Action {
            get {
                return ResourceManager.GetString("Home_Concern_NoStartupMedia_Action", resourceCulture);
            }
        }
        
        public static string Home_Concern_Stale_Action {
            get {
                return ResourceManager.GetString("Home_Concern_Stale_Action", resourceCulture);
            }
        }
        
        public static string Home_Concern_StaleAge {
            get {
                return ResourceManager.GetString("Home_Concern_StaleAge", resourceCulture);
            }
        }
        
        public static string Home_Concern_StaleMissedRun {
            get {
                return ResourceManager.GetString("Home_Concern_StaleMissedRun", resourceCulture);
            }
        }
        
        public static string Home_Concern_SystemNotCovered {
            get {
                return ResourceManager.GetString("Home_Concern_SystemNotCovered", resourceCulture);
            }
        }
        
        public static string Home_Concern_SystemNotCovered_Action {
            get {
                return ResourceManager.GetString("Home_Concern_SystemNotCovered_Action", resourceCulture);
            }
        }
        
        public static string Home_Hero_Action_TryAgain {
            get {
                return ResourceManager.GetString("Home_Hero_Action_TryAgain", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Failed_Generic {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Failed_Generic", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Failed_LastGood {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Failed_LastGood", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Failed_NoGood {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Failed_NoGood", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Failed_Scope {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Failed_Scope", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Grade_Days {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Grade_Days", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Grade_Fresh {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Grade_Fresh", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Grade_SystemMissing {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Grade_SystemMissing", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Grade_SystemOld {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Grade_SystemOld", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_NoBackups {
            get {
                return ResourceManager.GetString("Home_Hero_Body_NoBackups", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Protected_NextRun {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Protected_NextRun", resourceCulture);
            }
        }
        
        public static string Home_Hero_Body_Unavailable {
            get {
                return ResourceManager.GetString("Home_Hero_Body_Unavailable", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_Label_Destination {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_Label_Destination", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_LastGoodBackup {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_LastGoodBackup", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_NextRun {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_NextRun", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_NoBackups {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_NoBackups", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_NoSchedule {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_NoSchedule", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_RecoveryStart_Both {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_RecoveryStart_Both", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_RecoveryStart_Fortress {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_RecoveryStart_Fortress", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_RecoveryStart_Media {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_RecoveryStart_Media", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_ScopeToDestination {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_ScopeToDestination", resourceCulture);
            }
        }
        
        public static string Home_Hero_Fact_Separator {
            get {
                return ResourceManager.GetString("Home_Hero_Fact_Separator", resourceCulture);
            }
        }
        
        public static string Home_Hero_FullBackupNow {
            get {
                return ResourceManager.GetString("Home_Hero_FullBackupNow", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_Excellent {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_Excellent", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_Fair {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_Fair", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_Good {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_Good", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_None {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_None", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_Poor {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_Poor", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_ToolTip {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_ToolTip", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_Unreachable {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_Unreachable", resourceCulture);
            }
        }
        
        public static string Home_Hero_Grade_VeryGood {
            get {
                return ResourceManager.GetString("Home_Hero_Grade_VeryGood", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_Excellent {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_Excellent", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_Failed {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_Failed", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_Fair {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_Fair", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_Good {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_Good", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_NoBackups {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_NoBackups", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_Poor {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_Poor", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_Unavailable {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_Unavailable", resourceCulture);
            }
        }
        
        public static string Home_Hero_Guide_VeryGood {
            get {
                return ResourceManager.GetString("Home_Hero_Guide_VeryGood", resourceCulture);
            }
        }
        
        public static string Home_Hero_Headline_LastBackupFailed {
            get {
                return ResourceManager.GetString("Home_Hero_Headline_LastBackupFailed", resourceCulture);
            }
        }
        
        public static string Home_Hero_Headline_NoBackups {
            get {
                return ResourceManager.GetString("Home_Hero_Headline_NoBackups", resourceCulture);
            }
        }
        
        public static string Home_Hero_Hint_DataMissing {
            get {
                return ResourceManager.GetString("Home_Hero_Hint_DataMissing", resourceCulture);
            }
        }
        
        public static string Home_Hero_Hint_SystemMissing {
            get {
                return ResourceManager.GetString("Home_Hero_Hint_SystemMissing", resourceCulture);
            }
        }
        
        public static string Home_Hero_LastBackup_FinishedAt {
            get {
                return ResourceManager.GetString("Home_Hero_LastBackup_FinishedAt", resourceCulture);
            }
        }
        
        public static string Home_Hero_LastBackup_ScheduledFor {
            get {
                return ResourceManager.GetString("Home_Hero_LastBackup_ScheduledFor", resourceCulture);
            }
        }
        
        public static string Home_Hero_Level_Automatic {
            get {
                return ResourceManager.GetString("Home_Hero_Level_Automatic", resourceCulture);
            }
        }
        
        public static string Home_Hero_Level_Data {
            get {
                return ResourceManager.GetString("Home_Hero_Level_Data", resourceCulture);
            }
        }
        
        public static string Home_Hero_Level_Manual {
            get {
                return ResourceManager.GetString("Home_Hero_Level_Manual", resourceCulture);
            }
        }
        
        public static string Home_Hero_Level_MissedRun {
            get {
                return ResourceManager.GetString("Home_Hero_Level_MissedRun", resourceCulture);
            }
        }
        
        public static string Home_Hero_Level_NewestFrom {
            get {
                return ResourceManager.GetString("Home_Hero_Level_NewestFrom", resourceCulture);
            }
        }
        
        public static string Home_Hero_Level_System {
            get {
                return ResourceManager.GetString("Home_Hero_Level_System", resourceCulture);
            }
        }
        
        public static string Home_Hero_Meta_NoDestinationOffWindowsDisk {
            get {
                return ResourceManager.GetString("Home_Hero_Meta_NoDestinationOffWindowsDisk", resourceCulture);
            }
        }
        
        public static string Home_Hero_Meta_RunsNow {
            get {
                return ResourceManager.GetString("Home_Hero_Meta_RunsNow", resourceCulture);
            }
        }
        
        public static string Home_Hero_Meta_SuggestedDestination {
            get {
                return ResourceManager.GetString("Home_Hero_Meta_SuggestedDestination", resourceCulture);
            }
        }
        
        public static string Home_Hero_MoreActions {
            get {
                return ResourceManager.GetString("Home_Hero_MoreActions", resourceCulture);
            }
        }
        
        public static string Home_StartBackup_Title {
            get {
                return ResourceManager.GetString("Home_StartBackup_Title", resourceCulture);
            }
        }
        
        public static string ImageFormat_Label {
            get {
                return ResourceManager.GetString("ImageFormat_Label", resourceCulture);
            }
        }
        
        public static string ImageListControl_Empty_Text {
            get {
                return ResourceManager.GetString("ImageListControl_Empty_Text", resourceCulture);
            }
        }
        
        public static string ImageListControl_Empty_Title {
            get {
                return ResourceManager.GetString("ImageListControl_Empty_Title", resourceCulture);
            }
        }
        
        public static string ImageListControl_ShowDeletedBackupFiles {
            get {
                return ResourceManager.GetString("ImageListControl_ShowDeletedBackupFiles", resourceCulture);
            }
        }
        
        public static string ImageType_Label {
            get {
                return ResourceManager.GetString("ImageType_Label", resourceCulture);
            }
        }
        
        public static string KeptReason_Daily {
            get {
                return ResourceManager.GetString("KeptReason_Daily", resourceCulture);
            }
        }
        
        public static string KeptReason_LeavingSoon {
            get {
                return ResourceManager.GetString("KeptReason_LeavingSoon", resourceCulture);
            }
        }
        
        public static string KeptReason_Monthly {
            get {
                return ResourceManager.GetString("KeptReason_Monthly", resourceCulture);
            }
        }
        
        public static string KeptReason_Newest {
            get {
                return ResourceManager.GetString("KeptReason_Newest", resourceCulture);
            }
        }
        
        public static string KeptReason_Pinned {
            get {
                return ResourceManager.GetString("KeptReason_Pinned", resourceCulture);
            }
        }
        
        public static string KeptReason_Required {
            get {
                return ResourceManager.GetString("KeptReason_Required", resourceCulture);
            }
        }
        
        public static string KeptReason_Weekly {
            get {
                return ResourceManager.GetString("KeptReason_Weekly", resourceCulture);
            }
        }
        
        public static string KeptReason_Yearly {
            get {
                return ResourceManager.GetString("KeptReason_Yearly", resourceCulture);
            }
        }
        
        public static string LogViewer {
            get {
                return ResourceManager.GetString("LogViewer", resourceCulture);
            }
        }
        
        public static string Main_UnhandledException {
            get {
                return ResourceManager.GetString("Main_UnhandledException", resourceCulture);
            }
        }
        
        public static string MainWindow_BackupRunningInBackground_Message {
            get {
                return ResourceManager.GetString("MainWindow_BackupRunningInBackground_Message", resourceCulture);
            }
        }
        
        public static string MainWindow_BackupRunningInBackground_Title {
            get {
                return ResourceManager.GetString("MainWindow_BackupRunningInBackground_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_CloseApp_Message {
            get {
                return ResourceManager.GetString("MainWindow_CloseApp_Message", resourceCulture);
            }
        }
        
        public static string MainWindow_FileNotFound {
            get {
                return ResourceManager.GetString("MainWindow_FileNotFound", resourceCulture);
            }
        }
        
        public static string MainWindow_FileNotFound_Title {
            get {
                return ResourceManager.GetString("MainWindow_FileNotFound_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_FileNotValid {
            get {
                return ResourceManager.GetString("MainWindow_FileNotValid", resourceCulture);
            }
        }
        
        public static string MainWindow_FileNotValid_AppStart {
            get {
                return ResourceManager.GetString("MainWindow_FileNotValid_AppStart", resourceCulture);
            }
        }
        
        public static string MainWindow_FileNotValid_Title {
            get {
                return ResourceManager.GetString("MainWindow_FileNotValid_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_InitEngineControl_Text {
            get {
                return ResourceManager.GetString("MainWindow_InitEngineControl_Text", resourceCulture);
            }
        }
        
        public static string MainWindow_InitEngineControl_Title {
            get {
                return ResourceManager.GetString("MainWindow_InitEngineControl_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_InvalidLicenseNoInternet_Text {
            get {
                return ResourceManager.GetString("MainWindow_InvalidLicenseNoInternet_Text", resourceCulture);
            }
        }
    }
}

namespace MelsaRa.DiskImage.Resources.Properties
{
    /// <summary>
    /// Provides strongly-typed access to localized resources.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Settings
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Settings()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("MelsaRa.DiskImage.Resources.Properties.Settings", typeof(Settings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Gets or sets the current culture.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string BackupDefaults_Action
        {
            get
            {
                return ResourceManager.GetString("BackupDefaults_Action", resourceCulture);
            }
        }

        public static string BackupDefaults_Banner
        {
            get
            {
                return ResourceManager.GetString("BackupDefaults_Banner", resourceCulture);
            }
        }

        public static string BackupDefaults_Description
        {
            get
            {
                return ResourceManager.GetString("BackupDefaults_Description", resourceCulture);
            }
        }

        public static string BackupStrategy_Differential
        {
            get
            {
                return ResourceManager.GetString("BackupStrategy_Differential", resourceCulture);
            }
        }

        public static string BackupStrategy_Differential_Info
        {
            get
            {
                return ResourceManager.GetString("BackupStrategy_Differential_Info", resourceCulture);
            }
        }

        public static string BackupStrategy_Full
        {
            get
            {
                return ResourceManager.GetString("BackupStrategy_Full", resourceCulture);
            }
        }

        public static string BackupStrategy_Full_Info
        {
            get
            {
                return ResourceManager.GetString("BackupStrategy_Full_Info", resourceCulture);
            }
        }

        public static string BackupStrategy_Incremental
        {
            get
            {
                return ResourceManager.GetString("BackupStrategy_Incremental", resourceCulture);
            }
        }

        public static string BackupStrategy_Incremental_Info
        {
            get
            {
                return ResourceManager.GetString("BackupStrategy_Incremental_Info", resourceCulture);
            }
        }

        public static string Button_ResetPlaceholders
        {
            get
            {
                return ResourceManager.GetString("Button_ResetPlaceholders", resourceCulture);
            }
        }

        public static string CompressionType
        {
            get
            {
                return ResourceManager.GetString("CompressionType", resourceCulture);
            }
        }

        public static string CompressionType_BZIP2BlockSize1K
        {
            get
            {
                return ResourceManager.GetString("CompressionType_BZIP2BlockSize1K", resourceCulture);
            }
        }

        public static string CompressionType_BZIP2BlockSize1K_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_BZIP2BlockSize1K_Info", resourceCulture);
            }
        }

        public static string CompressionType_BZIP2BlockSize4K
        {
            get
            {
                return ResourceManager.GetString("CompressionType_BZIP2BlockSize4K", resourceCulture);
            }
        }

        public static string CompressionType_BZIP2BlockSize4K_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_BZIP2BlockSize4K_Info", resourceCulture);
            }
        }

        public static string CompressionType_BZIP2BlockSize9K
        {
            get
            {
                return ResourceManager.GetString("CompressionType_BZIP2BlockSize9K", resourceCulture);
            }
        }

        public static string CompressionType_BZIP2BlockSize9K_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_BZIP2BlockSize9K_Info", resourceCulture);
            }
        }

        public static string CompressionType_Enabled
        {
            get
            {
                return ResourceManager.GetString("CompressionType_Enabled", resourceCulture);
            }
        }

        public static string CompressionType_Enabled_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_Enabled_Info", resourceCulture);
            }
        }

        public static string CompressionType_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_Info", resourceCulture);
            }
        }

        public static string CompressionType_LZNT1Maximum
        {
            get
            {
                return ResourceManager.GetString("CompressionType_LZNT1Maximum", resourceCulture);
            }
        }

        public static string CompressionType_LZNT1Maximum_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_LZNT1Maximum_Info", resourceCulture);
            }
        }

        public static string CompressionType_LZNT1Standard
        {
            get
            {
                return ResourceManager.GetString("CompressionType_LZNT1Standard", resourceCulture);
            }
        }

        public static string CompressionType_LZNT1Standard_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_LZNT1Standard_Info", resourceCulture);
            }
        }

        public static string CompressionType_None
        {
            get
            {
                return ResourceManager.GetString("CompressionType_None", resourceCulture);
            }
        }

        public static string CompressionType_ZIPDeflateCompression
        {
            get
            {
                return ResourceManager.GetString("CompressionType_ZIPDeflateCompression", resourceCulture);
            }
        }

        public static string CompressionType_ZIPDeflateCompression_Info
        {
            get
            {
                return ResourceManager.GetString("CompressionType_ZIPDeflateCompression_Info", resourceCulture);
            }
        }

        public static string DefaultTemplateFileName
        {
            get
            {
                return ResourceManager.GetString("DefaultTemplateFileName", resourceCulture);
            }
        }

        public static string DefaultTemplatePath
        {
            get
            {
                return ResourceManager.GetString("DefaultTemplatePath", resourceCulture);
            }
        }

        public static string DirectForensic_Hint
        {
            get
            {
                return ResourceManager.GetString("DirectForensic_Hint", resourceCulture);
            }
        }

        public static string Email_Action
        {
            get
            {
                return ResourceManager.GetString("Email_Action", resourceCulture);
            }
        }

        public static string Email_Description
        {
            get
            {
                return ResourceManager.GetString("Email_Description", resourceCulture);
            }
        }

        public static string Email_Enabled
        {
            get
            {
                return ResourceManager.GetString("Email_Enabled", resourceCulture);
            }
        }

        public static string Email_FailuresAlways
        {
            get
            {
                return ResourceManager.GetString("Email_FailuresAlways", resourceCulture);
            }
        }

        public static string Email_From
        {
            get
            {
                return ResourceManager.GetString("Email_From", resourceCulture);
            }
        }

        public static string Email_KeepPassword
        {
            get
            {
                return ResourceManager.GetString("Email_KeepPassword", resourceCulture);
            }
        }

        public static string Email_Label
        {
            get
            {
                return ResourceManager.GetString("Email_Label", resourceCulture);
            }
        }

        public static string Email_Password
        {
            get
            {
                return ResourceManager.GetString("Email_Password", resourceCulture);
            }
        }

        public static string Email_SaveFailed
        {
            get
            {
                return ResourceManager.GetString("Email_SaveFailed", resourceCulture);
            }
        }

        public static string Email_SendOnSuccess
        {
            get
            {
                return ResourceManager.GetString("Email_SendOnSuccess", resourceCulture);
            }
        }

        public static string Email_ServiceUnavailable
        {
            get
            {
                return ResourceManager.GetString("Email_ServiceUnavailable", resourceCulture);
            }
        }

        public static string Email_SmtpHost
        {
            get
            {
                return ResourceManager.GetString("Email_SmtpHost", resourceCulture);
            }
        }

        public static string Email_SmtpPort
        {
            get
            {
                return ResourceManager.GetString("Email_SmtpPort", resourceCulture);
            }
        }

        public static string Email_StartTls
        {
            get
            {
                return ResourceManager.GetString("Email_StartTls", resourceCulture);
            }
        }

        public static string Email_Test
        {
            get
            {
                return ResourceManager.GetString("Email_Test", resourceCulture);
            }
        }

        public static string Email_Test_Failed
        {
            get
            {
                return ResourceManager.GetString("Email_Test_Failed", resourceCulture);
            }
        }

        public static string Email_Test_Success
        {
            get
            {
                return ResourceManager.GetString("Email_Test_Success", resourceCulture);
            }
        }

        public static string Email_To
        {
            get
            {
                return ResourceManager.GetString("Email_To", resourceCulture);
            }
        }

        public static string Email_To_Info
        {
            get
            {
                return ResourceManager.GetString("Email_To_Info", resourceCulture);
            }
        }

        public static string Email_Username
        {
            get
            {
                return ResourceManager.GetString("Email_Username", resourceCulture);
            }
        }

        public static string EmailTemplate_Body
        {
            get
            {
                return ResourceManager.GetString("EmailTemplate_Body", resourceCulture);
            }
        }

        public static string EmailTemplate_SubjectFailed
        {
            get
            {
                return ResourceManager.GetString("EmailTemplate_SubjectFailed", resourceCulture);
            }
        }

        public static string EmailTemplate_SubjectSuccess
        {
            get
            {
                return ResourceManager.GetString("EmailTemplate_SubjectSuccess", resourceCulture);
            }
        }

        public static string EmailValue_Operation_Backup
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Operation_Backup", resourceCulture);
            }
        }

        public static string EmailValue_Operation_Clone
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Operation_Clone", resourceCulture);
            }
        }

        public static string EmailValue_Operation_Restore
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Operation_Restore", resourceCulture);
            }
        }

        public static string EmailValue_Operation_Transfer
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Operation_Transfer", resourceCulture);
            }
        }

        public static string EmailValue_Result_Completed
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Result_Completed", resourceCulture);
            }
        }

        public static string EmailValue_Result_CompletedWithWarnings
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Result_CompletedWithWarnings", resourceCulture);
            }
        }

        public static string EmailValue_Result_Failed
        {
            get
            {
                return ResourceManager.GetString("EmailValue_Result_Failed", resourceCulture);
            }
        }

        public static string EnableEngineLogging
        {
            get
            {
                return ResourceManager.GetString("EnableEngineLogging", resourceCulture);
            }
        }

        public static string EnableEngineLogging_Info
        {
            get
            {
                return ResourceManager.GetString("EnableEngineLogging_Info", resourceCulture);
            }
        }

        public static string EnableLogging
        {
            get
            {
                return ResourceManager.GetString("EnableLogging", resourceCulture);
            }
        }

        public static string EnableLogging_Info
        {
            get
            {
                return ResourceManager.GetString("EnableLogging_Info", resourceCulture);
            }
        }

        public static string EnableValidation
        {
            get
            {
                return ResourceManager.GetString("EnableValidation", resourceCulture);
            }
        }

        public static string EnableValidation_Info
        {
            get
            {
                return ResourceManager.GetString("EnableValidation_Info", resourceCulture);
            }
        }

        public static string ExecutionPolicy_IncrementalBackup
        {
            get
            {
                return ResourceManager.GetString("ExecutionPolicy_IncrementalBackup", resourceCulture);
            }
        }

        public static string ExecutionPolicy_IncrementalBackup_ComboBox_Label
        {
            get
            {
                return ResourceManager.GetString("ExecutionPolicy_IncrementalBackup_ComboBox_Label", resourceCulture);
            }
        }

        public static string ExecutionPolicy_IncrementalBackup_Info
        {
            get
            {
                return ResourceManager.GetString("ExecutionPolicy_IncrementalBackup_Info", resourceCulture);
            }
        }

        public static string FileNameTemplate_FileName
        {
            get
            {
                return ResourceManager.GetString("FileNameTemplate_FileName", resourceCulture);
            }
        }

        public static string FileNameTemplate_Preview
        {
            get
            {
                return ResourceManager.GetString("FileNameTemplate_Preview", resourceCulture);
            }
        }

        public static string FileNameTemplate_TargetPath
        {
            get
            {
                return ResourceManager.GetString("FileNameTemplate_TargetPath", resourceCulture);
            }
        }

        public static string Hide
        {
            get
            {
                return ResourceManager.GetString("Hide", resourceCulture);
            }
        }

        public static string ImageFormat_DiskImage
        {
            get
            {
                return ResourceManager.GetString("ImageFormat_DiskImage", resourceCulture);
            }
        }

        public static string ImageFormat_DiskImage_Info
        {
            get
            {
                return ResourceManager.GetString("ImageFormat_DiskImage_Info", resourceCulture);
            }
        }

        public static string ImageFormat_VHD
        {
            get
            {
                return ResourceManager.GetString("ImageFormat_VHD", resourceCulture);
            }
        }

        public static string ImageFormat_VHD_Info
        {
            get
            {
                return ResourceManager.GetString("ImageFormat_VHD_Info", resourceCulture);
            }
        }

        public static string ImageFormat_VHDX
        {
            get
            {
                return ResourceManager.GetString("ImageFormat_VHDX", resourceCulture);
            }
        }

        public static string ImageFormat_VHDX_Info
        {
            get
            {
                return ResourceManager.GetString("ImageFormat_VHDX_Info", resourceCulture);
            }
        }

        public static string ImageType_DirectForensic
        {
            get
            {
                return ResourceManager.GetString("ImageType_DirectForensic", resourceCulture);
            }
        }

        public static string ImageType_DirectForensic_Info
        {
            get
            {
                return ResourceManager.GetString("ImageType_DirectForensic_Info", resourceCulture);
            }
        }

        public static string ImageType_Forensic
        {
            get
            {
                return ResourceManager.GetString("ImageType_Forensic", resourceCulture);
            }
        }

        public static string ImageType_Forensic_Info
        {
            get
            {
                return ResourceManager.GetString("ImageType_Forensic_Info", resourceCulture);
            }
        }

        public static string ImageType_UsedSectors
        {
            get
            {
                return ResourceManager.GetString("ImageType_UsedSectors", resourceCulture);
            }
        }

        public static string ImageType_UsedSectors_Info
        {
            get
            {
                return ResourceManager.GetString("ImageType_UsedSectors_Info", resourceCulture);
            }
        }

        public static string Language_NotAvailableInRecovery
        {
            get
            {
                return ResourceManager.GetString("Language_NotAvailableInRecovery", resourceCulture);
            }
        }

        public static string Menu_Placeholders
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders", resourceCulture);
            }
        }

        public static string Menu_Placeholders_CalendarWeek
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_CalendarWeek", resourceCulture);
            }
        }

        public static string Menu_Placeholders_ComputerName
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_ComputerName", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Day
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Day", resourceCulture);
            }
        }

        public static string Menu_Placeholders_DefaultPath
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_DefaultPath", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Extension
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Extension", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Hours
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Hours", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Minutes
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Minutes", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Month
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Month", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Seconds
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Seconds", resourceCulture);
            }
        }

        public static string Menu_Placeholders_UserName
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_UserName", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Weekday
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Weekday", resourceCulture);
            }
        }

        public static string Menu_Placeholders_Year
        {
            get
            {
                return ResourceManager.GetString("Menu_Placeholders_Year", resourceCulture);
            }
        }

        public static string NotifyJobResults
        {
            get
            {
                return ResourceManager.GetString("NotifyJobResults", resourceCulture);
            }
        }

        public static string NotifyJobResults_Info
        {
            get
            {
                return ResourceManager.GetString("NotifyJobResults_Info", resourceCulture);
            }
        }

        public static string Off
        {
            get
            {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }

        public static string On
        {
            get
            {
                return ResourceManager.GetString("On", resourceCulture);
            }
        }

        public static string RateSystemBackup
        {
            get
            {
                return ResourceManager.GetString("RateSystemBackup", resourceCulture);
            }
        }

        public static string RateSystemBackup_Info
        {
            get
            {
                return ResourceManager.GetString("RateSystemBackup_Info", resourceCulture);
            }
        }

        public static string ReadOnlyMode
        {
            get
            {
                return ResourceManager.GetString("ReadOnlyMode", resourceCulture);
            }
        }

        public static string ReloadBackupFiles
        {
            get
            {
                return ResourceManager.GetString("ReloadBackupFiles", resourceCulture);
            }
        }

        public static string ReloadBackupFiles_Info
        {
            get
            {
                return ResourceManager.GetString("ReloadBackupFiles_Info", resourceCulture);
            }
        }

        public static string ReportEnabled
        {
            get
            {
                return ResourceManager.GetString("ReportEnabled", resourceCulture);
            }
        }

        public static string ReportEnabled_Info
        {
            get
            {
                return ResourceManager.GetString("ReportEnabled_Info", resourceCulture);
            }
        }

        public static string ResetPlaceholders_Msg_Text
        {
            get
            {
                return ResourceManager.GetString("ResetPlaceholders_Msg_Text", resourceCulture);
            }
        }

        public static string ResetPlaceholders_Msg_Title
        {
            get
            {
                return ResourceManager.GetString("ResetPlaceholders_Msg_Title", resourceCulture);
            }
        }

        public static string ResetUserSettings
        {
            get
            {
                return ResourceManager.GetString("ResetUserSettings", resourceCulture);
            }
        }

        public static string ResetUserSettings_Info
        {
            get
            {
                return ResourceManager.GetString("ResetUserSettings_Info", resourceCulture);
            }
        }

        public static string RestoreDefaults_Action
        {
            get
            {
                return ResourceManager.GetString("RestoreDefaults_Action", resourceCulture);
            }
        }

        public static string RestoreDefaults_Banner
        {
            get
            {
                return ResourceManager.GetString("RestoreDefaults_Banner", resourceCulture);
            }
        }

        public static string RestoreDefaults_Description
        {
            get
            {
                return ResourceManager.GetString("RestoreDefaults_Description", resourceCulture);
            }
        }

        public static string RestoreFolderScheme_BasePath
        {
            get
            {
                return ResourceManager.GetString("RestoreFolderScheme_BasePath", resourceCulture);
            }
        }

        public static string RestoreFolderScheme_FolderName
        {
            get
            {
                return ResourceManager.GetString("RestoreFolderScheme_FolderName", resourceCulture);
            }
        }

        public static string RetentionPolicy_KeepAllBackups
        {
            get
            {
                return ResourceManager.GetString("RetentionPolicy_KeepAllBackups", resourceCulture);
            }
        }

        public static string RetentionPolicy_MaxBackups_Template
        {
            get
            {
                return ResourceManager.GetString("RetentionPolicy_MaxBackups_Template", resourceCulture);
            }
        }

        public static string RetentionPolicy_NumberOfBackups
        {
            get
            {
                return ResourceManager.GetString("RetentionPolicy_NumberOfBackups", resourceCulture);
            }
        }

        public static string RetentionPolicy_NumberOfBackups_ComboBox_Label
        {
            get
            {
                return ResourceManager.GetString("RetentionPolicy_NumberOfBackups_ComboBox_Label", resourceCulture);
            }
        }

        public static string RetentionPolicy_NumberOfBackups_Info
        {
            get
            {
                return ResourceManager.GetString("RetentionPolicy_NumberOfBackups_Info", resourceCulture);
            }
        }

        public static string RetentionPolicyNotForIncremental_Hint
        {
            get
            {
                return ResourceManager.GetString("RetentionPolicyNotForIncremental_Hint", resourceCulture);
            }
        }

        public static string SaveAsDefaultForNewBackups
        {
            get
            {
                return ResourceManager.GetString("SaveAsDefaultForNewBackups", resourceCulture);
            }
        }

        public static string ScreenOffDuringOperations
        {
            get
            {
                return ResourceManager.GetString("ScreenOffDuringOperations", resourceCulture);
            }
        }

        public static string ScreenOffDuringOperations_Info
        {
            get
            {
                return ResourceManager.GetString("ScreenOffDuringOperations_Info", resourceCulture);
            }
        }

        public static string Section_Application
        {
            get
            {
                return ResourceManager.GetString("Section_Application", resourceCulture);
            }
        }

        public static string SettingsRequireRestart
        {
            get
            {
                return ResourceManager.GetString("SettingsRequireRestart", resourceCulture);
            }
        }

        public static string Show
        {
            get
            {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }

        public static string Tab_Backup
        {
            get
            {
                return ResourceManager.GetString("Tab_Backup", resourceCulture);
            }
        }

        public static string Tab_Header_Advanced
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_Advanced", resourceCulture);
            }
        }

        public static string Tab_Header_AfterBackup
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_AfterBackup", resourceCulture);
            }
        }

        public static string Tab_Header_BackupDefaults
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_BackupDefaults", resourceCulture);
            }
        }

        public static string Tab_Header_Contents
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_Contents", resourceCulture);
            }
        }

        public static string Tab_Header_FileNames
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_FileNames", resourceCulture);
            }
        }

        public static string Tab_Header_Format
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_Format", resourceCulture);
            }
        }

        public static string Tab_Header_General
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_General", resourceCulture);
            }
        }

        public static string Tab_Header_Log
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_Log", resourceCulture);
            }
        }

        public static string Tab_Header_Notifications
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_Notifications", resourceCulture);
            }
        }

        public static string Tab_Header_RestoreDefaults
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_RestoreDefaults", resourceCulture);
            }
        }

        public static string Tab_Header_RestoreFolderNames
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_RestoreFolderNames", resourceCulture);
            }
        }

        public static string Tab_Header_Strategy
        {
            get
            {
                return ResourceManager.GetString("Tab_Header_Strategy", resourceCulture);
            }
        }

        public static string Tab_Info_Advanced
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Advanced", resourceCulture);
            }
        }

        public static string Tab_Info_AfterBackup
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_AfterBackup", resourceCulture);
            }
        }

        public static string Tab_Info_Backup
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Backup", resourceCulture);
            }
        }

        public static string Tab_Info_BackupDefaults
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_BackupDefaults", resourceCulture);
            }
        }

        public static string Tab_Info_BackupStrategy
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_BackupStrategy", resourceCulture);
            }
        }

        public static string Tab_Info_CompressionType
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_CompressionType", resourceCulture);
            }
        }

        public static string Tab_Info_Contents
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Contents", resourceCulture);
            }
        }

        public static string Tab_Info_ExcludedFilesAndFolders
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_ExcludedFilesAndFolders", resourceCulture);
            }
        }

        public static string Tab_Info_FileNames
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_FileNames", resourceCulture);
            }
        }

        public static string Tab_Info_FileNameTemplate
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_FileNameTemplate", resourceCulture);
            }
        }

        public static string Tab_Info_Format
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Format", resourceCulture);
            }
        }

        public static string Tab_Info_General
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_General", resourceCulture);
            }
        }

        public static string Tab_Info_ImageFormat
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_ImageFormat", resourceCulture);
            }
        }

        public static string Tab_Info_ImageType
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_ImageType", resourceCulture);
            }
        }

        public static string Tab_Info_Log
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Log", resourceCulture);
            }
        }

        public static string Tab_Info_Notifications
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Notifications", resourceCulture);
            }
        }

        public static string Tab_Info_Report
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Report", resourceCulture);
            }
        }

        public static string Tab_Info_RestoreDefaults
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_RestoreDefaults", resourceCulture);
            }
        }

        public static string Tab_Info_RestoreFolderNames
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_RestoreFolderNames", resourceCulture);
            }
        }

        public static string Tab_Info_RestoreFolderTemplate
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_RestoreFolderTemplate", resourceCulture);
            }
        }

        public static string Tab_Info_Strategy
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Strategy", resourceCulture);
            }
        }

        public static string Tab_Info_Validation
        {
            get
            {
                return ResourceManager.GetString("Tab_Info_Validation", resourceCulture);
            }
        }

        public static string Tab_Title_Advanced
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Advanced", resourceCulture);
            }
        }

        public static string Tab_Title_AfterBackup
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_AfterBackup", resourceCulture);
            }
        }

        public static string Tab_Title_BackupStrategy
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_BackupStrategy", resourceCulture);
            }
        }

        public static string Tab_Title_CompressionType
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_CompressionType", resourceCulture);
            }
        }

        public static string Tab_Title_Contents
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Contents", resourceCulture);
            }
        }

        public static string Tab_Title_ExcludedFilesAndFolders
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_ExcludedFilesAndFolders", resourceCulture);
            }
        }

        public static string Tab_Title_FileNames
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_FileNames", resourceCulture);
            }
        }

        public static string Tab_Title_FileNameTemplate
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_FileNameTemplate", resourceCulture);
            }
        }

        public static string Tab_Title_Format
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Format", resourceCulture);
            }
        }

        public static string Tab_Title_General
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_General", resourceCulture);
            }
        }

        public static string Tab_Title_ImageFormat
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_ImageFormat", resourceCulture);
            }
        }

        public static string Tab_Title_ImageType
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_ImageType", resourceCulture);
            }
        }

        public static string Tab_Title_Log
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Log", resourceCulture);
            }
        }

        public static string Tab_Title_Notifications
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Notifications", resourceCulture);
            }
        }

        public static string Tab_Title_Report
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Report", resourceCulture);
            }
        }

        public static string Tab_Title_RestoreFolderNames
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_RestoreFolderNames", resourceCulture);
            }
        }

        public static string Tab_Title_RestoreFolderTemplate
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_RestoreFolderTemplate", resourceCulture);
            }
        }

        public static string Tab_Title_Strategy
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Strategy", resourceCulture);
            }
        }

        public static string Tab_Title_Validation
        {
            get
            {
                return ResourceManager.GetString("Tab_Title_Validation", resourceCulture);
            }
        }

        public static string Title
        {
            get
            {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }

        public static string Title_BackupDefaults
        {
            get
            {
                return ResourceManager.GetString("Title_BackupDefaults", resourceCulture);
            }
        }

        public static string Title_BackupJob
        {
            get
            {
                return ResourceManager.GetString("Title_BackupJob", resourceCulture);
            }
        }

        public static string Title_BackupJob_Unnamed
        {
            get
            {
                return ResourceManager.GetString("Title_BackupJob_Unnamed", resourceCulture);
            }
        }

        public static string Title_RestoreDefaults
        {
            get
            {
                return ResourceManager.GetString("Title_RestoreDefaults", resourceCulture);
            }
        }

        public static string VHDExclusions_Hint
        {
            get
            {
                return ResourceManager.GetString("VHDExclusions_Hint", resourceCulture);
            }
        }

        public static string VHDLimitations_Hint
        {
            get
            {
                return ResourceManager.GetString("VHDLimitations_Hint", resourceCulture);
            }
        }
    }
}

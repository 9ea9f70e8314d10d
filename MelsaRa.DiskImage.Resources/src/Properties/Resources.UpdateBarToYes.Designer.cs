namespace MelsaRa.DiskImage.Resources.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // この class は StronglyTypedResourceBuilder というツールが ResGen または Visual Studio を使って自動生成されました。
    // メンバーを追加または削除するには .ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    public partial class Resources {
        
        /// <summary>
        ///   UpdateBarControl_NewVersionAvailable_General に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string UpdateBarControl_NewVersionAvailable_General {
            get {
                return ResourceManager.GetString("UpdateBarControl_NewVersionAvailable_General", resourceCulture);
            }
        }
        
        /// <summary>
        ///   UpdateBarControl_NewVersionAvailable_Version に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string UpdateBarControl_NewVersionAvailable_Version {
            get {
                return ResourceManager.GetString("UpdateBarControl_NewVersionAvailable_Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Validation_Label に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Validation_Label {
            get {
                return ResourceManager.GetString("Validation_Label", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Remember 30 versions に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Version_Keep {
            get {
                return ResourceManager.GetString("Version_Keep", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Don&apos;t remember versions に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Version_StopKeeping {
            get {
                return ResourceManager.GetString("Version_StopKeeping", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Use VHDMount to mount VHD and VHDX disk images without Windows Disk Management. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string WelcomeTitle {
            get {
                return ResourceManager.GetString("WelcomeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Detected の検索されたローカライズ文字列。
        /// </summary>
        public static string When_Automatic {
            get {
                return ResourceManager.GetString("When_Automatic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Edit... に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_Edit {
            get {
                return ResourceManager.GetString("When_Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Create the first backup... に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_FullBackupNow {
            get {
                return ResourceManager.GetString("When_FullBackupNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Create the initial full backup right now. Use this for the first run, or to reset the backup chain from a clean base by forcing a full (non-incremental) backup. The image must be stored compressed - enable compression in the Storage tab first. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_FullBackupNow_Tooltip {
            get {
                return ResourceManager.GetString("When_FullBackupNow_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Off の検索されたローカライズ文字列。
        /// </summary>
        public static string When_Manual {
            get {
                return ResourceManager.GetString("When_Manual", resourceCulture);
            }
        }
        
        /// <summary>
        ///   No schedule or hotplug trigger - run the backup yourself with Run Now or Create Script. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_Manual_Description {
            get {
                return ResourceManager.GetString("When_Manual_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Run the first backup now に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_RunFirstNow {
            get {
                return ResourceManager.GetString("When_RunFirstNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Run now に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_RunNow {
            get {
                return ResourceManager.GetString("When_RunNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Daily の検索されたローカライズ文字列。
        /// </summary>
        public static string When_Summary_Daily {
            get {
                return ResourceManager.GetString("When_Summary_Daily", resourceCulture);
            }
        }
        
        /// <summary>
        ///   On plug-in ({0}) の検索されたローカライズ文字列。
        /// </summary>
        public static string When_Summary_Hotplug {
            get {
                return ResourceManager.GetString("When_Summary_Hotplug", resourceCulture);
            }
        }
        
        /// <summary>
        ///   On plug-in の検索されたローカライズ文字列。
        /// </summary>
        public static string When_Summary_Hotplug_NoName {
            get {
                return ResourceManager.GetString("When_Summary_Hotplug_NoName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Once a day の検索されたローカライズ文字列。
        /// </summary>
        public static string When_Summary_OncePerDay {
            get {
                return ResourceManager.GetString("When_Summary_OncePerDay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Once a day - Run if the scheduled start time was missed に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string When_Summary_RunIfMissed {
            get {
                return ResourceManager.GetString("When_Summary_RunIfMissed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Next &gt; の検索されたローカライズ文字列。
        /// </summary>
        public static string Wizard_Next {
            get {
                return ResourceManager.GetString("Wizard_Next", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &lt; Previous の検索されたローカライズ文字列。
        /// </summary>
        public static string Wizard_Previous {
            get {
                return ResourceManager.GetString("Wizard_Previous", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Start の検索されたローカライズ文字列。
        /// </summary>
        public static string Wizard_Start {
            get {
                return ResourceManager.GetString("Wizard_Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Yes の検索されたローカライズ文字列。
        /// </summary>
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}

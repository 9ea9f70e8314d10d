namespace MelsaRa.DiskImage.Resources.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Scheduling {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Scheduling() {
        }
        
        /// <summary>
        ///   このクラスで使用するキャッシュされた ResourceManager のインスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.DiskImage.Resources.Properties.Scheduling", typeof(Scheduling).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての resource lookup に対し現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   April の検索されたローカライズ文字列。
        /// </summary>
        public static string April {
            get {
                return ResourceManager.GetString("April", resourceCulture);
            }
        }

        /// <summary>
        ///   August の検索されたローカライズ文字列。
        /// </summary>
        public static string August {
            get {
                return ResourceManager.GetString("August", resourceCulture);
            }
        }

        /// <summary>
        ///   To automate the execution of your backup strategy, you need to either exclude the image file from the backup dialog, or if you include it, uncheck the option &quot;Configure execution policy&quot;.に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Automate_Info {
            get {
                return ResourceManager.GetString("Automate_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Automate execution of backup strategy に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Automate_Title {
            get {
                return ResourceManager.GetString("Automate_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Configure execution policy に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Automate_Toggle {
            get {
                return ResourceManager.GetString("Automate_Toggle", resourceCulture);
            }
        }

        /// <summary>
        ///   To automate the execution of your backup strategy, you need to either exclude the image file from the backup dialog, or disable &quot;Configure execution policy&quot;.に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Automation_EitherOr {
            get {
                return ResourceManager.GetString("Automation_EitherOr", resourceCulture);
            }
        }

        /// <summary>
        ///   Force differential backup の検索されたローカライズ文字列。
        /// </summary>
        public static string BackupOption_Differential {
            get {
                return ResourceManager.GetString("BackupOption_Differential", resourceCulture);
            }
        }

        /// <summary>
        ///   Force full backup の検索されたローカライズ文字列。
        /// </summary>
        public static string BackupOption_Full {
            get {
                return ResourceManager.GetString("BackupOption_Full", resourceCulture);
            }
        }

        /// <summary>
        ///   Force incremental backup の検索されたローカライズ文字列。
        /// </summary>
        public static string BackupOption_Incremental {
            get {
                return ResourceManager.GetString("BackupOption_Incremental", resourceCulture);
            }
        }

        /// <summary>
        ///   No action の検索されたローカライズ文字列。
        /// </summary>
        public static string BackupOption_None {
            get {
                return ResourceManager.GetString("BackupOption_None", resourceCulture);
            }
        }

        /// <summary>
        ///   Use backup strategy の検索されたローカライズ文字列。
        /// </summary>
        public static string BackupOption_UseStrategy {
            get {
                return ResourceManager.GetString("BackupOption_UseStrategy", resourceCulture);
            }
        }

        /// <summary>
        ///   Backup strategy の検索されたローカライズ文字列。
        /// </summary>
        public static string BackupStrategy {
            get {
                return ResourceManager.GetString("BackupStrategy", resourceCulture);
            }
        }

        /// <summary>
        ///   Day(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Days {
            get {
                return ResourceManager.GetString("Days", resourceCulture);
            }
        }

        /// <summary>
        ///   December の検索されたローカライズ文字列。
        /// </summary>
        public static string December {
            get {
                return ResourceManager.GetString("December", resourceCulture);
            }
        }

        /// <summary>
        ///   Not planned の検索されたローカライズ文字列。
        /// </summary>
        public static string DisplayNextRun_NotPlanned {
            get {
                return ResourceManager.GetString("DisplayNextRun_NotPlanned", resourceCulture);
            }
        }

        /// <summary>
        ///   Every の検索されたローカライズ文字列。
        /// </summary>
        public static string Every {
            get {
                return ResourceManager.GetString("Every", resourceCulture);
            }
        }

        /// <summary>
        ///   February の検索されたローカライズ文字列。
        /// </summary>
        public static string February {
            get {
                return ResourceManager.GetString("February", resourceCulture);
            }
        }

        /// <summary>
        ///   First の検索されたローカライズ文字列。
        /// </summary>
        public static string First {
            get {
                return ResourceManager.GetString("First", resourceCulture);
            }
        }

        /// <summary>
        ///   Fourth の検索されたローカライズ文字列。
        /// </summary>
        public static string Fourth {
            get {
                return ResourceManager.GetString("Fourth", resourceCulture);
            }
        }

        /// <summary>
        ///   After 12 hours の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_12hours {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_12hours", resourceCulture);
            }
        }

        /// <summary>
        ///   After 1 day の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_1day {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_1day", resourceCulture);
            }
        }

        /// <summary>
        ///   After 1 hour の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_1hour {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_1hour", resourceCulture);
            }
        }

        /// <summary>
        ///   After 1 week の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_1week {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_1week", resourceCulture);
            }
        }

        /// <summary>
        ///   After 2 days の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_2days {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_2days", resourceCulture);
            }
        }

        /// <summary>
        ///   After 2 weeks の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_2weeks {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_2weeks", resourceCulture);
            }
        }

        /// <summary>
        ///   After 30 minutes の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_30mins {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_30mins", resourceCulture);
            }
        }

        /// <summary>
        ///   After 3 days の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_3days {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_3days", resourceCulture);
            }
        }

        /// <summary>
        ///   After 4 hours の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_4hours {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_4hours", resourceCulture);
            }
        }

        /// <summary>
        ///   After 4 weeks の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_4weeks {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_4weeks", resourceCulture);
            }
        }

        /// <summary>
        ///   After 5 days の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_5days {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_5days", resourceCulture);
            }
        }

        /// <summary>
        ///   After 8 hours の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_8hours {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_8hours", resourceCulture);
            }
        }

        /// <summary>
        ///   Custom (days) の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_Custom {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_Custom", resourceCulture);
            }
        }

        /// <summary>
        ///   Earliest next run の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_Header {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_Header", resourceCulture);
            }
        }

        /// <summary>
        ///   Idle time after which the plugged-in device is eligible for another backup run. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Hotplug_NextRunDelay_Info {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Allow running again right after plug-in の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_None {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_None", resourceCulture);
            }
        }

        /// <summary>
        ///   Wait の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_NextRunDelay_Text {
            get {
                return ResourceManager.GetString("Hotplug_NextRunDelay_Text", resourceCulture);
            }
        }

        /// <summary>
        ///   Hotplug triggers only apply to removable drives. This image file is on non-removable storage, so plug-in events will not be detected. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Hotplug_RequiresRemovable {
            get {
                return ResourceManager.GetString("Hotplug_RequiresRemovable", resourceCulture);
            }
        }

        /// <summary>
        ///   10 minutes の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_10mins {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_10mins", resourceCulture);
            }
        }

        /// <summary>
        ///   15 seconds の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_15secs {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_15secs", resourceCulture);
            }
        }

        /// <summary>
        ///   1 minute の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_1min {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_1min", resourceCulture);
            }
        }

        /// <summary>
        ///   2 minutes の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_2mins {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_2mins", resourceCulture);
            }
        }

        /// <summary>
        ///   30 minutes の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_30mins {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_30mins", resourceCulture);
            }
        }

        /// <summary>
        ///   30 seconds の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_30secs {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_30secs", resourceCulture);
            }
        }

        /// <summary>
        ///   5 minutes の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_5mins {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_5mins", resourceCulture);
            }
        }

        /// <summary>
        ///   5 seconds の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_5secs {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_5secs", resourceCulture);
            }
        }

        /// <summary>
        ///   Custom (seconds) の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_Custom {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_Custom", resourceCulture);
            }
        }

        /// <summary>
        ///   Backup starts の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_Header {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_Header", resourceCulture);
            }
        }

        /// <summary>
        ///   Delay before the backup starts after the rule fires. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Hotplug_StartDelay_Info {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Immediately の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_None {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_None", resourceCulture);
            }
        }

        /// <summary>
        ///   After の検索されたローカライズ文字列。
        /// </summary>
        public static string Hotplug_StartDelay_Text {
            get {
                return ResourceManager.GetString("Hotplug_StartDelay_Text", resourceCulture);
            }
        }

        /// <summary>
        ///   The tray-application is not running at the moment. A scheduled task will automatically be created to run the backup after plug-in. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Hotplug_TrayNotRunning_Warning {
            get {
                return ResourceManager.GetString("Hotplug_TrayNotRunning_Warning", resourceCulture);
            }
        }

        /// <summary>
        ///   Hour(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Interval_Hours {
            get {
                return ResourceManager.GetString("Interval_Hours", resourceCulture);
            }
        }

        /// <summary>
        ///   Minute(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Interval_Minutes {
            get {
                return ResourceManager.GetString("Interval_Minutes", resourceCulture);
            }
        }

        /// <summary>
        ///   Every hour の検索されたローカライズ文字列。
        /// </summary>
        public static string Interval_OneHour {
            get {
                return ResourceManager.GetString("Interval_OneHour", resourceCulture);
            }
        }

        /// <summary>
        ///   Every minute の検索されたローカライズ文字列。
        /// </summary>
        public static string Interval_OneMinute {
            get {
                return ResourceManager.GetString("Interval_OneMinute", resourceCulture);
            }
        }

        /// <summary>
        ///   Second(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Interval_Seconds {
            get {
                return ResourceManager.GetString("Interval_Seconds", resourceCulture);
            }
        }

        /// <summary>
        ///   January の検索されたローカライズ文字列。
        /// </summary>
        public static string January {
            get {
                return ResourceManager.GetString("January", resourceCulture);
            }
        }

        /// <summary>
        ///   July の検索されたローカライズ文字列。
        /// </summary>
        public static string July {
            get {
                return ResourceManager.GetString("July", resourceCulture);
            }
        }

        /// <summary>
        ///   June の検索されたローカライズ文字列。
        /// </summary>
        public static string June {
            get {
                return ResourceManager.GetString("June", resourceCulture);
            }
        }

        /// <summary>
        ///   Last の検索されたローカライズ文字列。
        /// </summary>
        public static string Last {
            get {
                return ResourceManager.GetString("Last", resourceCulture);
            }
        }

        /// <summary>
        ///   Last の検索されたローカライズ文字列。
        /// </summary>
        public static string LastDay {
            get {
                return ResourceManager.GetString("LastDay", resourceCulture);
            }
        }

        /// <summary>
        ///   March の検索されたローカライズ文字列。
        /// </summary>
        public static string March {
            get {
                return ResourceManager.GetString("March", resourceCulture);
            }
        }

        /// <summary>
        ///   May の検索されたローカライズ文字列。
        /// </summary>
        public static string May {
            get {
                return ResourceManager.GetString("May", resourceCulture);
            }
        }

        /// <summary>
        ///   Month(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Months {
            get {
                return ResourceManager.GetString("Months", resourceCulture);
            }
        }

        /// <summary>
        ///   Please ensure that the start date and time are in the future and later than &quot;Last run&quot;. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Msg_StartBoundaryInThePast_Text {
            get {
                return ResourceManager.GetString("Msg_StartBoundaryInThePast_Text", resourceCulture);
            }
        }

        /// <summary>
        ///   Start date in the past の検索されたローカライズ文字列。
        /// </summary>
        public static string Msg_StartBoundaryInThePast_Title {
            get {
                return ResourceManager.GetString("Msg_StartBoundaryInThePast_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   When the VHDMount program is located on a portable network or USB device, backup schedule triggers are not available This is because Windows Task Scheduler bases its information on very specific drive info while mounting. If the drive letter for the portable device is different per machine, the schedule will run on the base machine, but fail on any other. We record a warning once the first trigger is added to give you the chance to find an alternative, or to simply cancel and not save your changes. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string NotAvailableDialog_Scheduling_Portable {
            get {
                return ResourceManager.GetString("NotAvailableDialog_Scheduling_Portable", resourceCulture);
            }
        }

        /// <summary>
        ///   November の検索されたローカライズ文字列。
        /// </summary>
        public static string November {
            get {
                return ResourceManager.GetString("November", resourceCulture);
            }
        }

        /// <summary>
        ///   October の検索されたローカライズ文字列。
        /// </summary>
        public static string October {
            get {
                return ResourceManager.GetString("October", resourceCulture);
            }
        }

        /// <summary>
        ///   {0} and the first run will happen on {1} and repeat every {2}. The task will stop if it is running longer than {3}. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ReccurencePattern_RunImmediatelyAndPlanned_Template {
            get {
                return ResourceManager.GetString("ReccurencePattern_RunImmediatelyAndPlanned_Template", resourceCulture);
            }
        }

        /// <summary>
        ///   {0}, and repeat indefinitely. The task will stop if it is running longer than {1}. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ReccurencePattern_RunImmediatelyOnly {
            get {
                return ResourceManager.GetString("ReccurencePattern_RunImmediatelyOnly", resourceCulture);
            }
        }

        /// <summary>
        ///   Runs immediately and repeats without interruption に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Recurrence_Continuous_Immediate {
            get {
                return ResourceManager.GetString("Recurrence_Continuous_Immediate", resourceCulture);
            }
        }

        /// <summary>
        ///   Runs immediately and repeats の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Continuous_Immediate_Short {
            get {
                return ResourceManager.GetString("Recurrence_Continuous_Immediate_Short", resourceCulture);
            }
        }

        /// <summary>
        ///   Runs immediately and repeats every {0} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Continuous_WithInterval {
            get {
                return ResourceManager.GetString("Recurrence_Continuous_WithInterval", resourceCulture);
            }
        }

        /// <summary>
        ///   Daily starting {0} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Daily {
            get {
                return ResourceManager.GetString("Recurrence_Daily", resourceCulture);
            }
        }

        /// <summary>
        ///   Every {0} days starting {1} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Daily_EveryN {
            get {
                return ResourceManager.GetString("Recurrence_Daily_EveryN", resourceCulture);
            }
        }

        /// <summary>
        ///   When plugged in に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Recurrence_Hotplug {
            get {
                return ResourceManager.GetString("Recurrence_Hotplug", resourceCulture);
            }
        }

        /// <summary>
        ///   Hourly starting {0} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Hourly {
            get {
                return ResourceManager.GetString("Recurrence_Hourly", resourceCulture);
            }
        }

        /// <summary>
        ///   Every {0} hours starting {1} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Hourly_EveryN {
            get {
                return ResourceManager.GetString("Recurrence_Hourly_EveryN", resourceCulture);
            }
        }

        /// <summary>
        ///   Every {0} hours starting {1} and ending {2} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Hourly_EveryN_WithEnd {
            get {
                return ResourceManager.GetString("Recurrence_Hourly_EveryN_WithEnd", resourceCulture);
            }
        }

        /// <summary>
        ///   Hourly starting {0} and ending {1} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Hourly_WithEnd {
            get {
                return ResourceManager.GetString("Recurrence_Hourly_WithEnd", resourceCulture);
            }
        }

        /// <summary>
        ///   Monthly starting {0} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Monthly {
            get {
                return ResourceManager.GetString("Recurrence_Monthly", resourceCulture);
            }
        }

        /// <summary>
        ///   At {0} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Once {
            get {
                return ResourceManager.GetString("Recurrence_Once", resourceCulture);
            }
        }

        /// <summary>
        ///   Weekly starting {0} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Weekly {
            get {
                return ResourceManager.GetString("Recurrence_Weekly", resourceCulture);
            }
        }

        /// <summary>
        ///   Every {0} weeks starting {1} の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Weekly_EveryN {
            get {
                return ResourceManager.GetString("Recurrence_Weekly_EveryN", resourceCulture);
            }
        }

        /// <summary>
        ///   Weekly の検索されたローカライズ文字列。
        /// </summary>
        public static string Recurrence_Weekly_NoDay {
            get {
                return ResourceManager.GetString("Recurrence_Weekly_NoDay", resourceCulture);
            }
        }

        /// <summary>
        ///   Immediately の検索されたローカライズ文字列。
        /// </summary>
        public static string RunImmediately {
            get {
                return ResourceManager.GetString("RunImmediately", resourceCulture);
            }
        }

        /// <summary>
        ///   Run when a matching device is plugged in に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunMode_Hotplug_Desc {
            get {
                return ResourceManager.GetString("RunMode_Hotplug_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   On device plug-in に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunMode_Hotplug_Title {
            get {
                return ResourceManager.GetString("RunMode_Hotplug_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Backups are always run manually. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunMode_Manual_Note {
            get {
                return ResourceManager.GetString("RunMode_Manual_Note", resourceCulture);
            }
        }

        /// <summary>
        ///   Run automatically at specified times に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunMode_Schedule_Desc {
            get {
                return ResourceManager.GetString("RunMode_Schedule_Desc", resourceCulture);
            }
        }

        /// <summary>
        ///   On a schedule に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunMode_Schedule_Title {
            get {
                return ResourceManager.GetString("RunMode_Schedule_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Run on schedule の検索されたローカライズ文字列。
        /// </summary>
        public static string RunOnSchedule {
            get {
                return ResourceManager.GetString("RunOnSchedule", resourceCulture);
            }
        }

        /// <summary>
        ///   Please note that the schedule for backup strategies is not supported by the admin-free version of Windows Task Scheduler.に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunOnSchedule_Info {
            get {
                return ResourceManager.GetString("RunOnSchedule_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Run on target の検索されたローカライズ文字列。
        /// </summary>
        public static string RunOnTarget {
            get {
                return ResourceManager.GetString("RunOnTarget", resourceCulture);
            }
        }

        /// <summary>
        ///   Once this is on, the getter-function for &quot;TargetFolder&quot; will check if there is an &quot;$Targetdrive&quot; variable, and only if there is one it will replace it the target path with the drive-letter found on the plugged-in device. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string RunOnTarget_Info {
            get {
                return ResourceManager.GetString("RunOnTarget_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Save only の検索されたローカライズ文字列。
        /// </summary>
        public static string SaveOnly {
            get {
                return ResourceManager.GetString("SaveOnly", resourceCulture);
            }
        }

        /// <summary>
        ///   Repeat after each execution finisheed の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Continuous_Interval {
            get {
                return ResourceManager.GetString("Schedule_Continuous_Interval", resourceCulture);
            }
        }

        /// <summary>
        ///   When RunIfMissed is set, and the device was off during the last scheduled period, it will start immediately once plugged in. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Continuous_Interval_Info {
            get {
                return ResourceManager.GetString("Schedule_Continuous_Interval_Info", resourceCulture);
            }
        }

        /// <summary>
        ///   Days の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Days {
            get {
                return ResourceManager.GetString("Schedule_Days", resourceCulture);
            }
        }

        /// <summary>
        ///   Email に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_EmailNotification {
            get {
                return ResourceManager.GetString("Schedule_EmailNotification", resourceCulture);
            }
        }

        /// <summary>
        ///   In order to send email notifications after execution finished, open the email settings dialog and save your settings once. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_EmailNotification_Setup {
            get {
                return ResourceManager.GetString("Schedule_EmailNotification_Setup", resourceCulture);
            }
        }

        /// <summary>
        ///   Enable end date の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_EnableEndDate {
            get {
                return ResourceManager.GetString("Schedule_EnableEndDate", resourceCulture);
            }
        }

        /// <summary>
        ///   &apos;End&apos; の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_End {
            get {
                return ResourceManager.GetString("Schedule_End", resourceCulture);
            }
        }

        /// <summary>
        ///   Frequency &apos;{0}&apos; was found in the configuration file and does not match the options offered in the automation schedule dialog. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Frequency {
            get {
                return ResourceManager.GetString("Schedule_Frequency", resourceCulture);
            }
        }

        /// <summary>
        ///   Day に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Monthly_Day {
            get {
                return ResourceManager.GetString("Schedule_Monthly_Day", resourceCulture);
            }
        }

        /// <summary>
        ///   Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Monthly_ShortMonths {
            get {
                return ResourceManager.GetString("Schedule_Monthly_ShortMonths", resourceCulture);
            }
        }

        /// <summary>
        ///   During these days の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_OnTheseDays {
            get {
                return ResourceManager.GetString("Schedule_OnTheseDays", resourceCulture);
            }
        }

        /// <summary>
        ///   Perform that action per day of execution の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_PerDayStrategy {
            get {
                return ResourceManager.GetString("Schedule_PerDayStrategy", resourceCulture);
            }
        }

        /// <summary>
        ///   Do nothing の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_PostAction_DoNothing {
            get {
                return ResourceManager.GetString("Schedule_PostAction_DoNothing", resourceCulture);
            }
        }

        /// <summary>
        ///   Hibernate の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_PostAction_Hibernate {
            get {
                return ResourceManager.GetString("Schedule_PostAction_Hibernate", resourceCulture);
            }
        }

        /// <summary>
        ///   Shut down の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_PostAction_Shutdown {
            get {
                return ResourceManager.GetString("Schedule_PostAction_Shutdown", resourceCulture);
            }
        }

        /// <summary>
        ///   Sleep の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_PostAction_Sleep {
            get {
                return ResourceManager.GetString("Schedule_PostAction_Sleep", resourceCulture);
            }
        }

        /// <summary>
        ///   Every の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Recur_Every {
            get {
                return ResourceManager.GetString("Schedule_Recur_Every", resourceCulture);
            }
        }

        /// <summary>
        ///   hour(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Recur_Hours {
            get {
                return ResourceManager.GetString("Schedule_Recur_Hours", resourceCulture);
            }
        }

        /// <summary>
        ///   Run immediately and repeat の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Run_Continuous {
            get {
                return ResourceManager.GetString("Schedule_Run_Continuous", resourceCulture);
            }
        }

        /// <summary>
        ///   Once a day の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Run_Daily {
            get {
                return ResourceManager.GetString("Schedule_Run_Daily", resourceCulture);
            }
        }

        /// <summary>
        ///   Once an hour の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Run_Hourly {
            get {
                return ResourceManager.GetString("Schedule_Run_Hourly", resourceCulture);
            }
        }

        /// <summary>
        ///   Monthly の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Run_Monthly {
            get {
                return ResourceManager.GetString("Schedule_Run_Monthly", resourceCulture);
            }
        }

        /// <summary>
        ///   Once の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Run_Once {
            get {
                return ResourceManager.GetString("Schedule_Run_Once", resourceCulture);
            }
        }

        /// <summary>
        ///   Once a week の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Run_Weekly {
            get {
                return ResourceManager.GetString("Schedule_Run_Weekly", resourceCulture);
            }
        }

        /// <summary>
        ///   Run every の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_RunEvery {
            get {
                return ResourceManager.GetString("Schedule_RunEvery", resourceCulture);
            }
        }

        /// <summary>
        ///   Run the task as soon as possible after a scheduled start is missed の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_RunIfMissed {
            get {
                return ResourceManager.GetString("Schedule_RunIfMissed", resourceCulture);
            }
        }

        /// <summary>
        ///   Start the task only if the computer is on AC power の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_RunOnBattery {
            get {
                return ResourceManager.GetString("Schedule_RunOnBattery", resourceCulture);
            }
        }

        /// <summary>
        ///   Hotplug に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Section_Hotplug {
            get {
                return ResourceManager.GetString("Schedule_Section_Hotplug", resourceCulture);
            }
        }

        /// <summary>
        ///   Schedule に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Section_Schedule {
            get {
                return ResourceManager.GetString("Schedule_Section_Schedule", resourceCulture);
            }
        }

        /// <summary>
        ///   Unattended execution に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_Section_Unattended {
            get {
                return ResourceManager.GetString("Schedule_Section_Unattended", resourceCulture);
            }
        }

        /// <summary>
        ///   Start の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Start {
            get {
                return ResourceManager.GetString("Schedule_Start", resourceCulture);
            }
        }

        /// <summary>
        ///   Start に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_StartRow {
            get {
                return ResourceManager.GetString("Schedule_StartRow", resourceCulture);
            }
        }

        /// <summary>
        ///   Wake the computer to run this task に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_WakeToRun {
            get {
                return ResourceManager.GetString("Schedule_WakeToRun", resourceCulture);
            }
        }

        /// <summary>
        ///   Set the wake timer on boot from off state, boot sector updates, or offline updates. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_WakeToRun_Hint {
            get {
                return ResourceManager.GetString("Schedule_WakeToRun_Hint", resourceCulture);
            }
        }

        /// <summary>
        ///   Week(s) の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_Weeks {
            get {
                return ResourceManager.GetString("Schedule_Weeks", resourceCulture);
            }
        }

        /// <summary>
        ///   After the scheduled task の検索されたローカライズ文字列。
        /// </summary>
        public static string Schedule_WhenFinished {
            get {
                return ResourceManager.GetString("Schedule_WhenFinished", resourceCulture);
            }
        }

        /// <summary>
        ///   When the scheduled task is finished に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Schedule_WhenFinished_Title {
            get {
                return ResourceManager.GetString("Schedule_WhenFinished_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Windows Task Scheduler Error Reporting に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ScheduledTask_Error_Message {
            get {
                return ResourceManager.GetString("ScheduledTask_Error_Message", resourceCulture);
            }
        }

        /// <summary>
        ///   Windows Task Scheduler Error の検索されたローカライズ文字列。
        /// </summary>
        public static string ScheduledTask_Error_Title {
            get {
                return ResourceManager.GetString("ScheduledTask_Error_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Execution policies rely on the presence of the TargetMarker file, and therefore can not be used without defining a target folder. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ScheduledTask_Invalid_ExecutionPolicyRequiresTargetFolder {
            get {
                return ResourceManager.GetString("ScheduledTask_Invalid_ExecutionPolicyRequiresTargetFolder", resourceCulture);
            }
        }

        /// <summary>
        ///   Backup strategy &apos;{0}&apos; requires one-or-more backup files, but none were found. The base file &apos;{1}&apos; does neither exist inside &apos;{2}&apos; nor inside any of its sub-folders. The recommended retention strategy (Scheduling &gt; Unattended execution) is therefore not possible before a base backup was created. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ScheduledTask_Invalid_MissingBackupFiles {
            get {
                return ResourceManager.GetString("ScheduledTask_Invalid_MissingBackupFiles", resourceCulture);
            }
        }

        /// <summary>
        ///   Configuration file &apos;{0}&apos; does not contain a true &apos;AllowCreateFullBackup&apos; and therefore will not continue the backup strategy &apos;{1}&apos;, as without a base file, potential incremental or differential backups to find would be pointless. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ScheduledTask_Invalid_NoBaseBackup {
            get {
                return ResourceManager.GetString("ScheduledTask_Invalid_NoBaseBackup", resourceCulture);
            }
        }

        /// <summary>
        ///   We can not save any changes UNLESS you select or enter a storage folder. The task scheduler can only schedule with a target, never paths relative to the executing directory の検索されたローカライズ文字列。
        /// </summary>
        public static string ScheduledTask_Invalid_NoTargetFolder {
            get {
                return ResourceManager.GetString("ScheduledTask_Invalid_NoTargetFolder", resourceCulture);
            }
        }

        /// <summary>
        ///   The current backup strategy selected &apos;{0}&apos; was found in the configuration file and has its retention strategy marked as NEVER. Please follow the recommendations below for automation: に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ScheduledTask_Invalid_RetentionPolicyRisk {
            get {
                return ResourceManager.GetString("ScheduledTask_Invalid_RetentionPolicyRisk", resourceCulture);
            }
        }

        /// <summary>
        ///   An error was detected, please see the backup strategy below this headline for a more descriptive situation. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string ScheduledTask_Warning_Tooltip {
            get {
                return ResourceManager.GetString("ScheduledTask_Warning_Tooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Remove Schedule に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string SchedulingDialog_RemoveSchedule {
            get {
                return ResourceManager.GetString("SchedulingDialog_RemoveSchedule", resourceCulture);
            }
        }

        /// <summary>
        ///   Automation control に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string SchedulingDialog_Title {
            get {
                return ResourceManager.GetString("SchedulingDialog_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Hotplug control に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string SchedulingDialog_Title_HotplugOnly {
            get {
                return ResourceManager.GetString("SchedulingDialog_Title_HotplugOnly", resourceCulture);
            }
        }

        /// <summary>
        ///   Schedule control に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string SchedulingDialog_Title_ScheduleOnly {
            get {
                return ResourceManager.GetString("SchedulingDialog_Title_ScheduleOnly", resourceCulture);
            }
        }

        /// <summary>
        ///   Windows Task Scheduler service isn&apos;t available. Please start the service &apos;Schedule&apos; and try again. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string SchedulingUnavailable_NoService {
            get {
                return ResourceManager.GetString("SchedulingUnavailable_NoService", resourceCulture);
            }
        }

        /// <summary>
        ///   Windows Task Scheduler API isn&apos;t installed. Please ensure the folder &apos;%WINDIR%\System32\Tasks\Microsoft\VHDMount&apos; exists, or create it if not and try again. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string SchedulingUnavailable_NotInstalled {
            get {
                return ResourceManager.GetString("SchedulingUnavailable_NotInstalled", resourceCulture);
            }
        }

        /// <summary>
        ///   Second の検索されたローカライズ文字列。
        /// </summary>
        public static string Second {
            get {
                return ResourceManager.GetString("Second", resourceCulture);
            }
        }

        /// <summary>
        ///   Select all の検索されたローカライズ文字列。
        /// </summary>
        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }

        /// <summary>
        ///   September の検索されたローカライズ文字列。
        /// </summary>
        public static string September {
            get {
                return ResourceManager.GetString("September", resourceCulture);
            }
        }

        /// <summary>
        ///   Third の検索されたローカライズ文字列。
        /// </summary>
        public static string Third {
            get {
                return ResourceManager.GetString("Third", resourceCulture);
            }
        }

        /// <summary>
        ///   Day に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string WeekDay {
            get {
                return ResourceManager.GetString("WeekDay", resourceCulture);
            }
        }

        /// <summary>
        ///   Friday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Friday {
            get {
                return ResourceManager.GetString("WeekDay_Friday", resourceCulture);
            }
        }

        /// <summary>
        ///   Monday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Monday {
            get {
                return ResourceManager.GetString("WeekDay_Monday", resourceCulture);
            }
        }

        /// <summary>
        ///   Saturday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Saturday {
            get {
                return ResourceManager.GetString("WeekDay_Saturday", resourceCulture);
            }
        }

        /// <summary>
        ///   Sunday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Sunday {
            get {
                return ResourceManager.GetString("WeekDay_Sunday", resourceCulture);
            }
        }

        /// <summary>
        ///   Thursday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Thursday {
            get {
                return ResourceManager.GetString("WeekDay_Thursday", resourceCulture);
            }
        }

        /// <summary>
        ///   Tuesday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Tuesday {
            get {
                return ResourceManager.GetString("WeekDay_Tuesday", resourceCulture);
            }
        }

        /// <summary>
        ///   Wednesday の検索されたローカライズ文字列。
        /// </summary>
        public static string WeekDay_Wednesday {
            get {
                return ResourceManager.GetString("WeekDay_Wednesday", resourceCulture);
            }
        }
    }
}

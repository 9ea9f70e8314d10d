namespace MelsaRa.ShellConfig.WinApp.Properties {

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("MelsaRa.ShellConfig.WinApp.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string ApplicationName {
            get {
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }

        public static string Button_Close {
            get {
                return ResourceManager.GetString("Button_Close", resourceCulture);
            }
        }

        public static string Driver_ChooseInf {
            get {
                return ResourceManager.GetString("Driver_ChooseInf", resourceCulture);
            }
        }

        public static string Driver_LoadNetwork {
            get {
                return ResourceManager.GetString("Driver_LoadNetwork", resourceCulture);
            }
        }

        public static string Driver_LoadStorage {
            get {
                return ResourceManager.GetString("Driver_LoadStorage", resourceCulture);
            }
        }

        public static string Driver_Loaded {
            get {
                return ResourceManager.GetString("Driver_Loaded", resourceCulture);
            }
        }

        public static string Driver_NoneLoaded {
            get {
                return ResourceManager.GetString("Driver_NoneLoaded", resourceCulture);
            }
        }

        public static string Driver_Title {
            get {
                return ResourceManager.GetString("Driver_Title", resourceCulture);
            }
        }

        public static string MoreThanOneWindowsFound {
            get {
                return ResourceManager.GetString("MoreThanOneWindowsFound", resourceCulture);
            }
        }

        public static string NetworkAndInternetOK {
            get {
                return ResourceManager.GetString("NetworkAndInternetOK", resourceCulture);
            }
        }

        public static string NetworkAndNoInternet {
            get {
                return ResourceManager.GetString("NetworkAndNoInternet", resourceCulture);
            }
        }

        public static string Network_IPAddress {
            get {
                return ResourceManager.GetString("Network_IPAddress", resourceCulture);
            }
        }

        public static string NoNetwork {
            get {
                return ResourceManager.GetString("NoNetwork", resourceCulture);
            }
        }

        public static string NoNetworkDevices {
            get {
                return ResourceManager.GetString("NoNetworkDevices", resourceCulture);
            }
        }

        public static string NoWindowsFound {
            get {
                return ResourceManager.GetString("NoWindowsFound", resourceCulture);
            }
        }

        public static string OptimalScreenConfig {
            get {
                return ResourceManager.GetString("OptimalScreenConfig", resourceCulture);
            }
        }

        public static string OptimalScreenConfigAvailable {
            get {
                return ResourceManager.GetString("OptimalScreenConfigAvailable", resourceCulture);
            }
        }

        public static string Screen_Current {
            get {
                return ResourceManager.GetString("Screen_Current", resourceCulture);
            }
        }

        public static string Screen_Optimal {
            get {
                return ResourceManager.GetString("Screen_Optimal", resourceCulture);
            }
        }

        public static string Title_Network {
            get {
                return ResourceManager.GetString("Title_Network", resourceCulture);
            }
        }

        public static string Title_Screen {
            get {
                return ResourceManager.GetString("Title_Screen", resourceCulture);
            }
        }

        public static string Title_TargetOS {
            get {
                return ResourceManager.GetString("Title_TargetOS", resourceCulture);
            }
        }

        public static string UnknownOS {
            get {
                return ResourceManager.GetString("UnknownOS", resourceCulture);
            }
        }

        public static string WindowsFound {
            get {
                return ResourceManager.GetString("WindowsFound", resourceCulture);
            }
        }

        public static string WindowsVersion_Edition {
            get {
                return ResourceManager.GetString("WindowsVersion_Edition", resourceCulture);
            }
        }

        public static string WindowsVersion_OSBuild {
            get {
                return ResourceManager.GetString("WindowsVersion_OSBuild", resourceCulture);
            }
        }
    }
}

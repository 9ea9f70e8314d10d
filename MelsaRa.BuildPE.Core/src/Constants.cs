using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelsaRa.BuildPE.Core
{
    public static class Constants
    {
        public static string EntryAssemblyLocation
        {
            get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
        }

        /// <summary>
        /// Settings directory of the UI, to be copied into the image before a build starts
        /// </summary>
        public static string SettingsSourceDirectory { get; set; }

        /// <summary>
        /// Set when only the extracted media is available.
        /// </summary>
        public static bool MediaOnly { get; set; }

        /// <summary>
        /// Folder name imported settings are written and read under.
        /// </summary>
        public const string SettingsImageFolderName = "OOSettings";

        /// <summary>
        /// The label of the prepared data partition.
        /// </summary>
        public const string PreparedPartitionLabel = "OODI";

        /// <summary>
        /// The drive letter of the prepared partition; null until one is set.
        /// </summary>
        public static char? PreparedPartitionLetter { get; set; }

        public static uint MajorEntryAssemblyVersion
        {
            get
            {
                var attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                AssemblyFileVersionAttribute versionAttribute = null;
                if( attributes.Length > 0 )
                {
                    versionAttribute = attributes[0] as AssemblyFileVersionAttribute;
                }
                if( versionAttribute != null )
                {
                    var versions = versionAttribute.Version.Split('.');
                    // A version with no dot is treated as unreadable and falls back to 1.
                    if( versions.Length > 1 )
                    {
                        // Convert.ToUInt16 throws on a major part above 65535 or a non-number, and
                        // that exception leaves the getter.
                        return Convert.ToUInt16(versions[0]);
                    }
                }
                return 1;
            }
        }

        public static CultureInfo GetCurrentCultureInfo()
        {
            // An application-wide UI culture wins over the current thread's own.
            return CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;
        }
    }
}

/*
 * Supplies the app's branding strings and product identity values, some as compile-time constants
 * and others as static members set once from Config.Product and ProductIdentity.DiskImage when the
 * type initializes.
 */
using MelsaRa.BuildPE.Core;
using Config = MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.BuildPE.WinApp.Configuration
{
    public static class Globals
    {
        public const string CompanyShortName = "Northwind";
        public const string FolderCompanyName = "Northwind Labs";
        public const string FolderCompanyShortName = "NW";

        public static string ApplicationName { get { return "Northwind BuildPE"; } }
        public static string BlueConName { get { return "Northwind BlueCon"; } }
        public static string SyspectrName { get { return "Northwind Syspectr"; } }

        public const string HomeURI = "https://www.northwind.example/";

        public static void Init() { }

        /// <summary>
        /// Settable at runtime; starts from Config.Product.MajorString.
        /// </summary>
        public static string ProductVersion { get; set; } = Config.Product.MajorString;
        /// <summary>
        /// These read DiskImage once at type initialization, so later changes there are not seen
        /// here.
        /// </summary>
        public static string ProductName = $"Northwind {ProductIdentity.DiskImage.Name}";
        public static string ProductShort = ProductIdentity.DiskImage.ProductShort;
        public static string MediaVolumeLabel = ProductIdentity.DiskImage.MediaVolumeLabel;
        public static string CompanyLogoPath = "MelsaRaLogoPath";
    }
}

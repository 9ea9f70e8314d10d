using MelsaRa.BuildPE.WinApp.Configuration;
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.BuildPE.WinApp.Properties;

public class CustomResourceManager : ResourceManager
{
    public CustomResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }

    /// <summary>
    /// A missing resource comes back as an empty string, never null. For example, "Welcome to
    /// #APPNAME#" is returned with Globals.ApplicationName inserted.
    /// </summary>
    public override string GetString(string name, CultureInfo? culture) {
        return ReplacePlaceholders(base.GetString(name, culture) ?? string.Empty);
    }

    /// <summary>
    /// The replacements run one after another, and each is ordinal and case-sensitive, so
    /// "#appname#" is left unchanged. If an inserted value itself held a marker handled by a later
    /// step, that marker would be replaced as well.
    /// </summary>
    private static string ReplacePlaceholders(string textWithPlaceholders) {
        textWithPlaceholders = textWithPlaceholders.Replace("#PRODUCTNAME#", Globals.ProductName);
        textWithPlaceholders = textWithPlaceholders.Replace("#APPNAME#", Globals.ApplicationName);
        textWithPlaceholders = textWithPlaceholders.Replace("#SYSPECTRNAME#", Globals.SyspectrName);
        textWithPlaceholders = textWithPlaceholders.Replace("#BLUECON#", Globals.BlueConName);
        textWithPlaceholders = textWithPlaceholders.Replace("#COMPANYSHORTNAME#", "Vendor");
        textWithPlaceholders = textWithPlaceholders.Replace("#APPVERSION#", Shared.Lib.Base.Config.Product.VersionString);
        textWithPlaceholders = textWithPlaceholders.Replace("#APPEXE#", Shared.Lib.Base.Config.Product.ExecutableFile);
        textWithPlaceholders = textWithPlaceholders.Replace("#COPYRIGHT#", Shared.Lib.Base.Config.Product.Copyright);
        textWithPlaceholders = textWithPlaceholders.Replace("#HOMEURI#", "https://www.vendor.example/");
        return textWithPlaceholders;
    }
}

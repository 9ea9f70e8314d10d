// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the few user settings read before the full settings load.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    public class BasicUserSettings : SettingsBase
    {
        public BasicUserSettings() : base(SettingsTypeEnum.User) { }

        public string Language { get; set; } = string.Empty;

        public string WindowPosition { get; set; } = string.Empty;

        public AppViewModeEnum AppViewMode { get; set; } = AppViewModeEnum.UseSystem;

        public string LanguageCulture => ConvertLangCodeToCulture(Language);

        /// <summary>Reads language, window position and view mode from the user settings file, whatever else it holds.</summary>
        public void Init(string filename)
        {
            try
            {
                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                    return;
                XElement root = XDocument.Load(filename).Root;
                if (root == null)
                    return;
                Language = Value(root, nameof(Language)) ?? Language;
                WindowPosition = Value(root, nameof(WindowPosition)) ?? WindowPosition;
                if (Enum.TryParse(Value(root, nameof(AppViewMode)), out AppViewModeEnum mode))
                    AppViewMode = mode;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("Basic user settings could not be read from " + filename + ": " + ex.Message);
            }
        }

        private static string Value(XElement root, string name)
            => root.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
    }
}

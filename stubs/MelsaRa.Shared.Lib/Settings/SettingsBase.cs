// Stand-in for the maker's MelsaRa.Shared.Lib (not available): settings objects kept as XML files.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    [Serializable]
    public class SettingsBase
    {
        public enum SettingsTypeEnum
        {
            Global,
            User,
            Data,
            Config
        }

        public enum AppViewModeEnum
        {
            UseSystem,
            Light,
            Dark
        }

        private string _savedState;

        protected SettingsBase() : this(SettingsTypeEnum.User) { }

        protected SettingsBase(SettingsTypeEnum settingsType)
        {
            SettingsType = settingsType;
        }

        [XmlIgnore]
        public SettingsTypeEnum SettingsType { get; private set; }

        /// <summary>The file this settings object is loaded from and saved to: per user or for all users, under company and product.</summary>
        public virtual string GetConfigFilename()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            string company = entry.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            string product = entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? entry.GetName().Name;
            string root = Environment.GetFolderPath(SettingsType == SettingsTypeEnum.User
                ? Environment.SpecialFolder.ApplicationData
                : Environment.SpecialFolder.CommonApplicationData);
            string folder = string.IsNullOrEmpty(company) ? Path.Combine(root, product) : Path.Combine(root, company, product);
            if (SettingsType == SettingsTypeEnum.Data)
                folder = Path.Combine(folder, "Data");
            return Path.Combine(folder, entry.GetName().Name + (SettingsType == SettingsTypeEnum.Global ? "_global" : string.Empty) + ".cfg");
        }

        /// <summary>Defaults for a missing or damaged file; null when the file cannot be read.</summary>
        public static SettingsBase Load(Type type, string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return (SettingsBase)Activator.CreateInstance(type);

            string xml;
            try
            {
                xml = ReadAllText(filename);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Settings file " + filename + " could not be read", ex);
                return null;
            }

            try
            {
                using var reader = XmlReader.Create(new StringReader(xml));
                return (SettingsBase)new XmlSerializer(type).Deserialize(reader);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Settings file " + filename + " is damaged; defaults are used", ex);
                return (SettingsBase)Activator.CreateInstance(type);
            }
        }

        /// <summary>The error reading the file ends in, or null when it can be read (or does not exist).</summary>
        public static Exception GetReadError(string filename)
        {
            try
            {
                if (File.Exists(filename))
                    ReadAllText(filename);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static string ReadAllText(string filename)
        {
            using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, true);
            return reader.ReadToEnd();
        }

        private string Serialize()
        {
            var serializer = new XmlSerializer(GetType());
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, settings))
                serializer.Serialize(writer, this);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>Takes the current content as the saved state; Save(false) writes only what differs from it.</summary>
        public void SaveState()
        {
            _savedState = Serialize();
        }

        private Exception _lastSaveError;

        /// <summary>The error of the last Save, null when it succeeded.</summary>
        public Exception GetLastSaveError() => _lastSaveError;

        /// <summary>Writes the settings to their file (via a temporary file), unless nothing changed and force is off.
        /// A failure is logged and kept for <see cref="GetLastSaveError"/>.</summary>
        public void Save(bool force)
        {
            _lastSaveError = null;
            string filename = GetConfigFilename();
            string xml = Serialize();
            if (!force && xml == _savedState && File.Exists(filename))
                return;
            try
            {
                MelsaRa.Shared.Lib.Storage.AtomicFile.WriteAllText(filename, xml);
                _savedState = xml;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Settings could not be saved to " + filename, ex);
                _lastSaveError = ex;
            }
        }

        /// <summary>Turns a language code ("de", "EN", "fr-FR") into a culture name; null when there is none.</summary>
        public static string ConvertLangCodeToCulture(string langCode)
        {
            if (string.IsNullOrWhiteSpace(langCode))
                return null;
            string code = langCode.Trim();
            try
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(code);
                if (culture.IsNeutralCulture)
                    culture = CultureInfo.CreateSpecificCulture(culture.Name);
                return culture.Name;
            }
            catch (CultureNotFoundException)
            {
                Internals.Log?.Warning("Unknown language code: " + code);
                return null;
            }
        }
    }
}

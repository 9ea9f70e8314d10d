using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskImage.Shared.Configuration.Settings
{
    /// <summary>
    /// Base of the global and the user settings: both are kept as the product's settings file in
    /// the folder that <see cref="SharedConfig.GetAppDataFolder"/> gives for their kind.
    /// </summary>
    public class CommonSettings : SettingsBase
    {
        protected CommonSettings(SettingsTypeEnum settingsType) : base(settingsType) { }

        public override string GetConfigFilename()
        {
            return Path.Combine(SharedConfig.GetAppDataFolder(SettingsType), SharedGlobals.AppConfigFilename);
        }

        /// <summary>
        /// Writes the settings; without <paramref name="force"/> only when they changed since the last load or save.
        /// </summary>
        public new void Save(bool force = false)
        {
            base.Save(force);
        }
    }
}

using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskImage.Shared.Configuration.Settings
{
    public class CommonSettings : SettingsBase
    {
        protected CommonSettings(SettingsTypeEnum settingsType) : base(settingsType) { }
    }
}

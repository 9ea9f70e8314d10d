using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    public class BackupSet : SettingsBase
    {
        public BackupSet() : base(SettingsTypeEnum.Config) { }
    }
}

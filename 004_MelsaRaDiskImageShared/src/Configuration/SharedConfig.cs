namespace MelsaRa.DiskImage.Shared.Configuration
{
    public static class SharedConfig
    {
        public static GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public static UserSettings UserSettings { get; set; } = new UserSettings();
    }
}

namespace MelsaRa.DiskImage.Shared.Configuration
{
    /// <summary>The page the tray application asks the main window to show.</summary>
    public enum NavigationTarget { Backups, Settings, Tasks, Reports, Home, RestoreBackups = Backups, Start = Home, Navigation = Home }
}

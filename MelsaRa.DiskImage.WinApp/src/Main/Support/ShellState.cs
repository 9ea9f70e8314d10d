/*
 * Enumerations that MainWindow uses to track shell state: which workflow is active, which
 * navigation section is shown, what kind of operation runs, and how far the current workflow has
 * progressed. Each one starts with None, so a default value means "nothing".
 */
using MelsaRa.DiskImage.WinApp.UI.Main;

namespace MelsaRa.DiskImage.WinApp.UI.Main.Support
{
    public enum AppWorkflow
    {
        None,
        BackupFullSystem,
        BackupDrivesPartitions,
        BackupFiles,
        RestoreBackup,
        CloneDisk
    }

    public enum AppSection
    {
        None,
        Dashboard,
        Backup,
        BackupDestinations,
        Restore,
        Clone,
        Tasks,
        Reports,
        Tools,
        Recovery
    }

    public enum WorkOperation
    {
        None,
        Backup,
        Restore,
        Clone
    }

    public enum WorkflowStep
    {
        None,
        Initial,
        Selection,
        Configured,
        Running,
        Completed
    }
}

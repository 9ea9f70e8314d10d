/*
 * Bundles the commands a backup set card can run into one object. Every property is init-only, so
 * the set of actions is fixed once the object is built. Any of them may be left null, and that
 * action then has no command to bind to.
 */
using System.Windows.Input;

namespace MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards
{
    public sealed class BackupSetCardCommands
    {
        public ICommand? ViewDetailsCommand { get; init; }
        public ICommand? RunBackupNowCommand { get; init; }
        public ICommand? RestoreCommand { get; init; }
        public ICommand? ViewRestorePointsCommand { get; init; }
        public ICommand? EditScheduleCommand { get; init; }
        public ICommand? EnableScheduleCommand { get; init; }
        public ICommand? DisableScheduleCommand { get; init; }
        public ICommand? DeleteTaskCommand { get; init; }
        public ICommand? RunTaskNowCommand { get; init; }
        public ICommand? OpenLocationCommand { get; init; }
        public ICommand? MoveBackupCommand { get; init; }
        public ICommand? RenameBackupSetCommand { get; init; }
        public ICommand? DeleteBackupCommand { get; init; }
        public ICommand? PropertiesCommand { get; init; }
        public ICommand? TogglePinCommand { get; init; }
    }
}

// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): asks for the credentials of a network share destination.
using System.Windows;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.Shared.Lib.DiskControls.Dialogs
{
    /// <summary>Edits a network share destination; on success the share is connected and the credentials stored.</summary>
    public class AddNetworkShareDialog
    {
        private readonly IBackupDestinationEnvironment _environment;
        private readonly BackupDestination.BackupDestination _destination;

        public AddNetworkShareDialog(IBackupDestinationEnvironment environment, BackupDestination.BackupDestination destination)
        {
            _environment = environment;
            _destination = destination ?? new BackupDestination.BackupDestination { Type = BackupDestinationType.NetworkShare };
        }

        public Window Owner { get; set; }

        public BackupDestination.BackupDestination Result { get; private set; }

        public bool? ShowDialog()
        {
            var copy = _destination.Clone();
            if (copy.Type is not (BackupDestinationType.RealNetwork or BackupDestinationType.Unc or BackupDestinationType.SmbShare))
                copy.Type = BackupDestinationType.NetworkShare;
            var editor = new BackupDestinationEditor(copy, new[] { copy.Type }, _environment, new BackupDestinationDialogOptions { ShowSetAsPrimaryOption = false }) { Owner = Owner };
            bool? result = editor.ShowDialog();
            Result = result == true ? editor.Result : null;
            return result;
        }
    }
}

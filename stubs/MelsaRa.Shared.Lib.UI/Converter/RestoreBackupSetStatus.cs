// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): outcome of a backup set as the restore list shows it.
namespace MelsaRa.Shared.Lib.UI.Converter
{
    public enum RestoreBackupSetStatus { Successful, CompletedWithWarnings, Failed, NoBackupsFound, StorageDisconnected }
}

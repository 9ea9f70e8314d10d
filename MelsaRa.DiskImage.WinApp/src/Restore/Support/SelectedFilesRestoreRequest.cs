/*
 * Carries a backup set and a backup file together as one immutable tuple value.
 */
using System;

using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Support
{
    public sealed class SelectedFilesRestoreRequest(BackupSet backupSet, BackupFile backupFile) : Tuple<BackupSet, BackupFile>(backupSet, backupFile)
    {
    }
}

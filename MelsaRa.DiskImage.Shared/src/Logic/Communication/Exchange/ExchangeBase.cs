/*
 * Holds the backup set and derives the status exchange file path, status.xml inside the backup
 * set's folder, which the client and server subclasses share.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;

using System.IO;



namespace MelsaRa.DiskImage.Shared.Logic.Communication.Exchange
{
    public class ExchangeBase
    {
        protected BackupSet BackupSet;

        public string Folder
        {
            get { return BackupSet.BackupSetFolder; }
        }

        public string Filename
        {
            get { return Path.Combine(Folder, "status.xml"); }
        }

        public ExchangeBase(BackupSet backupSet)
        {
            BackupSet = backupSet;
        }
    }
}

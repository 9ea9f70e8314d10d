/*
 * Writes a status message to the backup set's status file and retries on I/O errors, returning
 * false if the write keeps failing.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;

using System.IO;
using System.Threading;



namespace MelsaRa.DiskImage.Shared.Logic.Communication.Exchange
{
    public class ExchangeClient : ExchangeBase
    {
        public ExchangeClient(BackupSet backupSet)
            : base(backupSet)
        {
        }

        public bool SendMessage(StatusMessage msg)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    // FileMode.Create truncates any earlier content, so the file holds only the
                    // message written last.
                    using (FileStream fileStream = new FileStream(Filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        MessageStream messageStream = new MessageStream(fileStream);
                        messageStream.SendMessageToServer(msg);
                        return true;
                    }
                }
                catch (IOException)
                {
                    retryCount++;
                    // Ten attempts with 500 ms pauses in between: nine sleeps, about 4.5 seconds,
                    // before giving up with false; exceptions other than IOException propagate.
                    if (retryCount == 10)
                    {
                        return false;
                    }
                    Thread.Sleep(500);
                }
            }
        }
    }
}

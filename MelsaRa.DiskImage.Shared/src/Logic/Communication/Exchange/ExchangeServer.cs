/*
 * Reads one status message from the backup set's status file, logging and retrying on any
 * exception, and returns null after ten failed attempts.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;

using MelsaRa.Shared.Lib.Base.Logging;

using System;
using System.IO;
using System.Threading;



namespace MelsaRa.DiskImage.Shared.Logic.Communication.Exchange
{
    public class ExchangeServer : ExchangeBase
    {
        public ExchangeServer(BackupSet backupSet)
            : base(backupSet)
        {
        }

        public StatusMessage ReceiveMessage()
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    // FileShare.ReadWrite matches the writer's sharing mode, and FileMode.Open
                    // throws if no message has been written yet, which is treated as a retryable
                    // failure.
                    using (FileStream fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        MessageStream messageStream = new MessageStream(fileStream);
                        return messageStream.ReceiveMessageFromClient();
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("ReceiveMessageFromClient failed");
                    Internals.Log?.Error(ex);
                    retryCount++;
                    // The tenth failure ends the loop after about 4.5 seconds of total waiting.
                    if (retryCount == 10)
                    {
                        return null;
                    }
                    Thread.Sleep(500);
                }
            }
        }
    }
}

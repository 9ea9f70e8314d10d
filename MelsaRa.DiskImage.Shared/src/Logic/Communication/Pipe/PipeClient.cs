using MelsaRa.DiskImage.Shared.Logic.Backup;

using MelsaRa.Shared.Lib.Base.Logging;


using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;



namespace MelsaRa.DiskImage.Shared.Logic.Communication.Pipe
{
    public class PipeClient
    {
        /// <summary>Connect timeout per send.</summary>
        private const int ConnectTimeoutMs = 5000;

        /// <summary>Bound on queued-but-unsent messages; after a timeout the queue could otherwise grow without limit.</summary>
        private const int MaxQueuedMessages = 256;

        /// <summary>
        /// Shared by every caller in the process. The size bound is enforced only in SendMessage,
        /// not by the collection.
        /// </summary>
        private static readonly BlockingCollection<StatusMessage> Queue = new BlockingCollection<StatusMessage>(new ConcurrentQueue<StatusMessage>());
        private static readonly object StartLock = new object();
        private static Thread _sender;

        public PipeClient()
        {
        }

        /// <summary>
        /// SendMessage enqueues the status message for the background sender.
        /// It never connects or writes on the caller's thread, so a missing or wedged
        /// diskimageservice can never block the backup path. Messages are delivered
        /// in FIFO order on a dedicated background thread.
        /// </summary>
        public static bool SendMessage(StatusMessage msg)
        {
            if (msg == null)
            {
                return false;
            }
            // Started before the bound check, so even a full queue always has a consumer draining
            // it.
            EnsureSender();
            // When full, the oldest queued progress update is dropped. If none is queued, only an
            // incoming progress update is refused. State transitions are added even beyond
            // MaxQueuedMessages.
            if (Queue.Count >= MaxQueuedMessages && !TryDropOldestProgress())
            {
                // queue full of state transitions (server wedged?) - drop the newest progress
                // update if that is what arrived, otherwise keep the transition message
                if (msg.IsUpdateProgress)
                {
                    return false;
                }
            }
            Queue.Add(msg);
            return true;
        }

        private static void EnsureSender()
        {
            if (_sender != null)
            {
                return;
            }
            lock (StartLock)
            {
                // Second check under the lock, so two first callers racing cannot start two sender
                // threads.
                if (_sender != null)
                {
                    return;
                }
                // A background thread does not keep the process alive. Messages still queued at
                // exit are lost.
                _sender = new Thread(SenderLoop) { IsBackground = true, Name = "DiskImage tray status sender" };
                _sender.Start();
            }
        }

        private static void SenderLoop()
        {
            // Blocks while the queue is empty. CompleteAdding is never called, so this loop lasts
            // for the life of the process.
            foreach (StatusMessage m in Queue.GetConsumingEnumerable())
            {
                try
                {
                    Deliver(m);
                }
                catch (Exception ex)
                {
                    // never let a single failed delivery kill the sender thread
                    Internals.Log?.Debug("PipeClient: status message not delivered: " + ex.Message);
                }
            }
        }

        /// <summary>Connect to the named pipe server and send one message; false if the server is unreachable.</summary>
        private static bool Deliver(StatusMessage msg)
        {
            // No server pipe means the message is dropped without retry. SenderLoop ignores the
            // false result.
            if (!NamedPipeCheck.PipeExists(PipeConfig.PipeName))
            {
                return false;
            }
            using (NamedPipeClientStream client = new NamedPipeClientStream(PipeConfig.ServerName, PipeConfig.PipeName, PipeDirection.Out))
            {
                // Hello messages wait only 10 ms. The TimeoutException is caught in SenderLoop and
                // the message is discarded.
                client.Connect(msg.IsHello ? 10 : ConnectTimeoutMs);
                MessageStream messageStream = new MessageStream(client);
                messageStream.SendMessageToServer(msg);
                // Ensure the bytes are pushed to the server before the client outbound stream
                // is closed during Dispose. Pipe close should not discard an intact, accepted
                // message.
                client.Flush();
                return true;
            }
        }

        /// <summary>Remove the oldest queued progress message to make room; false if there is none.</summary>
        private static bool TryDropOldestProgress()
        {
            // Each item present now is cycled once from the head to the tail, which keeps the
            // survivors in order. Example: [P1, T, P2] becomes [T, P2].
            int count = Queue.Count;
            bool dropped = false;
            for (int i = 0; i < count; i++)
            {
                if (!Queue.TryTake(out StatusMessage m))
                {
                    break;
                }
                // Only the first, oldest progress update found is removed.
                if (!dropped && m.IsUpdateProgress)
                {
                    dropped = true;
                    continue;
                }
                Queue.Add(m);
            }
            return dropped;
        }
    }
}

using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.Threading;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Lazily starts a single shared <see cref="DiskImageEAL"/> instance the
    /// first time image support is needed. The engine is created on a separate
    /// thread which is joined; on failure we remember it and degrade image
    /// support rather than crash the whole app.
    /// </summary>
    internal static class DiskImageEngine
    {
        /// <summary>The shared engine once it has started.</summary>
        public static DiskImageEAL? DiskImageEAL { get; set; } = null;

        /// <summary>True once the engine has started successfully.</summary>
        public static bool DiskImageInitialized { get; set; } = false;

        /// <summary>Background thread that runs the native engine initialization.</summary>
        private static Thread? DiskImageInitThread = null;

        /// <summary>
        /// Set once initialization fails. Image support stays disabled for the
        /// rest of the session rather than retrying a doomed start on every file.
        /// </summary>
        private static bool DiskImageInitFailed = false;

        private static readonly object StartLock = new();

        /// <summary>
        /// Starts the disk image engine if it is not already running.
        /// </summary>
        /// <returns>True if the engine is usable; false if image support is unavailable.</returns>
        public static bool Start()
        {
            // Two open requests can arrive together. Both would otherwise see
            // DiskImageEAL == null and start the engine twice.
            lock (StartLock)
            {
                // After one failed start every later call returns false at once and never retries.
                if (DiskImageInitFailed)
                    return false;

                // Both flags are checked, so a set flag without an engine instance starts the
                // engine again.
                if (DiskImageInitialized && DiskImageEAL != null)
                    return true;

                Exception? initFailure = null;

                // The engine is created on its own thread, and the lock is held through Join, so
                // callers wait until initialization has finished.
                DiskImageInitThread = new Thread(() =>
                {
                    try
                    {
                        DiskImageEAL = new DiskImageEAL();
                        DiskImageInitialized = true;
                    }
                    catch (Exception ex)
                    {
                        // The exception is captured here, because an exception on a thread would
                        // not reach the Join below.
                        initFailure = ex;
                    }
                });

                DiskImageInitThread.Start();
                DiskImageInitThread.Join();

                if (initFailure != null)
                {
                    // Degrade gracefully: switch image support off for this
                    // session instead of crashing the app.
                    DiskImageEAL = null;
                    DiskImageInitialized = false;
                    DiskImageInitFailed = true;
                    Log?.Error($"{nameof(DiskImageEngine)}.{nameof(Start)}: engine unavailable, disk-image support is switched off for this session", initFailure);
                    return false;
                }

                // This is true here only if the constructor completed on the init thread.
                return DiskImageInitialized;
            }
        }
    }
}

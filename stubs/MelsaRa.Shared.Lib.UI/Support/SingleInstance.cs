// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): one running instance per application id.
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public class SingleInstance
    {
        private readonly Guid _id;
        private Mutex _mutex;

        public SingleInstance(Guid id)
        {
            _id = id;
        }

        private static string MutexName(Guid id) => "Local\\" + id.ToString("B");

        /// <summary>True when no other process holds this application's id; the id is then held until DeInitialize.</summary>
        public bool IsFirstInstanceOfApplication(bool alertUser = true)
        {
            if (_mutex != null)
                return true;
            var mutex = new Mutex(true, MutexName(_id), out bool createdNew);
            if (createdNew)
            {
                _mutex = mutex;
                return true;
            }
            mutex.Dispose();
            MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions.SingleInstanceEx.ShowRunningInstance();
            if (alertUser)
                MessageBox.Show(Process.GetCurrentProcess().ProcessName + " is already running.", string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        public void DeInitialize()
        {
            if (_mutex == null)
                return;
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            _mutex.Dispose();
            _mutex = null;
        }

        public static bool IsInstanceRunning(Guid id)
        {
            if (!Mutex.TryOpenExisting(MutexName(id), out Mutex mutex))
                return false;
            mutex.Dispose();
            return true;
        }
    }
}

/*
 * Reports whether two or more running processes share the given name, disposing each Process
 * object it obtained.
 */
using System.Diagnostics;

namespace MelsaRa.DiskImage.Shared.Logic.Hardware
{
    public static class ProcessLookup
    {
        /// <summary>Whether more than one process of the given name (without ".exe") is running.</summary>
        public static bool IsProcessRunningMoreThanOnce(string processName)
        {
            Process[] processes = Array.Empty<Process>();
            try
            {
                processes = Process.GetProcessesByName(processName);
                // The count includes the calling process when its own name is given.
                return processes.Length > 1;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                // Stays empty if the lookup threw.
                foreach (var process in processes)
                    process.Dispose();
            }
        }
    }
}

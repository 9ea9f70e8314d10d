using System.Runtime.InteropServices;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>Names the processes that hold files open below a folder (Restart Manager).</summary>
    public static class FileLockDiagnostics
    {
        private const int MaxFiles = 1000;
        private const int ErrorMoreData = 234;

        public static void LogHolders(string directory)
        {
            try
            {
                string[] files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Take(MaxFiles).ToArray();
                if (files.Length == 0)
                {
                    return;
                }
                if (RmStartSession(out uint session, 0, Guid.NewGuid().ToString("N")) != 0)
                {
                    return;
                }
                try
                {
                    if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0)
                    {
                        return;
                    }
                    uint needed = 0, count = 0;
                    RM_PROCESS_INFO[] processes = null;
                    int result = RmGetList(session, out needed, ref count, null, out _);
                    if (result == ErrorMoreData && needed > 0)
                    {
                        processes = new RM_PROCESS_INFO[needed];
                        count = needed;
                        result = RmGetList(session, out needed, ref count, processes, out _);
                    }
                    if (result != 0 || processes == null)
                    {
                        LogClass.WriteToLog("No process is known to hold files in " + directory);
                        return;
                    }
                    foreach (RM_PROCESS_INFO process in processes.Take((int)count))
                    {
                        LogClass.WriteToLog($"{directory} is held by {process.strAppName} (process {process.Process.dwProcessId})");
                    }
                }
                finally
                {
                    RmEndSession(session);
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);
    }
}

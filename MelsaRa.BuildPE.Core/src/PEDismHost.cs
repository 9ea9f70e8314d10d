using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>
    /// The process's one DISM API instance: started with the application, shut down with it.
    /// </summary>
    public static class PEDismHost
    {
        private static DismLayer current;

        public static DismLayer Current =>
            current ?? throw new InvalidOperationException("DISM is not initialized (PEDismHost.Initialize).");

        public static void Initialize(DismLogLevel logLevel)
        {
            if (current != null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(LogClass.ProgramDataFolder);
                current = new DismLayer(logLevel, Path.Combine(LogClass.ProgramDataFolder, "dism.log"));
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
        }

        public static void Shutdown()
        {
            current?.Dispose();
            current = null;
        }
    }
}

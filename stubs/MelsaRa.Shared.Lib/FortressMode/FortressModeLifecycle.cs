// Stand-in for the maker's FortressMode library (not available): entering the recovery environment (FortressMode) once, through its boot entry.
using System;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.Shared.FortressMode.Logic
{
    public class FortressModeParameters
    {
        public Action<FortressModeParameters> SaveSettingsCallback { get; set; }
        /// <summary>The BCD identifier ("{guid}") of the recovery environment's boot entry.</summary>
        public string ExclusiveModeIdentifier { get; set; }
        public string ExclusiveModeVersion { get; set; }
        public string ProductName { get; set; }
        public string ProductShort { get; set; }
        public string ProductVersion { get; set; }
        public string FortressMode { get; set; }
        public string BootEntryDescription { get; set; }
        public string REProductStartPath { get; set; }
        public string ProductGlobalDataDirectory { get; set; }
        public bool RecoveryMenuOnAbnormalExit { get; set; }
        public string ExitHint { get; set; }
        public int HelpID { get; set; }
        public char[] BitLockerDataDrivesToSuspend { get; set; } = Array.Empty<char>();
        public string[] AdditionalProgramFiles { get; set; } = Array.Empty<string>();
    }

    public static class FortressModeLifecycle
    {
        /// <summary>The texts logged when a step fails.</summary>
        public class Messages
        {
            public string ArmFailed { get; set; }
            public string PreparationFailed { get; set; }
            public string RestartFailed { get; set; }
        }

        /// <summary>Asks, arms the one-time boot, prepares and restarts; a failing step undoes the ones before.</summary>
        public static bool ActivateFortressMode(FortressModeParameters parameters, string warning, Func<bool> preparation,
            Action rollback, Messages messages, Func<string, bool> confirm)
        {
            if (string.IsNullOrEmpty(parameters?.ExclusiveModeIdentifier))
            {
                Internals.Log?.Error("FortressMode: no recovery environment is installed (no boot entry identifier).");
                return false;
            }
            if (confirm != null && !confirm(warning))
                return false;

            if (!RunBcdEdit("/bootsequence", parameters.ExclusiveModeIdentifier))
            {
                Internals.Log?.Error("FortressMode: " + messages?.ArmFailed);
                return false;
            }
            if (preparation != null && !preparation())
            {
                Internals.Log?.Error("FortressMode: " + messages?.PreparationFailed);
                Disarm();
                return false;
            }
            if (ProcessManager.StartProcess("shutdown.exe", new ProcessManager.Parameters { Args = new[] { "/r", "/t", "0" } }) == null)
            {
                Internals.Log?.Error("FortressMode: " + messages?.RestartFailed);
                rollback?.Invoke();
                Disarm();
                return false;
            }
            Internals.Log?.Info($"FortressMode: restarting into {parameters.ProductName} {parameters.FortressMode} ({parameters.ExclusiveModeIdentifier})");
            return true;
        }

        private static void Disarm() => RunBcdEdit("/deletevalue", "{bootmgr}", "bootsequence");

        private static bool RunBcdEdit(params string[] args)
        {
            try
            {
                var info = new ProcessStartInfo("bcdedit.exe") { UseShellExecute = false, CreateNoWindow = true };
                foreach (string arg in args)
                    info.ArgumentList.Add(arg);
                using Process process = Process.Start(info);
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("bcdedit " + string.Join(" ", args) + " failed", ex);
                return false;
            }
        }
    }
}

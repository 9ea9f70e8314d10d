// Stand-in for the maker's FortressMode library (not available): builds the recovery environment (Windows RE image with the program) and its boot entry.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Logging;
using RecoveryEnvironment = MelsaRa.Shared.WinRE.WinRE;

namespace MelsaRa.Shared.FortressMode.Logic
{
    public static class FortressModeEnvironment
    {
        /// <summary>Folder and image name of the environment (\Recovery\OODI\OODI.wim), where the product looks for it.</summary>
        private const string PayloadName = "OODI";

        /// <summary>Copies winre.wim, adds the program as its shell, registers the boot entry and records it in the parameters.</summary>
        public static bool Build(FortressModeParameters parameters, Action<string> report)
        {
            string payload = RecoveryEnvironment.GetProductPayloadDirectory(PayloadName);
            string newImage = Path.Combine(payload, PayloadName + ".new.wim");
            string mount = Path.Combine(Path.GetTempPath(), "FortressMode." + Guid.NewGuid().ToString("N"));
            try
            {
                string source = RecoveryEnvironment.GetRecoveryImagePath(true).Select(folder => Path.Combine(folder, "winre.wim")).FirstOrDefault()
                    ?? throw new FileNotFoundException("No Windows RE image (winre.wim) was found.");
                report?.Invoke("Copying " + source);
                Directory.CreateDirectory(payload);
                File.Copy(source, newImage, true);
                File.SetAttributes(newImage, FileAttributes.Normal);
                Directory.CreateDirectory(mount);
                report?.Invoke("Mounting the image");
                Dism($"/Mount-Image /ImageFile:\"{newImage}\" /Index:1 /MountDir:\"{mount}\"");
                bool commit = false;
                try
                {
                    report?.Invoke("Adding " + parameters.ProductName);
                    AddProgram(parameters, mount);
                    commit = true;
                }
                finally
                {
                    report?.Invoke("Saving the image");
                    Dism($"/Unmount-Image /MountDir:\"{mount}\" /{(commit ? "Commit" : "Discard")}");
                }
                File.Move(newImage, Path.Combine(payload, PayloadName + ".wim"), true);
                report?.Invoke("Creating the boot entry");
                Guid entry = RecoveryEnvironment.RegisterBootEnvironment(PayloadName, parameters.ExclusiveModeIdentifier, parameters.BootEntryDescription);
                parameters.ExclusiveModeIdentifier = entry.ToString("B");
                parameters.ExclusiveModeVersion = parameters.ProductVersion;
                Internals.Log?.Info($"FortressMode: environment built in {payload}, boot entry {parameters.ExclusiveModeIdentifier}");
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("FortressMode: building the environment failed", ex);
                report?.Invoke(ex.Message);
                return false;
            }
            finally
            {
                try
                {
                    File.Delete(newImage);
                    if (Directory.Exists(mount))
                        Directory.Delete(mount, true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Internals.Log?.Warning("FortressMode: cleanup failed: " + ex.Message);
                }
            }
        }

        private static void AddProgram(FortressModeParameters parameters, string mount)
        {
            string startPath = parameters.REProductStartPath.Substring(Path.GetPathRoot(parameters.REProductStartPath).Length);
            string programDir = Path.Combine(mount, Path.GetDirectoryName(startPath));
            CopyFolder(AppContext.BaseDirectory, programDir);
            File.Copy(Environment.ProcessPath, Path.Combine(mount, startPath), true);
            foreach (string file in parameters.AdditionalProgramFiles ?? Array.Empty<string>())
                File.Copy(file, Path.Combine(programDir, Path.GetFileName(file)), true);

            string script = Path.Combine(programDir, "FortressMode.cmd");
            File.WriteAllLines(script, new[]
            {
                "@echo off",
                $"\"{parameters.REProductStartPath}\"",
                parameters.RecoveryMenuOnAbnormalExit ? @"if errorlevel 1 if exist X:\sources\recovery\recenv.exe X:\sources\recovery\recenv.exe" : "rem",
                string.IsNullOrEmpty(parameters.ExitHint) ? "rem" : "echo " + EscapeForEcho(parameters.ExitHint)
            });
            File.WriteAllLines(Path.Combine(mount, @"Windows\System32\winpeshl.ini"), new[]
            {
                "[LaunchApps]",
                @"%SYSTEMROOT%\System32\wpeinit.exe",
                @"%SYSTEMROOT%\System32\cmd.exe, /k X:\" + Path.GetRelativePath(mount, script)
            });
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }

        private static string EscapeForEcho(string text) =>
            string.Concat(text.Select(c => "&|<>^()".IndexOf(c) >= 0 ? "^" + c : c.ToString()));

        private static void Dism(string arguments)
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dism.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using Process process = Process.Start(info);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("dism " + arguments + " failed: " + output.Trim());
        }
    }
}

/*
 * Builds a WinPE boot medium from a recovery image, step by step. The steps prepare a WinRE image,
 * mount it with DISM and fill a media folder with host boot files and two BCD stores. They also
 * gather, cache and inject drivers, install packages into the image, commit or discard the mount,
 * and write a BIOS/UEFI ISO with IMAPI2. The public upper-case steps log exceptions instead of
 * throwing and report through return codes, mostly 0 for success or skip and 1 for failure.
 * Progress and messages go out through the static MessageArrivedEvent. Paths come from
 * PEHelper.Vars. Some steps depend on earlier ones: CREATE_WINPE_ISO reads the media folder and
 * the host etfsboot.com/efisys.bin that MOUNT_WINPE_WIM sets up, and COPY_SYSTEM_DRIVERS and
 * IMPORT_SYSTEM_DRIVERS read the driver cache that EXPORT_SYSTEM_DRIVERS fills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using MelsaRa.Shared.WinRE;
using MelsaRa.Shared.WinRE.Dism;
using IMAPI2;
using IMAPI2.Interop;
using IMAPI2.MediaItem;

namespace MelsaRa.BuildPE.Core
{
    internal static class CreateFunctions
    {
        /// <summary>
        /// Raised with a null sender for every progress or message update; the
        /// ProgressChangedEventArgs carry a percentage (0 for plain messages) and the text in
        /// UserState.
        /// </summary>
        public static event NewMessageArrived? MessageArrivedEvent;

        /// <summary>
        /// Mode flag passed to SHCreateStreamOnFile when opening the BIOS and EFI boot images for
        /// the ISO.
        /// </summary>
        private const uint StreamReadShareDenyWrite = 0x20;

        /// <summary>
        /// One client shared for the lifetime of the process; DownloadWinReAsync is its only user
        /// here.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Pairs of INF name and driver version for the devices WMI reports as installed on the
        /// host. EXPORT_SYSTEM_DRIVERS clears and refills it before IsActiveDriver reads it, so
        /// IsActiveDriver finds nothing until that step has run.
        /// </summary>
        private static readonly List<KeyValuePair<string, Version>> DriverInf_Version = new List<KeyValuePair<string, Version>>();
        /// <summary>
        /// DISM mount and unmount progress is routed through ReportDismProgress into
        /// MessageArrivedEvent.
        /// </summary>
        private static readonly IProgress<DismProgressInfo> DismProgress = new SynchronousProgress<DismProgressInfo>(ReportDismProgress);

        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts each report to the captured synchronization
        /// context, this runs the handler at once on the reporting thread, so DISM callbacks reach
        /// MessageArrivedEvent in order and without needing a message loop.
        /// </summary>
        private sealed class SynchronousProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;

            internal SynchronousProgress(Action<T> handler)
            {
                _handler = handler;
            }

            public void Report(T value)
            {
                _handler(value);
            }
        }

        /// <summary>
        /// Installs one package into the PE source tree and returns true only when the install
        /// succeeded. If the package has no x64 download archive, the local ZIP is used; otherwise
        /// the archive is fetched and the named part is placed at its destination. Exceptions are
        /// logged and count as failure. CreatePEDesktop runs only after a successful install.
        /// </summary>
        private static bool ProcessZip(string pathPeSource, OOProductXML oopkg, ServiceFunctions.FsEntry.Language language, ServiceFunctions.SCallback callback, NativeMethods.ProductSubVersion subVersion, bool mainProduct)
        {
            var result = false;
            try
            {
                if (string.IsNullOrWhiteSpace(oopkg.DownloadArchiveX64))
                {
                    result = ServiceFunctions.InstallZip(pathPeSource, oopkg.ZipPath, oopkg.Registry, oopkg.ShellLink, language, callback,
                                                   oopkg.HostFile, oopkg.HostDirectory, oopkg.ClassReg, subVersion, mainProduct);                    
                }
                else
                {
                    result = ServiceFunctions.InstallDownloadArchive(pathPeSource, oopkg.DownloadArchiveX64, oopkg.PathInDownloadArchive,
                                                               oopkg.PathToDownloadDestination, oopkg.DownloadCopy, oopkg.ZipPath,
                                                               oopkg.Registry, oopkg.ShellLink, language, callback, mainProduct, subVersion);
                }
            }
            catch(Exception ex)
            {
                LogClass.LogException(ex);
            }
            if(result)
            {
                ServiceFunctions.CreatePEDesktop(pathPeSource);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Installs the configured package whose ZipPath contains pathOoPckg. It returns 1 for
        /// errors such as a missing directory, file or configuration entry, or a failed install or
        /// commit. It returns 0 on success and also for deliberate skips: a package marked Ignore,
        /// a licence-bound root product with no valid licence, an incompatible edition, or
        /// cancellation.
        /// </summary>
        public static int ADD_OO_PCKG(string pathPeSource, string pathOoPckg)
        {
            LogClass.WriteToLog("ADD_OO_PCKG:" + pathPeSource + " " + pathOoPckg);

            try
            {
                if (Directory.Exists(pathPeSource))
                {
                    if (File.Exists(pathOoPckg))
                    {
                        // Matching is a substring test on ZipPath, so the first configured package
                        // whose path contains the argument wins.
                        var oopckg = PEHelper.OOPCKGS.FirstOrDefault(q => q.ZipPath.Contains(pathOoPckg));
                        if (oopckg == null)
                        {
                            LogClass.WriteToLog("ADD_OO_PCKG failed: No package found for path '" + pathOoPckg + "'. Verify package configuration in OOPCKGS collection.");
                            return 1;
                        }

                        if (oopckg.Ignore)
                        {
                            return 0;
                        }

                        NativeMethods.ProductSubVersion subVersion = NativeMethods.ProductSubVersion.UnbekannteEdition;

                        // The root package decides licensing: the first MainProduct entry, or, if
                        // none exists, the first entry that needs a licence. With neither, nothing
                        // can be checked and the call fails.
                        var lstP = PEHelper.OOPCKGS.Where(q => q.MainProduct);
                        if (lstP.Count() == 0)
                        {
                            lstP = PEHelper.OOPCKGS.Where(q => q.NeedLicence);
                        }

                        if (lstP.Count() == 0)
                        {
                            return 1;
                        }

                        var rootPackage = lstP.First();
                        bool licenseChecked = false;

                        // Each licence is tried in turn; the loop stops at the first one that
                        // yields a known edition. A licence can pass the check yet leave
                        // subVersion at UnbekannteEdition, in which case the loop keeps going.
                        foreach (var license in rootPackage.Licenses)
                        {
                            OOLicense currentLicense = license;
                            if (PEHelper.CheckLicense(rootPackage, ref currentLicense, out subVersion))
                            {
                                licenseChecked = true;
                            }

                            if (subVersion != NativeMethods.ProductSubVersion.UnbekannteEdition)
                            {
                                break;
                            }
                        }

                        // A root product that needs a licence but has none that passes is skipped
                        // with 0 rather than reported as a failure.
                        if (!licenseChecked && rootPackage.NeedLicence)
                        {
                            return 0;
                        }

                        // An empty or null CompatibleEditions list means any edition. Otherwise
                        // some entry's Edition text must contain the edition name; for example, an
                        // Edition of "Pro,Business" accepts a subVersion whose ToString() is
                        // "Pro".
                        if (oopckg.CompatibleEditions is { Length: > 0 } && 
                            !oopckg.CompatibleEditions.Where(q => q.Edition.Contains(subVersion.ToString())).Any())
                        {
                            return 0;
                        }



                        ServiceFunctions.FsEntry.Language language = LocalizationDirectories.UseGermanPackage(Constants.GetCurrentCultureInfo()) ? ServiceFunctions.FsEntry.Language.German : ServiceFunctions.FsEntry.Language.English;
                        // The package is installed as main product only when it is the root
                        // package chosen above, compared by Name.
                        if(ProcessZip(pathPeSource, oopckg, language, Callback, subVersion, oopckg.Name.Equals(rootPackage.Name)))
                        {
                            if (BuildCancellation.IsCancellationRequested)
                            {
                                return 0;
                            }

                            try
                            {
                                // The hive loaded as HKLM\TempHive during the install is unloaded
                                // before the image is committed.
                                NativeMethods.RegUnLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, "TempHive");

                                // The session is opened on the parent of pathPeSource, i.e. the
                                // directory that contains the PE source tree, and the changes are
                                // committed there.
                                using var session = PEDismHost.Current.OpenOfflineSession(Path.Combine(pathPeSource, ".."), false);
                                session.CommitImage(false);
                                LogClass.WriteToLog("ADD_OO_PCKG: Closing session");
                            }
                            catch (Exception ex)
                            {
                                LogClass.LogException(ex);
                                return 1;
                            }
                            return 0;
                        }
                        else
                        {
                            // ProcessZip gives no reason for a failure, so the last Win32 error
                            // code is logged instead.
                            LogClass.LogException(new Win32Exception(Marshal.GetLastWin32Error()));
                            return 1;
                        }
                    }
                    else
                    {
                        MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs(0, "Error: ZIP file does not exist" + Environment.NewLine));
                    }
                }
                else
                {
                    MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs(0, "Error: Image Root does not exist" + Environment.NewLine));
                }
            }
            catch (Exception ex)
            {
                MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs(0, ex.ToString()));
                LogClass.LogException(ex);
            }
            return 1;
        }
        /// <summary>
        /// Resets the workspace under PATH_PE_SOURCE. Exceptions are only logged, so the step
        /// always reports success.
        /// </summary>
        public static int CLEANUP_BUILD()
        {
            try
            {
                BuildWorkspace.PrepareForBuild(PEHelper.Vars["PATH_PE_SOURCE"]);
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
            return 0;
        }

        /// <summary>
        /// Passed to package installation so that its progress and text reach MessageArrivedEvent;
        /// the 0 it returns carries no status.
        /// </summary>
        private static int Callback(int progress, string data)
        {
            MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs(progress, data));
            return 0;
        }

        /// <summary>
        /// Copies one file, overwriting the target, and creates the target's directory first if it
        /// is missing. Returns 1 when the copy throws, for example because the source is missing.
        /// </summary>
        public static int COPY_FILE(string source, string destination)
        {
            try
            {
                var destinationDirectory = Path.GetDirectoryName(destination);
                if (destinationDirectory is not null && !Directory.Exists(destinationDirectory))
                {
                    LogClass.WriteToLog("Creating directory: " + destinationDirectory);
                    Directory.CreateDirectory(destinationDirectory);
                }

                File.Copy(source, destination, true);
                return 0;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
        }

        public static int COPY_FILE_IF_EXISTS(string source, string destination)
        {
            // A missing source is not an error here: it is logged and the call returns 0.
            if (!File.Exists(source))
            {
                LogClass.WriteToLog("COPY_FILE_IF_EXISTS: " + source + " does not exist - nothing to copy.");
                return 0;
            }

            return COPY_FILE(source, destination);
        }

        public static int COPY_DIR(string source, string destination)
        {
            try
            {
                PEHelper.CopyFolder(source, destination);
                return 0;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
        }
        /// <summary>
        /// Mounts the given WIM index into a freshly emptied mountDir, then prepares both the image
        /// and the media folder under PATH_PE_SOURCE. The host's boot manager, BCD, boot.sdi, fonts
        /// and EFI files go to the media folder, both BCD stores are edited, and culture and time
        /// zone are set in the image. Any exception returns 1.
        /// </summary>
        public static int MOUNT_WINPE_WIM(string wimFile, string index, string mountDir)
        {
            try
            {
                // Anything left in mountDir from an earlier run is deleted before mounting,
                // because DISM needs an empty mount folder.
                if (Directory.Exists(mountDir))
                {
                    Directory.Delete(mountDir, true);
                }
                LogClass.WriteToLog("Create directory: " + mountDir);
                Directory.CreateDirectory(mountDir);

                // index must be a decimal string; a non-numeric value throws FormatException here
                // and the step returns 1.
                PEDismHost.Current.MountImage(wimFile, mountDir, Convert.ToInt32(index), false, DismMountImageOptions.None,
                                              progress: DismProgress);

                var wallpaperhost = Path.Combine(mountDir, "windows", "system32", "wallpaperhost.exe");

                // Ownership is taken first because the file in the mounted image is not owned by
                // the builder, and deleting it would otherwise be denied.
                if (File.Exists(wallpaperhost))
                {
                    PEHelper.TakeOwnershipOfFile(wallpaperhost);
                    LogClass.WriteToLog(wallpaperhost + " exists, deleting.");
                    File.Delete(wallpaperhost);
                }
                else
                {
                    LogClass.WriteToLog(wallpaperhost + " doesn't exists.");
                }

                var media = Path.Combine(PEHelper.Vars["PATH_PE_SOURCE"], "media");

                // These checks only decide whether to log nothing; Directory.CreateDirectory
                // creates missing parents and does nothing for existing folders.
                if (!Directory.Exists(Path.Combine(media, @"boot")))
                {
                    Directory.CreateDirectory(Path.Combine(media, @"boot"));
                }

                if (!Directory.Exists(Path.Combine(media, @"efi")))
                {
                    Directory.CreateDirectory(Path.Combine(media, @"efi"));
                }

                if (!Directory.Exists(Path.Combine(media, @"efi\boot")))
                {
                    Directory.CreateDirectory(Path.Combine(media, @"efi\boot"));
                }

                if (!Directory.Exists(Path.Combine(media, @"efi\microsoft")))
                {
                    Directory.CreateDirectory(Path.Combine(media, @"efi\microsoft"));
                }

                if (!Directory.Exists(Path.Combine(media, @"efi\microsoft\boot")))
                {
                    Directory.CreateDirectory(Path.Combine(media, @"efi\microsoft\boot"));
                }

                // These copies do not overwrite, so the media folder must not already contain
                // bootmgr, boot\bcd or boot\boot.sdi; otherwise the copy throws and the whole step
                // returns 1.
                File.Copy(@"C:\Windows\Boot\PCAT\bootmgr", Path.Combine(media, @"bootmgr"));
                File.Copy(@"C:\Windows\Boot\DVD\PCAT\bcd", Path.Combine(media, @"boot\bcd"));
                File.Copy(@"C:\Windows\Boot\DVD\PCAT\boot.sdi", Path.Combine(media, @"boot\boot.sdi"));

                var bootsect = Path.Combine(mountDir, "windows", "system32", "bootsect.exe");
                if (File.Exists(bootsect))
                {
                    File.Copy(bootsect, Path.Combine(media, @"boot\bootsect.exe"), true);
                }
                else
                {
                    LogClass.WriteToLog(bootsect + " doesn't exist, the media carry no boot\\bootsect.exe.");
                }

                // Arial fonts from the host are added to the image, but only those the image does
                // not already contain.
                var fileList = Directory.GetFiles(@"C:\Windows\Fonts", @"arial*.*");

                foreach (var file in fileList)
                {
                    if (!File.Exists(Path.Combine(mountDir, "windows", "fonts", Path.GetFileName(file))))
                    {
                        File.Copy(file, Path.Combine(mountDir, "windows", "fonts", Path.GetFileName(file)), true);
                    }
                }

                // mscms.dll must exist on the host when the image lacks it, while
                // ColorAdapterClient.dll is copied only if the host has it.
                if (!File.Exists(Path.Combine(mountDir, @"windows\system32\mscms.dll")))
                {
                    File.Copy(@"C:\Windows\System32\mscms.dll", Path.Combine(mountDir, @"windows\system32\mscms.dll"));
                }

                if (!File.Exists(Path.Combine(mountDir, @"windows\system32\ColorAdapterClient.dll")) &&
                     File.Exists(@"C:\Windows\System32\ColorAdapterClient.dll"))
                {
                    File.Copy(@"C:\Windows\System32\ColorAdapterClient.dll", Path.Combine(mountDir, @"windows\system32\ColorAdapterClient.dll"));
                }

                if (File.Exists(@"C:\Windows\Boot\EFI\bootmgr.efi"))
                {
                    File.Copy(@"C:\Windows\Boot\EFI\bootmgr.efi", Path.Combine(media, @"bootmgr.efi"));
                }

                // CREATE_WINPE_ISO reads etfsboot.com from this host folder, so when the host
                // lacks it, a copy from the mounted image is placed there after taking ownership
                // of the folder.
                if (!File.Exists(@"C:\Windows\Boot\DVD\PCAT\etfsboot.com"))
                {
                    PEHelper.TakeOwnershipOfDirectory(@"C:\Windows\Boot\DVD\PCAT");
                    File.Copy(Path.Combine(mountDir, @"Windows\boot\DVD\PCAT\etfsboot.com"), @"C:\Windows\Boot\DVD\PCAT\etfsboot.com");
                }

                if (Directory.Exists(Path.Combine(mountDir, @"Windows\boot\DVD\EFI")))
                {
                    // For each locale folder named like "en-us", the first efisys.bin found is
                    // copied over C:\Windows\boot\DVD\EFI\xx-yy\efisys.bin. The inner break stops
                    // after one file per locale, but the outer loop continues, so the last locale
                    // in enumeration order supplies the final file. CREATE_WINPE_ISO later finds
                    // it in the xx-yy folder.
                    var localeList = Directory.GetDirectories(Path.Combine(mountDir, @"Windows\boot\DVD\EFI"), "??-??");
                    foreach (var locale in localeList)
                    {
                        var files = Directory.GetFiles(locale, "efisys.bin");
                        foreach (var file in files)
                        {
                            PEHelper.TakeOwnershipOfDirectory(@"C:\Windows\Boot\DVD\EFI");
                            Directory.CreateDirectory(@"C:\Windows\boot\DVD\EFI\xx-yy");
                            PEHelper.TakeOwnershipOfDirectory(@"C:\Windows\Boot\DVD\EFI\xx-yy");
                            if (File.Exists(@"C:\Windows\boot\DVD\EFI\xx-yy\efisys.bin"))
                            {
                                PEHelper.TakeOwnershipOfFile(@"C:\Windows\boot\DVD\EFI\xx-yy\efisys.bin");
                            }
                            File.Copy(file, @"C:\Windows\boot\DVD\EFI\xx-yy\efisys.bin", true);
                            break;
                        }
                    }
                }

                // Every locale's bootfix.bin overwrites the same target, so one copy remains, from
                // the last locale enumerated.
                var localeList1 = Directory.GetDirectories(@"C:\Windows\Boot\DVD\PCAT", "??-??");
                foreach (var locale in localeList1)
                {
                    var files = Directory.GetFiles(locale, "bootfix.bin");
                    foreach (var file in files)
                    {
                        File.Copy(file, Path.Combine(media, @"boot\bootfix.bin"), true);
                    }
                }

                if (File.Exists(@"C:\Windows\Boot\EFI\bootmgfw.efi"))
                {
                    File.Copy(@"C:\Windows\Boot\EFI\bootmgfw.efi", Path.Combine(media, @"efi\boot\bootx64.efi"));
                }

                // The BIOS store loads winload.exe, turns highestmode off and uses the legacy boot
                // menu. The exit codes from bcdedit are logged but not checked.
                BcdEdit(@"/store """ + Path.Combine(media, @"boot\bcd") + @""" /set {default} path \windows\system32\winload.exe");
                BcdEdit(@"/store """ + Path.Combine(media, @"boot\bcd") + @""" /set {globalsettings} highestmode off");
                BcdEdit(@"/store """ + Path.Combine(media, @"boot\bcd") + @""" /set {default} bootmenupolicy legacy");

                var DirCopy = new DirectoryCopy();

                // The UEFI store starts as a second copy of the same host BCD and gets the same
                // edits, except that it points at winload.efi.
                File.Copy(@"C:\Windows\Boot\DVD\PCAT\bcd", Path.Combine(media, @"efi\microsoft\boot\bcd"));

                if (File.Exists(@"C:\Windows\Boot\EFI\winsipolicy.p7b"))
                {
                    File.Copy(@"C:\Windows\Boot\EFI\winsipolicy.p7b", Path.Combine(media, @"efi\microsoft\boot\winsipolicy.p7b"));
                }

                BcdEdit(@"/store """ + Path.Combine(media, @"efi\microsoft\boot\bcd") + @""" /set {default} path \windows\system32\winload.efi");
                BcdEdit(@"/store """ + Path.Combine(media, @"efi\microsoft\boot\bcd") + @""" /set {globalsettings} highestmode off");
                BcdEdit(@"/store """ + Path.Combine(media, @"efi\microsoft\boot\bcd") + @""" /set {default} bootmenupolicy legacy");

                DirCopy.CopyFolder(@"C:\Windows\Boot\Fonts", Path.Combine(media, @"boot\Fonts"), true);
                DirCopy.CopyFolder(@"C:\Windows\Boot\Resources", Path.Combine(media, @"boot\Resources"), true);

                DirCopy.CopyFolder(@"C:\Windows\Boot\EFI\CIPolicies\Active", Path.Combine(media, @"efi\microsoft\boot\cipolicies\active"), true);
                DirCopy.CopyFolder(@"C:\Windows\Boot\Fonts", Path.Combine(media, @"efi\microsoft\boot\fonts"), true);
                DirCopy.CopyFolder(@"C:\Windows\Boot\Resources", Path.Combine(media, @"efi\microsoft\boot\resources"), true);


                // The image gets the builder's current UI culture and the local time zone id.
                PEHelper.SetInternationalization(mountDir, System.Globalization.CultureInfo.CurrentUICulture.Name, TimeZoneInfo.Local.Id);
            }
            catch (DismLayerException ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Mirrors sourcePath into targetPath: all subdirectories first, then every file with
        /// overwrite. Target paths come from string.Replace, so every occurrence of sourcePath in a
        /// path is rewritten. A cancellation request ends the copy silently and can leave it
        /// partial.
        /// </summary>
        private static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }
                LogClass.WriteToLog("Create directory: " + dirPath.Replace(sourcePath, targetPath));
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
            }
        }
        /// <summary>
        /// Returns the path reported by WinRE.GetReParameter, or null when that call fails; the
        /// other out values are ignored.
        /// </summary>
        public static string? GetAlternateRePath()
        {
            if (!WinRE.GetReParameter(out var status, out var _, out var _, out var path))
            {
                return null;
            }
            return path;
        }

        public static IEnumerable<string> GetRecoveryImagePath(bool onlyCorrect = false)
        {
            return WinRE.GetRecoveryImagePath(onlyCorrect);
        }

        /// <summary>
        /// Runs bcdedit.exe with the given arguments, blocks until it exits, logs the command line
        /// with its exit code and returns that code.
        /// </summary>
        public static int BcdEdit(string arguments)
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "bcdedit.exe",
                Arguments = arguments
            };

            var pProcess = new Process
            {
                StartInfo = processStartInfo
            };
            pProcess.Start();
            pProcess.WaitForExit();

            LogClass.WriteToLog("\"bcdedit " + arguments + "\" returns " + pProcess.ExitCode);

            return pProcess.ExitCode;
        }

        /// <summary>
        /// Fills WIM_FILE with a WinRE image. It first tries a download for the host's build; if
        /// that fails, it copies winre.wim from the system recovery locations. Returns 0 on success
        /// and -1 when no image could be obtained or a step threw.
        /// </summary>
        public static int PrepareImage()
        {
            try
            {
                if (!Directory.Exists(PEHelper.Vars["WIM_DIR_ABS"]))
                {
                    Directory.CreateDirectory(PEHelper.Vars["WIM_DIR_ABS"]);
                }

                // The old file is deleted first, so File.Exists after the download proves that
                // this download produced it; DownloadWinReAsync also deletes a partial file when
                // it fails.
                File.Delete(PEHelper.Vars["WIM_FILE"]);
                // The async download runs on the thread pool and is waited for synchronously, so
                // this step stays a plain int-returning call.
                Task.Run(() => DownloadWinReAsync()).GetAwaiter().GetResult();

                if(File.Exists(PEHelper.Vars["WIM_FILE"]))
                {
                    LogClass.WriteToLog("WinRE.wim successfully downloaded.");
                    return 0;
                }
                var re = string.Empty;
                // First pass: use the first recovery path whose image passes CheckWinREVersion.
                // Second pass, only if that finds nothing: use the first path where winre.wim
                // exists at all, whatever its version.
                foreach (var item in GetRecoveryImagePath(true))
                {
                    if (CheckWinREVersion(item))
                    {
                        re = item + "\\winre.wim";
                        break;
                    }
                }

                if (string.IsNullOrWhiteSpace(re))
                {
                    foreach (var item in GetRecoveryImagePath(false))
                    {
                        re = item + "\\winre.wim";
                        if (File.Exists(re))
                        {
                            break;
                        }
                    }
                }
                
                // If neither pass found a file, re is empty or the last path tried, and the thrown
                // exception makes the method return -1.
                if (!File.Exists(re))
                {
                    throw new FileNotFoundException("Recovery wim: " + re);
                }

                // Clears read-only, hidden and system flags on the recovery image before copying
                // it.
                File.SetAttributes(re, FileAttributes.Normal);
                File.Copy(re, PEHelper.Vars["WIM_FILE"]);
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return -1;
            }
            return 0;
        }
        public static Version? GetWindowsVersion()
        {
            return WinRE.GetWindowsVersion();
        }

        /// <summary>
        /// Streams the WinRE image for the current Windows build into WIM_FILE. Returns false when
        /// there is no URL, the HTTP status is not a success, or anything throws; in the last case
        /// a partly written WIM_FILE is removed so PrepareImage will not mistake it for a finished
        /// download.
        /// </summary>
        private static async Task<bool> DownloadWinReAsync()
        {
            try
            {
                // If GetWindowsVersion returns null, this throws and lands in the catch below, so
                // the download counts as failed.
                var url = MelsaRa.Shared.WinRE.Support.UUPApi.GetWinREurl(GetWindowsVersion()!.Build.ToString());
                if (string.IsNullOrWhiteSpace(url))
                {
                    LogClass.WriteToLog("No WinRE.wim URL for this Windows build, trying to get it from the system.");
                    return false;
                }

                LogClass.WriteToLog("Downloading WinRE.wim from: " + url);
                // ResponseHeadersRead returns as soon as headers arrive, and the body is then
                // streamed to disk rather than buffered in memory.
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    LogClass.WriteToLog("Failed to download WinRE.wim, trying to get it from the system.");
                    return false;
                }

                using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var fileStream = new FileStream(PEHelper.Vars["WIM_FILE"], FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                await stream.CopyToAsync(fileStream).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                LogClass.WriteToLog("Failed to download WinRE.wim, trying to get it from the system.");
                try
                {
                    if (File.Exists(PEHelper.Vars["WIM_FILE"]))
                    {
                        File.Delete(PEHelper.Vars["WIM_FILE"]);
                    }
                }
                catch (Exception innerEx)
                {
                    LogClass.LogException(innerEx);
                }
                return false;
            } 

            
        }
        public static bool CheckWinREVersion(string winrePath)
        {
            return WinRE.CheckWinREVersion(winrePath);
        }

        public static int PREPARE_IMAGE()
        {
            return PrepareImage();
        }

        /// <summary>
        /// True when one entry has both this INF name and this version.
        /// </summary>
        public static bool IsActiveDriver(string infName, Version driverVersion)
        {
            // An entry matches on name and version together; versionResult is true whenever
            // nameResult is.
            var nameResult = DriverInf_Version.Any(q => q.Key.Equals(infName) && q.Value.Equals(driverVersion));
            var versionResult = DriverInf_Version.Any(q => q.Value.Equals(driverVersion));
            return nameResult & versionResult;
        }

        /// <summary>
        /// Collects the host's installed drivers into BuildWorkspace.DriverCacheDirectory, one
        /// folder per driver package, then adds user-selected drivers. Mode "None" skips
        /// everything; in mode "Manual" only drivers whose OriginalFileName appears in
        /// CustomDriverList are kept. Returns 1 on an exception.
        /// </summary>
        public static int EXPORT_SYSTEM_DRIVERS()
        {
            LogClass.WriteToLog("EXPORT_SYSTEM_DRIVERS");
            if (PEHelper.CustomDriverMode.Equals("None"))
            {
                return 0;
            }
            try
            {
                // WMI lists the drivers bound to present devices. A row lacking a name or version,
                // or whose version text cannot be parsed, is skipped, and the scan goes on.
                var mo1 = new ManagementObjectSearcher("SELECT * FROM Win32_PnPSignedDriver");
                DriverInf_Version.Clear();

                foreach (var item in mo1.Get())
                {
                    try
                    {
                        var infName = item.Properties["InfName"].Value;
                        var driverVersion = item.Properties["DriverVersion"].Value;
                        if (infName == null || driverVersion == null)
                        {
                            continue;
                        }
                        DriverInf_Version.Add(new KeyValuePair<string, Version>(infName.ToString()!, new Version(driverVersion.ToString()!)));
                    }
                    catch (Exception ex)
                    {
                        LogClass.LogException(ex);
                    }
                }

                using var session = PEDismHost.Current.OpenOnlineSession();
                var drivers = session.GetDrivers();

                // The cache is rebuilt from scratch on each run.
                var targetDir = BuildWorkspace.DriverCacheDirectory;
                if (Directory.Exists(targetDir))
                {
                    Directory.Delete(targetDir, true);
                }

                LogClass.WriteToLog("Create directory " + targetDir);
                Directory.CreateDirectory(targetDir);

                var count = 0;

                foreach (var driver in drivers)
                {
                    if (BuildCancellation.IsCancellationRequested)
                    {
                        break;
                    }

                    count++;
                    // Progress is the share of DISM driver entries visited so far; for example,
                    // entry 3 of 12 reports 25.
                    var percent = (double)count / (double)drivers.Count;
                    MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs((int)(percent * 100), ""));

                    var infname = new FileInfo(driver.OriginalFileName);

                    // A driver store entry is exported only if a present device uses it, matched
                    // either by the INF file name from its original path or by its published name,
                    // together with its version.
                    if (IsActiveDriver(infname.Name, driver.Version) || IsActiveDriver(driver.PublishedName, driver.Version))
                    {
                        if (PEHelper.CustomDriverMode == "Manual" &&
                            !PEHelper.CustomDriverList.Any(q => q.Equals(driver.OriginalFileName)))
                        {
                            continue;
                        }

                        // The whole driver store folder of the INF is copied, named after that
                        // folder, so the package's catalog and binaries travel with it.
                        var targetFolder = Path.Combine(targetDir, infname.Directory!.Name);
                        LogClass.WriteToLog("Create directory " + targetFolder);
                        Directory.CreateDirectory(targetFolder);
                        CopyFilesRecursively(infname.Directory.FullName, targetFolder);
                    }
                }

                // Additional drivers are added even after a cancellation has ended the loop above;
                // ExportAdditionalDrivers checks cancellation itself.
                ExportAdditionalDrivers(targetDir);

                LogClass.WriteToLog("EXPORT_SYSTEM_DRIVERS: Closing session");
            }
            catch (DismLayerException ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Copies the folder of each user-listed INF into the driver cache, skipping paths that are
        /// empty, missing or have no readable directory. A failure on one driver is logged and the
        /// rest still run.
        /// </summary>
        private static void ExportAdditionalDrivers(string driverCache)
        {
            var additionalDrivers = PEHelper.AdditionalDriverList;
            if (additionalDrivers == null || additionalDrivers.Count == 0)
            {
                return;
            }

            LogClass.WriteToLog($"EXPORT_SYSTEM_DRIVERS: {additionalDrivers.Count} additional driver(s) added by the user");

            // Names are compared case-insensitively, matching Windows file system behaviour.
            // Folders already exported from the host are included so that no copy lands in an
            // existing folder.
            var existingFolderNames = new HashSet<string>(
                Directory.Exists(driverCache)
                    ? Directory.GetDirectories(driverCache).Select(Path.GetFileName)!
                    : Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            foreach (var infPath in additionalDrivers)
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    if (string.IsNullOrWhiteSpace(infPath) || !File.Exists(infPath))
                    {
                        LogClass.WriteToLog("Additional driver not found, skipping: " + infPath);
                        continue;
                    }

                    var sourceDirectory = new FileInfo(infPath).Directory;
                    if (sourceDirectory is null || !sourceDirectory.Exists)
                    {
                        LogClass.WriteToLog("Additional driver has no readable directory, skipping: " + infPath);
                        continue;
                    }

                    var folderName = sourceDirectory.Name;
                    var suffix = 2;
                    // Clashing names get a numeric suffix starting at 2: if "net" and "net_2" are
                    // taken, the folder becomes "net_3".
                    while (existingFolderNames.Contains(folderName))
                    {
                        folderName = $"{sourceDirectory.Name}_{suffix}";
                        suffix++;
                    }
                    existingFolderNames.Add(folderName);

                    var targetFolder = Path.Combine(driverCache, folderName);
                    LogClass.WriteToLog("Adding additional driver: " + infPath + " -> " + targetFolder);
                    Directory.CreateDirectory(targetFolder);
                    CopyFilesRecursively(sourceDirectory.FullName, targetFolder);
                }
                catch (Exception ex)
                {
                    LogClass.WriteToLog("Additional driver could not be copied: " + infPath);
                    LogClass.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Copies the driver cache into OODRV at the root of the mounted image. Mode "None" skips
        /// it; an exception returns 1.
        /// </summary>
        public static int COPY_SYSTEM_DRIVERS(string mountDir)
        {
            if (PEHelper.CustomDriverMode.Equals("None"))
            {
                return 0;
            }
            try
            {
                var pathTargetDriver = Path.Combine(mountDir, "OODRV");
                CopyFilesRecursively(BuildWorkspace.DriverCacheDirectory, pathTargetDriver);
                return 0;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
        }
        /// <summary>
        /// Sums the file sizes in d and all its subdirectories recursively, in bytes.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long size = 0;
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }

            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += DirSize(di);
            }
            return size;
        }
        /// <summary>
        /// Injects every .inf in the driver cache into the mounted image, then adds the host's
        /// netvwifibus drivers and copies the host catalog databases. Mode "None" skips it; an
        /// exception outside the per-driver handling returns 1.
        /// </summary>
        public static int IMPORT_SYSTEM_DRIVERS(string mountDir)
        {
            if (PEHelper.CustomDriverMode.Equals("None"))
            {
                return 0;
            }
            try
            {
                var driverDir = BuildWorkspace.DriverCacheDirectory;
                var mofiles = Directory.EnumerateFiles(driverDir, "*.inf", SearchOption.AllDirectories);
                var di = new DirectoryInfo(driverDir);
                // A cache larger than 1.5 GiB (1,610,612,736 bytes) is not injected at all and the
                // step returns 0 as if it succeeded.
                if (DirSize(di) > (1.5 * 1024 * 1024 * 1024))
                {
                    return 0;
                }

                using var session = PEDismHost.Current.OpenOfflineSession(mountDir, false);
                var count = 0;

                foreach (var item in mofiles)
                {
                    if (BuildCancellation.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        LogClass.WriteToLog("Adding driver: " + item);
                        count++;
                        // The percentage is based on the total number of .inf files in the cache;
                        // mofiles is lazy, so Count() enumerates the directory tree again for each
                        // driver.
                        var percent = (double)count / (double)mofiles.Count();
                        MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs((int)(percent * 100), ""));
                        // Each driver is committed right after it is added, so drivers already
                        // added stay in the image even when a later one throws; that error is only
                        // logged.
                        session.AddDriver(item, false);
                        session.CommitImage(false);
                    }
                    catch (Exception ex)
                    {
                        LogClass.LogException(ex);
                    }
                }

                // The host's netvwifibus driver packages are read straight from its driver store,
                // whether or not the cache contains them.
                foreach (var item in Directory.EnumerateDirectories(@"c:\windows\system32\DriverStore\FileRepository", "netvwifibus.inf*"))
                {
                    foreach (var mediafile in Directory.EnumerateFiles(item, "*.inf"))
                    {
                        try
                        {
                            session.AddDriver(mediafile, false);
                            session.CommitImage(false);
                        }
                        catch (Exception ex)
                        {
                            LogClass.LogException(ex);
                        }
                    }
                }

                var DirCopy = new DirectoryCopy();
                // The host's catroot and catroot2 catalog databases are copied over those in the
                // image, overwriting existing files.
                DirCopy.CopyFolder(@"c:\windows\system32\catroot", Path.Combine(mountDir, "windows\\system32\\catroot"), true);
                DirCopy.CopyFolder(@"c:\windows\system32\catroot2", Path.Combine(mountDir, "windows\\system32\\catroot2"), true);

                LogClass.WriteToLog("IMPORT_SYSTEM_DRIVERS: Closing session");
            }
            catch (DismLayerException ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }

            return 0;
        }
        private static void ReportDismProgress(DismProgressInfo progress)
        {
            MessageArrivedEvent?.Invoke(null, new ProgressChangedEventArgs(progress.PercentComplete, ""));
        }

        /// <summary>
        /// Copies the top-level files of the settings source directory into OOSettings at the image
        /// root. An unset or missing source is skipped, and failures are logged without failing the
        /// build.
        /// </summary>
        private static void CopySettingsIntoImage(string mountDir)
        {
            var sourceDir = Constants.SettingsSourceDirectory;
            if (string.IsNullOrEmpty(sourceDir))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    LogClass.WriteToLog("Settings source directory not found, skipping: " + sourceDir);
                    return;
                }

                var targetDir = Path.Combine(mountDir, "OOSettings");
                Directory.CreateDirectory(targetDir);
                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }
                LogClass.WriteToLog("Copied settings files into image: " + targetDir);
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                LogClass.WriteToLog("Copying settings files into the image failed; " +
                                    "the medium is built without embedded settings.");
            }
        }

        /// <summary>
        /// Settings are copied before the unmount commits the image, so they become part of the
        /// saved WIM; the unmount passes true to commit the changes.
        /// </summary>
        public static int FINALIZE_WINPE_WIM(string mountDir)
        {
            CopySettingsIntoImage(mountDir);

            try
            {
                PEDismHost.Current.UnmountImage(mountDir, true, progress: DismProgress);
            }
            catch (DismLayerException ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Unmounts with false so that all changes made in the mount are thrown away.
        /// </summary>
        public static int DISCARD_WINPE_WIM(string mountDir)
        {
            try
            {
                PEDismHost.Current.UnmountImage(mountDir, false, progress: DismProgress);
            }
            catch (DismLayerException ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Asks DISM to clean up stale mount points; returns 1 if that throws.
        /// </summary>
        public static int CLEANUP_WINPE_WIM()
        {
            try
            {
                PEDismHost.Current.CleanupMountpoints();
            }
            catch (DismLayerException ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Writes PATH_PE_ISO from the media folder with IMAPI2. The BIOS boot image is always
        /// etfsboot.com; a UEFI entry is added only when an efisys.bin exists under a locale folder
        /// of the host's DVD\EFI directory. Returns 1 on any exception.
        /// </summary>
        public static int CREATE_WINPE_ISO()
        {
            // All COM references are declared outside the try so that the finally block can
            // release each of them, whether or not creation succeeded.
            IStream? bootStreamEfi = null;
            IStream? bootStreamPcAt = null;
            MsftDiscMaster2? master = null;
            BootOptions? bootOptionsBios = null;
            BootOptions? bootOptionsEfi = null;
            MsftFileSystemImage? image = null;
            IFsiDirectoryItem? rootItem = null;
            IFileSystemImageResult? fsiResult = null;

            try
            {
                master = new MsftDiscMaster2Class();
                bootOptionsBios = new BootOptionsClass();
                bootOptionsEfi = new BootOptionsClass();
                image = new MsftFileSystemImageClass();

                Win32.SHCreateStreamOnFile(@"C:\Windows\Boot\DVD\PCAT\etfsboot.com", StreamReadShareDenyWrite, ref bootStreamPcAt);

                bootOptionsBios.Manufacturer = "Microsoft";
                bootOptionsBios.PlatformId = PlatformId.PlatformX86;
                bootOptionsBios.Emulation = EmulationType.EmulationNone;
                bootOptionsBios.AssignBootImage(bootStreamPcAt);

                var localeList = Directory.GetDirectories(@"C:\Windows\Boot\DVD\EFI", "??-??");

                // The first efisys.bin found in any locale folder is used; both breaks end the
                // search once a stream has been opened.
                foreach (var locale in localeList)
                {
                    var files = Directory.GetFiles(locale, "efisys.bin");
                    foreach (var file in files)
                    {
                        Win32.SHCreateStreamOnFile(file, StreamReadShareDenyWrite, ref bootStreamEfi);
                        break;
                    }
                    if (bootStreamEfi != null)
                    {
                        break;
                    }
                }
                if (bootStreamEfi != null)
                {
                    bootOptionsEfi.Manufacturer = "Microsoft";
                    bootOptionsEfi.PlatformId = PlatformId.PlatformEFI;
                    bootOptionsEfi.Emulation = EmulationType.EmulationNone;
                    bootOptionsEfi.AssignBootImage(bootStreamEfi);

                    // With both boot entries the image is BIOS and UEFI bootable; without
                    // efisys.bin it boots on BIOS only.
                    object[] bootOptionsArray = new object[] { bootOptionsBios, bootOptionsEfi };
                    image.BootImageOptionsArray = bootOptionsArray;
                }
                else
                {
                    image.BootImageOptions = bootOptionsBios;
                }

                // The DVD+R dual layer type sets IMAPI's file system and capacity defaults, so the
                // media tree may be larger than a single-layer disc holds.
                image.ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSRW_DUALLAYER);

                rootItem = image.Root;
                // false adds the contents of the media folder at the image root instead of a
                // "media" folder.
                rootItem.AddTree(Path.Combine(PEHelper.Vars["PATH_PE_SOURCE"], "media"), false);

                fsiResult = image.CreateResultImage();

                using var targetFile = new FileStream(PEHelper.Vars["PATH_PE_ISO"], FileMode.Create, FileAccess.Write);
                // The result's IStream is copied into the ISO file through StreamWrapper before
                // the COM objects are released in finally.
                using var sourceStream = new StreamWrapper(fsiResult.ImageStream);
                sourceStream.CopyTo(targetFile);

                return 0;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return 1;
            }
            finally
            {
                ReleaseComObject(ref fsiResult);
                ReleaseComObject(ref rootItem);
                ReleaseComObject(ref image);
                ReleaseComObject(ref bootOptionsEfi);
                ReleaseComObject(ref bootOptionsBios);
                ReleaseComObject(ref master);
                ReleaseComObject(ref bootStreamEfi);
                ReleaseComObject(ref bootStreamPcAt);
            }
        }

        /// <summary>
        /// Releases a COM object completely with FinalReleaseComObject, logging any error from the
        /// release, and always sets the reference to null. A null reference, or one that is not a
        /// COM object, is only set to null.
        /// </summary>
        private static void ReleaseComObject<T>(ref T? comObject) where T : class
        {
            if (comObject is not null && Marshal.IsComObject(comObject))
            {
                try
                {
                    Marshal.FinalReleaseComObject(comObject);
                }
                catch (Exception ex)
                {
                    LogClass.LogException(ex);
                }
            }
            comObject = null;
        }

        public static int CREATE_WINPE_MEDIA()
        {
            return 0;
        }

        /// <summary>
        /// Gives the mounted image the builder's UI language. An image that keeps its language (no ADK
        /// language pack) is no failure.
        /// </summary>
        public static int SET_WINPE_LANGUAGE(string wimFile, string index, string mountDir)
        {
            try
            {
                // index is parsed as an unsigned number; if no image has that index, imageInfo is
                // null and is still passed on. Any exception is logged and the step still returns
                // 0.
                var imageInfo = PEDismHost.Current.GetImageInfo(wimFile).FirstOrDefault(i => i.ImageIndex == Convert.ToUInt32(index));
                WinPeLanguage.Apply(mountDir, imageInfo, Constants.GetCurrentCultureInfo().Name, DismProgress);
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
            return 0;
        }
    }
}

using System.Linq;
using System.Security;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EAL.Lib.Support;
using MelsaRa.Shared.FileSystem.Security;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Holds the volumes shown in the browser and owns the files opened for image and backup
    /// drives; those files stay open until Reset or Dispose.
    /// </summary>
    public class AbstractVolumes : List<AbstractVolume>, IDisposable
    {
        public const string FileExtension_DiskImage = ".omg";
        public const string FileExtension_FileBackup = ".obk";
        public const string FileExtension_VHDImage = ".vhd";
        public const string FileExtension_VHDXImage = ".vhdx";
        public const string FileExtension_AVHDImage = ".avhd";
        public const string FileExtension_AVHDXImage = ".avhdx";

        public enum PasswordCheckResult
        {
            // The password works and the image/backup is fully loaded.
            Valid,
            // The password is certainly wrong.
            WrongPassword,
            // The engine accepted the password, but the file systems inside the
            // container could not be read. The password itself is presumed correct.
            ValidButUnreadable,
            // The file is known neither as image nor as backup and cannot be opened.
            CannotOpen
        }

        private readonly List<IDisposable> _openFiles = new();

        /// <summary>
        /// Shared by all instances and increased before each use, so image and backup volumes get
        /// IDs unique within the process, starting at 1.
        /// </summary>
        protected static long ID { get; set; }
        public static long MaxID => ID;

        public bool HasLocalDrives => this.Any(p => p.IsFixed || p.IsRemovable);

        public bool HasNetworkDrives => this.Any(p => p.IsNetwork);

        public bool HasLoadedDrives => this.Any(p => p.IsVirtual);

        public bool HasDiskImageDrives => this.Any(p => p.IsImageDriveOrContainer);
        public bool HasDiskBackupDrives => this.Any(p => p.IsBackupDriveOrContainer);

        public void Reset()
        {
            // The list is emptied before the files are closed, so no volume stays listed over a
            // closed file.
            Clear();
            foreach (IDisposable openFile in _openFiles)
            {
                // A failing Dispose is logged and the loop goes on, so one broken handle does not
                // keep the other files open.
                try
                {
                    openFile.Dispose();
                }
                catch (Exception exc)
                {
                    Internals.Log?.Error($"{nameof(AbstractVolumes)}.{nameof(Reset)}", exc);
                }
            }
            // Cleared afterwards so a second Reset or Dispose does not dispose the same files
            // again.
            _openFiles.Clear();
        }

        public void Dispose()
        {
            Reset();
        }

        public AbstractVolumes()
        { }

        public void InitNativeDrives(bool allowRemovableDrives,
                                     bool hideDrivesNotReady)
        {
            foreach (var d in NativeDrives.GetAllDrives(allowRemovableDrives, hideDrivesNotReady))
            {
                var v = new AbstractVolume(null, d);
                Add(v);
            }
        }

        public void InitDiskImageFiles(List<string> analysisFilePaths)
        {
            // Backups are matched only by their own extension; every other extension listed here
            // is loaded as an image.
            _InitDiskImageFiles(analysisFilePaths,
                                [ FileExtension_DiskImage,
                                  FileExtension_VHDImage,
                                  FileExtension_VHDXImage,
                                  FileExtension_AVHDImage,
                                  FileExtension_AVHDXImage ],
                                [ FileExtension_FileBackup ]);
        }

        /// <summary>
        /// A path whose extension is in neither list is ignored; a path matching two extensions of
        /// one list would be added twice.
        /// </summary>
        private void _InitDiskImageFiles(List<string> analysisFilePaths,
                                         List<string> fileExtensionDiskImages,
                                         List<string> fileExtensionFileBackups)
        {
            Internals.Log?.Debug($"{nameof(InitDiskImageFiles)}");

            if (analysisFilePaths.Count > 0)
            {
                var analysisImageFilePaths = new List<string>();
                foreach (var fileExtension in fileExtensionDiskImages)
                {
                    // The extensions are lower case, so lowering the path makes the match
                    // case-insensitive, e.g. "DATA.VHDX" matches ".vhdx".
                    analysisImageFilePaths.AddRange(analysisFilePaths.Where(p => p.ToLower().EndsWith(fileExtension)).ToList());
                }
                var analysisBackupFilePaths = new List<string>();
                foreach (var fileExtension in fileExtensionFileBackups)
                {
                    analysisBackupFilePaths.AddRange(analysisFilePaths.Where(p => p.ToLower().EndsWith(fileExtension)).ToList());
                }

                if (analysisImageFilePaths?.Count > 0)
                {
                    InitDiskImageDrives(analysisImageFilePaths);
                }
                if (analysisBackupFilePaths?.Count > 0)
                {
                    InitDiskBackupDrives(analysisBackupFilePaths);
                }
            }
        }

        // Checks whether the given password is able to load the disk image,
        // before any real mounting takes place.
        public static bool CheckPasswordValidity(string filename, SecureString? password)
            => CheckPassword(filename, password) == PasswordCheckResult.Valid;

        /// <summary>
        /// Order matters: the password is stored first, then the engine check may rule it wrong
        /// early, and only then is the container really loaded.
        /// </summary>
        public static PasswordCheckResult CheckPassword(string filename, SecureString? password)
        {
            // Always keep the given password - even an empty one - so that
            // a previously remembered password is overridden.
            if (password != null)
            {
                DiskImagePasswordManager.Instance.StorePassword(filename, password);
            }

            // Like the extension matching above, this comparison ignores case, so "X.OMG"
            // is accepted; VHD-type files are never accepted here.
            bool isDiskImage  = filename.ToLower().EndsWith(FileExtension_DiskImage);
            bool isFileBackup = filename.ToLower().EndsWith(FileExtension_FileBackup);
            if (!isDiskImage && !isFileBackup)
            {
                return PasswordCheckResult.CannotOpen;
            }

            // Only images (never backups) are verified directly against the
            // engine - so a wrongly entered password is detected reliably,
            // regardless of the file system.
            bool? imagePasswordAccepted = isDiskImage
                                        ? CheckImagePasswordWithEngine(filename, password)
                                        : null;

            if (imagePasswordAccepted == false)
            {
                return PasswordCheckResult.WrongPassword;
            }

            // The password seems correct - so now really load the data. This
            // does not depend on the previous check, because the engine may
            // not recognize volumes of certain formats.
            int volumeCount;
            ImageOpenFailure openFailure;
            if (isDiskImage)
            {
                // The loaded information is disposed at once; this call only counts volumes and
                // does not keep the image open.
                volumeCount = DiskImageDrives.LoadOneImage(filename, out openFailure, out ImageInformation? imageInformation)?.Count ?? 0;
                imageInformation?.Dispose();
            }
            else
            {
                volumeCount = DiskBackupDrives.LoadOneBackup(filename, out openFailure, out BackupInformation? backupInformation)?.Count ?? 0;
                backupInformation?.Dispose();
            }

            if (volumeCount > 0)
            {
                return PasswordCheckResult.Valid;
            }

            // No volumes were found: Either the load failed outright - or
            // the password was accepted, but the file systems inside the
            // container could not be read.
            if (imagePasswordAccepted == true)
            {
                return PasswordCheckResult.ValidButUnreadable;
            }
            // Without an engine verdict, only a load failure that reports a wrong password counts
            // as one; any other failure means the file cannot be opened.
            if (openFailure != ImageOpenFailure.WrongPassword)
            {
                return PasswordCheckResult.CannotOpen;
            }
            return PasswordCheckResult.WrongPassword;
        }

        // Asks the disk image engine directly, whether the password unlocks the
        // file system layout of the given (virtual) disk image.
        // - true:  The engine reports volumes, that can by opened with this password.
        // - false: The engine explicitly refuses this password.
        // - null:  The check is not possible or the status is inconclusive.
        private static bool? CheckImagePasswordWithEngine(string filename, System.Security.SecureString? password)
        {
            try
            {
                DiskImageEngine.Start();
                var deviceTypes = DiskImageEAL.DeviceTypes.NativeFilesystemDevice;
                var eal = DiskImageEngine.DiskImageEAL;

                // Without any file system container in the image, there is
                // nothing to check - the password then simply cannot be verified here.
                if (eal is null || !eal.HasImagePassword(filename, deviceTypes))
                {
                    return null;
                }

                // A null password is checked as an empty string.
                var status = eal.CheckImagePassword(filename, password?.ConvertToString() ?? string.Empty, deviceTypes);
                if (status == 0)
                {
                    return true;
                }
                // The status is compared as unsigned, because the value has its high bit set and
                // would be negative as a signed number.
                if (((uint)status) == 0xC000006A) // STATUS_WRONG_PASSWORD
                {
                    return false;
                }
                Internals.Log?.Debug($"{nameof(CheckImagePasswordWithEngine)}: " +
                                     $"inconclusive status 0x{status:X8} for {filename}");
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
            catch (Exception exc)
            {
                Internals.Log?.Debug($"{nameof(CheckImagePasswordWithEngine)} failed for {filename}: " +
                                     $"{exc.GetType().Name}: {exc.Message}");
                return null;
            }
        }

        /// <summary>
        /// Each image gets a container volume without an ID as parent, followed by its drives,
        /// which get new IDs.
        /// </summary>
        private void InitDiskImageDrives(List<string> analysisFilePaths)
        {
            Internals.Log?.Debug($"{nameof(InitDiskImageDrives)}");
            if (analysisFilePaths.Count > 0)
            {
                foreach (var analysisFilePath in analysisFilePaths)
                {
                    var diskImageContainerFile = new DiskImageContainerFile()
                    {
                        Name = Path.GetFileName(analysisFilePath),
                        ImageFilePath = analysisFilePath
                    };
                    var diskImageContainerVolume = new AbstractVolume(null, diskImageContainerFile);
                    Add(diskImageContainerVolume);

                    var diskImageConfigs = new List<string>();
                    diskImageConfigs.Add(analysisFilePath);
                    // Files opened here are added to _openFiles, so Reset can close them later.
                    var diskImageDrives = DiskImageDrives.GetAllDrives(diskImageConfigs, _openFiles);
                    foreach (var diskImageDrive in diskImageDrives)
                    {
                        var v = new AbstractVolume(diskImageContainerVolume, diskImageDrive) { ID = ++ID };
                        Add(v);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike images, all backups are loaded in one call and their drives get no container
        /// parent.
        /// </summary>
        private void InitDiskBackupDrives(List<string> analysisFilePaths)
        {
            Internals.Log?.Debug($"{nameof(InitDiskBackupDrives)}");
            if (analysisFilePaths.Count > 0)
            {
                var diskBackupDrives = DiskBackupDrives.GetAllDrives(analysisFilePaths, _openFiles);
                foreach (var diskBackupDrive in diskBackupDrives)
                {
                    var v = new AbstractVolume(null, diskBackupDrive) { ID = ++ID };
                    Add(v);
                }
            }
        }
    }
}

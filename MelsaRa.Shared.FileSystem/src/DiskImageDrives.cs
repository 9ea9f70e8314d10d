using MelsaRa.DiskImage.EAL.Lib;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Image Drive ShadowProtect Services
    /// </summary>
    public class DiskImageDrives
    {
        /// <summary>
        /// Gets all drives.
        /// </summary>
        /// <param name="analysisFilePaths">The analysis file paths.</param>
        /// <returns></returns>
        public static List<DiskImageDrive> GetAllDrives(List<string> analysisFilePaths)
        {
            return GetAllDrives(analysisFilePaths, null);
        }

        /// <summary>
        /// Gets all drives, optionally retaining the successfully opened images so
        /// their drives mount afterwards. Ownership of retained images passes to
        /// <paramref name="openFiles"/> — the caller must dispose them.
        /// </summary>
        public static List<DiskImageDrive> GetAllDrives(List<string> analysisFilePaths, ICollection<IDisposable>? openFiles)
        {
            List<DiskImageDrive> DiskImageDriveList = new();

            try
            {
                Log?.Debug($"{nameof(GetAllDrives)}");

                foreach (string sDiskImageFile in analysisFilePaths)
                {
                    try
                    {
                        List<DiskImageDrive> DiskImageDriveListTemp = LoadOneImage(sDiskImageFile, out ImageOpenFailure _, out ImageInformation? openImage);

                        // Unlike the backup path, no check on the drive count is made here,
                        // because LoadOneImage already disposes an image that produced no drives
                        // and returns it as null.
                        if (openImage != null)
                        {
                            if (openFiles != null)
                                openFiles.Add(openImage);
                            else
                                openImage.Dispose();
                        }
                        // Each VHD/VHDX volume holds the file open by itself, so it is closed with the image.
                        foreach (var vhdFileSystem in DiskImageDriveListTemp.Select(d => d.VolumeFilesystem).OfType<VhdImageFileSystem>())
                            openFiles?.Add(vhdFileSystem);

                        if (DiskImageDriveListTemp?.Count > 0)
                        {
                            foreach (var diskimagedrive in DiskImageDriveListTemp)
                            {
                                DiskImageDriveList.Add(diskimagedrive);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(GetAllDrives)}", ex);
            }

            return DiskImageDriveList;
        }

        /// <summary>
        /// Loads the one image.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <returns></returns>
        public static List<DiskImageDrive> LoadOneImage(string fullPath)
        {
            return LoadOneImage(fullPath, out _);
        }

        /// <summary>
        /// Loads one image and reports why it could not be opened.
        /// </summary>
        public static List<DiskImageDrive> LoadOneImage(string fullPath, out ImageOpenFailure failure)
        {
            List<DiskImageDrive> drives = LoadOneImage(fullPath, out failure, out ImageInformation? openImage);
            openImage?.Dispose();
            return drives;
        }

        /// <summary>
        /// Loads one image and keeps the created <see cref="ImageInformation"/>
        /// alive. The owning <see cref="FileStream"/> must stay open until the
        /// mounted image is removed again (mount registry owns it).
        /// </summary>
        public static List<DiskImageDrive> LoadOneImage(string fullPath, out ImageOpenFailure failure, out ImageInformation? openImage)
        {
            failure = ImageOpenFailure.None;
            openImage = null;

            Log?.Debug($"Image file: {fullPath}");

            List<DiskImageDrive> diskImageDriveList = [];

            // Stays null when the exclusion list cannot be read, so drives then carry a null
            // ExclusionList.
            List<string> excludedPath = null!;

            ImageInformation ImageInformation = null!;

            try
            {
                if (!File.Exists(fullPath))
                {
                    Log?.Error(nameof(LoadOneImage), new Exception($"File not found: {fullPath}"));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                if (!DiskImageEngine.Start())
                {
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                ImageInformation = ImageInformation.Create(fullPath);

                if (ImageInformation == null)
                {
                    Log?.Error(nameof(LoadOneImage), new Exception($"ImageInformation.Create failed: {fullPath}"));
                    failure = ImageOpenFailure.CannotOpen;
                    return diskImageDriveList;
                }

                var ParentImages = ImageInformation.GetParentList();
                // Reading exclusions may throw; a failure here must not stop the volumes from
                // loading.
                try { excludedPath = ImageInformation.GetExcludedEntries().ToList(); } 
                catch { excludedPath = null!; }


                foreach (var PathListAdd in ParentImages)
                {
                }

                ImageDriveList ImageDriveList = ImageInformation.GetDriveList();

                var DiskCount = ImageInformation.GetDiskCount();
                // No disks is reported as CannotOpen, but the method continues, and the loop below
                // runs zero times.
                if (DiskCount == 0)
                {
                    failure = ImageOpenFailure.CannotOpen;
                    Log?.Error($"{nameof(LoadOneImage)}: image reports no disks: {fullPath} " +
                              $"(incremental: {ImageInformation.IsIncrementalImage()}, " +
                              $"parents: {ParentImages.Count()})");
                }

                for (uint iDisk = 0; iDisk < DiskCount; iDisk++)
                {
                    // The null-forgiving operator assumes every index below the disk count returns
                    // a drive; a null makes the next call throw, and the outer catch reports
                    // CannotOpen.
                    ImageDrive imageDrive = ImageDriveList.Get(iDisk)!;

                    var Model = imageDrive.GetModel();

                    var ImageVolumes = new ImageDriveVolumeList(imageDrive);
                    var ImageVolumeCount = ImageVolumes.GetCount();
                    for (uint iVolume = 0; iVolume < ImageVolumeCount; iVolume++)
                    {
                        ImageVolume DriveImageVolume = ImageVolumes.Get(iVolume)!;

                        var volumeID = DriveImageVolume.GetID();
                        var volumeLabel = DriveImageVolume.GetLabel();
                        var VolumeName = DriveImageVolume.GetName();

                        // Process image file system
                        var password = Security.DiskImagePasswordManager.Instance.GetPassword(fullPath);
                        var fileSystemType = DriveImageVolume.GetFilesystem();
                        
                        // Each volume is opened by its own ID with the file's password; null means
                        // this volume cannot be browsed.
                        // The engine does not open the volumes of a VHD/VHDX; those are read by the library's own reader.
                        DiskImageFileSystem TestFileSystem = ImageInformation.IsVirtualDisk
                            ? VhdImageFileSystem.Open(fullPath, volumeID)
                            : ImageInformation.GetVolumeFileSystem(volumeID, DriveImageVolume, password);
                        if (TestFileSystem == null)
                        {
                            // A volume with no mountable file system is routine
                            // and only logged at debug level.
                            var dataless = fileSystemType is
                                DiskImageEAL.FileSystemType.RAW or
                                DiskImageEAL.FileSystemType.Efi or
                                DiskImageEAL.FileSystemType.SystemReserved;

                            // Surface the engine's own reason rather than
                            // claiming a password is needed.
                            var failureText = EngineFailure.Describe(out var failureKind);
                            // WrongPassword, once set, is never replaced by a later volume's
                            // reason.
                            if (failure != ImageOpenFailure.WrongPassword) failure = failureKind;
                            var message =
                                $"{nameof(LoadOneImage)}: no file system for volume {volumeID} " +
                                $"('{volumeLabel}', {fileSystemType}) in {fullPath} (password supplied: {password != null}, " +
                                $"incremental: {ImageInformation.IsIncrementalImage()}) — {failureText}";
                            // Raw, EFI and system-reserved volumes are expected to have no file
                            // system, so they only log at debug level.
                            if (dataless)
                                Log?.Debug(message);
                            else
                                Log?.Error(message);
                            continue;
                        }

                        DiskImageDrive diskImageDrive = new()
                        {
                            MachineName = ImageInformation.GetCreationComputer(),
                            Name = !string.IsNullOrEmpty(VolumeName) ? VolumeName : volumeLabel,
                            VolumeLabel = volumeLabel,
                            TotalSize = (long)DriveImageVolume.GetSize(),
                            DriveType = DriveType.Fixed,
                            IsReady = true,
                            AvailableFreeSpace = (long)DriveImageVolume.GetFreeSpace(),
                            ImageFilePath = fullPath,
                            VolumeFilesystem = TestFileSystem,
                            FileSystem = fileSystemType,
                            ExclusionList = excludedPath
                        };

                        // The creation date is parsed for every volume; a value that does not
                        // parse leaves DateCreated null.
                        if (DateTime.TryParse(ImageInformation.GetCreationDate(), out var fileDate))
                        {
                            diskImageDrive.DateCreated = fileDate;
                        }

                        diskImageDriveList.Add(diskImageDrive);
                    }
                }

                
            }
            catch (Exception ex)
            {
                // Drives added before the exception are still returned, and the finally block
                // keeps their image open.
                failure = ImageOpenFailure.CannotOpen;
                Log?.Error(nameof(LoadOneImage), ex);
            }
            finally
            {
                // An image that produced no usable drives must not stay open.
                if (diskImageDriveList.Count == 0)
                    ImageInformation?.Dispose();
                else
                    openImage = ImageInformation;
            }

            return diskImageDriveList;
        }

    }
}

/*
 * Classifies an image or backup file by its extension. For the two formats the disk engine reads,
 * it also opens the file to report whether it is encrypted or unreadable. CheckFileType does the
 * classifying, and CheckDiskImageIntegrity starts the engine on demand and returns Intact for any
 * file it does not inspect.
 */
using MelsaRa.DiskImage.EAL.Lib;
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    public class DiskImageSupport
    {
        #region " Non UI Functions "

        /// <summary>
        /// Determines if the file one for the supported file types
        /// </summary>
        /// <param name="filename">filename for the file to check</param>
        /// <returns></returns>
        private static FileTypeEnum? CheckFileType(string filename)
        {
            // A null or empty name gives null, which matches no case in CheckDiskImageIntegrity
            // and so reports Intact.
            if (string.IsNullOrEmpty(filename))
                return null;

            // Matching is a case-insensitive suffix test, so "Disk.VHD" counts as VHD. "disk.vhdx"
            // fails this test and is caught by the next one, so the two checks can be swapped
            // without changing results.
            if (filename.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase) ||
                filename.EndsWith(".avhd", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.VHD;

            if (filename.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase) ||
                filename.EndsWith(".avhdx", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.VHDX;

            if (filename.EndsWith(".omg", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.Image;

            if (filename.EndsWith(".obk", StringComparison.InvariantCultureIgnoreCase))
                return FileTypeEnum.FileBackup;

            return FileTypeEnum.Unknown;
        }

        public static IntegrityStatusEnum CheckDiskImageIntegrity(string filename)
        {
            var fileType = CheckFileType(filename);

            // Unknown, VHD and VHDX files are never opened and fall through to Intact.
            switch (fileType)
            {
                case FileTypeEnum.Image:
                    {
                        // If the engine cannot start, the result is Unknown.
                        if (!DiskImageEngine.Start())
                            return IntegrityStatusEnum.Unknown;

                        var image = ImageInformation.Create(filename);
                        // A null from Create is reported as Corrupted. A file that opens with any
                        // encryption type other than NonEncryption is Encrypted; otherwise the
                        // result is Intact.
                        if (image != null)
                        {
                            if (image.GetEncryptionType() != DiskImageEAL.EncryptionTypes.NonEncryption)
                                return IntegrityStatusEnum.Encrypted;
                        }
                        else
                        {
                            return IntegrityStatusEnum.Corrupted;
                        }
                        break;
                    }
                case FileTypeEnum.FileBackup:
                    {
                        if (!DiskImageEngine.Start())
                            return IntegrityStatusEnum.Unknown;

                        var backup = BackupInformation.Create(filename);
                        if (backup != null)
                        {
                            if (backup.GetEncryptionType() != DiskImageEAL.EncryptionTypes.NonEncryption)
                                return IntegrityStatusEnum.Encrypted;
                        }
                        else
                        {
                            return IntegrityStatusEnum.Corrupted;
                        }
                        break;
                    }
            }
            return IntegrityStatusEnum.Intact;
        }

        #endregion

        #region " Public Enum "

        public enum FileTypeEnum : int
        {
            Unknown = 0,
            Image = 1,
            FileBackup = 2,
            VHD = 3,
            VHDX = 4
        }

        /// <summary>
        /// Unknown is the first member, so default(IntegrityStatusEnum) is Unknown.
        /// </summary>
        public enum IntegrityStatusEnum : int
        {
            Unknown,
            Intact,
            Corrupted,
            Encrypted
        }

        #endregion
    }
}

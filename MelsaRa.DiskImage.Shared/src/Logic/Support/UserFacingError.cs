using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.VirtualDisk;
using MelsaRa.DiskImage.Shared.Support;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// Turns low-level <see cref="Exception"/>s into user-facing error text instead of showing the
    /// exception's type name and message verbatim.
    /// </summary>
    /// <remarks>
    /// Pure and state-free: it classifies an exception instance and reads from the shared resource
    /// files. Kept separate from any one dialog so the same wording can be reused and stays testable
    /// without an application host.
    /// </remarks>
    public static class UserFacingError
    {
        /// <summary>Why an operation failed, at a level the user understands.</summary>
        public enum Kind
        {
            /// <summary>No specific reason could be determined.</summary>
            Unexpected,

            /// <summary>Windows refused the access (permissions, write protection).</summary>
            AccessDenied,

            /// <summary>A file, folder or device needed for the operation could not be found.</summary>
            NotFound,

            /// <summary>A storage device reported an I/O error (busy, locked or disconnected device).</summary>
            DeviceIo,

            /// <summary>An operation did not complete in time.</summary>
            Timeout
        }

        /// <summary>
        /// Walks the exception and its inner exceptions and classifies it. File-system and OS
        /// errors map to a user-facing <see cref="Kind"/>; anything else stays
        /// <see cref="Kind.Unexpected"/>.
        /// </summary>
        public static Kind Classify(Exception exception)
        {
            // The first exception in the chain that matches a known type decides the result, so an
            // outer wrapper of a known type hides a more specific inner cause. A null exception
            // leaves the loop at once and yields Unexpected.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is UnauthorizedAccessException or SecurityException)
                {
                    return Kind.AccessDenied;
                }

                if (current is FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException)
                {
                    return Kind.NotFound;
                }

                if (current is TimeoutException)
                {
                    return Kind.Timeout;
                }

                // Cancellation is reported to the user with the timeout text, not as a separate
                // kind.
                if (current is OperationCanceledException)
                {
                    return Kind.Timeout;
                }

                // Win32Exception exposes the native code directly, so no HResult masking is needed
                // here.
                if (current is Win32Exception win32Exception)
                {
                    return ClassifyWin32(win32Exception.NativeErrorCode);
                }

                // IOException carries the Win32 code in HResult's low 16 bits.
                if (current is IOException ioException)
                {
                    var kind = ClassifyWin32(ioException.HResult & 0xFFFF);
                    // An IOException whose code matches no known case still counts as a device I/O
                    // failure rather than Unexpected. For example, an HResult of 0x80070020 masks
                    // to 32 and gives DeviceIo through the table, and any unlisted code also ends
                    // as DeviceIo.
                    return kind == Kind.Unexpected ? Kind.DeviceIo : kind;
                }

                // COM failures get the same low-16-bit mapping and the same DeviceIo fallback as
                // IOException.
                if (current is COMException comException)
                {
                    var kind = ClassifyWin32(comException.HResult & 0xFFFF);
                    return kind == Kind.Unexpected ? Kind.DeviceIo : kind;
                }
            }

            return Kind.Unexpected;
        }

        /// <summary>
        /// This maps a raw Win32 error code to a Kind, and any code not listed returns Unexpected.
        /// Callers pass either a native code or the low 16 bits of an HResult.
        /// </summary>
        private static Kind ClassifyWin32(int code)
        {
            switch (code)
            {
                // ERROR_FILE_NOT_FOUND / ERROR_PATH_NOT_FOUND /
                // ERROR_INVALID_DRIVE / ERROR_BAD_NETPATH / ERROR_BAD_NET_NAME
                case 2:
                case 3:
                case 15:
                case 53:
                case 67:
                    return Kind.NotFound;
                // ERROR_ACCESS_DENIED / ERROR_WRITE_PROTECT / ERROR_PRIVILEGE_NOT_HELD
                case 5:
                case 19:
                case 1314:
                    return Kind.AccessDenied;
                // ERROR_SEM_TIMEOUT / WAIT_TIMEOUT / ERROR_TIMEOUT
                case 121:
                case 258:
                case 1460:
                    return Kind.Timeout;
                // ERROR_NOT_READY / ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION /
                // ERROR_BUSY / ERROR_IO_DEVICE / ERROR_DEVICE_NOT_CONNECTED
                case 21:
                case 32:
                case 33:
                case 170:
                case 1117:
                case 1167:
                    return Kind.DeviceIo;
                default:
                    return Kind.Unexpected;
            }
        }

        /// <summary>The short user-facing summary for a classified exception.</summary>
        public static string Summary(Exception exception)
        {
            // The specific engine exceptions are looked for anywhere in the inner chain first.
            // Only when none is found does the generic classification decide the text.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                switch (current)
                {
                    case VolumeInUseException inUse when inUse.Role == DiskVolumeLockRole.Source:
                        // Only a locked source volume gets its own text naming the volume.
                        return string.Format(Errors.ENGINE_ERROR_VHD_SOURCE_IN_USE, inUse.DisplayName);

                    // The BeforeCopy case must stay above the plain target-full case, because the
                    // plain case would otherwise catch every VirtualDiskTargetFullException.
                    case VirtualDiskTargetFullException tooSmall when tooSmall.BeforeCopy:
                        return string.Format(
                            Errors.ENGINE_ERROR_VHD_TARGET_TOO_SMALL,
                            tooSmall.TargetFolder,
                            FormatBytes(tooSmall.FreeBytes),
                            FormatBytes(tooSmall.RequiredBytes));

                    // Without BeforeCopy the target filled up during the copy, so no free or
                    // required sizes are shown.
                    case VirtualDiskTargetFullException tooSmall:
                        return string.Format(Errors.ENGINE_ERROR_VHD_TARGET_FULL, tooSmall.TargetFolder);

                    case VirtualDiskTargetOnSourceDiskException onSource:
                        return string.Format(Errors.ENGINE_ERROR_VHD_TARGET_ON_SOURCE_DISK, onSource.TargetPath);

                    case VirtualDiskSectorSizeMismatchException sectorSize:
                        return sectorSize.IsSizeUnknown
                            ? string.Format(Errors.ENGINE_ERROR_VHD_SECTOR_SIZE_UNKNOWN, sectorSize.TargetDriveNumber)
                            : string.Format(
                                Errors.ENGINE_ERROR_VHD_SECTOR_SIZE_MISMATCH,
                                sectorSize.SourceSectorSize,
                                sectorSize.TargetDriveNumber,
                                sectorSize.TargetSectorSize);
                }
            }

            // This passes the outer exception, not the last inner one, so that Classify walks the
            // chain from the top again.
            return Summary(Classify(exception));
        }

        private static string FormatBytes(ulong bytes)
        {
            // The ulong is clamped to long.MaxValue before the cast, so a huge value cannot wrap
            // to a negative size.
            return NativeMethods.ToFileSize((long)Math.Min(bytes, long.MaxValue));
        }

        /// <summary>The short user-facing summary for a classification.</summary>
        public static string Summary(Kind kind)
        {
            switch (kind)
            {
                case Kind.AccessDenied:
                    return Resources.Properties.Resources.Error_UserFacing_AccessDenied;

                case Kind.NotFound:
                    return Resources.Properties.Resources.Error_UserFacing_NotFound;

                case Kind.DeviceIo:
                    return Resources.Properties.Resources.Error_UserFacing_DeviceIo;

                case Kind.Timeout:
                    return Resources.Properties.Resources.Error_UserFacing_Timeout;

                default:
                    return Resources.Properties.Resources.Error_UserFacing_Unexpected;
            }
        }

        /// <summary>The full multi-line text: summary then the original message.</summary>
        public static string Describe(Exception exception)
        {
            // The summary is built before the null check on the message, so Summary also receives
            // a null exception and falls back to the Unexpected text.
            var summary = Summary(exception);

            var detail = exception?.Message;
            // With an empty or whitespace message only the summary is returned, with no trailing
            // details label.
            if (string.IsNullOrWhiteSpace(detail))
            {
                return summary;
            }

            return summary + Environment.NewLine + Environment.NewLine +
                   Resources.Properties.Resources.Error_UserFacing_DetailsLabel + ": " + detail.Trim();
        }
    }
}

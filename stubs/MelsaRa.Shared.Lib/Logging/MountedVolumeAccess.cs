// Stand-in for the maker's MelsaRa.Shared.Lib (not available): whether Windows can open the file system of a freshly mounted volume.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Support;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    public static class MountedVolumeAccess
    {
        private const int FVE_E_LOCKED_VOLUME = unchecked((int)0x80310000);

        public class Result
        {
            public bool IsAccessible { get; init; }
            public bool TimedOut { get; init; }
            /// <summary>The Win32 error opening the root ended in (0 when it opened or timed out).</summary>
            public int Win32Error { get; init; }
            public bool IsBitLockerEncrypted { get; init; }
        }

        /// <summary>Lists the root of the drive ("E:"), giving up after the wait.</summary>
        public static Result Probe(string driveLetter, TimeSpan wait, CancellationToken cancellationToken)
        {
            string root = (driveLetter ?? string.Empty).Trim().TrimEnd('\\') + "\\";
            Task<Exception> open = Task.Run(() =>
            {
                try
                {
                    Directory.EnumerateFileSystemEntries(root).Take(1).ToList();
                    return null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            });
            try
            {
                if (!open.Wait(wait, cancellationToken))
                    return new Result { TimedOut = true };
            }
            catch (OperationCanceledException)
            {
                return new Result { TimedOut = true };
            }
            Exception failure = open.Result;
            if (failure == null)
                return new Result { IsAccessible = true };
            int hresult = failure.HResult;
            return new Result
            {
                Win32Error = (hresult & 0xFFFF0000) == 0x80070000 ? hresult & 0xFFFF : hresult,
                IsBitLockerEncrypted = hresult == FVE_E_LOCKED_VOLUME || VolumeSecurity.GetEncryptionStatus(root) == VolumeEncryptionStatus.Locked
            };
        }
    }
}

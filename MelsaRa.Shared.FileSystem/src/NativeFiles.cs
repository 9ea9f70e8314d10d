/*
 * Enumerates the entries of a native folder through FindFirstFileEx and FindNextFile, one entry
 * per Find call. It can also look up a single path with FindOneFile. Both paths build a NativeFile
 * in ToNativeFile, which fills in the size on disk per file. It uses either the allocation size
 * from an attribute-only handle, or the compressed size for compressed and sparse files. If that
 * query fails, it falls back to the plain size. The search handle is opened on the first Find,
 * kept between calls, and released by Close when enumeration ends, on Dispose, or from the
 * finalizer.
 */
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// A file or folder of the local (native) file system as FindFirstFileEx reports it.
    /// </summary>
    public class NativeFile
    {
        public string Name { get; set; } = string.Empty;
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
        public long SizeOnDisk { get; set; }
        public FileAttributes FileAttributes { get; set; }

        public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
    }

    /// <summary>
    /// Lists the entries of one native folder, one per <see cref="Find"/> call. With
    /// useGetFileInformationByHandleEx the size on disk is the allocation size of each file;
    /// otherwise it is the compressed size for compressed and sparse files and the size for the rest.
    /// </summary>
    public class NativeFiles : IDisposable
    {
        // FIND_FIRST_EX_LARGE_FETCH
        private const int FindFirstExLargeFetch = 2;

        private readonly string? FolderPath;
        private readonly bool UseGetFileInformationByHandleEx;
        /// <summary>
        /// Holds the open search handle between Find calls. It is INVALID_HANDLE_VALUE before the
        /// first call and after Close.
        /// </summary>
        private IntPtr FindHandle = NativeMethods.INVALID_HANDLE_VALUE;
        /// <summary>
        /// Ensures FindFirstFileEx runs only once. If that first call fails, later calls fall into
        /// the FindNextFile branch, see the invalid handle and return null.
        /// </summary>
        private bool Started;

        public NativeFiles(string? folderPath, bool useGetFileInformationByHandleEx)
        {
            FolderPath = folderPath;
            UseGetFileInformationByHandleEx = useGetFileInformationByHandleEx;
        }

        ~NativeFiles()
        {
            Close();
        }

        /// <summary>
        /// The next entry of the folder ("." and ".." left out), or null when there are no more or the
        /// folder cannot be read.
        /// </summary>
        public NativeFile? Find()
        {
            if (string.IsNullOrEmpty(FolderPath))
            {
                return null;
            }

            // The prefixed folder is also passed to ToNativeFile, so each per-file path used for
            // size queries carries the same prefix.
            string folder = FileOps.PrependMaxPathPrefix(FolderPath);
            while (true)
            {
                NativeMethods.Win32FindData data;
                if (!Started)
                {
                    Started = true;
                    // FindFirstFileEx already returns the first entry in data, so that entry is
                    // handled in this same iteration. FindExInfoBasic skips the short-name lookup,
                    // and the large-fetch flag lets the system read entries in bigger batches.
                    FindHandle = NativeMethods.FindFirstFileEx(Path.Combine(folder, "*"), NativeMethods.FindexInfoLevels.FindExInfoBasic,
                        out data, NativeMethods.FindexSearchOps.FindExSearchNameMatch, IntPtr.Zero, FindFirstExLargeFetch);
                    if (FindHandle == NativeMethods.INVALID_HANDLE_VALUE)
                    {
                        return null;
                    }
                }
                else if (FindHandle == NativeMethods.INVALID_HANDLE_VALUE || !NativeMethods.FindNextFile(FindHandle, out data))
                {
                    // Releasing the handle as soon as the listing ends means a caller that stops
                    // at null does not hold it until disposal.
                    Close();
                    return null;
                }

                if (data.cFileName is "." or "..")
                {
                    continue;
                }

                return ToNativeFile(folder, data, UseGetFileInformationByHandleEx);
            }
        }

        /// <summary>The entry at <paramref name="fullPath"/>, or null when it does not exist.</summary>
        public static NativeFile? FindOneFile(string fullPath, bool useGetFileInformationByHandleEx)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            // The trailing separator is removed so the path names the entry itself, and
            // Path.GetDirectoryName then yields its parent folder for ToNativeFile.
            string path = FileOps.PrependMaxPathPrefix(FileOps.RemoveLastDirectorySeparator(fullPath));
            IntPtr handle = NativeMethods.FindFirstFileEx(path, NativeMethods.FindexInfoLevels.FindExInfoBasic,
                out NativeMethods.Win32FindData data, NativeMethods.FindexSearchOps.FindExSearchNameMatch, IntPtr.Zero, 0);
            if (handle == NativeMethods.INVALID_HANDLE_VALUE)
            {
                return null;
            }

            // Only the first match is needed, so the handle is closed at once rather than kept for
            // FindNextFile.
            NativeMethods.FindClose(handle);
            return ToNativeFile(Path.GetDirectoryName(path) ?? string.Empty, data, useGetFileInformationByHandleEx);
        }

        private static NativeFile ToNativeFile(string folder, NativeMethods.Win32FindData data, bool useGetFileInformationByHandleEx)
        {
            // Joins the two 32-bit halves. For example, high 1 and low 16 give 4294967312.
            long size = ((long)data.nFileSizeHigh << 32) | data.nFileSizeLow;
            var file = new NativeFile
            {
                Name = data.cFileName,
                CreationTime = DateTime.FromFileTime(ToLong(data.ftCreationTime)),
                LastWriteTime = DateTime.FromFileTime(ToLong(data.ftLastWriteTime)),
                Size = size,
                SizeOnDisk = size,
                FileAttributes = data.dwFileAttributes
            };

            if (!file.IsDirectory)
            {
                string path = Path.Combine(folder, data.cFileName);
                // Directories keep SizeOnDisk equal to Size. For a compressed file of Size 10000
                // whose compressed size is 4096, SizeOnDisk becomes 4096. A failed query leaves it
                // at 10000.
                file.SizeOnDisk = useGetFileInformationByHandleEx
                    ? AllocationSize(path) ?? size
                    : (file.FileAttributes & (FileAttributes.Compressed | FileAttributes.SparseFile)) != 0
                        ? CompressedSize(path) ?? size
                        : size;
            }

            return file;
        }

        private static long ToLong(System.Runtime.InteropServices.ComTypes.FILETIME time)
            => ((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime;

        private static long? AllocationSize(string path)
        {
            // Attribute access is enough and does not recall the data of a cloud file.
            using var handle = NativeMethods.CreateFile(path, NativeMethods.EFileAccess.FILE_READ_ATTRIBUTES,
                NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write | NativeMethods.EFileShare.Delete, IntPtr.Zero,
                NativeMethods.ECreationDisposition.OpenExisting,
                NativeMethods.EFileAttributes.BackupSemantics | NativeMethods.EFileAttributes.OpenNoRecall, IntPtr.Zero);
            if (handle.IsInvalid
                || !NativeMethods.GetFileInformationByHandleEx(handle.DangerousGetHandle(), NativeMethods.FILE_INFO_BY_HANDLE_CLASS.FileStandardInfo,
                    out NativeMethods.FILE_STANDARD_INFO info, (uint)Marshal.SizeOf<NativeMethods.FILE_STANDARD_INFO>()))
            {
                // An invalid handle or a failed query gives null, and ToNativeFile then uses the
                // plain size.
                return null;
            }

            return info.AllocationSize.ToInt64();
        }

        private static long? CompressedSize(string path)
        {
            uint low = NativeMethods.GetCompressedFileSizeW(path, out uint high);
            // INVALID_FILE_SIZE with an error set means the call failed.
            if (low == uint.MaxValue && Marshal.GetLastPInvokeError() != 0)
            {
                return null;
            }

            // For example, high 2 and low 5 give 8589934597.
            return ((long)high << 32) | low;
        }

        private void Close()
        {
            // Resetting to INVALID_HANDLE_VALUE makes later calls from Find, Dispose or the
            // finalizer do nothing, so FindClose runs at most once per handle.
            if (FindHandle != NativeMethods.INVALID_HANDLE_VALUE)
            {
                NativeMethods.FindClose(FindHandle);
                FindHandle = NativeMethods.INVALID_HANDLE_VALUE;
            }
        }

        public void Dispose()
        {
            Close();
            // The handle has already been released, so the finalizer would have nothing left to
            // do.
            GC.SuppressFinalize(this);
        }
    }
}

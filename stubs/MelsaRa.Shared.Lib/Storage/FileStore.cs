// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the remote file store contracts (S3, WebDAV).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>Reports the bytes sent of the total; returning false stops the transfer.</summary>
    public delegate bool FileStoreProgress(long sent, long total);

    /// <summary>
    /// A folder-like remote store. Relative paths are taken with '\' or '/' between their names and are given out with '\'.
    /// </summary>
    public interface IFileStore : IDisposable
    {
        IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool includeSubdirectories, CancellationToken cancellationToken = default);

        /// <summary>The entry of one file, or null when the store holds none under that path.</summary>
        FileStoreEntry GetEntry(string relativePath, CancellationToken cancellationToken = default);

        bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default);

        Stream OpenRead(string relativePath, CancellationToken cancellationToken = default);

        void DeleteFile(string relativePath, CancellationToken cancellationToken = default);
    }

    /// <summary>A store that keeps the SHA-256 of each file written through it.</summary>
    public interface IChecksummedFileStore : IFileStore
    {
        /// <summary>Throws when the store cannot be reached, the credential is refused or the bucket/folder is missing.</summary>
        void EnsureAvailable(CancellationToken cancellationToken = default);

        /// <summary>Uploads the file under the name and returns the SHA-256 (lower-case hex) of the bytes sent.</summary>
        string WriteFileWithSha256(string sourcePath, string relativePath, bool overwrite, FileStoreProgress progress = null, CancellationToken cancellationToken = default);

        /// <summary>The SHA-256 kept with the file, or null when the store keeps none for it.</summary>
        string GetStoredSha256(string relativePath, CancellationToken cancellationToken = default);
    }

    /// <summary>A store whose uploads survive an interruption and can go on where they stopped.</summary>
    public interface IResumableFileStore : IChecksummedFileStore
    {
        string WriteFileResumable(string sourcePath, string relativePath, bool overwrite, UploadResume resume, FileStoreProgress progress = null, CancellationToken cancellationToken = default);

        /// <summary>Aborts unfinished uploads older than the age; returns how many were removed.</summary>
        int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default);
    }

    public class FileStoreEntry
    {
        public FileStoreEntry(string relativePath, bool isDirectory, long length, DateTime lastWriteTimeUtc)
        {
            RelativePath = relativePath;
            IsDirectory = isDirectory;
            Length = length;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public string RelativePath { get; set; }
        public bool IsDirectory { get; set; }
        public long Length { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public string ETag { get; set; }
        public string StorageClass { get; set; }
        public string ArchiveStatus { get; set; }
        public bool? RestoreInProgress { get; set; }
        public DateTime? RestoredUntilUtc { get; set; }
    }

    public class FileStoreException : IOException
    {
        public FileStoreException(string message, HttpStatusCode? statusCode = null, bool isTimeout = false, Exception inner = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
            IsTimeout = isTimeout;
        }

        public HttpStatusCode? StatusCode { get; }
        public bool IsTimeout { get; }
    }

    /// <summary>The destination has no room left for the file.</summary>
    public class FileStoreFullException : FileStoreException
    {
        public FileStoreFullException(string message, HttpStatusCode? statusCode = null, Exception inner = null)
            : base(message, statusCode, false, inner) { }
    }

    /// <summary>What one unfinished upload has done so far; kept by the caller between attempts.</summary>
    public class ResumableUploadState
    {
        public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
        public string RelativePath { get; set; }
        public string UploadId { get; set; }
        public long SourceLength { get; set; }
        public DateTime SourceLastWriteUtc { get; set; }
        public long PartSize { get; set; }
        public string Sha256 { get; set; }
        public List<UploadedPart> Parts { get; set; } = new List<UploadedPart>();
    }

    public class UploadedPart
    {
        public int PartNumber { get; set; }
        public long Length { get; set; }
        public string ETag { get; set; }
    }

    /// <summary>The state an upload starts from and the place it records its progress to.</summary>
    public class UploadResume
    {
        private readonly Action<ResumableUploadState> _save;

        public UploadResume(ResumableUploadState state, Action<ResumableUploadState> save)
        {
            State = state;
            _save = save;
        }

        public ResumableUploadState State { get; private set; }

        /// <summary>Bytes an earlier attempt had already stored and this one did not send again.</summary>
        public long ResumedBytes { get; set; }

        /// <summary>Records the state; null forgets it (upload finished or given up).</summary>
        public void Save(ResumableUploadState state)
        {
            State = state;
            _save?.Invoke(state);
        }
    }

    /// <summary>Where a store is: kind ("s3" or "webdav"), server address, credential and, for S3, bucket, region and key prefix.</summary>
    public class StorageEndpoint
    {
        public string Kind { get; set; } = "webdav";
        public string Location { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public string BucketName { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Prefix { get; set; } = string.Empty;
        public bool UseSsl { get; set; } = true;
    }

    /// <summary>A response body to read once; closing it closes the response.</summary>
    internal sealed class ResponseStream : Stream
    {
        private readonly IDisposable _response;
        private readonly Stream _content;
        private readonly long? _length;

        public ResponseStream(IDisposable response, Stream content, long? length)
        {
            _response = response;
            _content = content;
            _length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length ?? throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => _content.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content.Dispose();
                _response.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public static class StorageClasses
    {
        /// <summary>Whether an object of the class (or archive status) has to be restored before it can be read.</summary>
        public static bool IsArchival(string storageClass, string archiveStatus)
        {
            if (!string.IsNullOrEmpty(archiveStatus))
                return true;
            switch ((storageClass ?? string.Empty).ToUpperInvariant())
            {
                case "GLACIER":
                case "DEEP_ARCHIVE":
                    return true;
                default:
                    return false;
            }
        }
    }
}

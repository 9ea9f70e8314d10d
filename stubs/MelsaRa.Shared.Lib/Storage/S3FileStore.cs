// Stand-in for the maker's MelsaRa.Shared.Lib (not available): an S3 bucket (or S3-compatible server) as a file store, over AWSSDK.S3.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>The SHA-256 is kept as "sha256" metadata; large files go up as resumable multipart uploads.</summary>
    public sealed class S3FileStore : IResumableFileStore
    {
        private const string Sha256Metadata = "sha256";
        private const long MinPartSize = 16L * 1024 * 1024;
        private const int MaxParts = 10000;

        private readonly AmazonS3Client _client;
        private readonly string _bucket;
        private readonly string _prefix;

        public S3FileStore(StorageEndpoint endpoint)
        {
            _bucket = (endpoint.BucketName ?? string.Empty).Trim();
            _prefix = (endpoint.Prefix ?? string.Empty).Replace('\\', '/').Trim('/');
            var config = new AmazonS3Config
            {
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
                Timeout = TimeSpan.FromMinutes(10)
            };
            string region = string.IsNullOrWhiteSpace(endpoint.Region) ? "us-east-1" : endpoint.Region.Trim();
            string location = (endpoint.Location ?? string.Empty).Trim();
            if (location.Length == 0)
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            }
            else
            {
                if (location.IndexOf("://", StringComparison.Ordinal) < 0)
                    location = (endpoint.UseSsl ? "https://" : "http://") + location;
                config.ServiceURL = location;
                config.AuthenticationRegion = region;
                config.ForcePathStyle = true;
            }
            _client = new AmazonS3Client(new BasicAWSCredentials(endpoint.UserName ?? string.Empty, endpoint.Secret ?? string.Empty), config);
        }

        private string Key(string relativePath)
        {
            string path = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
            return _prefix.Length == 0 ? path : path.Length == 0 ? _prefix : _prefix + "/" + path;
        }

        private string FolderKey(string relativePath)
        {
            string key = Key(relativePath);
            return key.Length == 0 ? string.Empty : key + "/";
        }

        private string RelativeOf(string key)
        {
            string rest = _prefix.Length == 0 ? key : key.Substring(Math.Min(key.Length, _prefix.Length + 1));
            return rest.TrimEnd('/').Replace('/', '\\');
        }

        public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool includeSubdirectories, CancellationToken cancellationToken = default)
        {
            string folder = FolderKey(relativePath);
            var entries = new List<FileStoreEntry>();
            var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = folder, Delimiter = includeSubdirectories ? null : "/" };
            do
            {
                ListObjectsV2Response response = Run(() => _client.ListObjectsV2Async(request, cancellationToken), cancellationToken);
                foreach (string common in response.CommonPrefixes ?? new List<string>())
                    entries.Add(new FileStoreEntry(RelativeOf(common), true, 0, DateTime.MinValue));
                foreach (S3Object item in response.S3Objects ?? new List<S3Object>())
                {
                    if (item.Key == folder || item.Key.EndsWith("/", StringComparison.Ordinal))
                        continue;
                    entries.Add(new FileStoreEntry(RelativeOf(item.Key), false, item.Size ?? 0, item.LastModified?.ToUniversalTime() ?? DateTime.MinValue)
                    {
                        ETag = item.ETag,
                        StorageClass = item.StorageClass?.Value,
                        RestoreInProgress = item.RestoreStatus?.IsRestoreInProgress,
                        RestoredUntilUtc = item.RestoreStatus?.RestoreExpiryDate?.ToUniversalTime()
                    });
                }
                request.ContinuationToken = response.IsTruncated == true ? response.NextContinuationToken : null;
            }
            while (request.ContinuationToken != null);
            return entries;
        }

        public FileStoreEntry GetEntry(string relativePath, CancellationToken cancellationToken = default)
        {
            GetObjectMetadataResponse metadata = Metadata(Key(relativePath), cancellationToken);
            if (metadata == null)
                return null;
            return new FileStoreEntry(RelativeOf(Key(relativePath)), false, metadata.ContentLength, metadata.LastModified?.ToUniversalTime() ?? DateTime.MinValue)
            {
                ETag = metadata.ETag,
                StorageClass = metadata.StorageClass?.Value,
                ArchiveStatus = metadata.ArchiveStatus?.Value,
                RestoreInProgress = metadata.RestoreInProgress,
                RestoredUntilUtc = metadata.RestoreExpiration?.ToUniversalTime()
            };
        }

        private GetObjectMetadataResponse Metadata(string key, CancellationToken cancellationToken)
        {
            try
            {
                return Run(() => _client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = _bucket, Key = key }, cancellationToken), cancellationToken);
            }
            catch (FileStoreException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default)
        {
            var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = FolderKey(relativePath), MaxKeys = 1 };
            try
            {
                ListObjectsV2Response response = Run(() => _client.ListObjectsV2Async(request, cancellationToken), cancellationToken);
                return request.Prefix.Length == 0 || (response.KeyCount ?? response.S3Objects?.Count ?? 0) > 0;
            }
            catch (FileStoreException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
        {
            GetObjectResponse response = Run(() => _client.GetObjectAsync(new GetObjectRequest { BucketName = _bucket, Key = Key(relativePath) }, cancellationToken), cancellationToken);
            return new ResponseStream(response, response.ResponseStream, response.ContentLength);
        }

        public void DeleteFile(string relativePath, CancellationToken cancellationToken = default)
        {
            Run(() => _client.DeleteObjectAsync(new DeleteObjectRequest { BucketName = _bucket, Key = Key(relativePath) }, cancellationToken), cancellationToken);
        }

        public void EnsureAvailable(CancellationToken cancellationToken = default)
        {
            if (_bucket.Length == 0)
                throw new InvalidOperationException("The S3 destination names no bucket.");
            Run(() => _client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = _bucket, Prefix = FolderKey(string.Empty), MaxKeys = 1 }, cancellationToken), cancellationToken);
        }

        public string GetStoredSha256(string relativePath, CancellationToken cancellationToken = default)
        {
            GetObjectMetadataResponse metadata = Metadata(Key(relativePath), cancellationToken);
            string value = metadata?.Metadata?[Sha256Metadata];
            return string.IsNullOrEmpty(value) ? null : value.ToLowerInvariant();
        }

        public string WriteFileWithSha256(string sourcePath, string relativePath, bool overwrite, FileStoreProgress progress = null, CancellationToken cancellationToken = default)
            => WriteFileResumable(sourcePath, relativePath, overwrite, new UploadResume(null, null), progress, cancellationToken);

        /// <summary>A state recorded for the same file (key, size, time) goes on with the parts the server still holds.</summary>
        public string WriteFileResumable(string sourcePath, string relativePath, bool overwrite, UploadResume resume, FileStoreProgress progress = null, CancellationToken cancellationToken = default)
        {
            string key = Key(relativePath);
            var source = new FileInfo(sourcePath);
            long length = source.Length;
            DateTime lastWrite = source.LastWriteTimeUtc;
            if (!overwrite && Metadata(key, cancellationToken) != null)
                throw new IOException($"'{relativePath}' already exists at the destination.");

            ResumableUploadState state = resume?.State;
            bool sameFile = state != null && state.RelativePath == key && state.SourceLength == length
                && state.SourceLastWriteUtc == lastWrite && !string.IsNullOrEmpty(state.Sha256) && state.PartSize > 0;
            string sha256 = sameFile ? state.Sha256 : FileSha256(sourcePath, cancellationToken);
            long partSize = Math.Max(MinPartSize, (length + MaxParts - 1) / MaxParts);

            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (length <= partSize)
            {
                using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var put = new PutObjectRequest { BucketName = _bucket, Key = key, InputStream = stream, AutoCloseStream = false };
                    put.Metadata[Sha256Metadata] = sha256;
                    put.StreamTransferProgress += (_, e) => Report(progress, e.TransferredBytes, length, stop);
                    Run(() => _client.PutObjectAsync(put, stop.Token), cancellationToken, stop);
                }
                Report(progress, length, length, stop);
                CheckUnchanged(source, length, lastWrite);
                resume?.Save(null);
                return sha256;
            }

            List<UploadedPart> parts = sameFile ? ConfirmedParts(state, key, cancellationToken) : null;
            if (parts == null)
            {
                var initiate = new InitiateMultipartUploadRequest { BucketName = _bucket, Key = key };
                initiate.Metadata[Sha256Metadata] = sha256;
                string uploadId = Run(() => _client.InitiateMultipartUploadAsync(initiate, cancellationToken), cancellationToken).UploadId;
                state = new ResumableUploadState
                {
                    RelativePath = key, UploadId = uploadId, SourceLength = length, SourceLastWriteUtc = lastWrite,
                    PartSize = partSize, Sha256 = sha256
                };
                parts = state.Parts;
                resume?.Save(state);
            }
            else
            {
                state.Parts = parts;
                partSize = state.PartSize;
                if (resume != null)
                    resume.ResumedBytes = parts.Sum(p => p.Length);
                resume?.Save(state);
            }

            long sent = parts.Sum(p => p.Length);
            Report(progress, sent, length, stop);
            byte[] buffer = new byte[partSize];
            using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = sent;
                for (int number = parts.Count + 1; sent < length; number++)
                {
                    int read = stream.ReadAtLeast(buffer, (int)Math.Min(partSize, length - sent), throwOnEndOfStream: true);
                    long before = sent;
                    var upload = new UploadPartRequest
                    {
                        BucketName = _bucket, Key = key, UploadId = state.UploadId, PartNumber = number,
                        InputStream = new MemoryStream(buffer, 0, read, false), PartSize = read
                    };
                    upload.StreamTransferProgress += (_, e) => Report(progress, before + e.TransferredBytes, length, stop);
                    UploadPartResponse response = Run(() => _client.UploadPartAsync(upload, stop.Token), cancellationToken, stop);
                    parts.Add(new UploadedPart { PartNumber = number, Length = read, ETag = response.ETag });
                    sent += read;
                    resume?.Save(state);
                    Report(progress, sent, length, stop);
                    if (stop.IsCancellationRequested)
                        throw new OperationCanceledException("The upload was stopped.", cancellationToken);
                }
            }
            CheckUnchanged(source, length, lastWrite);

            var complete = new CompleteMultipartUploadRequest { BucketName = _bucket, Key = key, UploadId = state.UploadId };
            complete.AddPartETags(parts.Select(p => new PartETag(p.PartNumber, p.ETag)));
            Run(() => _client.CompleteMultipartUploadAsync(complete, cancellationToken), cancellationToken);
            resume?.Save(null);
            return sha256;
        }

        /// <summary>The parts of the recorded upload that the server holds as recorded, from part 1 on; null when the upload is gone.</summary>
        private List<UploadedPart> ConfirmedParts(ResumableUploadState state, string key, CancellationToken cancellationToken)
        {
            var onServer = new Dictionary<int, PartDetail>();
            var request = new ListPartsRequest { BucketName = _bucket, Key = key, UploadId = state.UploadId };
            try
            {
                while (true)
                {
                    ListPartsResponse response = Run(() => _client.ListPartsAsync(request, cancellationToken), cancellationToken);
                    foreach (PartDetail part in response.Parts ?? new List<PartDetail>())
                        onServer[part.PartNumber ?? 0] = part;
                    if (response.IsTruncated != true)
                        break;
                    request.PartNumberMarker = response.NextPartNumberMarker?.ToString();
                }
            }
            catch (FileStoreException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            var confirmed = new List<UploadedPart>();
            foreach (UploadedPart part in state.Parts.OrderBy(p => p.PartNumber))
            {
                if (part.PartNumber != confirmed.Count + 1 || !onServer.TryGetValue(part.PartNumber, out PartDetail detail)
                    || detail.Size != part.Length || !string.Equals(detail.ETag?.Trim('"'), part.ETag?.Trim('"'), StringComparison.OrdinalIgnoreCase))
                    break;
                confirmed.Add(part);
            }
            return confirmed;
        }

        public int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default)
        {
            DateTime cutoff = DateTime.UtcNow - olderThan;
            int removed = 0;
            var request = new ListMultipartUploadsRequest { BucketName = _bucket, Prefix = FolderKey(string.Empty) };
            while (true)
            {
                ListMultipartUploadsResponse response = Run(() => _client.ListMultipartUploadsAsync(request, cancellationToken), cancellationToken);
                foreach (MultipartUpload upload in response.MultipartUploads ?? new List<MultipartUpload>())
                {
                    if (upload.Initiated?.ToUniversalTime() >= cutoff)
                        continue;
                    Run(() => _client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest { BucketName = _bucket, Key = upload.Key, UploadId = upload.UploadId }, cancellationToken), cancellationToken);
                    removed++;
                }
                if (response.IsTruncated != true)
                    return removed;
                request.KeyMarker = response.NextKeyMarker;
                request.UploadIdMarker = response.NextUploadIdMarker;
            }
        }

        public void Dispose() => _client.Dispose();

        internal static string FileSha256(string path, CancellationToken cancellationToken)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[1 << 20];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        /// <summary>A file that changed while it was read gives a copy that matches neither version.</summary>
        internal static void CheckUnchanged(FileInfo source, long length, DateTime lastWrite)
        {
            source.Refresh();
            if (source.Length != length || source.LastWriteTimeUtc != lastWrite)
                throw new IOException($"'{source.FullName}' changed while it was uploaded.");
        }

        internal static void Report(FileStoreProgress progress, long sent, long total, CancellationTokenSource stop)
        {
            if (progress != null && !progress(sent, total) && !stop.IsCancellationRequested)
                stop.Cancel();
        }

        private static T Run<T>(Func<Task<T>> call, CancellationToken cancellationToken, CancellationTokenSource stop = null)
        {
            try
            {
                return call().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || stop?.IsCancellationRequested == true)
            {
                throw new OperationCanceledException("The upload was stopped.", cancellationToken);
            }
            catch (Exception ex)
            {
                throw Translate(ex);
            }
        }

        /// <summary>The exception callers judge by: a refused credential, a full store, a status or timeout, or the network failure itself.</summary>
        private static Exception Translate(Exception ex)
        {
            if (ex is AmazonServiceException service)
            {
                string code = service.ErrorCode ?? string.Empty;
                if (service.StatusCode == HttpStatusCode.Forbidden || service.StatusCode == HttpStatusCode.Unauthorized
                    || code is "InvalidAccessKeyId" or "SignatureDoesNotMatch" or "AccessDenied")
                    return new UnauthorizedAccessException("The S3 destination refused the credential: " + service.Message, service);
                if (service.StatusCode == HttpStatusCode.InsufficientStorage || code is "QuotaExceeded" or "XMinioStorageFull")
                    return new FileStoreFullException("The S3 destination has no room left: " + service.Message, service.StatusCode, service);
                if ((int)service.StatusCode != 0)
                    return new FileStoreException(service.Message, service.StatusCode, service.StatusCode == HttpStatusCode.RequestTimeout, service);
                for (Exception inner = service.InnerException; inner != null; inner = inner.InnerException)
                    if (inner is HttpRequestException or IOException or TimeoutException)
                        return Translate(inner);
                return new FileStoreException(service.Message, null, false, service);
            }
            if (ex is TimeoutException || ex is TaskCanceledException)
                return new FileStoreException("The S3 destination did not answer in time.", null, true, ex);
            ExceptionDispatchInfo.Capture(ex).Throw();
            return ex;
        }
    }
}

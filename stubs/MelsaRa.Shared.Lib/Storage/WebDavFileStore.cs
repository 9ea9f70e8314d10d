// Stand-in for the maker's MelsaRa.Shared.Lib (not available): a WebDAV folder as a file store (PUT/GET/DELETE/MKCOL/PROPFIND/PROPPATCH/MOVE over HttpClient).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>The SHA-256 is kept as a dead property (PROPPATCH); resumable uploads go in pieces to "name.upload-partial", then MOVE.</summary>
    public sealed class WebDavFileStore : IResumableFileStore
    {
        internal const string PartialSuffix = ".upload-partial";
        private const long ChunkSize = 32L * 1024 * 1024;
        /// <summary>How long any request but an upload may take; an upload runs as long as it sends.</summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(2);
        private static readonly XNamespace Dav = "DAV:";
        private static readonly XNamespace Own = "urn:melsara:storage";
        private static readonly HttpMethod Propfind = new HttpMethod("PROPFIND");
        private static readonly HttpMethod Proppatch = new HttpMethod("PROPPATCH");
        private static readonly HttpMethod Mkcol = new HttpMethod("MKCOL");
        private static readonly HttpMethod Move = new HttpMethod("MOVE");

        private readonly HttpClient _client;
        private readonly Uri _root;

        public WebDavFileStore(StorageEndpoint endpoint)
        {
            string location = (endpoint.Location ?? string.Empty).Trim();
            if (location.IndexOf("://", StringComparison.Ordinal) < 0)
                location = (endpoint.UseSsl ? "https://" : "http://") + location;
            string prefix = (endpoint.Prefix ?? string.Empty).Replace('\\', '/').Trim('/');
            _root = new Uri(location.TrimEnd('/') + "/" + (prefix.Length == 0 ? string.Empty : Escape(prefix) + "/"));
            var handler = new HttpClientHandler { PreAuthenticate = true };
            if (!string.IsNullOrEmpty(endpoint.UserName))
                handler.Credentials = new NetworkCredential(endpoint.UserName, endpoint.Secret ?? string.Empty);
            _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        private static string Escape(string path)
            => string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

        private static string Normalize(string relativePath) => (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');

        private Uri FileUri(string relativePath) => new Uri(_root, Escape(Normalize(relativePath)));

        private Uri FolderUri(string relativePath)
        {
            string path = Normalize(relativePath);
            return path.Length == 0 ? _root : new Uri(_root, Escape(path) + "/");
        }

        public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool includeSubdirectories, CancellationToken cancellationToken = default)
        {
            var entries = new List<FileStoreEntry>();
            var folders = new Queue<Uri>();
            folders.Enqueue(FolderUri(relativePath));
            while (folders.Count > 0)
            {
                Uri folder = folders.Dequeue();
                foreach (FileStoreEntry entry in Find(folder, "1", cancellationToken) ?? Enumerable.Empty<FileStoreEntry>())
                {
                    if (entry.RelativePath.Length == 0 || new Uri(_root, Escape(entry.RelativePath.Replace('\\', '/')) + (entry.IsDirectory ? "/" : string.Empty)) == folder)
                        continue;
                    if (!entry.IsDirectory && entry.RelativePath.EndsWith(PartialSuffix, StringComparison.Ordinal))
                        continue;
                    entries.Add(entry);
                    if (entry.IsDirectory && includeSubdirectories)
                        folders.Enqueue(FolderUri(entry.RelativePath));
                }
            }
            return entries;
        }

        public FileStoreEntry GetEntry(string relativePath, CancellationToken cancellationToken = default)
            => Find(FileUri(relativePath), "0", cancellationToken)?.FirstOrDefault(e => !e.IsDirectory);

        public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default)
            => Find(FolderUri(relativePath), "0", cancellationToken)?.Any(e => e.IsDirectory) == true;

        public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, FileUri(relativePath));
            HttpResponseMessage response = Send(request, cancellationToken, HttpCompletionOption.ResponseHeadersRead);
            return new ResponseStream(response, response.Content.ReadAsStream(cancellationToken), response.Content.Headers.ContentLength);
        }

        public void DeleteFile(string relativePath, CancellationToken cancellationToken = default)
        {
            Send(new HttpRequestMessage(HttpMethod.Delete, FileUri(relativePath)), cancellationToken).Dispose();
        }

        /// <summary>The folder of the destination answers; one that is missing yet is created with the first upload.</summary>
        public void EnsureAvailable(CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(Propfind, _root) { Content = PropfindBody() };
            request.Headers.Add("Depth", "0");
            using HttpResponseMessage response = Send(request, cancellationToken, allowNotFound: true);
        }

        public string GetStoredSha256(string relativePath, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(Propfind, FileUri(relativePath))
            {
                Content = Xml(new XElement(Dav + "propfind", new XElement(Dav + "prop", new XElement(Own + "sha256"))))
            };
            request.Headers.Add("Depth", "0");
            using HttpResponseMessage response = Send(request, cancellationToken, allowNotFound: true);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            XDocument document = XDocument.Parse(response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult());
            string value = document.Descendants(Dav + "propstat")
                .Where(p => ((string)p.Element(Dav + "status") ?? string.Empty).Contains(" 200 "))
                .Select(p => (string)p.Element(Dav + "prop")?.Element(Own + "sha256"))
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            return value?.Trim().ToLowerInvariant();
        }

        public string WriteFileWithSha256(string sourcePath, string relativePath, bool overwrite, FileStoreProgress progress = null, CancellationToken cancellationToken = default)
        {
            string path = Normalize(relativePath);
            CheckTarget(path, overwrite, cancellationToken);
            var source = new FileInfo(sourcePath);
            long length = source.Length;
            DateTime lastWrite = source.LastWriteTimeUtc;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                Put(FileUri(path), stream, 0, length, length, hash, progress, stop, cancellationToken);
            S3FileStore.CheckUnchanged(source, length, lastWrite);
            string sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            KeepSha256(path, sha256, cancellationToken);
            return sha256;
        }

        /// <summary>Goes on after the bytes the partial file holds; a server without Content-Range gets one whole PUT.</summary>
        public string WriteFileResumable(string sourcePath, string relativePath, bool overwrite, UploadResume resume, FileStoreProgress progress = null, CancellationToken cancellationToken = default)
        {
            string path = Normalize(relativePath);
            CheckTarget(path, overwrite, cancellationToken);
            var source = new FileInfo(sourcePath);
            long length = source.Length;
            DateTime lastWrite = source.LastWriteTimeUtc;
            string partial = path + PartialSuffix;
            Uri partialUri = FileUri(partial);

            ResumableUploadState state = resume?.State;
            long done = 0;
            if (state != null && state.RelativePath == path && state.UploadId == partial && state.SourceLength == length && state.SourceLastWriteUtc == lastWrite)
                done = Math.Min(state.Parts.Sum(p => p.Length), GetEntry(partial, cancellationToken)?.Length ?? 0);
            if (done == 0)
                state = new ResumableUploadState { RelativePath = path, UploadId = partial, SourceLength = length, SourceLastWriteUtc = lastWrite, PartSize = ChunkSize };
            else
                state.Parts = new List<UploadedPart> { new UploadedPart { PartNumber = 1, Length = done } };
            if (resume != null)
                resume.ResumedBytes = done;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                HashPrefix(stream, done, hash, cancellationToken);
                resume?.Save(state);
                S3FileStore.Report(progress, done, length, stop);
                while (done < length || length == 0)
                {
                    long count = Math.Min(ChunkSize, length - done);
                    try
                    {
                        Put(partialUri, stream, done, count, length, hash, progress, stop, cancellationToken);
                    }
                    catch (FileStoreException ex) when (done > 0 && ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotImplemented
                        or HttpStatusCode.MethodNotAllowed or HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        TryDelete(partial);
                        resume?.Save(null);
                        if (resume != null)
                            resume.ResumedBytes = 0;
                        return WriteFileWithSha256(sourcePath, relativePath, overwrite, progress, cancellationToken);
                    }
                    done += count;
                    state.Parts = new List<UploadedPart> { new UploadedPart { PartNumber = 1, Length = done } };
                    resume?.Save(state);
                    if (length == 0)
                        break;
                }
            }
            S3FileStore.CheckUnchanged(source, length, lastWrite);

            var move = new HttpRequestMessage(Move, partialUri);
            move.Headers.Add("Destination", FileUri(path).AbsoluteUri);
            move.Headers.Add("Overwrite", overwrite ? "T" : "F");
            Send(move, cancellationToken).Dispose();
            resume?.Save(null);
            string sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            KeepSha256(path, sha256, cancellationToken);
            return sha256;
        }

        /// <summary>Deletes partial files (of this store's resumable uploads) not written to for longer than the age.</summary>
        public int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default)
        {
            DateTime cutoff = DateTime.UtcNow - olderThan;
            int removed = 0;
            foreach (FileStoreEntry entry in Find(_root, "1", cancellationToken) ?? Enumerable.Empty<FileStoreEntry>())
            {
                if (entry.IsDirectory || !entry.RelativePath.EndsWith(PartialSuffix, StringComparison.Ordinal) || entry.LastWriteTimeUtc >= cutoff)
                    continue;
                DeleteFile(entry.RelativePath, cancellationToken);
                removed++;
            }
            return removed;
        }

        public void Dispose() => _client.Dispose();

        private void CheckTarget(string path, bool overwrite, CancellationToken cancellationToken)
        {
            if (!overwrite && GetEntry(path, cancellationToken) != null)
                throw new IOException($"'{path}' already exists at the destination.");
            EnsureFolders(path, cancellationToken);
        }

        /// <summary>Creates the folders above the path that do not exist yet, the prefix included.</summary>
        private void EnsureFolders(string path, CancellationToken cancellationToken)
        {
            var missing = new Stack<Uri>();
            Uri folder = new Uri(FileUri(path), ".");
            while (!DirectoryExistsAt(folder, cancellationToken))
            {
                missing.Push(folder);
                Uri parent = new Uri(folder, "..");
                if (parent == folder || folder.AbsolutePath == "/")
                    break;
                folder = parent;
            }
            while (missing.Count > 0)
            {
                using HttpResponseMessage response = Send(new HttpRequestMessage(Mkcol, missing.Pop()), cancellationToken, allowExisting: true);
            }
        }

        private bool DirectoryExistsAt(Uri folder, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(Propfind, folder) { Content = PropfindBody() };
            request.Headers.Add("Depth", "0");
            using HttpResponseMessage response = Send(request, cancellationToken, allowNotFound: true);
            return response.StatusCode != HttpStatusCode.NotFound;
        }

        /// <summary>Keeps the checksum with the file; a server that refuses dead properties keeps none, which GetStoredSha256 then says.</summary>
        private void KeepSha256(string path, string sha256, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(Proppatch, FileUri(path))
            {
                Content = Xml(new XElement(Dav + "propertyupdate", new XAttribute(XNamespace.Xmlns + "m", Own.NamespaceName),
                    new XElement(Dav + "set", new XElement(Dav + "prop", new XElement(Own + "sha256", sha256)))))
            };
            try
            {
                Send(request, cancellationToken).Dispose();
            }
            catch (FileStoreException ex) when (ex.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented or HttpStatusCode.Conflict)
            {
            }
        }

        private void Put(Uri uri, FileStream stream, long offset, long count, long total, IncrementalHash hash, FileStoreProgress progress,
            CancellationTokenSource stop, CancellationToken cancellationToken)
        {
            stream.Position = offset;
            var content = new ProgressContent(stream, count, hash, sent => S3FileStore.Report(progress, offset + sent, total, stop));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            if (offset > 0)
                content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1, total);
            try
            {
                Send(new HttpRequestMessage(HttpMethod.Put, uri) { Content = content }, stop.Token).Dispose();
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                throw new OperationCanceledException("The upload was stopped.", cancellationToken);
            }
            S3FileStore.Report(progress, offset + count, total, stop);
            if (stop.IsCancellationRequested)
                throw new OperationCanceledException("The upload was stopped.", cancellationToken);
        }

        private static void HashPrefix(FileStream stream, long count, IncrementalHash hash, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[1 << 20];
            stream.Position = 0;
            while (count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read == 0)
                    throw new EndOfStreamException();
                hash.AppendData(buffer, 0, read);
                count -= read;
            }
        }

        private void TryDelete(string path)
        {
            try
            {
                DeleteFile(path, CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The entries PROPFIND lists at the address; null when there is nothing there.</summary>
        private List<FileStoreEntry> Find(Uri uri, string depth, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(Propfind, uri) { Content = PropfindBody() };
            request.Headers.Add("Depth", depth);
            using HttpResponseMessage response = Send(request, cancellationToken, allowNotFound: true);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            XDocument document = XDocument.Parse(response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult());
            var entries = new List<FileStoreEntry>();
            foreach (XElement item in document.Descendants(Dav + "response"))
            {
                string href = (string)item.Element(Dav + "href");
                XElement prop = item.Elements(Dav + "propstat")
                    .Where(p => ((string)p.Element(Dav + "status") ?? string.Empty).Contains(" 200 "))
                    .Select(p => p.Element(Dav + "prop")).FirstOrDefault(p => p != null);
                if (href == null || prop == null)
                    continue;
                string absolute = Uri.UnescapeDataString(new Uri(uri, href).AbsolutePath);
                string rootPath = Uri.UnescapeDataString(_root.AbsolutePath);
                if (!absolute.StartsWith(rootPath, StringComparison.Ordinal) && absolute + "/" != rootPath)
                    continue;
                string relative = absolute.Length > rootPath.Length ? absolute.Substring(rootPath.Length).Trim('/') : string.Empty;
                bool isDirectory = prop.Element(Dav + "resourcetype")?.Element(Dav + "collection") != null;
                long.TryParse((string)prop.Element(Dav + "getcontentlength"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long length);
                DateTime modified = DateTimeOffset.TryParse((string)prop.Element(Dav + "getlastmodified"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset time) ? time.UtcDateTime : DateTime.MinValue;
                entries.Add(new FileStoreEntry(relative.Replace('/', '\\'), isDirectory, isDirectory ? 0 : length, modified)
                {
                    ETag = (string)prop.Element(Dav + "getetag")
                });
            }
            return entries;
        }

        private static HttpContent PropfindBody()
            => Xml(new XElement(Dav + "propfind", new XElement(Dav + "prop",
                new XElement(Dav + "resourcetype"), new XElement(Dav + "getcontentlength"),
                new XElement(Dav + "getlastmodified"), new XElement(Dav + "getetag"))));

        private static HttpContent Xml(XElement body)
            => new StringContent(new XDeclaration("1.0", "utf-8", null) + body.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml");

        private HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken,
            HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, bool allowNotFound = false, bool allowExisting = false)
        {
            HttpResponseMessage response;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (request.Method != HttpMethod.Put)
                timeout.CancelAfter(RequestTimeout);
            try
            {
                response = _client.Send(request, completion, timeout.Token);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new FileStoreException("The WebDAV server did not answer in time.", null, true, ex);
            }
            if (response.IsSuccessStatusCode || allowNotFound && response.StatusCode == HttpStatusCode.NotFound
                || allowExisting && response.StatusCode == HttpStatusCode.MethodNotAllowed)
                return response;
            HttpStatusCode status = response.StatusCode;
            string reason = $"{request.Method} {request.RequestUri}: {(int)status} {response.ReasonPhrase}";
            response.Dispose();
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException("The WebDAV server refused the credential: " + reason);
            if (status == HttpStatusCode.InsufficientStorage || status == HttpStatusCode.RequestEntityTooLarge)
                throw new FileStoreFullException("The WebDAV server has no room left: " + reason, status);
            throw new FileStoreException(reason, status, status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.GatewayTimeout);
        }

        /// <summary>Sends a range of the file, hashing it and reporting the bytes sent as they go.</summary>
        private sealed class ProgressContent : HttpContent
        {
            private readonly FileStream _source;
            private readonly long _count;
            private readonly IncrementalHash _hash;
            private readonly Action<long> _sent;

            public ProgressContent(FileStream source, long count, IncrementalHash hash, Action<long> sent)
            {
                _source = source;
                _count = count;
                _hash = hash;
                _sent = sent;
                Headers.ContentLength = count;
            }

            protected override void SerializeToStream(Stream stream, TransportContext context, CancellationToken cancellationToken)
            {
                byte[] buffer = new byte[1 << 20];
                long left = _count;
                while (left > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int read = _source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read == 0)
                        throw new EndOfStreamException();
                    stream.Write(buffer, 0, read);
                    _hash.AppendData(buffer, 0, read);
                    left -= read;
                    _sent(_count - left);
                }
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
                => SerializeToStreamAsync(stream, context, CancellationToken.None);

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
            {
                SerializeToStream(stream, context, cancellationToken);
                return Task.CompletedTask;
            }

            protected override bool TryComputeLength(out long length)
            {
                length = _count;
                return true;
            }
        }
    }
}

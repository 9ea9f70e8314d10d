/*
 * Keeps one shared copy of each downloaded URL under Root, storing content in the blobs folder
 * under its uppercase hex SHA-256 and recording, per URL, the hash, the validators and the size in
 * index.json. Acquire runs entirely under one lock: it loads the index, checks the cached blob by
 * rehashing it, sends a conditional GET, and then returns the cached path on 304, streams a new
 * body to a .part file while hashing it, or falls back to the cached copy on failure. The index is
 * rewritten after each successful download.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>
    /// Shared, host-level download cache. Downloaded files land in one place under the program data
    /// folder, keyed by URL. Files are stored once, by the SHA-256 of their content. When the content at
    /// a URL changes, the cached copy is refreshed (conditional request using ETag / Last-Modified) and
    /// the old blob is removed as soon as nothing references it; if the fresh copy can no longer be
    /// obtained, e.g. the server is gone, the previously downloaded copy is used. Delete the cache folder
    /// at any time to force re-downloads.
    /// </summary>
    public static class DownloadCache
    {
        private static string? _root;
        public static string Root
        {
            // Resolved on each read; setting null brings back the default under
            // LogClass.ProgramDataFolder.
            get => _root ?? (_root = Path.Combine(LogClass.ProgramDataFolder, "DownloadCache"));
            set => _root = value;
        }

        private static string BlobDir => Path.Combine(Root, "blobs");
        private static string IndexFile => Path.Combine(Root, "index.json");

        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Serializes every Acquire within this process, so the load, modify and save of the index
        /// and the blob moves never interleave.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns the local path of the cached file for the given URL, downloading or refreshing it if
        /// needed. Returns null only if the file has never been downloaded and cannot be downloaded.
        /// </summary>
        public static string? Acquire(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            lock (_lock)
            {
                // Also creates Root, which must exist before the .part file and index.json are
                // written.
                Directory.CreateDirectory(BlobDir);
                Dictionary<string, Entry> index = LoadIndex();
                index.TryGetValue(url, out Entry? entry);
                string? cachedPath = null;
                if (entry != null)
                {
                    string blob = Path.Combine(BlobDir, entry.Sha256);
                    // Rereads the whole blob on each call; both sides come from
                    // Convert.ToHexString, so a plain equality check is enough.
                    if (File.Exists(blob) && HashFile(blob) == entry.Sha256)
                    {
                        cachedPath = blob;
                    }
                    else
                    {
                        LogClass.WriteToLog("DownloadCache: cached copy of " + url + " is missing or damaged - fetching it again.");
                        TryDelete(blob);
                        index.Remove(url);
                        // Clearing the entry makes the request unconditional; otherwise a 304
                        // would arrive with no cached path and end in Fallback returning null.
                        entry = null;
                    }
                }

                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        if (entry != null)
                        {
                            // The ETag is stored in header form, quotes included, so it parses
                            // back; an unparseable value is left out.
                            if (!string.IsNullOrEmpty(entry.ETag) && EntityTagHeaderValue.TryParse(entry.ETag, out EntityTagHeaderValue? etag))
                            {
                                request.Headers.IfNoneMatch.Add(etag);
                            }
                            if (entry.LastModified.HasValue)
                            {
                                request.Headers.IfModifiedSince = entry.LastModified;
                            }
                        }

                        // ResponseHeadersRead lets the body be streamed rather than buffered, and
                        // the caller's thread blocks while holding the lock.
                        using (HttpResponseMessage response = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            // On 304 the index is left unchanged, FetchedUtc included.
                            if (response.StatusCode == HttpStatusCode.NotModified && cachedPath != null)
                            {
                                LogClass.WriteToLog("DownloadCache: " + url + " unchanged, using the cached copy.");
                                return cachedPath;
                            }
                            // Also reached by a 304 when no verified copy exists.
                            if (!response.IsSuccessStatusCode)
                            {
                                return Fallback(url, cachedPath, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                            }

                            // A random name in Root rather than blobs, so a half-written body
                            // never sits under a hash name.
                            string part = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".part");
                            string sha;
                            long length;
                            try
                            {
                                using (Stream source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                                using (FileStream target = File.Create(part))
                                using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                                {
                                    var buffer = new byte[81920];
                                    int read;
                                    // Every chunk is written and hashed in the same pass, so the
                                    // hash describes exactly the bytes on disk.
                                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        target.Write(buffer, 0, read);
                                        hash.AppendData(buffer, 0, read);
                                    }
                                    length = target.Length;
                                    sha = Convert.ToHexString(hash.GetHashAndReset());
                                }
                            }
                            catch
                            {
                                TryDelete(part);
                                throw;
                            }

                            string finalPath = Path.Combine(BlobDir, sha);
                            // Same hash means same content, so an existing blob, possibly shared
                            // with another URL, is reused and the temp file dropped.
                            if (File.Exists(finalPath))
                            {
                                TryDelete(part);
                            }
                            else
                            {
                                File.Move(part, finalPath);
                            }

                            string? previousSha = entry?.Sha256;
                            index[url] = new Entry
                            {
                                Sha256 = sha,
                                ETag = response.Headers.ETag?.ToString(),
                                LastModified = response.Content.Headers.LastModified,
                                Length = length,
                                FetchedUtc = DateTimeOffset.UtcNow
                            };
                            // Example: this URL moved from hash X to Y; the index already maps it
                            // to Y, so X is removed only if no other URL still maps to X.
                            if (previousSha != null && previousSha != sha && !IsReferenced(index, previousSha))
                            {
                                TryDelete(Path.Combine(BlobDir, previousSha));
                            }
                            // Saved only after the blob is in place; a failure here is caught
                            // below and returns the older cached path or null.
                            SaveIndex(index);

                            // The hex SHA-256 is 64 characters, so the first 12 always exist.
                            LogClass.WriteToLog($"DownloadCache: {url} downloaded ({length:N0} bytes, sha256 {sha.Substring(0, 12)}).");
                            return finalPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers everything in the try, including a malformed URL rejected when the
                    // request is built, a network error, or a disk error.
                    LogClass.LogException(ex);
                    return Fallback(url, cachedPath, ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the verified older copy when there is one, otherwise null.
        /// </summary>
        private static string? Fallback(string url, string? cachedPath, string reason)
        {
            if (cachedPath != null)
            {
                LogClass.WriteToLog($"DownloadCache: could not refresh {url} ({reason}) - using the previously downloaded copy.");
                return cachedPath;
            }
            LogClass.WriteToLog($"DownloadCache: could not download {url} ({reason}) and there is no cached copy.");
            return null;
        }

        /// <summary>
        /// Compares without regard to case, so hashes written in either case match.
        /// </summary>
        private static bool IsReferenced(Dictionary<string, Entry> index, string sha)
        {
            foreach (Entry other in index.Values)
            {
                if (string.Equals(other.Sha256, sha, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A corrupt or unreadable index yields an empty one, so every URL is fetched again and the
        /// next save replaces the file.
        /// </summary>
        private static Dictionary<string, Entry> LoadIndex()
        {
            try
            {
                if (File.Exists(IndexFile))
                {
                    return JsonSerializer.Deserialize(File.ReadAllText(IndexFile), DownloadCacheJson.Default.DictionaryStringEntry)
                        ?? new Dictionary<string, Entry>(StringComparer.Ordinal);
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
            return new Dictionary<string, Entry>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Writing to a temporary file and then moving it over the index means an interrupted write
        /// leaves the previous index intact.
        /// </summary>
        private static void SaveIndex(Dictionary<string, Entry> index)
        {
            string tmp = IndexFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(index, DownloadCacheJson.Default.DictionaryStringEntry));
            File.Move(tmp, IndexFile, overwrite: true);
        }

        private static string HashFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToHexString(SHA256.HashData(stream));
            }
        }

        /// <summary>
        /// Failures are logged and swallowed, so cleanup never aborts the download that called it.
        /// </summary>
        private static void TryDelete(string? path)
        {
            try
            {
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
        }

        /// <summary>
        /// One record per URL in index.json; Sha256 is also the blob's file name.
        /// </summary>
        internal sealed class Entry
        {
            public string Sha256 { get; set; } = string.Empty;
            public string? ETag { get; set; }
            public DateTimeOffset? LastModified { get; set; }
            public long Length { get; set; }
            public DateTimeOffset FetchedUtc { get; set; }
        }
    }

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(Dictionary<string, DownloadCache.Entry>))]
    internal partial class DownloadCacheJson : JsonSerializerContext
    {
    }
}

// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): backup destinations, their addresses and the services a host provides.
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    public enum BackupDestinationType { LocalPath, LocalDrive, NetworkShare, RealNetwork, Unc, SmbShare, FtpServer, CloudSyncFolder, S3, CloudS3 = S3, WebDav, GoogleDrive, IpsFtp = WebDav }

    public enum BackupDestinationStatus { Available, Unavailable }

    public enum BackupDestinationSuitability { Unknown, Suitable, Tight, NotEnoughSpace, SameDiskAsSource }

    public enum DestinationKind { Fixed, Removable, Network, Cloud }

    /// <summary>Switches of the host program.</summary>
    public static class BackupDestinationFeatures
    {
        public static bool MultipleDestinations { get; set; }
        public static bool CloudDestinations { get; set; } = true;
    }

    public class BackupDestination
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public BackupDestinationType Type { get; set; }
        /// <summary>Folder, UNC path or URI (s3://host/bucket, https://server/path).</summary>
        public string PathOrUri { get; set; } = string.Empty;
        public int Priority { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsConfigured { get; set; }
        public bool IsAvailable { get; set; }
        public BackupDestinationStatus Status { get; set; }
        public long TotalSpace { get; set; }
        public long FreeSpace { get; set; }
        public long UsedByBackups { get; set; }
        public string S3Endpoint { get; set; } = string.Empty;
        public string S3BucketName { get; set; } = string.Empty;
        public string S3Region { get; set; } = string.Empty;
        public string S3PathPrefix { get; set; } = string.Empty;
        public bool S3UseSsl { get; set; } = true;
        public string WebDavServerUrl { get; set; } = string.Empty;
        public int WebDavPort { get; set; }
        public bool WebDavUseSsl { get; set; } = true;
        public string WebDavBasePath { get; set; } = string.Empty;
        public string WebDavUsername { get; set; } = string.Empty;

        /// <summary>The name under which this destination's secret is kept in the credential store.</summary>
        public string GetCredentialKey() => Type switch
        {
            BackupDestinationType.S3 => $"MelsaRa:s3:{S3Endpoint.Trim().TrimEnd('/')}/{S3BucketName.Trim()}",
            BackupDestinationType.WebDav => $"MelsaRa:webdav:{WebDavServerUrl.Trim().TrimEnd('/')}:{WebDavPort}:{WebDavUsername.Trim()}",
            _ => $"MelsaRa:share:{PathOrUri.Trim().TrimEnd('\\', '/')}"
        };

        public BackupDestination Clone() => (BackupDestination)MemberwiseClone();
    }

    public static class BackupDestinationUri
    {
        private static readonly string[] RemoteSchemes = { "s3", "http", "https", "webdav", "webdavs", "gdrive" };

        private static string Scheme(string location)
        {
            int i = location?.IndexOf("://", StringComparison.Ordinal) ?? -1;
            return i > 0 ? location.Substring(0, i).ToLowerInvariant() : null;
        }

        /// <summary>True for cloud addresses (S3, WebDAV/HTTP, Google Drive); folders, shares and FTP are no remote URIs.</summary>
        public static bool IsRemoteUri(string location) => Array.IndexOf(RemoteSchemes, Scheme(location)) >= 0;

        public static BackupDestinationType DetermineType(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
                return BackupDestinationType.LocalPath;
            switch (Scheme(location))
            {
                case "s3": return BackupDestinationType.S3;
                case "http":
                case "https":
                case "webdav":
                case "webdavs": return BackupDestinationType.WebDav;
                case "gdrive": return BackupDestinationType.GoogleDrive;
                case "ftp":
                case "ftps": return BackupDestinationType.FtpServer;
                case "smb": return BackupDestinationType.SmbShare;
            }
            if (location.StartsWith(@"\\", StringComparison.Ordinal) || location.StartsWith("//", StringComparison.Ordinal))
                return BackupDestinationType.Unc;
            string root = location.Length >= 2 && location[1] == ':' ? location.Substring(0, 2) : null;
            return root != null && location.TrimEnd('\\', '/').Length <= 2 ? BackupDestinationType.LocalDrive : BackupDestinationType.LocalPath;
        }

        /// <summary>"https://host:port" from a host with or without scheme; no trailing slash.</summary>
        public static string NormalizeEndpointUrl(string endpoint, bool useSsl)
        {
            string e = (endpoint ?? string.Empty).Trim().TrimEnd('/');
            if (e.Length == 0)
                return e;
            int i = e.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0)
                e = e.Substring(i + 3);
            return (useSsl ? "https://" : "http://") + e;
        }

        public static string BuildS3Uri(string endpoint, string bucket, bool useSsl)
        {
            string host = NormalizeEndpointUrl(endpoint, useSsl);
            host = host.Substring(host.IndexOf("://", StringComparison.Ordinal) + 3);
            return $"s3://{host}/{(bucket ?? string.Empty).Trim().Trim('/')}" + (useSsl ? string.Empty : "?ssl=false");
        }

        public static string BuildWebDavUri(string serverUrl, int port, bool useSsl, string basePath)
        {
            string host = NormalizeEndpointUrl(serverUrl, useSsl);
            if (host.Length == 0)
                return host;
            var builder = new UriBuilder(host);
            if (port > 0)
                builder.Port = port;
            string path = (basePath ?? string.Empty).Trim().Trim('/');
            builder.Path = path.Length > 0 ? "/" + path : string.Empty;
            return builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        /// <summary>Fills the fields a stored address carries (S3 endpoint and bucket, WebDAV server, port and path); a UNC share becomes a real network destination.</summary>
        public static void Rehydrate(BackupDestination destination)
        {
            string location = destination.PathOrUri ?? string.Empty;
            switch (destination.Type)
            {
                case BackupDestinationType.S3:
                    {
                        string rest = location.Substring(5);
                        bool ssl = !rest.EndsWith("?ssl=false", StringComparison.OrdinalIgnoreCase);
                        if (!ssl)
                            rest = rest.Substring(0, rest.Length - "?ssl=false".Length);
                        int slash = rest.IndexOf('/');
                        destination.S3UseSsl = ssl;
                        destination.S3Endpoint = NormalizeEndpointUrl(slash < 0 ? rest : rest.Substring(0, slash), ssl);
                        destination.S3BucketName = slash < 0 ? string.Empty : rest.Substring(slash + 1).Trim('/');
                        break;
                    }
                case BackupDestinationType.WebDav:
                    if (Uri.TryCreate(location.Replace("webdavs://", "https://").Replace("webdav://", "http://"), UriKind.Absolute, out Uri uri))
                    {
                        destination.WebDavUseSsl = uri.Scheme == Uri.UriSchemeHttps;
                        destination.WebDavServerUrl = uri.Host;
                        destination.WebDavPort = uri.IsDefaultPort ? 0 : uri.Port;
                        destination.WebDavBasePath = uri.AbsolutePath.Trim('/');
                        if (!string.IsNullOrEmpty(uri.UserInfo))
                            destination.WebDavUsername = Uri.UnescapeDataString(uri.UserInfo.Split(':')[0]);
                    }
                    break;
                case BackupDestinationType.Unc:
                    destination.Type = BackupDestinationType.RealNetwork;
                    break;
            }
        }
    }

    /// <summary>A removable drive the host lists; the stand-in's dialogs do not ask for them.</summary>
    public class RemovableDrive
    {
        public RemovableDrive(string displayName, string rootPath) { }
    }

    /// <summary>What the destination dialogs need from the program: folder browsing, credentials and shares.</summary>
    public interface IBackupDestinationEnvironment
    {
        string BrowseForFolder(string initialPath);
        bool TryGetCredential(string credentialKey, out string username, out string password);
        void SaveCredential(string credentialKey, string username, string password);
        bool ConnectNetworkShare(string uncShareRoot, string username, string password);
        int HelpID { get; }
    }

    /// <summary>The stored list of destinations.</summary>
    public interface IBackupDestinationService
    {
        List<BackupDestination> GetAll();
        void Add(BackupDestination destination);
        void Update(BackupDestination destination);
        void Remove(string id);
        void SetPrimary(string id);
        void MovePriority(string id, int direction);
        void SaveChanges();
    }

    public class BackupDestinationDialogOptions
    {
        /// <summary>Types offered in the add flow; null offers all local, network and (with OfferCloudTypes) cloud types.</summary>
        public IList<BackupDestinationType> AllowedTypes { get; set; }
        public bool OfferCloudTypes { get; set; }
        public bool ShowSetAsPrimaryOption { get; set; } = true;
        public string ConnectionTestNote { get; set; }
    }
}

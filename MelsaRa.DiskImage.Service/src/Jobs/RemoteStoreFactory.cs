using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Service.Settings;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Opens the S3 or WebDAV store a remote destination names, with the credential the service holds
/// under the destination's credential key.
/// </summary>
public sealed class RemoteStoreFactory : IRemoteStoreFactory
{
    private readonly ServiceCredentialManager _credentials;

    public RemoteStoreFactory(ServiceCredentialManager credentials) => _credentials = credentials;

    /// <exception cref="RemoteCredentialMissingException">No credential is stored for it.</exception>
    public IChecksummedFileStore Open(RemoteDestinationDto remote)
    {
        string username = string.Empty;
        string secret = string.Empty;
        if (remote.CredentialKey.Length > 0)
        {
            if (!_credentials.TryGetRemoteCredential(remote.CredentialKey, out string? user, out string? stored))
                throw new RemoteCredentialMissingException(
                    $"The service holds no credential for '{remote.CredentialKey}'. Save the destination in the app again.");
            username = user ?? string.Empty;
            secret = stored ?? string.Empty;
        }
        else if (remote.Kind == RemoteDestinationKind.S3)
        {
            throw new RemoteCredentialMissingException("An S3 destination needs a credential, and none is named.");
        }

        var endpoint = new StorageEndpoint
        {
            Kind = remote.Kind == RemoteDestinationKind.S3 ? "s3" : "webdav",
            Location = remote.Endpoint,
            UserName = username,
            Secret = secret,
            BucketName = remote.Bucket,
            Region = remote.Region,
            Prefix = remote.Prefix
        };
        return remote.Kind == RemoteDestinationKind.S3
            ? new S3FileStore(endpoint)
            : new WebDavFileStore(endpoint);
    }
}

/// <summary>The credential a remote destination names is not stored with the service.</summary>
public sealed class RemoteCredentialMissingException : UnauthorizedAccessException
{
    public RemoteCredentialMissingException(string message) : base(message)
    {
    }
}

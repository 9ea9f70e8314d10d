using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// The cloud copy, opened for the desktop to read: the same store
/// the engine writes it to, but over credentials this side holds. The engine is not
/// loaded here, so the store is opened beside it — a store has nothing of the engine's
/// in it, and the protocol code behind it ships with this client already.
/// </summary>
/// <remarks>
/// <para>
/// The second copy's slot stays where the backup wrote it. The browser reads the cloud
/// copy in place rather than taking it over for the job — taking over a cloud copy
/// settles which side holds the link and, afterwards, stands at the backup's mercy for
/// what it is made of; the backup wizard is the one that still does that.
/// </para>
/// <para>
/// A credential the destination names and this side does not hold is refused — the
/// store has nothing to be reached with.
/// </para>
/// </remarks>
public static class CloudCopyStore
{
	/// <summary>
	/// The store a remote destination names, opened for the browser to read.
	/// Internal seam for tests: set it, and everything here opens that instead of the real
	/// protocol over a real connection.
	/// </summary>
	internal static Func<RemoteDestinationDto, IChecksummedFileStore>? OpenOverride { get; set; }


	/// <summary>
	/// The store a remote destination names, opened for the browser to read.
	/// The caller disposes it — the connection is closed there.
	/// </summary>
	public static IChecksummedFileStore Open(RemoteDestinationDto remote)
	{
		// When a test override is set, no credential is looked up and no connection is made.
		if (OpenOverride is { } open)
		{
			return open(remote);
		}

		string username = string.Empty;
		string secret = string.Empty;
		// An empty credential key means no credential, which is allowed for WebDAV and then
		// connects with empty user name and secret.
		if (remote.CredentialKey.Length > 0)
		{
			// A named key that this side does not hold is refused rather than tried without
			// credentials.
			var credential = NetworkCredentialManager.GetRemoteCredential(remote.CredentialKey)
				?? throw new UnauthorizedAccessException($"There is no stored credential for '{remote.CredentialKey}'.");
			username = credential.Username;
			secret = credential.Secret;
		}
		else if (remote.Kind == RemoteDestinationKind.S3)
		{
			// S3 is never opened without a credential.
			throw new UnauthorizedAccessException("An S3 destination needs a credential, and none is named.");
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

		// Any kind other than S3 is opened as WebDAV.
		return remote.Kind == RemoteDestinationKind.S3
			? new S3FileStore(endpoint)
			: new WebDavFileStore(endpoint);
	}


	/// <summary>
	/// What the copy holds, by bare file name — downloads go by what the store
	/// says it holds, rather than trusting what the engine's log last said it wrote.
	/// </summary>
	public static Dictionary<string, FileStoreEntry> Files(IFileStore store)
	{
		var files = new Dictionary<string, FileStoreEntry>(StringComparer.OrdinalIgnoreCase);
		// Only the top level is listed; files in subdirectories are not part of the copy.
		foreach (var entry in store.Enumerate(string.Empty, includeSubdirectories: false))
		{
			if (!entry.IsDirectory)
			{
				// TryAdd keeps the first of two entries whose names differ only in case, so a
				// duplicate never throws.
				files.TryAdd(Path.GetFileName(entry.RelativePath), entry);
			}
		}
		return files;
	}
}

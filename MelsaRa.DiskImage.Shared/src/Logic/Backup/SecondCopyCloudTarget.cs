using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Linking between the picker's cloud destination entries
/// (<see cref="BackupDestination"/>) and the <see cref="RemoteDestinationDto"/>
/// the backup set stores: the set refers to a secret by key only, so the
/// secret itself never lives in the backup settings.
/// </summary>
public static class SecondCopyCloudTarget
{
    /// <summary>
    /// The default folder in the cloud: computer and backup name as path
    /// segments. Either segment may be empty, which falls back to a generic name.
    /// </summary>
    public static string DefaultFolder(string computerName, string backupName) =>
        Segment(computerName, "PC") + "/" + Segment(backupName, "Backup");

    /// <summary>
    /// The wire form of a picker entry, or null for entries with no cloud
    /// target. An S3 entry's own path prefix wins where it has one, else
    /// <paramref name="defaultFolder"/>. Credentials stay on the entry; only
    /// their key is copied.
    /// </summary>
    public static RemoteDestinationDto? FromDestination(BackupDestination destination, string defaultFolder)
    {
        // A null entry throws instead of returning null, since null here means an entry with no
        // cloud target.
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        switch (destination.Type)
        {
            case BackupDestinationType.WebDav:
            {
                // For WebDAV the entry's base path goes into the endpoint, and the prefix is
                // always the default folder.
                var endpoint = BackupDestinationUri.BuildWebDavUri(
                    destination.WebDavServerUrl, destination.WebDavPort,
                    destination.WebDavUseSsl, destination.WebDavBasePath);
                // A WebDAV entry without a user name gets an empty credential key, so it refers to
                // no secret and no release check ever matches it.
                return new RemoteDestinationDto
                {
                    Kind = RemoteDestinationKind.WebDav,
                    Endpoint = endpoint,
                    Prefix = defaultFolder,
                    CredentialKey = string.IsNullOrWhiteSpace(destination.WebDavUsername)
                        ? string.Empty
                        : destination.GetCredentialKey(),
                    AllowPlainHttp = endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                };
            }
            // An S3 entry always copies its credential key, even when the entry has no user name.
            case BackupDestinationType.S3:
            {
                var endpoint = BackupDestinationUri.NormalizeEndpointUrl(
                    destination.S3Endpoint, destination.S3UseSsl);
                // Outer whitespace and then slashes are removed, so " /backups/ " is stored as
                // "backups" and "/" becomes empty, falling back to defaultFolder.
                var stored = destination.S3PathPrefix.Trim().Trim('/', '\\');
                return new RemoteDestinationDto
                {
                    Kind = RemoteDestinationKind.S3,
                    Endpoint = endpoint,
                    Bucket = destination.S3BucketName.Trim(),
                    Region = destination.S3Region.Trim(),
                    Prefix = stored.Length > 0 ? stored : defaultFolder,
                    CredentialKey = destination.GetCredentialKey(),
                    AllowPlainHttp = endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                };
            }
            // Any other destination type has no cloud target.
            default:
                return null;
        }
    }

    /// <summary>
    /// The picker entry form of a stored destination. Anything other than S3 is
    /// taken as WebDAV; SSL is assumed unless the endpoint is plain http.
    /// </summary>
    public static BackupDestination? ToDestination(RemoteDestinationDto remote, string? name)
    {
        // A null stored destination throws, unlike the null return for an unknown kind in
        // FromDestination.
        if (remote is null) throw new ArgumentNullException(nameof(remote));
        var useSsl = !remote.Endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        // No credential key is set on either entry form, so the secret link is not carried back
        // into the picker entry.
        return remote.Kind != RemoteDestinationKind.S3
            ? new BackupDestination
            {
                Type = BackupDestinationType.WebDav,
                Name = name ?? string.Empty,
                WebDavUseSsl = useSsl,
                PathOrUri = remote.Endpoint
            }
            : new BackupDestination
            {
                Type = BackupDestinationType.S3,
                Name = name ?? string.Empty,
                S3Endpoint = remote.Endpoint,
                S3UseSsl = useSsl,
                S3BucketName = remote.Bucket,
                S3Region = remote.Region,
                S3PathPrefix = remote.Prefix,
                PathOrUri = BackupDestinationUri.BuildS3Uri(remote.Endpoint, remote.Bucket, useSsl)
            };
    }

    /// <summary>
    /// True when any other backup set still refers to this credential key, so
    /// the secret must not be removed yet.
    /// </summary>
    public static bool IsCredentialInUse(string credentialKey, IEnumerable<BackupSet> backupSets,
        BackupSet? except) =>
        backupSets.Any(set => !ReferenceEquals(set, except)
            && string.Equals(set.SecondCopy.Remote?.CredentialKey, credentialKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The credential a deleted set may stop referring to, or null. Nothing is
    /// released while <paramref name="remaining"/> still holds the deleted set
    /// itself or another set sharing the key.
    /// </summary>
    public static string? CredentialToReleaseAfterDeletion(
        BackupSet deleted,
        IEnumerable<BackupSet> remaining)
    {
        // A deleted set with no cloud copy, or with an empty key, has nothing to release.
        var key = deleted.SecondCopy.Remote?.CredentialKey;
        if (string.IsNullOrEmpty(key))
            return null;
        var sets = remaining.ToList();
        // The set is matched by reference, so a different instance with the same ID does not block
        // the release.
        if (sets.Any(set => ReferenceEquals(set, deleted)))
            return null;
        // With except null, every remaining set is checked against the key, ignoring case.
        return IsCredentialInUse(key, sets, except: null) ? null : key;
    }

    /// <summary>
    /// The credentials an edit may stop referring to once its new value has been
    /// committed: of <paramref name="replacedKeys"/>, those the committed set no
    /// longer uses and no other set refers to.
    /// </summary>
    public static IReadOnlyList<string> CredentialsToReleaseAfterCommit(
        IEnumerable<string> replacedKeys,
        BackupSet committed,
        IEnumerable<BackupSet> backupSets)
    {
        // The set list is read once here, because it is scanned again for every key.
        var sets = backupSets.ToList();
        // Empty keys are dropped and keys differing only in case are merged, so each secret is
        // named at most once.
        return replacedKeys
            .Where(key => !string.IsNullOrEmpty(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(key => !string.Equals(committed.SecondCopy.Remote?.CredentialKey, key,
                              StringComparison.OrdinalIgnoreCase)
                && !IsCredentialInUse(key, sets, except: committed))
            .ToList();
    }

    /// <summary>
    /// One path segment: control characters are dropped, separators replaced,
    /// and dots and spaces at the ends removed. Falls back to
    /// <paramref name="fallback"/> when nothing is left.
    /// </summary>
    private static string Segment(string value, string fallback)
    {
        // Characters are copied one by one, so the control-character and separator rules apply
        // across the whole value.
        var builder = new System.Text.StringBuilder();
        foreach (var ch in value ?? string.Empty)
        {
            if (char.IsControl(ch))
                continue;
            // Slashes become '-', so a name like "A/B" stays one segment, "A-B", rather than
            // adding a folder level.
            builder.Append(ch is '/' or '\\' ? '-' : ch);
        }
        // Trimming alternates between spaces and dots, so " .name. " becomes "name". Inner dots
        // and spaces stay.
        var cleaned = builder.ToString().Trim().Trim('.').Trim();
        return cleaned.Length > 0 ? cleaned : fallback;
    }
}

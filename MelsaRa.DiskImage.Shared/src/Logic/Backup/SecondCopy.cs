using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// An extra copy of the freshly written backup, either into a folder or into
/// a store in the cloud.
/// </summary>
[Serializable]
public class SecondCopy
{
    /// <summary>
    /// False keeps the configuration in the settings while the second location
    /// is left alone, so turning the copy on again needs no re-entering of the
    /// folder or the cloud account.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Where the copy goes when it is a folder: a drive letter or a network
    /// path. For a cloud store it holds the store's display location.
    /// </summary>
    public string? TargetFolder { get; set; }

    /// <summary>
    /// Where the copy goes when it is a store in the cloud. Null while the copy
    /// goes to a folder. The credentials themselves are not part of it; only
    /// their key is.
    /// </summary>
    public RemoteDestinationDto? Remote { get; set; }

    /// <summary>
    /// Display name of the cloud destination entry the copy was set up from,
    /// where there is one. Null when there is no named entry behind it.
    /// </summary>
    public string? RemoteName { get; set; }

    /// <summary>True while the copy goes to a store in the cloud rather than a
    /// folder.</summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsCloud => Remote is not null;

    /// <summary>
    /// True when the copy is switched on and has a target folder - which a
    /// cloud store also fills with its display location.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsConfigured =>
        Enabled && !string.IsNullOrWhiteSpace(TargetFolder);

    /// <summary>
    /// Whether the serving service should write the copy, and where it goes.
    /// A cloud copy is served only by a service that uploads to the cloud; a
    /// folder copy goes to the folder, with <paramref name="resolveMappedDrive"/>
    /// turning a mapped drive letter into the path behind it where it can.
    /// </summary>
    public (string location, RemoteDestinationDto? remote)? ForService(
        bool serviceUploadsToCloud,
        Func<string, string?> resolveMappedDrive)
    {
        // A disabled copy, or one with a blank target, is never served, whatever the service can
        // do.
        if (!IsConfigured)
            return null;
        // A cloud copy is served to a service that cannot upload to the cloud as null, not as its
        // display location, so it is never written into a folder of that name.
        if (Remote is not null)
            return serviceUploadsToCloud
                ? (Remote.ToDisplayLocation(), Remote.Clone())
                : null;
        // IsConfigured already rejected a null or blank TargetFolder, so the null-forgiving
        // operator holds here.
        var target = TargetFolder!;
        // When the mapped drive cannot be resolved, the letter path is used as typed.
        return (resolveMappedDrive(target) ?? target, null);
    }

    /// <summary>Points the copy at a folder. The cloud store goes, together with
    /// the entry name it came from.</summary>
    public void UseFolder(string folder)
    {
        // Clearing Remote and RemoteName together keeps IsCloud false and leaves no stale entry
        // name behind a folder copy.
        TargetFolder = folder;
        Remote = null;
        RemoteName = null;
    }

    /// <summary>Points the copy at a cloud store. The folder becomes the store's
    /// display location.</summary>
    public void UseCloud(RemoteDestinationDto remote, string? name)
    {
        // Remote is checked before anything is assigned, so a null store throws with the copy
        // unchanged.
        Remote = remote ?? throw new ArgumentNullException(nameof(remote));
        // A blank name is stored as null, and any other name is trimmed.
        RemoteName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // Filling TargetFolder lets IsConfigured hold for a cloud copy, since it only looks at the
        // folder.
        TargetFolder = remote.ToDisplayLocation();
    }

    /// <summary>
    /// What the copy did with the last backup that was written,
    /// <see langword="null"/> while no result is recorded.
    /// </summary>
    public SecondCopyResult? LastResult { get; set; }

    /// <summary>
    /// True when the configured copy's last result is a problem. False while
    /// there is no result or no copy configured.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsFailing => IsConfigured && (LastResult?.IsProblem ?? false);

    /// <summary>
    /// Where the copy went, in the spelling the serving service addresses it
    /// by. It can differ from <see cref="TargetFolder"/> when a mapped drive
    /// letter was resolved to the path behind it.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string? ResolvedFolder { get; internal set; }

    /// <summary>
    /// When the serving service last looked at the copy, in UTC.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public DateTime? LastProbedUtc { get; internal set; }

    /// <summary>
    /// True when <paramref name="folder"/> points at the primary backup target,
    /// judged by <see cref="SecondCopyFolderRule"/>.
    /// </summary>
    public static bool IsSameFolder(string? folder, string? primaryTargetFolder) =>
        SecondCopyFolderRule.IsSameFolder(folder, primaryTargetFolder);

    /// <summary>
    /// <see cref="IsSameFolder(string, string)"/> plus a second compare through
    /// mapped drives: only when exactly one side is UNC are both sides resolved
    /// and compared again.
    /// </summary>
    public static bool IsSameFolder(
        string? folder,
        string? primaryTargetFolder,
        Func<string, string?>? resolveMappedDrive)
    {
        // The plain compare comes first, so two equal spellings never need a resolve.
        if (IsSameFolder(folder, primaryTargetFolder))
            return true;
        // When both sides are UNC, or neither is, resolving cannot bring them closer, so the plain
        // answer stands. With a null resolver or a blank side, the answer is also false.
        if (resolveMappedDrive is null
            || string.IsNullOrWhiteSpace(folder)
            || string.IsNullOrWhiteSpace(primaryTargetFolder)
            || IsUnc(folder) == IsUnc(primaryTargetFolder))
            return false;
        // Each side falls back to its own spelling when it does not resolve.
        return IsSameFolder(resolveMappedDrive(folder) ?? folder,
                            resolveMappedDrive(primaryTargetFolder) ?? primaryTargetFolder);
    }

    /// <summary>
    /// True when the configured folder copy points at the set's backup target
    /// folder. <paramref name="resolveMappedDrive"/> adds the compare through
    /// mapped drives.
    /// </summary>
    public bool IsInPrimaryFolder(string primaryTargetFolder, Func<string, string?>? resolveMappedDrive = null) =>
        IsConfigured
        && !IsCloud
        && IsSameFolder(TargetFolder, primaryTargetFolder, resolveMappedDrive);

    /// <summary>
    /// Leading whitespace is ignored, so " \\server\share" counts as UNC.
    /// </summary>
    private static bool IsUnc(string path) => path.TrimStart().StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>Whether the copy is read back after it is written, to confirm it
    /// is complete.</summary>
    public bool Verify { get; set; } = true;

    /// <summary>
    /// Whether cloud targets are offered for the copy.
    /// </summary>
    public static bool CloudTargetsOffered { get; set; } = true;
}

using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.Naming;
using System.IO;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskImage.Service.Security;

/// <summary>
/// Checks caller-supplied paths at the service boundary. Every rejection is logged and returned as
/// null rather than thrown.
/// </summary>
public sealed class SecurityValidator
{
    public enum DestinationKind
    {
        /// <summary>A local path, including a local volume root and a drive-letter path.</summary>
        Local,

        /// <summary>An UNC destination (\\server\share\folder) that passed backup-mode validation.</summary>
        Unc
    }

    /// <summary>
    /// An UNC destination must name a server and a share: the leading pair of '\' characters, then a
    /// non-empty server segment, a '\' and a non-empty share segment.
    /// </summary>
    private static readonly Regex UncRoot = new(
        @"^\\\\[^\\/]+\\[^\\/]+(\\.*)?$", RegexOptions.Compiled );

    private readonly ILogger<SecurityValidator> _logger;

    public SecurityValidator( ILogger<SecurityValidator> logger )
    {
        _logger = logger;
    }

    private const string VolumeGuidPrefix = "\\\\?\\Volume{";

    /// <summary>
    /// ValidatePath
    /// Returns null when unsafe (relative, device namespace, or invalid segments).
    /// Accepts local volume-root paths and device paths in the \\?\Volume{guid} form
    /// for backup sources.
    /// </summary>
    public string? ValidatePath( string? path )
    {
        if (string.IsNullOrWhiteSpace( path ))
            return null;

        try
        {
            // Trims and turns '/' into '\' before any check, so "C:/data" and "C:\data" are judged
            // alike.
            var input = Normalize( path );

            // Rooting is checked before GetFullPath, because GetFullPath would otherwise resolve a
            // relative path against the service's current directory.
            if (!Path.IsPathFullyQualified( input ))
            {
                _logger.LogWarning( "Rejected relative path: {Path}", path );
                return null;
            }

            // Canonicalising collapses "." and ".." segments, so later checks see the real target;
            // for example "C:\a\..\Windows" becomes "C:\Windows".
            var full = Path.GetFullPath( input );

            // Device-namespace paths skip the file-name check below. Only the volume GUID form is
            // let through for backup sources.
            if (full.StartsWith( @"\\.\", StringComparison.Ordinal )
                || full.StartsWith( @"\\?\", StringComparison.Ordinal ))
            {
                if (!full.StartsWith( VolumeGuidPrefix, StringComparison.OrdinalIgnoreCase ))
                {
                    _logger.LogWarning( "Rejected device path: {Path}", path );
                    return null;
                }

                // Everything after the first '}' is checked segment by segment, so the GUID itself
                // is never judged as a file name.
                if (!SegmentsAreValid( full.Substring( full.IndexOf( '}' ) + 1 ) ))
                {
                    _logger.LogWarning( "Rejected volume path with an invalid segment: {Path}", path );
                    return null;
                }

                return full;
            }

            // An ordinary rooted path must pass the shared destination naming rules. The offending
            // segment may be null, which the log shows as "?".
            if (!BackupFileNaming.IsValidDestinationPath( full, out var offending ))
            {
                _logger.LogWarning(
                    "Rejected path with an invalid segment '{Segment}': {Path}",
                    offending ?? "?", path );
                return null;
            }

            return full;
        }
        catch (Exception ex)
        {
            _logger.LogWarning( ex, "Path validation failed for: {Path}", path );
            return null; // treat invalid path as unsafe
        }
    }

    /// <summary>
    /// ValidateDestinationPath
    /// The single boundary check for a backup destination.
    /// A local path passes through ValidatePath unchanged. An UNC destination must name a server, a
    /// share and valid file-name segments, and is returned together with DestinationKind.Unc.
    /// Drive-letter destinations are rejected when the letter is not commonly available to a
    /// LocalSystem service in Session 0: a network-mapped drive, or a letter with no root directory.
    /// Returns null when the destination is unsafe.
    /// </summary>
    public string? ValidateDestinationPath( string? path, out DestinationKind kind )
    {
        // Set before any return, because an out parameter must be assigned on every path,
        // including the failing ones.
        kind = DestinationKind.Local;

        if (string.IsNullOrWhiteSpace( path ))
            return null;

        var input = Normalize( path );

        // The UNC branch covers only "\\server\share" forms. "\\.\" and "\\?\" inputs fall through
        // to ValidatePath, which admits only volume GUID paths.
        if (input.StartsWith( @"\\", StringComparison.Ordinal )
            && !input.StartsWith( @"\\.\", StringComparison.Ordinal )
            && !input.StartsWith( @"\\?\", StringComparison.Ordinal ))
        {
            // The regex is checked both before and after canonicalisation, because GetFullPath can
            // fold ".." segments so the result no longer names a share.
            if (!UncRoot.IsMatch( input ))
            {
                _logger.LogWarning( "Rejected UNC destination without server and share: {Path}", path );
                return null;
            }

            string full;
            try
            {
                full = Path.GetFullPath( input );
            }
            catch (Exception ex)
            {
                _logger.LogWarning( ex, "Rejected UNC destination that cannot be canonicalized: {Path}", path );
                return null;
            }

            string? offendingUnc = null;
            if (!UncRoot.IsMatch( full )
                || !BackupFileNaming.IsValidDestinationPath( full, out offendingUnc ))
            {
                _logger.LogWarning(
                    "Rejected UNC destination with an invalid segment '{Segment}': {Path}",
                    offendingUnc ?? "?", path );
                return null;
            }

            kind = DestinationKind.Unc;
            return full;
        }

        // Local destinations reuse the source checks, then add two drive-letter checks that do not
        // apply to volume GUID paths.
        var resolved = ValidatePath( input );
        if (resolved is null)
            return null;

        // The mapped-drive check runs first so its warning names the more specific cause. A mapped
        // letter would likely also fail the next check.
        if (IsMappedNetworkDrive( resolved ))
        {
            _logger.LogWarning( "Rejected mapped network-drive destination: {Path}", path );
            return null;
        }

        if (IsDriveLetterUnavailableInSession0( resolved ))
        {
            _logger.LogWarning(
                "Rejected drive-letter destination not available to the service (Session 0): {Path}", path );
            return null;
        }

        kind = DestinationKind.Local;
        return resolved;
    }

    private static string Normalize( string path ) => path.Trim().Replace( '/', '\\' );

    /// <summary>
    /// True when every segment after a volume root is a valid file name.
    /// </summary>
    private static bool SegmentsAreValid( string remainder )
    {
        foreach (var seg in remainder.Split( '\\', StringSplitOptions.RemoveEmptyEntries ))
        {
            if (!BackupFileNaming.IsValidFileName( seg ))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when the canonical path begins at a drive root that is a mapped network drive. The
    /// service's token under LocalSystem has no view of a user-mapped letter in an interactive
    /// session, so this is rejected at the shared boundary check. A failing query counts as not mapped.
    /// </summary>
    private static bool IsMappedNetworkDrive( string canonicalPath )
    {
        try
        {
            var root = Path.GetPathRoot( canonicalPath );
            // Only "X:" roots are looked at; UNC and volume roots are not drive letters, so false
            // is returned for them.
            if (string.IsNullOrEmpty( root ) || root.Length < 2 || root[1] != ':')
                return false;

            // Any failure when querying the drive falls to the catch below and counts as "not
            // mapped", leaving the path accepted.
            return new DriveInfo( root ).DriveType == DriveType.Network;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the canonical path's drive letter has no root directory from the service's
    /// perspective: a subst or removable letter may be mapped in an interactive session but is not
    /// visible to a LocalSystem service in Session 0.
    /// </summary>
    private static bool IsDriveLetterUnavailableInSession0( string canonicalPath )
    {
        try
        {
            var root = Path.GetPathRoot( canonicalPath );
            if (string.IsNullOrEmpty( root ) || root.Length < 2 || root[1] != ':')
                return false;

            var driveInfo = new DriveInfo( root );
            // Both tests apply, because a letter may report a drive type yet still have no
            // reachable root directory.
            return driveInfo.DriveType == DriveType.NoRootDirectory
                   || !Directory.Exists( root );
        }
        catch
        {
            // As above, a failing query accepts the path rather than rejecting it.
            return false;
        }
    }

    /// <summary>
    /// Accepts any format Guid.TryParse takes, so braced or hyphen-less forms pass too; the caller
    /// gets no normalised value back.
    /// </summary>
    public bool IsValidId( string id )
    {
        // IDs should be Guids (controller validation is the main gate,
        // but this prevents weird junk)
        return !string.IsNullOrWhiteSpace( id ) && Guid.TryParse( id, out _ );
    }
}

using System;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;

namespace MelsaRa.DiskImage.Contracts.Naming;

/// <summary>
/// The rules that separate a destination from a mistake: what is a usable address of a server, what is a
/// credential identity that can be recognised as one later, and what settled destination is safe to persist
/// or run against. Pure — usable from the UI for immediate feedback and from the engine for the final answer.
/// </summary>
public static class RemoteDestinationRules
{
    /// <summary>
    /// Counted after slashes are normalized and trimmed, so leading and trailing slashes do not
    /// count towards it.
    /// </summary>
    private const int MaxPrefixLength = 1024;
    private const int MaxCredentialKeyLength = 1024;

    /// <summary>
    /// Whether the destination is settled ^ a missing address, a protocol that is neither https nor an
    /// explicitly allowed plain http, an address carrying credentials, a malformed credential identity, or an
    /// S3 destination without a bucket is an
    /// error. <paramref name="normalized"/> is the destination as it should be saved ^ the endpoint
    /// ends at its first folder, the prefix is slash-joined, and a protocol-matching credential identity is
    /// trimmed; the rest is unchanged.
    /// </summary>
    public static string? Validate(RemoteDestinationDto? remote, out RemoteDestinationDto? normalized)
    {
        normalized = null;
        if (remote == null) return "The destination is missing.";
        // Rejects numeric values cast into the enum, e.g. from a saved file, before they reach the
        // S3/WebDAV split below.
        if (!Enum.IsDefined(remote.Kind)) return $"Unknown destination kind '{remote.Kind}'.";

        // Checks run in this order, so only the first problem is reported and fields later in the
        // order are not looked at.
        var error = ValidateEndpoint(remote.Endpoint, remote.AllowPlainHttp, out var endpoint);
        if (error != null) return error;
        error = ValidatePrefix(remote.Prefix, out var prefix);
        if (error != null) return error;
        error = ValidateCredentialKey(remote.CredentialKey, remote.Kind, out var credentialKey);
        if (error != null) return error;

        // Working on a clone leaves the caller's object untouched even when a later S3 check
        // fails.
        var result = remote.Clone();
        result.Endpoint = endpoint;
        result.Prefix = prefix;
        result.CredentialKey = credentialKey;

        if (remote.Kind == RemoteDestinationKind.S3)
        {
            // A missing bucket is checked here rather than earlier, so endpoint and prefix errors
            // are reported first.
            var bucket = (remote.Bucket ?? string.Empty).Trim();
            if (bucket.Length == 0) return "An S3 destination needs a bucket.";
            if (!BucketName.IsMatch(bucket)) return $"'{bucket}' is not a valid bucket name.";
            var region = (remote.Region ?? string.Empty).Trim();
            // Region is optional: an empty one is saved as empty rather than rejected.
            if (region.Length > 0 && !RegionName.IsMatch(region)) return $"'{region}' is not a valid region.";
            result.Bucket = bucket;
            result.Region = region;
        }
        else
        {
            // S3-only knobs must not sit in a saved destination doing nothing
            result.Bucket = string.Empty;
            result.Region = string.Empty;
        }

        // Normalized stays null on every error path, so a caller cannot save a half-checked
        // destination.
        normalized = result;
        return null;
    }

    /// <summary>
    /// Whether <paramref name="key"/> is an identity this build can recognise — `s3://bucket/path` or
    /// `webdav://host/path` with a non-empty tail — as opposed to an opaque stored password. Storage uses
    /// this to run off the configuration itself: an install that stops recognising its own identities
    /// cannot find the passwords they name.
    /// </summary>
    public static bool IsCredentialKey(string? key)
    {
        var trimmed = (key ?? string.Empty).Trim();
        RemoteDestinationKind kind;
        if (trimmed.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
            kind = RemoteDestinationKind.S3;
        else if (trimmed.StartsWith("webdav://", StringComparison.OrdinalIgnoreCase))
            kind = RemoteDestinationKind.WebDav;
        else
            return false;
        return trimmed.Length > (kind == RemoteDestinationKind.S3 ? "s3://" : "webdav://").Length
            && ValidateCredentialKey(trimmed, kind, out _) == null;
    }

    private static string? ValidateEndpoint(string? value, bool allowPlainHttp, out string endpoint)
    {
        endpoint = string.Empty;
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0) return "The destination needs a server address.";
        // Rejects file and UNC forms, which Uri.TryCreate also accepts as absolute.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.IsFile || uri.IsUnc)
            return $"'{text}' is not a web address.";
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return $"'{text}' must start with https:// (or http://).";
        if (uri.Scheme == Uri.UriSchemeHttp && !allowPlainHttp)
            return $"'{text}' uses http without encryption; that has to be allowed explicitly.";
        if (string.IsNullOrEmpty(uri.Host)) return $"'{text}' names no server.";
        if (uri.UserInfo.Length > 0) return "The server address must not contain a user name or password.";
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return "The server address must not contain a query (?...) or fragment (#...).";
        endpoint = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        return null;
    }

    private static string? ValidatePrefix(string? value, out string prefix)
    {
        prefix = string.Empty;
        // Backslashes become slashes first, so "a\b" and "a/b" save the same way.
        var text = (value ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        if (text.Length == 0) return null;
        if (text.Length > MaxPrefixLength) return "The folder inside the destination is too long.";
        foreach (var segment in text.Split('/'))
        {
            // Only inner doubled slashes reach here, since outer ones were trimmed.
            if (segment.Length == 0) return "The folder inside the destination has an empty part (//).";
            if (segment == "." || segment == "..")
                return "The folder inside the destination must not contain '.' or '..'.";
            if (segment.Any(char.IsControl)) return "The folder inside the destination contains control characters.";
        }
        prefix = text;
        return null;
    }

    /// <summary>
    /// A credential identity must start with the destination's protocol and contain no whitespace or control
    /// characters. The engine still requires the address and protocol to match the destination before using
    /// the secret.
    /// </summary>
    private static string? ValidateCredentialKey(string? value, RemoteDestinationKind kind, out string credentialKey)
    {
        credentialKey = string.Empty;
        var text = (value ?? string.Empty).Trim();
        // An empty key is allowed and saved as empty, meaning the destination names no credential.
        if (text.Length == 0) return null;
        var expectedScheme = kind == RemoteDestinationKind.S3 ? "s3://" : "webdav://";
        // The scheme is compared ignoring case but kept as typed in the saved key.
        if (!text.StartsWith(expectedScheme, StringComparison.OrdinalIgnoreCase))
            return $"The credential key of this destination must start with {expectedScheme}.";
        if (text.Length > MaxCredentialKeyLength || text.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
            return "The credential key is not valid.";
        credentialKey = text;
        return null;
    }

    // lenient on purpose, since S3-compatible servers accept more than AWS does: a letter or digit first,
    // then letters of either case, digits, dots, dashes and underscores, up to 255 characters in all
    private static readonly Regex BucketName = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{0,254}$", RegexOptions.Compiled);
    private static readonly Regex RegionName = new(
        @"^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);
}

using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.Tests.Contracts;

public class RemoteDestinationRulesTests
{
    private static RemoteDestinationDto S3(string endpoint = "https://s3.example.com:9000/base/", string bucket = " my-bucket ",
        string prefix = @"\daily\2024\", string key = " s3://my-bucket/daily ", bool http = false) => new()
    {
        Kind = RemoteDestinationKind.S3, Endpoint = endpoint, Bucket = bucket, Prefix = prefix, CredentialKey = key,
        AllowPlainHttp = http,
    };

    [Fact]
    public void SettledS3DestinationIsNormalizedOnACopy()
    {
        var input = S3();

        var error = RemoteDestinationRules.Validate(input, out var normalized);

        Assert.Null(error);
        // The endpoint loses its trailing slash, bucket and key are trimmed, and the prefix loses
        // its outer backslashes while inner ones become forward slashes.
        Assert.Equal("https://s3.example.com:9000/base", normalized.Endpoint);
        Assert.Equal("my-bucket", normalized.Bucket);
        Assert.Equal("daily/2024", normalized.Prefix);
        Assert.Equal("s3://my-bucket/daily", normalized.CredentialKey);
        // The input keeps its padded bucket, so Validate writes the cleaned values to a new object
        // instead of changing its argument.
        Assert.Equal(" my-bucket ", input.Bucket);
        Assert.Equal("s3://s3.example.com:9000/my-bucket/daily/2024", normalized.ToDisplayLocation());
    }

    /// <summary>
    /// Each entry breaks one rule: plain http without the allow flag; credentials, a query, a UNC
    /// path or a foreign scheme in the endpoint; a blank or dash-led bucket; a dot-dot or empty
    /// prefix segment; a key of the wrong kind or with a space; and an undefined kind.
    /// </summary>
    public static TheoryData<RemoteDestinationDto> Mistakes => new()
    {
        S3(endpoint: "http://s3.example.com"),
        S3(endpoint: "https://user:pw@s3.example.com"),
        S3(endpoint: "https://s3.example.com/?x=1"),
        S3(endpoint: @"\\server\share"),
        S3(endpoint: "ftp://s3.example.com"),
        S3(bucket: "  "),
        S3(bucket: "-bad"),
        S3(prefix: "a/../b"),
        S3(prefix: "a//b"),
        S3(key: "webdav://host/x"),
        S3(key: "s3://b/with space"),
        new RemoteDestinationDto { Kind = (RemoteDestinationKind)7, Endpoint = "https://x" },
    };

    [Theory]
    [MemberData(nameof(Mistakes))]
    public void MistakesAreRejectedAndNothingIsSaved(RemoteDestinationDto remote)
    {
        // Any rejection also leaves the normalized output null.
        Assert.NotNull(RemoteDestinationRules.Validate(remote, out var normalized));
        Assert.Null(normalized);
    }

    [Fact]
    public void AllowedPlainHttpPassesAndWebDavDropsS3Fields()
    {
        // Plain http passes once AllowPlainHttp is set.
        Assert.Null(RemoteDestinationRules.Validate(S3(endpoint: "http://minio.lan", http: true), out _));

        var dav = new RemoteDestinationDto
        {
            Kind = RemoteDestinationKind.WebDav, Endpoint = "https://dav.example.com/remote.php", Bucket = "b", Region = "r",
            CredentialKey = "webdav://dav.example.com/x",
        };
        Assert.Null(RemoteDestinationRules.Validate(dav, out var normalized));
        // For WebDAV the S3-only bucket and region come back as empty strings, not null.
        Assert.Equal((string.Empty, string.Empty), (normalized.Bucket, normalized.Region));
    }

    /// <summary>
    /// Keys are trimmed and the scheme is matched without case; a bare scheme, a plain secret or a
    /// space in the path is not a key.
    /// </summary>
    [Theory]
    [InlineData("s3://bucket/path", true)]
    [InlineData(" WEBDAV://host/p ", true)]
    [InlineData("s3://", false)]
    [InlineData("plain-secret", false)]
    [InlineData("webdav://host/a b", false)]
    public void CredentialKeysAreRecognised(string key, bool expected)
        => Assert.Equal(expected, RemoteDestinationRules.IsCredentialKey(key));
}

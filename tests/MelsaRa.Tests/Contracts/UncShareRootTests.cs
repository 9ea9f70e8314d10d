/*
 * Checks UncShareRoot. Of cuts a path down to its \\server\share root. ResolveHostAliases finds
 * other names and addresses for a server through an injected DNS lookup. EquivalentForms lists the
 * spellings of a share root through the static HostAliasResolver.
 */
using System.Net;
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.Tests.Contracts;

public class UncShareRootTests
{
    /// <summary>
    /// The \\?\UNC\ long-path prefix and forward slashes are accepted; a server with no share, an
    /// empty server name and a drive path give null.
    /// </summary>
    [Theory]
    [InlineData(@"\\?\UNC\Server\Share\dir\media.dd", @"\\Server\Share")]
    [InlineData("//nas/backups/x", @"\\nas\backups")]
    [InlineData(@"\\server", null)]
    [InlineData(@"\\server\", null)]
    [InlineData(@"\\\x\y", null)]
    [InlineData(@"C:\backups", null)]
    public void ShareRootOfAPath(string path, string expected) => Assert.Equal(expected, UncShareRoot.Of(path));

    /// <summary>
    /// Builds a fake lookup from a table keyed by host or address text; an unknown key returns
    /// null, like a failed lookup.
    /// </summary>
    private static Func<string, IPHostEntry> Dns(Dictionary<string, (string name, string[] ips, string[] aliases)> table)
        => host => table.TryGetValue(host, out var e)
            ? new IPHostEntry { HostName = e.name, AddressList = e.ips.Select(IPAddress.Parse).ToArray(), Aliases = e.aliases }
            : null;

    [Fact]
    public void AliasesAreConfirmedAgainstTheServersAddresses()
    {
        var lookup = Dns(new()
        {
            ["nas.corp.example.org"] = ("nas.corp.example.org", ["127.0.0.1", "::ffff:127.0.0.1"], ["nas.other.org"]),
            ["nas"] = ("nas.corp.example.org", ["127.0.0.1"], []),
            ["srv.corp.org"] = ("srv.corp.org", ["127.0.0.7", "127.0.0.8"], []),
            ["srv"] = ("srv", ["127.0.0.9"], []),
            ["127.0.0.7"] = ("srv.corp.org", ["127.0.0.7"], []),
            ["127.0.0.8"] = ("lb.corp.org", ["127.0.0.8"], []),
        });

        // "nas.other.org" leaves the domain; the single (mapped) address stands for itself.
        Assert.Equal(["nas", "127.0.0.1"], UncShareRoot.ResolveHostAliases("NAS.corp.example.org.", lookup));
        // "srv" is another machine; of two addresses only the one whose reverse name is the server counts.
        Assert.Equal(["127.0.0.7"], UncShareRoot.ResolveHostAliases("srv.corp.org", lookup));
        // A host the lookup does not know yields an empty list rather than an exception.
        Assert.Empty(UncShareRoot.ResolveHostAliases("unknown", lookup));
    }

    [Fact]
    public void EquivalentFormsStartCanonicalAndSurviveAFailingResolver()
    {
        // HostAliasResolver is static, so it is saved here and restored in finally to keep other
        // tests unaffected.
        var saved = UncShareRoot.HostAliasResolver;
        try
        {
            UncShareRoot.HostAliasResolver = _ => ["NAS.lan.", "127.0.0.1"];
            // The list starts with the lower-cased root without its trailing dot and the original
            // spelling, then adds each alias with its dot removed, in the resolver's order.
            Assert.Equal([@"\\nas\backups", @"\\NAS.\Backups", @"\\nas.lan\backups", @"\\127.0.0.1\backups"],
                UncShareRoot.EquivalentForms(@"\\NAS.\Backups"));

            UncShareRoot.HostAliasResolver = _ => throw new InvalidOperationException();
            // A throwing resolver is absorbed, and only the canonical and original forms remain.
            Assert.Equal([@"\\nas\backups", @"\\NAS\Backups"], UncShareRoot.EquivalentForms(@"\\NAS\Backups"));
        }
        finally
        {
            UncShareRoot.HostAliasResolver = saved;
        }
    }
}

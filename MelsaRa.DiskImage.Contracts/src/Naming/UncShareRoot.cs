using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MelsaRa.DiskImage.Contracts.Naming;

/// <summary>
/// Pure model of the file-sharing root a path points at — `\\server\share` — so a grant can stay valid when
/// the same share is named differently (a DNS alias, the upper-case NetBIOS form, the address) and so several
/// grants for one share can share one credential.
/// </summary>
public static class UncShareRoot
{
    /// <summary>
    /// Bounds only the production lookup; a test resolver installed through HostAliasResolver is
    /// not limited by it.
    /// </summary>
    private static readonly TimeSpan DnsTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How the other names of a server are found. Tests replace it; production resolves DNS.
    /// </summary>
    public static Func<string, IReadOnlyList<string>> HostAliasResolver { get; set; } = ResolveHostAliases;
    /// <summary>
    /// Also bounds how long a renamed or readdressed server keeps its old aliases here, since an
    /// entry is served until it expires.
    /// </summary>
    private static readonly TimeSpan AliasCacheLifetime = TimeSpan.FromSeconds(60);

    /// <summary>
    /// DNS alias answers by host, with the moment each one expires. The same server is looked up again for
    /// every grant and every share there; without this each one would spend up to <see cref="DnsTimeout"/>
    /// on a resolver that is slow.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime at, IReadOnlyList<string> aliases)> AliasCache
        = new(StringComparer.Ordinal);

    /// <summary>
    /// `path` without anything under the share, e.g. `\\server\share\media.dd` → `\\server\share`; null when
    /// the path is not a share.
    /// </summary>
    public static string? Of(string? path)
        => TryParse(path, out var host, out var share) ? @"\\" + host + @"\" + share : null;

    /// <summary>
    /// `path` split into its server and share, or false when the path is not a share. The split stops at the
    /// share name, so a path to something below it yields the same pair as a path to the share itself.
    /// </summary>
    public static bool TryParse(string? path, out string host, out string share)
    {
        // Both outs are empty rather than null on every false return, so callers can read them
        // without a check.
        host = share = string.Empty;
        if (string.IsNullOrWhiteSpace(path)) return false;

        // an extended-length prefix changes nothing about the destination, so `\\?\UNC\server\share`
        // names the same share as `\\server\share`
        var text = path.Replace('/', '\\');
        // The prefix is eight characters long, so text[8..] keeps "server\share..." and two
        // backslashes are put back in front.
        if (text.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            text = @"\\" + text[8..];
        // A third backslash at index 2 (as in "\\\x") names no server and is rejected here, not
        // mistaken for an empty host.
        if (!text.StartsWith(@"\\", StringComparison.Ordinal) || text.Length < 3 || text[2] == '\\') return false;

        // Anything after the share name lands in parts[2..] and is ignored, which is why a file
        // below the share gives the same pair.
        var parts = text[2..].Split('\\');
        // "\\server" alone or "\\server\" has no share name and is not a share root.
        if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;

        host = parts[0];
        share = parts[1];
        return true;
    }

    /// <summary>
    /// The share root with its host trimmed, without a trailing dot and lower-cased, and its share name
    /// lower-cased, so two spellings of the same root agree. A path that is not a share is returned as is.
    /// </summary>
    public static string Canonical(string shareRoot)
        => TryParse(shareRoot, out var host, out var share)
            ? @"\\" + NormalizeHost(host) + @"\" + share.ToLowerInvariant()
            : shareRoot;

    /// <summary>
    /// Everything a share root can be named — its canonical form, the spelling it is stored under, then the
    /// root under every other name of its server — in that order, de-duplicated by ordinal comparison.
    /// Looking the names up asks DNS, so call this off the UI thread.
    /// </summary>
    public static IReadOnlyList<string> EquivalentForms(string shareRoot)
    {
        var forms = new List<string>();
        // A non-share is returned as the only form, so callers always get at least one entry.
        if (!TryParse(shareRoot, out var host, out var share)) { Add(shareRoot, forms); return forms; }
        // The canonical form goes first, so callers that take the first entry get a stable key
        // whatever spelling was stored.
        Add(Canonical(shareRoot), forms);
        Add(shareRoot, forms);
        IReadOnlyList<string> aliases;
        // A resolver that throws, including a replaced one, only loses the aliases; the two local
        // forms are still returned.
        try { aliases = HostAliasResolver(host); }
        catch { aliases = Array.Empty<string>(); }
        foreach (var alias in aliases)
        {
            var name = NormalizeHost(alias);
            if (name.Length > 0) Add(@"\\" + name + @"\" + share.ToLowerInvariant(), forms);
        }
        return forms;
    }

    /// <summary>
    /// Other names, and where needed addresses, that refer to the same machine as <paramref name="host"/>,
    /// or none when the host does not resolve. Answers are kept for <see cref="AliasCacheLifetime"/>; each
    /// lookup waits at most <see cref="DnsTimeout"/> for DNS.
    /// </summary>
    public static IReadOnlyList<string> ResolveHostAliases(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return Array.Empty<string>();
        // The cache key is the normalized host, so "NAS." and "nas" share one entry.
        var key = NormalizeHost(host);
        var now = DateTime.UtcNow;
        // An expired entry is not removed, just overwritten by the lookup below.
        if (AliasCache.TryGetValue(key, out var cached) && cached.at > now) return cached.aliases;

        // Two threads missing together both look the host up; the later write wins, which only
        // costs a duplicate query.
        var aliases = ResolveHostAliases(key, LookupHost);
        // Failed or empty answers are cached too, so a host that does not resolve is not retried
        // for a minute.
        AliasCache[key] = (now + AliasCacheLifetime, aliases);
        return aliases;
    }

    /// <summary>
    /// <see cref="ResolveHostAliases(string?)"/> with the name lookup made explicit, so the checks can be
    /// tested without reaching DNS.
    /// </summary>
    public static IReadOnlyList<string> ResolveHostAliases(string? host, Func<string, IPHostEntry?> lookup)
    {
        var aliases = new List<string>();
        if (string.IsNullOrWhiteSpace(host)) return aliases;
        var h = NormalizeHost(host);
        // Normalization runs before the address check, so a trailing dot or padding does not stop
        // a literal address from being recognised.
        var isAddress = IPAddress.TryParse(h, out var literal);

        var target = TryLookup(lookup, h);
        // Nothing is returned when the host does not resolve, even for a literal address.
        if (target == null) return aliases;
        // a host given by address stands for that address alone
        var targetAddresses = isAddress
            ? new HashSet<IPAddress> { Unmap(literal!) }
            : UsableAddresses(target.AddressList);
        // With no IPv4 or IPv6 address there is nothing to confirm a name against; an empty set
        // would make any name a subset and pass.
        if (targetAddresses.Count == 0) return aliases;
        var targetName = string.IsNullOrEmpty(target.HostName)
            ? h : NormalizeHost(target.HostName);

        var names = new List<string>();
        void Keep(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var n = NormalizeHost(name);
            // The host itself and plain addresses are never kept as names; addresses are added
            // only through the reverse check below.
            if (n.Length == 0 || n == h || IPAddress.TryParse(n, out _) || names.Contains(n, StringComparer.Ordinal)) return;
            // a host given by address keeps every name its answer carries; a DNS name keeps only names
            // that stay in its own domain — both are checked against the target's addresses below
            if (isAddress || StaysInDomain(h, n)) names.Add(n);
        }
        Keep(target.HostName);
        // A qualified reply name like "nas.corp.example.org" also offers "nas", which is then
        // confirmed like any other name.
        Keep(ShortLabel(target.HostName));
        foreach (var alias in target.Aliases ?? Array.Empty<string>())
        {
            Keep(alias);
            Keep(ShortLabel(alias));
        }
        // and the first label of the host as typed, when it is a qualified name
        if (!isAddress) Keep(ShortLabel(h));

        // a name is confirmed when it resolves to every address of the target; an address of a DNS-named
        // target is confirmed when it is the only one, or when its reverse name is the host or the target's
        // name. The lookups are independent, so they run together.
        var addresses = isAddress ? new List<IPAddress>() : targetAddresses.ToList();
        var nameConfirmed = new bool[names.Count];
        var addressConfirmed = new bool[addresses.Count];
        // Each index writes only its own slot of one array, so the parallel body needs no lock;
        // the lists are read only after Parallel.For returns.
        Parallel.For(0, names.Count + addresses.Count, i =>
        {
            if (i < names.Count)
            {
                var resolved = TryLookup(lookup, names[i]);
                // A subset, not equality: a name that also has more addresses still counts, but
                // one missing any target address does not.
                nameConfirmed[i] = resolved != null && targetAddresses.IsSubsetOf(UsableAddresses(resolved.AddressList));
                return;
            }
            var candidate = addresses[i - names.Count];
            // With a single address there is no other machine it could belong to, so no reverse
            // lookup is made.
            if (targetAddresses.Count == 1)
            {
                addressConfirmed[i - names.Count] = true;
                return;
            }
            var back = TryLookup(lookup, candidate.ToString());
            var name = string.IsNullOrEmpty(back?.HostName) ? string.Empty : NormalizeHost(back!.HostName);
            // A reverse answer that names neither the host nor the target leaves the address out,
            // since it may be a different machine behind shared load balancing.
            addressConfirmed[i - names.Count] = name.Length > 0 && (name == h || name == targetName);
        });
        // Names come before addresses in the result, so EquivalentForms lists name forms first.
        for (var i = 0; i < names.Count; i++) if (nameConfirmed[i]) aliases.Add(names[i]);
        for (var i = 0; i < addresses.Count; i++) if (addressConfirmed[i]) aliases.Add(addresses[i].ToString());
        return aliases;
    }

    /// <summary>
    /// Whether a candidate name stays with the host: a one-label host keeps only names under it
    /// (`printer` → `printer.lan`), a qualified host only its own first label (`nas.corp.example.org` → `nas`).
    /// </summary>
    private static bool StaysInDomain(string target, string candidate)
    {
        var label = ShortLabel(target);
        // Either way a candidate reaching another domain (e.g. "nas.other.org" for
        // "nas.corp.example.org") is dropped.
        return label == null ? candidate.StartsWith(target + ".", StringComparison.Ordinal) : candidate == label;
    }

    /// <summary>
    /// The first label of `name` when the name carries a domain under it and is not an address.
    /// </summary>
    private static string? ShortLabel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = NormalizeHost(name);
        var dot = n.IndexOf('.');
        // A dot at index 0 or no dot gives null, and so does a dotted IPv4 address, which would
        // otherwise yield its first octet.
        return dot <= 0 || IPAddress.TryParse(n, out _) ? null : n[..dot];
    }

    /// <summary>
    /// The IPv4 and IPv6 addresses of an answer, with IPv4-mapped IPv6 addresses taken as their IPv4 form.
    /// </summary>
    private static HashSet<IPAddress> UsableAddresses(IPAddress[] addresses)
    {
        // deduplicated because a dual-stack server commonly answers with the same machine twice
        var set = new HashSet<IPAddress>();
        // Scoped and other families (e.g. link-local interfaces are kept, but non-IP families are
        // not) are left out of comparisons.
        foreach (var candidate in addresses ?? Array.Empty<IPAddress>())
        {
            if (candidate.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork
                    or System.Net.Sockets.AddressFamily.InterNetworkV6)
                set.Add(Unmap(candidate));
        }
        return set;
    }

    /// <summary>
    /// An IPv6 address as the IPv4 machine it stands for, when it is one of the mapped ones — dual-stack
    /// servers commonly answer with `::ffff:10.0.0.98`, which would otherwise not compare equal to
    /// `10.0.0.98`. A real IPv6 address is returned unchanged.
    /// </summary>
    private static IPAddress Unmap(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    private static IPHostEntry? TryLookup(Func<string, IPHostEntry?> lookup, string host)
    {
        // A lookup that throws counts the same as one that found nothing.
        try { return lookup(host); }
        catch { return null; }
    }

    private static IPHostEntry? LookupHost(string host)
    {
        try
        {
            var task = Dns.GetHostEntryAsync(host);
            // After a timeout the lookup keeps running in the background; its result is dropped
            // and this caller moves on.
            return task.Wait(DnsTimeout) ? task.Result : null;
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeHost(string host)
        => host.Trim().TrimEnd('.').ToLowerInvariant();

    private static void Add(string form, List<string> forms)
    {
        // Linear search is enough for the handful of forms one share produces.
        if (!forms.Contains(form, StringComparer.Ordinal)) forms.Add(form);
    }
}

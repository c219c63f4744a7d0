using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// A single ICE server entry: one URL plus optional credentials.
///
/// <para>
/// <see cref="Username"/> / <see cref="Credential"/> are populated only
/// for entries that carry credentials; otherwise both stay null.
/// </para>
/// </summary>
public sealed record IceServer(
    string Url,
    string? Username = null,
    string? Credential = null);

/// <summary>
/// Flattens an <see cref="IceResponse"/>'s server list into
/// a flat <see cref="IceServer"/> enumerable. One wire entry may produce
/// multiple <see cref="IceServer"/>s if its <c>urls</c> field
/// carried more than one entry.
/// </summary>
public static class IceServerMapper
{
    /// <summary>
    /// Expand an <see cref="IceResponse"/> into one
    /// <see cref="IceServer"/> per (credential, url) pair.
    /// </summary>
    public static IEnumerable<IceServer> Expand(IceResponse response)
    {
        // A missing server list means no relay servers; enumeration ends empty rather than
        // failing.
        if (response.IceServers is null)
        {
            yield break;
        }
        foreach (var dto in response.IceServers)
        {
            foreach (var server in Expand(dto))
            {
                yield return server;
            }
        }
    }

    /// <summary>
    /// Expand one wire DTO into per-url <see cref="IceServer"/>s that
    /// share its username/credential.
    /// </summary>
    public static IEnumerable<IceServer> Expand(IceServerDto dto)
    {
        foreach (var url in EnumerateUrls(dto.Urls))
        {
            // EnumerateUrls already drops blank strings, so this only matters for callers passing
            // other sequences; kept so this overload holds the rule on its own.
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }
            // Every url from one entry shares the same username and credential, e.g. urls
            // ["a","b"] gives two IceServers with identical credentials.
            yield return new IceServer(url, dto.Username, dto.Credential);
        }
    }

    /// <summary>
    /// Enumerate URL strings from a <see cref="JsonElement"/> that is
    /// either a string or array of strings. Non-string and blank entries
    /// are silently skipped.
    /// </summary>
    public static IEnumerable<string> EnumerateUrls(JsonElement urls)
    {
        // Any kind other than Array or String (Null, Undefined when the field is absent, Object,
        // Number) falls through and yields nothing, so a malformed entry contributes no servers
        // instead of throwing.
        switch (urls.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in urls.EnumerateArray())
                {
                    // Numbers, nulls and nested arrays inside the list are skipped, not converted.
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            yield return s;
                        }
                    }
                }
                break;
            case JsonValueKind.String:
                {
                    var s = urls.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        yield return s;
                    }
                    break;
                }
        }
    }
}

using System.Text.Json;
using ScryLinuxHost.Services;

namespace Scry.Client;

/// <summary>
/// Reads the host's advertised feature set out of a <c>hello.hostInfo</c> payload.
/// </summary>
/// <remarks>
/// Kept apart from the control socket so the detection can be exercised without one.
/// </remarks>
public static class HostFeatureSet
{
    /// <summary>
    /// The host's feature set, or null when the host predates feature reporting.
    /// </summary>
    public static IReadOnlyCollection<string>? Parse(JsonElement hostInfo)
    {
        // Anything other than an object, including an undefined element, is read as a host without
        // feature reporting.
        if (hostInfo.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A missing or non-array "features" is also null, which is different from an empty set,
        // meaning the host reports none.
        if (!hostInfo.TryGetProperty("features", out JsonElement element)
            || element.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Ordinal, so "network" does not silently answer for "Network".
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement entry in element.EnumerateArray())
        {
            // Non-string and empty entries are skipped and duplicates collapse, so one malformed
            // entry does not reject the list.
            if (entry.ValueKind == JsonValueKind.String
                && entry.GetString() is { Length: > 0 } name)
            {
                names.Add(name);
            }
        }

        return names;
    }
}

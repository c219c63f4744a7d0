using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Canonical JSON serialization for Scry's protocol records.
///
/// <list type="bullet">
/// <item>camelCase property names;</item>
/// <item>null values are left out when writing.</item>
/// </list>
/// </summary>
public static class ScryProtocolJson
{
    /// <summary>
    /// Canonical Scry JSON options. <c>WhenWritingNull</c> strips nulls
    /// from the serialized output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>Build a fresh options instance (callers can mutate).</summary>
    public static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

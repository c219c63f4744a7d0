using System.Text.Json;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Parses the JSON body the server returns for a <c>POST /diagnostics</c>. The
/// <c>short_code</c> is the handle support staff use to look up the report.
/// Pure JSON-to-string extraction; no client-side business logic.
/// </summary>
public static class DiagnosticResponse
{
    /// <summary>Returns the <c>short_code</c> field from a parsed response body, or null on parse failure.</summary>
    public static string? ExtractShortCode(string body)
    {
        try
        {
            // A body that parses but whose root is not an object throws in TryGetProperty and
            // lands in the catch, returning null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("short_code", out var sc) && sc.ValueKind == JsonValueKind.String)
                return sc.GetString();
        }
        catch
        {
            // Body wasn't JSON; no short code available.
        }
        return null;
    }

    /// <summary>Extracts the server's <c>error</c> string (used for non-2xx upload failures), or null.</summary>
    public static string? ExtractServerError(string body)
    {
        // An empty body is rejected before parsing; the caller then shows the raw (empty) body in
        // its message.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
        }
        catch
        {
            // Ignore — caller falls back to the raw body.
        }
        return null;
    }
}

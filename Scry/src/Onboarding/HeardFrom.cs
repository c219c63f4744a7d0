using System.Net.Http.Json;

namespace Scry.Onboarding;

/// <summary>
/// RC-6 — the optional one-line welcome textarea's fire-once POST to Login's
/// <c>/api/onboarding/heard-from</c>.
///
/// <para>It is best-effort and <b>never</b> blocks or errors the UI.</para>
/// </summary>
public static class HeardFrom
{
    private const string Url = "https://identity.example/api/onboarding/heard-from";
    /// <summary>
    /// One shared client for every call avoids opening a new connection per submit; the 8-second
    /// timeout caps how long a stalled post can hold the awaiting caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Fire-and-forget-tolerant: swallows every failure; an empty/placeholder string is a no-op.</summary>
    public static async Task SubmitAsync(
        string appSlug, string freeText, string platform, CancellationToken ct = default)
    {
        // A null argument is treated as empty, so whitespace-only input also ends up as a no-op.
        var text = (freeText ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return; // empty / placeholder — silent no-op
        }

        try
        {
            // The response status is never read, so a 4xx or 5xx reply looks the same to the
            // caller as success.
            using var response = await Http.PostAsJsonAsync(Url, new Dictionary<string, object?>
            {
                ["app_slug"] = appSlug,
                ["free_text"] = text,
                ["platform"] = platform,
            }, ct).ConfigureAwait(false);
            // Intentionally unused: failure must stay silent (never blocking).
        }
        catch
        {
            // Silent — network off / endpoint absent must never crash onboarding.
        }
    }
}

using System.Text.Json;

namespace ScryLinuxHost.Services;

/// <summary>
/// Settings every Linux Scry program reads at start. Defaults are the shipped values; a config
/// file and environment variables override them (see <see cref="ConfigLoader"/>).
/// </summary>
public sealed record RuntimeConfig
{
    /// <summary>Base URL of the relay (presence, signaling, ICE, device API).</summary>
    public string RelayBaseUrl { get; init; } = "https://scry-relay.example";

    /// <summary>Capture frame rate the host asks its agent for.</summary>
    public int CaptureFps { get; set; } = 30;

    /// <summary>X display the client-side helpers (clipboard, capture) attach to; null = $DISPLAY.</summary>
    public string? CaptureDisplay { get; init; }

    /// <summary>Whether automatic diagnostic uploads are allowed.</summary>
    public bool DiagnosticsEnabled { get; init; } = true;

    public string? PostHogApiKey { get; init; } = "REPLACE_WITH_POSTHOG_KEY";
    public string? PostHogHost { get; init; }
    public string? UpdateFeedUrl { get; init; } = "REPLACE_WITH_UPDATE_FEED";

    /// <summary>True for a blank value or an unfilled template ("REPLACE_…", "YOUR_…").</summary>
    public static bool IsPlaceholder(string? value) =>
        string.IsNullOrWhiteSpace(value)
        || value.Contains("REPLACE_", StringComparison.OrdinalIgnoreCase)
        || value.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Loads <see cref="RuntimeConfig"/>: defaults, then the JSON file named by <c>SCRY_CONFIG</c>
/// (else <c>/etc/scry/config.json</c>, then <c>$XDG_CONFIG_HOME/scry/config.json</c>), then the
/// environment (<c>SCRY_RELAY_URL</c>, <c>SCRY_CAPTURE_FPS</c>, <c>SCRY_DIAGNOSTICS</c>).
/// </summary>
public static class ConfigLoader
{
    public static RuntimeConfig Load()
    {
        var config = new RuntimeConfig();
        foreach (var path in CandidateFiles())
        {
            if (!File.Exists(path)) continue;
            try
            {
                config = JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? config;
                break;
            }
            catch (Exception) { /* an unreadable file leaves the defaults */ }
        }
        var relay = Environment.GetEnvironmentVariable("SCRY_RELAY_URL");
        if (!string.IsNullOrWhiteSpace(relay)) config = config with { RelayBaseUrl = relay.Trim().TrimEnd('/') };
        if (int.TryParse(Environment.GetEnvironmentVariable("SCRY_CAPTURE_FPS"), out var fps) && fps > 0)
            config = config with { CaptureFps = fps };
        if (Environment.GetEnvironmentVariable("SCRY_DIAGNOSTICS") is { } diag)
            config = config with { DiagnosticsEnabled = diag != "0" };
        return config;
    }

    private static IEnumerable<string> CandidateFiles()
    {
        if (Environment.GetEnvironmentVariable("SCRY_CONFIG") is { Length: > 0 } explicitPath)
            yield return explicitPath;
        yield return "/etc/scry/config.json";
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(xdg))
            xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        yield return Path.Combine(xdg, "scry", "config.json");
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using Scry.Services;

namespace ScryLinuxHost.Services;

/// <summary>
/// The GTK client's own settings, one JSON file per user (<c>$XDG_CONFIG_HOME/scry/gui-settings.json</c>). Each set is
/// written through at once; an unreadable file reads as the defaults.
/// </summary>
public sealed class GuiSettingsStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Data _data;

    public GuiSettingsStore(string? path = null)
    {
        _path = path ?? DefaultPath();
        _data = Load(_path);
    }

    public static string DefaultPath()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(xdg))
            xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(xdg, "scry", "gui-settings.json");
    }

    public bool ShowConnectionStats { get => _data.ShowConnectionStats; set => Set(d => d.ShowConnectionStats = value); }
    public string? StreamQualitySettingsJson { get => _data.StreamQualitySettingsJson; set => Set(d => d.StreamQualitySettingsJson = value); }
    public string StreamQualityPreset { get => NormalizeQualityPreset(_data.StreamQualityPreset); set => Set(d => d.StreamQualityPreset = NormalizeQualityPreset(value)); }
    public bool SendSystemShortcuts { get => _data.SendSystemShortcuts; set => Set(d => d.SendSystemShortcuts = value); }
    public bool PlaneModeEnabled { get => _data.PlaneModeEnabled; set => Set(d => d.PlaneModeEnabled = value); }
    public string? DeviceName { get => _data.DeviceName; set => Set(d => d.DeviceName = string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
    public string CaptureBackend { get => NormalizeBackend(_data.CaptureBackend); set => Set(d => d.CaptureBackend = NormalizeBackend(value)); }
    public bool ShareHostMicrophone { get => _data.ShareHostMicrophone; set => Set(d => d.ShareHostMicrophone = value); }
    public int? PreferredDisplayId { get => _data.PreferredDisplayId; set => Set(d => d.PreferredDisplayId = value); }
    public bool AutomaticResolution { get => _data.AutomaticResolution; set => Set(d => d.AutomaticResolution = value); }
    public bool DiagnosticsEnabled { get => _data.DiagnosticsEnabled; set => Set(d => d.DiagnosticsEnabled = value); }
    public bool VerboseDiagnostics { get => _data.VerboseDiagnostics; set => Set(d => d.VerboseDiagnostics = value); }
    public bool AnalyticsOptOut { get => _data.AnalyticsOptOut; set => Set(d => d.AnalyticsOptOut = value); }

    /// <summary>The stored early-access choice; unset until the user chooses.</summary>
    public bool? BetaUpdates { get => _data.BetaUpdates; set => Set(d => d.BetaUpdates = value); }

    /// <summary>Verbose output is in effect only while diagnostics are on.</summary>
    public bool IsVerboseDiagnosticsActive => _data.VerboseDiagnostics && _data.DiagnosticsEnabled;

    /// <summary>The early-access choice, or, while none was made, whether the installed build is itself a pre-release.</summary>
    public bool ResolveBetaUpdates(bool? installedIsPrerelease) => _data.BetaUpdates ?? installedIsPrerelease ?? false;

    /// <summary>The stored spelling of a quality preset; unknown or empty values read as Balanced.</summary>
    public static string NormalizeQualityPreset(string? raw) =>
        StreamQualityPresets.RawValue(StreamQualityPresets.FromRawValue(raw ?? string.Empty));

    /// <summary>The capture backend token: "x11", "wayland" or "auto" (anything else).</summary>
    public static string NormalizeBackend(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "x11" => "x11",
        "wayland" => "wayland",
        _ => "auto",
    };

    private void Set(Action<Data> change)
    {
        lock (_gate)
        {
            change(_data);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_data, Json));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "settings", "GuiSettingsStore: saving " + _path + " failed", ex);
            }
        }
    }

    private static Data Load(string path)
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json) ?? new Data();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "settings", "GuiSettingsStore: " + path + " unreadable; using defaults", ex);
        }
        return new Data();
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private sealed class Data
    {
        public bool ShowConnectionStats { get; set; }
        public string? StreamQualitySettingsJson { get; set; }
        public string? StreamQualityPreset { get; set; }
        public bool SendSystemShortcuts { get; set; } = true;
        public bool PlaneModeEnabled { get; set; }
        public string? DeviceName { get; set; }
        public string? CaptureBackend { get; set; }
        public bool ShareHostMicrophone { get; set; }
        public int? PreferredDisplayId { get; set; }
        public bool AutomaticResolution { get; set; } = true;
        public bool DiagnosticsEnabled { get; set; } = true;
        public bool VerboseDiagnostics { get; set; }
        public bool AnalyticsOptOut { get; set; }
        public bool? BetaUpdates { get; set; }
    }
}

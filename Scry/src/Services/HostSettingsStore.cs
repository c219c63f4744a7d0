#if WINDOWS
using System.Text.Json;
using System.Text.Json.Serialization;
using Scry.Shared.Logging;
using Scry.Utilities;

namespace Scry.Services;

/// <summary>
/// The WPF client's own settings (this PC as a host, the viewer defaults, updates, diagnostics),
/// kept as JSON in <see cref="AppPaths.SettingsFile"/>. Each write saves the whole file; a failed
/// save is logged and the value stays for this run.
/// </summary>
public static class HostSettingsStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static Data? _data;

    public static bool AdvertiseEnabled { get => Read(d => d.AdvertiseEnabled); set => Write(d => d.AdvertiseEnabled = value); }
    public static bool PlaneModeEnabled { get => Read(d => d.PlaneModeEnabled); set => Write(d => d.PlaneModeEnabled = value); }
    public static bool SuppressClientCloseHostRunningPrompt { get => Read(d => d.SuppressClientCloseHostRunningPrompt); set => Write(d => d.SuppressClientCloseHostRunningPrompt = value); }
    public static string PreferredDisplayDeviceName { get => Read(d => d.PreferredDisplayDeviceName ?? string.Empty); set => Write(d => d.PreferredDisplayDeviceName = value); }
    public static bool AutomaticResolution { get => Read(d => d.AutomaticResolution); set => Write(d => d.AutomaticResolution = value); }
    public static bool AutoInstallUpdatesEnabled { get => Read(d => d.AutoInstallUpdatesEnabled); set => Write(d => d.AutoInstallUpdatesEnabled = value); }
    public static bool HostMicrophoneSharingEnabled { get => Read(d => d.HostMicrophoneSharingEnabled); set => Write(d => d.HostMicrophoneSharingEnabled = value); }
    public static bool HostAudioStreamingEnabled { get => Read(d => d.HostAudioStreamingEnabled); set => Write(d => d.HostAudioStreamingEnabled = value); }
    public static string? SelectedSettingsPane { get => Read(d => d.SelectedSettingsPane); set => Write(d => d.SelectedSettingsPane = value); }
    public static string? LastInstalledVersion { get => Read(d => d.LastInstalledVersion); set => Write(d => d.LastInstalledVersion = value); }
    public static bool DiagnosticsEnabled { get => Read(d => d.DiagnosticsEnabled); set => Write(d => d.DiagnosticsEnabled = value); }
    public static bool VerboseDiagnosticsEnabled { get => Read(d => d.VerboseDiagnosticsEnabled); set => Write(d => d.VerboseDiagnosticsEnabled = value); }
    public static DateTimeOffset? VerboseDiagnosticsEnabledAt { get => Read(d => d.VerboseDiagnosticsEnabledAt); set => Write(d => d.VerboseDiagnosticsEnabledAt = value); }

    public static bool SendSystemShortcuts { get => Read(d => d.SendSystemShortcuts); set => Write(d => d.SendSystemShortcuts = value); }

    /// <summary>The user's launch-at-login choice; null until one is made.</summary>
    public static bool? LaunchAtLogin { get => Read(d => d.LaunchAtLogin); set => Write(d => d.LaunchAtLogin = value); }

    /// <summary>The beta-channel choice; null until the user makes one.</summary>
    public static bool? BetaUpdatesEnabled { get => Read(d => d.BetaUpdatesEnabled); set => Write(d => d.BetaUpdatesEnabled = value); }

    /// <summary>The viewer's stream settings for new sessions.</summary>
    public static StreamQualitySettings DefaultStreamQuality
    {
        get => StreamQualitySettings.FromStored(Read(d => d.DefaultStreamQualityJson), null);
        set => Write(d => d.DefaultStreamQualityJson = value.ToJson());
    }

    /// <summary>Verbose logging counts only while diagnostics are on.</summary>
    public static bool IsVerboseDiagnosticsActive() => Read(d => d.VerboseDiagnosticsEnabled && d.DiagnosticsEnabled);

    /// <summary>The user's beta choice, else the installed build's own channel, else stable.</summary>
    public static bool ResolveBetaUpdates(bool? installedIsPrerelease) => BetaUpdatesEnabled ?? installedIsPrerelease ?? false;

    /// <summary>The viewer's per-host display choices (keyed strings), kept in the same file.</summary>
    public sealed class ViewerHostDisplayModeStore : Scry.Client.IHostDisplayChoiceStore
    {
        public static ViewerHostDisplayModeStore Instance { get; } = new();

        public string? Get(string key) => Read(d => d.HostDisplayChoices.GetValueOrDefault(key));

        public void Set(string key, string value) => Write(d => d.HostDisplayChoices[key] = value);
    }

    private static T Read<T>(Func<Data, T> read)
    {
        lock (Gate) return read(_data ??= Load());
    }

    private static void Write(Action<Data> change)
    {
        lock (Gate)
        {
            var data = _data ??= Load();
            change(data);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SettingsFile)!);
                File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(data, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagnosticLogBuffer.Shared.Warn("Settings", "Saving " + AppPaths.SettingsFile + " failed", ex);
            }
        }
    }

    private static Data Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(AppPaths.SettingsFile), Json) ?? new Data();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            DiagnosticLogBuffer.Shared.Warn("Settings", AppPaths.SettingsFile + " unreadable; using defaults", ex);
        }
        return new Data();
    }

    private sealed class Data
    {
        public bool AdvertiseEnabled { get; set; }
        public bool PlaneModeEnabled { get; set; }
        public bool SuppressClientCloseHostRunningPrompt { get; set; }
        public string? PreferredDisplayDeviceName { get; set; }
        public bool AutomaticResolution { get; set; } = true;
        public bool AutoInstallUpdatesEnabled { get; set; } = true;
        public bool HostMicrophoneSharingEnabled { get; set; }
        public bool HostAudioStreamingEnabled { get; set; } = true;
        public string? SelectedSettingsPane { get; set; }
        public string? LastInstalledVersion { get; set; }
        public bool DiagnosticsEnabled { get; set; } = true;
        public bool VerboseDiagnosticsEnabled { get; set; }
        public DateTimeOffset? VerboseDiagnosticsEnabledAt { get; set; }
        public bool? BetaUpdatesEnabled { get; set; }
        public bool SendSystemShortcuts { get; set; } = true;
        public bool? LaunchAtLogin { get; set; }
        public string? DefaultStreamQualityJson { get; set; }
        public Dictionary<string, string> HostDisplayChoices { get; set; } = new(StringComparer.Ordinal);
    }
}

/// <summary>
/// Commits viewer stream settings: saved as the default for new sessions, applied to the live
/// session when there is one, recorded, and announced to other open windows.
/// </summary>
public static class StreamQualityCommit
{
    public static event Action<StreamQualitySettings>? Committed;

    public static StreamQualitySettings Apply(StreamQualitySettings draft, SessionController? session, AnalyticsService? analytics, string source)
    {
        var settings = draft.Normalized();
        HostSettingsStore.DefaultStreamQuality = settings;
        session?.UpdateStreamSettings(settings);
        analytics?.TrackStreamQualityChanged(settings, source);
        Committed?.Invoke(settings);
        return settings;
    }
}
#endif

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Scry.Utilities;

namespace Scry.Services;

/// <summary>
/// PostHog product analytics for the host, sent over plain HTTPS (POST /capture/).
/// Events are fire-and-forget: a failed or dropped POST never surfaces to the user.
/// Events listed in <see cref="MirroredEvents"/> are also posted to the account
/// app-events endpoint. $identify carries the Bravely account id as the distinct_id
/// and the anonymous id as $anon_distinct_id. Every event carries bare app_version
/// AND $app_version, $lib=scry-windows and $lib_version.
/// </summary>
public class AnalyticsService {
    /// <summary>
    /// Used both to add the prefix for PostHog and to strip it for mirroring; changing it affects
    /// both names.
    /// </summary>
    private const string EventPrefix = "scry_";

    /// <summary>
    /// Raw events that are also mirrored to the account app-events endpoint.
    /// </summary>
    private static readonly HashSet<string> MirroredEvents = new(StringComparer.Ordinal) {
        "app_relaunched",
        "update_installed",
        "app_updated",
        "auth_started",
        "auth_failed",
        "checkout_completed",
        "restore_started",
        "restore_completed",
        "restore_failed",
        "entitlement_refreshed",
        "entitlement_active",
        "entitlement_failed",
        "offline_entitlement_served",
        "app_first_opened",
        "account_linked",
        "subscription_restored",
        "connection_established",
        "session_started",
        "session_ended",
        "session_failed",
    };

    /// <summary>
    /// Account and pro state are read at send time, so every event reflects the state current when
    /// Capture runs.
    /// </summary>
    private readonly RuntimeConfig _config;
    private readonly ActivationService _activation;

    /// <summary>
    /// Device-identity source for the anonymous distinct_id and the
    /// device analytics opt-out. Host processes resolve the device via
    /// <see cref="HostDeviceService"/>; the client process resolves it via
    /// <see cref="ClientDeviceService"/>. At most one is non-null —
    /// see each overload below.
    /// </summary>
    private readonly HostDeviceService? _hostDevice;
    private readonly ClientDeviceService? _clientDevice;

    private readonly HttpClient _httpClient;
    private readonly HttpClient _eventsClient;
    private readonly string _captureEndpoint;

    /// <summary>
    /// Host-process constructor: resolves the device via
    /// <see cref="HostDeviceService"/> — distinct_id and the opt-out both read it.
    /// </summary>
    public AnalyticsService(RuntimeConfig config, ActivationService activation, HostDeviceService device)
        : this(config, activation, device, null) {
    }

    /// <summary>
    /// Client-process constructor: resolves the device via
    /// <see cref="ClientDeviceService"/>.
    /// </summary>
    public AnalyticsService(RuntimeConfig config, ActivationService activation, ClientDeviceService device)
        : this(config, activation, null, device) {
    }

    private AnalyticsService(RuntimeConfig config, ActivationService activation, HostDeviceService? hostDevice, ClientDeviceService? clientDevice) {
        _config = config;
        _activation = activation;
        _hostDevice = hostDevice;
        _clientDevice = clientDevice;
        // Each client is created per instance and kept for its lifetime; the 8-second timeout
        // bounds each background send.
        _httpClient = new HttpClient {
            Timeout = TimeSpan.FromSeconds(8),
        };
        _eventsClient = new HttpClient {
            Timeout = TimeSpan.FromSeconds(8),
        };
        // An empty or null configured host falls back to the US PostHog cloud endpoint.
        var host = !string.IsNullOrEmpty(config.PostHogHost)
            ? config.PostHogHost
            : "https://us.i.posthog.com";
        _captureEndpoint = host.TrimEnd('/') + "/capture/";
    }

    /// <summary>
    /// Always false in the client process, where no host device is present.
    /// </summary>
    private bool DeviceIsRegistered => _hostDevice?.IsRegistered ?? false;

    /// <summary>
    /// Host settings take precedence; only one of the two device sources is set, so the fallback
    /// chain picks whichever exists and defaults to not opted out.
    /// </summary>
    private bool DeviceAnalyticsOptOut => _hostDevice?.AnalyticsOptOut ?? _clientDevice?.AnalyticsOptOut ?? false;

    private string DeviceIdForAnalytics => _hostDevice?.DeviceId ?? _clientDevice?.DeviceId ?? "";

    /// <summary>
    /// Anonymous install distinct_id for non-account surfaces. Raw device ids
    /// are prefixed with "dev_" so they cannot collide with real Bravely account ids.
    /// </summary>
    public string DeviceDistinctId {
        get {
            var installId = DeviceIdForAnalytics;
            if (string.IsNullOrEmpty(installId)) {
                // An empty result means no device source is available; callers then omit
                // install_id.
                return "";
            }

            // The case-insensitive check avoids double prefixes: "dev_abc" and "DEV_abc" pass
            // through unchanged, while "abc" becomes "dev_abc".
            return installId.StartsWith("dev_", StringComparison.OrdinalIgnoreCase)
                ? installId
                : "dev_" + installId;
        }
    }

    /// <summary>
    /// Records an app launch with the pro, registration and auth state. The
    /// event identifier is <c>app_relaunched</c>.
    /// </summary>
    public void TrackAppLaunched() {
        // auth_state and entitlement_state repeat the baseline values; is_pro and registered are
        // specific to this event.
        Capture("app_relaunched", new Dictionary<string, object?> {
            ["is_pro"] = _activation.IsPro,
            ["registered"] = DeviceIsRegistered,
            ["auth_state"] = _activation.IsAuthenticated ? "signed_in" : "signed_out",
            ["entitlement_state"] = _activation.IsPro ? "pro" : "free",
        });
    }

    /// <summary>
    /// Records the active streaming-quality preset and where the switch came from.
    /// </summary>
    public void TrackStreamQualityChanged(string preset, string source = "settings") {
        // Null arguments fall back to the same defaults as the parameter declarations.
        Capture("stream_quality_changed", new Dictionary<string, object?> {
            ["preset"] = preset ?? "balanced",
            ["source"] = source ?? "settings",
        });
    }

    /// <summary>
    /// Records a completed Velopack update install with the old/new version.
    /// </summary>
    public void TrackUpdateInstalled(string fromVersion, string toVersion) {
        Capture("update_installed", new Dictionary<string, object?> {
            ["from_version"] = fromVersion ?? "",
            ["to_version"] = toVersion ?? "",
            ["delivery_channel"] = "velopack",
        });
    }

    /// <summary>
    /// Records the app_updated event with the prior and new version.
    /// </summary>
    public void TrackAppUpdated(string priorVersion, string newVersion) {
        Capture("app_updated", new Dictionary<string, object?> {
            ["prior_version"] = priorVersion ?? "",
            ["new_version"] = newVersion ?? "",
            ["install_channel"] = "velopack",
        });
    }

    public void TrackSignOut() {
        Capture("signed_out", new Dictionary<string, object?>());
    }

    public void TrackCheckoutOpened(string upsellSource) {
        Capture("checkout_started", new Dictionary<string, object?> {
            ["upsell_source"] = upsellSource ?? "unknown",
        });
    }

    /// <summary>
    /// Records the plane/offline-mode toggle.
    /// </summary>
    public void TrackPlaneModeChanged(bool enabled) {
        Capture("plane_mode_changed", new Dictionary<string, object?> {
            ["enabled"] = enabled,
        });
    }

    /// <summary>
    /// Records the "automatic resolution" (adaptive downshift) toggle, with the
    /// same single-boolean payload as <see cref="TrackPlaneModeChanged"/>.
    /// </summary>
    public void TrackAutomaticResolutionToggled(bool enabled) {
        Capture("automatic_resolution_toggled", new Dictionary<string, object?> {
            ["enabled"] = enabled,
        });
    }

    /// <summary>
    /// Records the "Transmit Audio (Experimental)" toggle. Distinct event name
    /// from the <c>host_microphone_setting_changed</c> preference path.
    /// </summary>
    public void TrackAudioStreamingToggled(bool enabled) {
        Capture("audio_streaming_toggled", new Dictionary<string, object?> {
            ["enabled"] = enabled,
        });
    }

    /// <summary>
    /// Records the persistent host microphone preference.
    /// </summary>
    public void TrackHostMicrophoneSettingChanged(bool enabled) {
        Capture("host_microphone_setting_changed", new Dictionary<string, object?> {
            ["enabled"] = enabled,
        });
    }

    /// <summary>
    /// Records the negotiated audio track direction (host_to_client /
    /// client_to_host) with the opus codec.
    /// </summary>
    public void TrackAudioNegotiated(string direction) {
        Capture("audio_negotiated", new Dictionary<string, object?> {
            ["direction"] = direction ?? "unknown",
            ["codec"] = "opus",
        });
    }

    /// <summary>
    /// Records the effective host stream quality after local preset changes or
    /// host-advertised ClientPreferences. Values are aggregate-friendly.
    /// </summary>
    public void TrackStreamQualityChanged(StreamQualitySettings settings, string source = "client_settings") {
        // Enum values are sent by name, not number, so dashboards keep working if the enum
        // numbering changes.
        Capture("stream_quality_changed", new Dictionary<string, object?> {
            ["preset"] = settings.Preset.ToString(),
            ["max_dimension"] = settings.MaxDimension,
            ["fps"] = settings.Fps,
            ["max_bitrate_bps"] = settings.MaxBitrateBps,
            ["codec"] = settings.Codec.ToString(),
            ["color"] = settings.ColorMode,
            ["scaling"] = settings.ScalingMode.ToString(),
            ["source"] = source,
        });
    }

    /// <summary>
    /// Sends a PostHog $identify linking the machine's stable anonymous id to the
    /// signed-in Bravely account id, so events from a host register against both.
    /// </summary>
    public void Identify(string anonymousDistinctId, string bravelyAccountId, Dictionary<string, object?>? properties = null) {
        // Both ids are required; a blank one makes the call a no-op, so nothing links the
        // anonymous id to the account.
        if (string.IsNullOrWhiteSpace(anonymousDistinctId) || string.IsNullOrWhiteSpace(bravelyAccountId)) {
            return;
        }

        // Copies the caller's dictionary so adding the $anon_distinct_id and account keys does not
        // modify it.
        var payload = properties != null
            ? new Dictionary<string, object?>(properties)
            : [];
        // Set after the copy so they override any same-named keys the caller passed.
        payload["$anon_distinct_id"] = anonymousDistinctId;
        payload["bravely_account_id"] = bravelyAccountId;

        Capture("$identify", payload, bravelyAccountId);
    }

    public void Capture(string eventName, Dictionary<string, object?>? properties = null, string? overrideDistinctId = null) {
        // The device opt-out is checked first and also stops the account mirror, not only PostHog.
        if (DeviceAnalyticsOptOut) {
            return;
        }

        if (string.IsNullOrEmpty(eventName)) {
            return;
        }

        // An explicit override wins even when an account id is set; Identify relies on this to
        // send the account id as distinct_id.
        var distinctId = overrideDistinctId ?? DistinctId();
        // With no account id and no device id there is nothing to attribute the event to, so it is
        // dropped rather than sent anonymously.
        if (string.IsNullOrEmpty(distinctId)) {
            return;
        }

        // Two names are derived from one input: "session_started" posts to PostHog as
        // "scry_session_started" and mirrors as "session_started"; "$identify" keeps its name for
        // both.
        var effectiveEventName = LogicalEventName(eventName);
        var postHogEventName = NormalizeEventName(eventName);
        var baseline = BaselineProperties();
        if (properties != null) {
            foreach (var kvp in properties) {
                // Caller properties overwrite baseline keys of the same name, e.g.
                // TrackAppLaunched re-sends auth_state and entitlement_state with the same values.
                baseline[kvp.Key] = kvp.Value;
            }
        }

        // When the key is a placeholder the PostHog POST is skipped, but mirroring below still
        // runs, so mirrored events reach the account endpoint even without an analytics key.
        if (!RuntimeConfig.IsPlaceholder(_config.PostHogApiKey)) {
            var payload = new Dictionary<string, object?> {
                ["api_key"] = _config.PostHogApiKey,
                ["event"] = postHogEventName,
                ["distinct_id"] = distinctId,
                ["properties"] = baseline,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            };

            // Fire-and-forget: the task is never awaited, so the order in which events arrive is
            // not guaranteed and Capture returns before the send.
            _ = Task.Run(async () => {
                try {
                    var json = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var response = await _httpClient.PostAsync(_captureEndpoint, content);
                    // The status is read and discarded; a non-success response is treated the same
                    // as success.
                    _ = response.StatusCode;
                } catch (Exception) {
                    // Best-effort by design: analytics must never disrupt the
                    // control path or surface an error to the user.
                }
            });
        }

        // The mirror set is matched on the logical name, so "scry_session_started" and
        // "session_started" both mirror; the baseline dictionary is shared with the PostHog
        // payload and is not modified after this point.
        QueueAppEvent(distinctId, effectiveEventName, baseline);
    }

    private Dictionary<string, object?> BaselineProperties() {
        var props = new Dictionary<string, object?> {
            ["app_slug"] = BravelyAccountObserver.AppSlug,
            // Short "app" key on every event, alongside app_slug/$os/$lib.
            ["app"] = "scry",
            ["platform"] = "windows-host",
            ["version"] = AppVersion.Current,
            ["app_version"] = AppVersion.Current,
            ["install_channel"] = "velopack",
            ["$os"] = "Windows",
            ["$os_version"] = Environment.OSVersion.VersionString,
            ["$app_version"] = AppVersion.Current,
            ["$lib"] = "scry-windows",
            ["$lib_version"] = AppVersion.Current,
            ["role"] = "host",
            ["auth_state"] = _activation.IsAuthenticated ? "signed_in" : "signed_out",
            ["entitlement_state"] = _activation.IsPro ? "pro" : "free",
        };

        // Whitespace-only account ids are treated as absent and the key is left out.
        if (!string.IsNullOrWhiteSpace(_activation.BravelyAccountId)) {
            props["bravely_account_id"] = _activation.BravelyAccountId;
        }

        var device = DeviceDistinctId;
        if (!string.IsNullOrWhiteSpace(device)) {
            props["install_id"] = device;
        }

        return props;
    }

    private void QueueAppEvent(string distinctId, string logicalEvent, Dictionary<string, object?> properties) {
        if (!MirroredEvents.Contains(logicalEvent)) {
            return;
        }

        var payload = JsonSerializer.Serialize(new {
            @event = logicalEvent,
            event_name = logicalEvent,
            distinct_id = distinctId,
            install_id = string.IsNullOrWhiteSpace(DeviceDistinctId) ? null : DeviceDistinctId,
            store_app_id = BravelyAccountObserver.AppSlug,
            platform = "windows-host",
            app_version = AppVersion.Current,
            app_build = AppVersion.Current,
            channel = "velopack",
            properties = properties,
            occurred_at = DateTime.UtcNow.ToString("O"),
        });

        // Uses its own HttpClient so a slow account endpoint cannot hold up capture requests, and
        // the reverse.
        _ = Task.Run(async () => {
            try {
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://identity.example/api/app-events");
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Slug", BravelyAccountObserver.AppSlug);
                request.Headers.TryAddWithoutValidation("X-Bravely-Platform", "windows-host");
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Version", AppVersion.Current);
                // With no bearer token the event is still posted, just without the Authorization
                // and session headers.
                if (!string.IsNullOrWhiteSpace(_activation.BearerToken)) {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _activation.BearerToken);
                    request.Headers.TryAddWithoutValidation("X-Bravely-App-Session", _activation.BearerToken);
                }

                using var response = await _eventsClient.SendAsync(request);
                _ = response.StatusCode;
            } catch (Exception) {
                // Best-effort mirroring only; direct PostHog capture remains intact.
            }
        });
    }

    /// <summary>
    /// An account id takes priority over the device id, so signed-in events are attributed to the
    /// account and signed-out events to "dev_"-prefixed install ids.
    /// </summary>
    private string DistinctId() {
        if (!string.IsNullOrWhiteSpace(_activation.BravelyAccountId)) {
            return _activation.BravelyAccountId;
        }

        var installId = DeviceIdForAnalytics;
        if (string.IsNullOrEmpty(installId)) {
            return "";
        }

        return installId.StartsWith("dev_", StringComparison.OrdinalIgnoreCase)
            ? installId
            : "dev_" + installId;
    }

    /// <summary>
    /// "$" names are PostHog's reserved events and must keep their exact name, so they are never
    /// prefixed.
    /// </summary>
    private static string NormalizeEventName(string eventName) {
        if (eventName.StartsWith("$", StringComparison.Ordinal)) {
            return eventName;
        }

        // Case-insensitive so "SCRY_x" is not prefixed again as "scry_SCRY_x".
        if (eventName.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase)) {
            return eventName;
        }

        return EventPrefix + eventName;
    }

    /// <summary>
    /// Strips any "scry_" prefix so a call site that passes the prefixed name
    /// normalizes to the raw form; all other names pass through.
    /// </summary>
    private static string LogicalEventName(string eventName) {
        // Mirrors the prefix check in NormalizeEventName: "Scry_auth_failed" gives "auth_failed",
        // so it matches the ordinal mirror set.
        if (eventName.StartsWith(EventPrefix, StringComparison.OrdinalIgnoreCase)) {
            return eventName[EventPrefix.Length..];
        }

        return eventName;
    }
}

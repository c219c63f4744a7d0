using Scry.Core.Analytics;
using ScryLinuxHost.Utilities;

namespace ScryLinuxHost.Services;

/// <summary>
/// Product analytics for the Linux programs, on top of <see cref="AnalyticsClient"/>. Events are
/// fire-and-forget; with the shipped placeholder key nothing leaves the machine, and the device's
/// opt-out is honoured.
/// </summary>
public sealed class AnalyticsService : IAnalyticsContext
{
    private readonly AnalyticsClient _client;
    private readonly HostDeviceService _device;

    /// <summary>Host-process constructor: the device identity is the host's.</summary>
    public AnalyticsService(RuntimeConfig config, HostDeviceService device)
    {
        _device = device;
        _client = new AnalyticsClient(
            new AnalyticsConfig(config.PostHogApiKey, config.PostHogHost, "scry", "linux", Constants.Version,
                "direct", "Linux", "scry-linux", AppEventsUrl: null),
            this, null!, new HttpClient { Timeout = TimeSpan.FromSeconds(10) });
    }

    /// <summary>The Bravely account the events are attributed to, once known.</summary>
    public string? AccountId { get; set; }

    /// <summary>Sends one event; null property values are dropped.</summary>
    public void Track(string eventName, IDictionary<string, object?>? properties = null)
    {
        var props = properties?.Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value!);
        _client.Capture(eventName, props);
    }

    string IAnalyticsContext.DeviceId => _device.DeviceId;
    bool IAnalyticsContext.IsRegistered => _device.IsRegistered;
    bool IAnalyticsContext.OptedOut => _device.AnalyticsOptOut;
    string IAnalyticsContext.BravelyAccountId => AccountId ?? string.Empty;
    string? IAnalyticsContext.AppSessionToken => null;
    bool IAnalyticsContext.IsPro => false;
    bool IAnalyticsContext.IsAuthenticated => AccountId is not null;
    string IAnalyticsContext.Role => "host";
}

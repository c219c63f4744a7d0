using System.Net.Http.Headers;
using System.Text.Json;
using Scry.Services;
using ScryLinuxHost.Utilities;

namespace ScryLinuxHost.Services;

/// <summary>What the main window shows about this machine as a host.</summary>
public sealed record HostStatusSnapshot(string Version, string? DeviceName, string DeviceId, string? OwnerBravelyAccountId,
    string? PairingCode, bool ClipboardSyncAvailable, string CaptureBackend, int? CaptureWidth, int? CaptureHeight, int? CaptureFps,
    string? ClientEmail);

/// <summary>A support session's code for the guest, and when it lapses (ms since the epoch).</summary>
public sealed record SupportSessionInfo(string SessionId, string JoinCode, double? ExpiresAt);

/// <summary>
/// The client's side of hosting: the status snapshot of this machine and the support sessions it offers. Capture and
/// input belong to the system host service: a support session here is the code at the relay, handed to the service to
/// host (its host seat), whose status tells when the guest comes and goes.
/// </summary>
public sealed class SessionSupervisor : IDisposable
{
    private readonly HostDeviceService _device;
    private readonly GuiSettingsStore _settings;
    private readonly CaptureReadinessProbe _readiness;
    private readonly string _relayBaseUrl;
    private readonly Func<Task<string?>> _token;
    private readonly HostControlClient _control;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private string? _supportSessionId;
    private bool _guestSeen;

    public SessionSupervisor(HostDeviceService device, GuiSettingsStore settings, CaptureReadinessProbe readiness,
        string relayBaseUrl, Func<Task<string?>> tokenProvider, HostControlClient control)
    {
        _device = device;
        _settings = settings;
        _readiness = readiness;
        _relayBaseUrl = relayBaseUrl.TrimEnd('/');
        _token = tokenProvider;
        _control = control;
        _control.StatusChanged += OnControlStatusChanged;
    }

    public event Action? SupportGuestConnected;
    public event Action? SupportSessionEnded;

    public bool DiagnosticsEnabled { get; private set; } = true;

    public HostStatusSnapshot BuildStatusSnapshot() => new(
        Constants.Version, _settings.DeviceName ?? _device.DeviceName, _device.DeviceId, _device.OwnerUid, _device.PairingCode,
        _readiness.Probe().ClipboardReady, _settings.CaptureBackend, null, null, null, null);

    public void SetDiagnosticsEnabled(bool enabled) => DiagnosticsEnabled = enabled;

    /// <summary>The microphone choice is applied by the host service (it restarts its own capture); nothing captures here.</summary>
    public void RestartAudioCapture() =>
        DiagnosticLogBuffer.Shared.Add("info", "audio", "Host microphone choice changed; the host service restarts its capture");

    /// <summary>Asks the relay for a support code and the host service to host it; throws InvalidOperationException with words for the user.</summary>
    public async Task<SupportSessionInfo> StartSupportSessionAsync()
    {
        var token = await _token().ConfigureAwait(false) ?? throw new InvalidOperationException("Sign in to start a session.");
        if (!_control.IsConnected)
            throw new InvalidOperationException("Scry's host service isn't running on this machine.");
        using var request = new HttpRequestMessage(HttpMethod.Post, _relayBaseUrl + "/v1/support-sessions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Couldn't start a session right now. Please try again.");
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var root = doc.RootElement;
        var info = new SupportSessionInfo(root.GetProperty("sessionId").GetString()!, root.GetProperty("code").GetString()!,
            root.TryGetProperty("expiresAt", out var exp) && exp.ValueKind == JsonValueKind.Number ? exp.GetDouble() : null);
        StopSupportSession();
        _guestSeen = false;
        _supportSessionId = info.SessionId;
        _control.StartSupportSession(info.SessionId, token);
        return info;
    }

    /// <summary>Ends the support session from this side (the guest is dropped).</summary>
    public void EndSupportSessionByHost() => StopSupportSession();

    /// <summary>Ends the support session: the service ends the session it hosts for it.</summary>
    public void StopSupportSession()
    {
        if (Interlocked.Exchange(ref _supportSessionId, null) is null) return;
        _control.EndSession();
        SupportSessionEnded?.Invoke();
    }

    private void OnControlStatusChanged()
    {
        if (_supportSessionId is not { } id) return;
        var guest = _control.IsConnected && _control.LatestStatus?.SessionKind == "support";
        if (guest && !_guestSeen)
        {
            _guestSeen = true;
            SupportGuestConnected?.Invoke();
        }
        // The guest left (or the service went away) while the session was still ours: it has ended.
        else if (!guest && _guestSeen && Interlocked.CompareExchange(ref _supportSessionId, null, id) == id)
            SupportSessionEnded?.Invoke();
    }

    public void Dispose()
    {
        _control.StatusChanged -= OnControlStatusChanged;
        _http.Dispose();
    }
}

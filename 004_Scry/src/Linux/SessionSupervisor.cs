using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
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
/// input belong to the system host service; a support session here is the code at the relay and the signaling seat
/// that tells when the guest comes and goes.
/// </summary>
public sealed class SessionSupervisor : IDisposable
{
    private readonly HostDeviceService _device;
    private readonly GuiSettingsStore _settings;
    private readonly CaptureReadinessProbe _readiness;
    private readonly string _relayBaseUrl;
    private readonly Func<Task<string?>> _token;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private CancellationTokenSource? _support;

    public SessionSupervisor(HostDeviceService device, GuiSettingsStore settings, CaptureReadinessProbe readiness,
        string relayBaseUrl, Func<Task<string?>> tokenProvider)
    {
        _device = device;
        _settings = settings;
        _readiness = readiness;
        _relayBaseUrl = relayBaseUrl.TrimEnd('/');
        _token = tokenProvider;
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

    /// <summary>Asks the relay for a support code and takes the host's signaling seat; throws InvalidOperationException with words for the user.</summary>
    public async Task<SupportSessionInfo> StartSupportSessionAsync()
    {
        var token = await _token().ConfigureAwait(false) ?? throw new InvalidOperationException("Sign in to start a session.");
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
        var cts = _support = new CancellationTokenSource();
        _ = WatchAsync(info, token, cts);
        return info;
    }

    /// <summary>Ends the support session from this side (the guest is dropped).</summary>
    public void EndSupportSessionByHost() => StopSupportSession();

    public void StopSupportSession()
    {
        var cts = Interlocked.Exchange(ref _support, null);
        if (cts is null) return;
        cts.Cancel();
        SupportSessionEnded?.Invoke();
    }

    private async Task WatchAsync(SupportSessionInfo info, string token, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        var ws = _relayBaseUrl.Replace("https://", "wss://").Replace("http://", "ws://");
        using var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri($"{ws}/v1/signal/{Uri.EscapeDataString(info.SessionId)}?token={Uri.EscapeDataString(token)}&role=host"), ct)
                .ConfigureAwait(false);
            var buffer = new byte[16 * 1024];
            while (!ct.IsCancellationRequested)
            {
                var read = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (read.MessageType == WebSocketMessageType.Close) break;
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, read.Count));
                var evt = doc.RootElement.TryGetProperty("event", out var e) ? e.GetString() : null;
                if (evt == "peer_joined") SupportGuestConnected?.Invoke();
                else if (evt is "peer_left" or "replaced") break;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "support", "Support session signaling ended", ex);
        }
        // The guest left (or the seat was lost) while the session was still ours: it has ended.
        if (!ct.IsCancellationRequested && Interlocked.CompareExchange(ref _support, null, cts) == cts)
            SupportSessionEnded?.Invoke();
    }

    public void Dispose()
    {
        _support?.Cancel();
        _http.Dispose();
    }
}

using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using Scry.Core.Protocol;

namespace Scry.Core.Relay;

/// <summary>
/// Client-side half of the relay contract: device registration and device-code login, ICE server
/// fetches, the device presence socket, and signaling URL builds.
/// <para>
/// Responsibilities:
///   - device persistence through <see cref="IRelayDeviceCache"/>,
///   - the heal loops: cache miss → register, presence 403 → re-register fresh + reconnect,
///   - signaling URL builds: <see cref="RelayCredential"/> → relay query parameters,
///   - device presence: open/close the socket the relay broker expects, drain
///     <c>invite</c> → <see cref="InviteReceived"/>.
/// </para>
/// </summary>
public sealed class RelayClient
{
    /// <summary>Upper bound on the presence socket handshake, so connect() can't look permanently
    /// wedged on bad networks.</summary>
    private static readonly TimeSpan DefaultPresenceConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How often the presence socket sends its own small JSON heartbeat.</summary>
    private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A single shared HttpClient serves every instance and request.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = ScryProtocolJson.Options;

    private readonly string _relayBaseUrl;
    private readonly string _platform;
    private readonly Func<string>? _tokenProvider;
    private readonly IRelayDeviceCache _cache;
    private readonly Action<string>? _log;
    private readonly TimeSpan _presenceConnectTimeout;
    private readonly TimeSpan _heartbeatInterval;

    private string? _deviceId;

    // Presence-socket state.
    private ClientWebSocket? _presenceWs;
    private CancellationTokenSource? _presenceCts;
    private int _reconnectAttempt;
    private PresenceState _state;
    private string? _stateMessage;

    /// <summary>
    /// Raised when the relay broker delivers an <c>invite</c> for this device — a host connecting
    /// to us. Payload is the <c>sessionId</c> the relay issued for the pair.
    /// </summary>
    public event Action<string>? InviteReceived;

    /// <summary>Raised when the presence socket's state or its status message changes.</summary>
    public event Action<PresenceState, string?>? PresenceStateChanged;

    /// <summary>
    /// Raised when the relay refuses the presence handshake with 401/403 (and no heal took over):
    /// device id, HTTP status, and the refused token.
    /// </summary>
    public event Action<string, int, string>? PresenceRegistrationRejected;

    /// <summary>
    /// <paramref name="tokenProvider"/> supplies the bearer token used to re-register a device when
    /// the presence socket is refused. <paramref name="platform"/> defaults to <c>linux</c>.
    /// <paramref name="log"/> is an optional trace hook; null = silent.
    /// </summary>
    public RelayClient(
        string relayBaseUrl,
        Func<string>? tokenProvider = null,
        string? platform = null,
        IRelayDeviceCache? cache = null,
        Action<string>? log = null,
        TimeSpan? presenceConnectTimeout = null,
        TimeSpan? heartbeatInterval = null)
    {
        if (string.IsNullOrWhiteSpace(relayBaseUrl))
        {
            throw new ArgumentException("relay base URL is required", nameof(relayBaseUrl));
        }
        // Trailing slashes are trimmed so the appended paths never produce a double slash.
        _relayBaseUrl = relayBaseUrl.TrimEnd('/');
        _tokenProvider = tokenProvider;
        // A null or blank platform falls back to linux.
        _platform = string.IsNullOrWhiteSpace(platform) ? "linux" : platform;
        _cache = cache ?? NullRelayDeviceCache.Instance;
        _log = log;
        _presenceConnectTimeout = presenceConnectTimeout ?? DefaultPresenceConnectTimeout;
        _heartbeatInterval = heartbeatInterval ?? DefaultHeartbeatInterval;
    }

    // ── device CRUD ─────────────────────────────────────────────────────────

    /// <summary>
    /// Return the cached device when it is usable; otherwise register with the relay
    /// (<c>POST /v1/devices</c>) and persist the issued identity.
    /// </summary>
    public async Task<CachedDevice> RegisterDeviceIfNeededAsync(string localDeviceId, string name, string authToken, CancellationToken cancellationToken = default)
    {
        var cached = _cache.TryLoad();
        // A cached device that exists but is not usable is re-registered, and the new registration
        // overwrites it in the cache.
        if (cached is not null && cached.IsUsable)
        {
            _log?.Invoke("relay: using cached deviceId " + cached.DeviceId);
            return cached;
        }
        return await RegisterAsync(localDeviceId, name, authToken, cancellationToken);
    }

    /// <summary>Register a brand-new device, letting the relay issue its ID.</summary>
    public Task<CachedDevice> RegisterDeviceFreshAsync(string name, string authToken, CancellationToken cancellationToken = default) =>
        RegisterAsync(string.Empty, name, authToken, cancellationToken);

    private async Task<CachedDevice> RegisterAsync(string localDeviceId, string name, string authToken, CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _relayBaseUrl + "/v1/devices");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        req.Content = JsonContent(new DeviceRegisterRequest(localDeviceId, _platform, name));
        using var resp = await Http.SendAsync(req, cancellationToken);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken);
        if (!resp.IsSuccessStatusCode)
        {
            _log?.Invoke($"relay: device registration rejected {(int)resp.StatusCode}");
            // The raw response body is kept in the exception so callers can inspect what the relay
            // refused.
            throw new RelayError((int)resp.StatusCode, body);
        }
        var reg = JsonSerializer.Deserialize<DeviceRegisterResponse>(body, JsonOptions)
            ?? throw new RelayError((int)resp.StatusCode, "relay returned empty device registration payload");
        var dev = new CachedDevice { DeviceId = reg.DeviceId, RegistrationToken = reg.RegistrationToken };
        // Saved before returning so later runs reuse this identity rather than registering again.
        _cache.Save(dev);
        _log?.Invoke("relay: device registered (" + reg.DeviceId + ")");
        return dev;
    }

    /// <summary>Start a device-code login: <c>POST /v1/device-login/start</c> (unauthenticated).</summary>
    public async Task<DeviceLoginStartResponse> StartDeviceLoginAsync(string localDeviceId, string name, CancellationToken cancellationToken = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _relayBaseUrl + "/v1/device-login/start");
        req.Content = JsonContent(new DeviceLoginStartRequest(_platform, name, localDeviceId));
        using var resp = await Http.SendAsync(req, cancellationToken);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken);
        if (!resp.IsSuccessStatusCode)
        {
            throw new RelayError((int)resp.StatusCode, body);
        }
        return JsonSerializer.Deserialize<DeviceLoginStartResponse>(body, JsonOptions)
            ?? throw new RelayError((int)resp.StatusCode, "relay returned empty device-login start payload");
    }

    /// <summary>Poll a device-code login: <c>POST /v1/device-login/poll</c>.</summary>
    public async Task<DeviceLoginStatusResponse> PollDeviceLoginAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _relayBaseUrl + "/v1/device-login/poll");
        req.Content = JsonContent(new DeviceLoginPollRequest(deviceCode));
        using var resp = await Http.SendAsync(req, cancellationToken);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken);
        if (!resp.IsSuccessStatusCode)
        {
            throw new RelayError((int)resp.StatusCode, body);
        }
        return JsonSerializer.Deserialize<DeviceLoginStatusResponse>(body, JsonOptions)
            ?? throw new RelayError((int)resp.StatusCode, "relay returned empty device-login status payload");
    }

    /// <summary>
    /// <c>GET /v1/ice[?stealth=true]</c>. Access tokens ride in <c>Authorization: Bearer</c>;
    /// registration tokens travel as query parameters together with their device ID.
    /// </summary>
    public async Task<IReadOnlyList<IceServer>> FetchIceServersAsync(RelayCredential credential, bool stealth = false, CancellationToken cancellationToken = default)
    {
        // A registration token is only valid together with the device ID it was issued for.
        if (credential.IsRegistrationToken && string.IsNullOrWhiteSpace(credential.DeviceId))
        {
            throw new ArgumentException(
                "deviceId is required for a registration-token ICE fetch",
                nameof(credential));
        }
        using var req = new HttpRequestMessage(HttpMethod.Get,
            BuildIceUrl(_relayBaseUrl, credential, stealth));
        // Registration tokens travel only in the query, so no Authorization header is added for
        // them.
        if (!credential.IsRegistrationToken)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Token);
        }

        using var resp = await Http.SendAsync(req, cancellationToken);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken);
        if (!resp.IsSuccessStatusCode)
        {
            throw new RelayError((int)resp.StatusCode, body);
        }

        var parsed = JsonSerializer.Deserialize<IceResponse>(body, JsonOptions)
            ?? throw new RelayError((int)resp.StatusCode, "relay returned empty ICE payload");
        return IceServerMapper.Expand(parsed).ToList();
    }

    /// <summary>Build the <c>/v1/ice</c> URL for a credential. Access-token credentials send no
    /// credential query parameters — the token rides in <c>Authorization: Bearer</c>.
    /// Registration tokens are sent as query parameters. Pure and static so the querystring
    /// encodings are unit-testable in isolation.</summary>
    public static string BuildIceUrl(string relayBaseUrl, RelayCredential credential, bool stealth)
    {
        var query = new List<string>();
        if (stealth)
        {
            query.Add("stealth=true");
        }

        if (credential.IsRegistrationToken)
        {
            // The null fallback keeps this static builder usable directly; FetchIceServersAsync
            // already rejects a blank device ID.
            query.Add("deviceId=" + Uri.EscapeDataString(credential.DeviceId ?? string.Empty));
            query.Add("registrationToken=" + Uri.EscapeDataString(credential.Token));
        }

        var path = relayBaseUrl.TrimEnd('/') + "/v1/ice";
        // For example, stealth with a registration token gives
        // base/v1/ice?stealth=true&deviceId=...&registrationToken=...; an access token without
        // stealth gives plain base/v1/ice.
        return query.Count > 0 ? path + "?" + string.Join("&", query) : path;
    }

    // ── device presence ─────────────────────────────────────────────────────

    /// <summary>
    /// Open the device's presence socket so the relay broker can route an invite automatically.
    /// Each (re)connect attempt asks <paramref name="credentialProvider"/> again, so a reconnect
    /// always presents the freshest credential.
    /// <paramref name="autoHeal403"/>=true enables the 403 repair path (cached device owned
    /// by another account; wipe, re-register fresh, resume).
    /// </summary>
    public void OpenPresence(
        string deviceId,
        string? deviceName,
        Func<Task<RelayCredential?>> credentialProvider,
        bool autoHeal403 = false)
    {
        // Tearing down first cancels any running listener and heartbeat; the fields set next
        // belong only to the new session.
        ClosePresence();
        _deviceId = deviceId;
        _autoHeal403 = autoHeal403;
        _presenceCredentialProvider = credentialProvider;
        _presenceDeviceName = deviceName;
        // Each OpenPresence call gets one fresh heal attempt and starts backoff from zero.
        _didReauthHeal = false;
        _reconnectAttempt = 0;
        _ = ConnectPresenceAsync();
    }

    // Auto-heal 403 state:
    private bool _autoHeal403;
    private bool _didReauthHeal;
    private Func<Task<RelayCredential?>>? _presenceCredentialProvider;
    private string? _presenceDeviceName;

    /// <summary>Tear the presence socket down. Idempotent. The state change is synchronous.</summary>
    public void ClosePresence()
    {
        try { _presenceCts?.Cancel(); } catch { }
        try { _presenceWs?.Abort(); } catch { }
        _presenceCts = null;
        _presenceWs = null;
        _presenceCredentialProvider = null;
        _deviceId = null;
        _presenceDeviceName = null;
        SetState(PresenceState.Disconnected);
    }

    private async Task ConnectPresenceAsync()
    {
        // ClosePresence nulls these fields, so a pending connect or reconnect started before a
        // close stops here.
        if (_deviceId is null || _presenceCredentialProvider is null) return;
        SetState(PresenceState.Connecting);
        var cts = new CancellationTokenSource();
        _presenceCts = cts;

        // Asked on every attempt, so a reconnect uses the latest credential; a null or blank token,
        // or a provider that throws, counts as a failed attempt and backs off.
        RelayCredential? credential;
        try { credential = await _presenceCredentialProvider(); }
        catch (Exception e)
        {
            _log?.Invoke("relay: presence credential provider threw: " + e.Message);
            credential = null;
        }
        if (cts.IsCancellationRequested || _deviceId is null) return;
        if (credential is null || string.IsNullOrWhiteSpace(credential.Token))
        {
            SetState(PresenceState.Error, "relay credential unavailable");
            ScheduleReconnect();
            return;
        }

        var url = BuildPresenceUrl(_relayBaseUrl, _deviceId, credential);
        var ws = new ClientWebSocket();
        // Without this, a 403 upgrade can't be told apart from a dropped connection — the heal
        // branch below needs the HTTP status of the failed handshake.
        ws.Options.CollectHttpResponseDetails = true;
        try
        {
            // Bound the entire connect (TCP + TLS + HTTP Upgrade) so an unresponsive relay can't
            // hang it forever.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            connectCts.CancelAfter(_presenceConnectTimeout);
            await ws.ConnectAsync(new Uri(url), connectCts.Token);
        }
        catch (OperationCanceledException) when (!cts.IsCancellationRequested)
        {
            try { cts.Cancel(); } catch { }
            ws.Dispose();
            SetState(PresenceState.Error, "presence connect timed out");
            ScheduleReconnect();
            return;
        }
        catch (Exception) when (cts.IsCancellationRequested)
        {
            ws.Dispose();
            return;
        }
        catch (Exception ex)
        {
            try { cts.Cancel(); } catch { }
            // A 403 is healed at most once per OpenPresence; on success the heal has already
            // started its own reconnect, so no backoff reconnect is scheduled here as well.
            if (await TryHealPresence403Async(ws))
            {
                ws.Dispose();
                return;
            }
            if (ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden && _deviceId is { } refusedDevice)
                PresenceRegistrationRejected?.Invoke(refusedDevice, (int)ws.HttpStatusCode, credential.Token);
            ws.Dispose();
            SetState(PresenceState.Error, "presence connect failed: " + ex.Message);
            ScheduleReconnect();
            return;
        }

        if (cts.IsCancellationRequested)
        {
            ws.Dispose();
            return;
        }

        // The socket is published only after a successful handshake, so the
        // ReferenceEquals checks never match a socket that failed to connect.
        _presenceWs = ws;
        _presenceCts = cts;
        _ = Task.Run(() => ListenPresenceAsync(ws, cts.Token));
    }

    /// <summary>
    /// Decide whether a failed presence handshake is the specific 403 we can self-heal with a fresh
    /// device, and if so do it once. Each <see cref="ClientWebSocket"/> is single-shot
    /// (ConnectAsync can run once per instance), so the retry needs a fresh socket.
    /// </summary>
    private async Task<bool> TryHealPresence403Async(ClientWebSocket failedWs)
    {
        if (!ShouldHealPresence403(failedWs.HttpStatusCode, _didReauthHeal,
                _presenceDeviceName is not null, _tokenProvider is not null, _autoHeal403)) return false;
        // Set before any await so a second 403 during the heal can't start another fresh
        // registration.
        _didReauthHeal = true;
        _log?.Invoke("relay: presence 403 — cached device owned by another account; clearing + re-registering");
        // The cache is wiped first so RegisterDeviceIfNeededAsync cannot hand the refused device
        // back later, even if re-registration below fails.
        try { _cache.Clear(); } catch { }

        string? bearerToken;
        try { bearerToken = _tokenProvider!(); }
        catch (Exception e)
        {
            _log?.Invoke("relay: 403 heal token provider threw: " + e.Message);
            return false;
        }
        if (string.IsNullOrEmpty(bearerToken))
        {
            _log?.Invoke("relay: 403 heal aborted — no bearer token available to re-register");
            return false;
        }

        try
        {
            var fresh = await RegisterDeviceFreshAsync(_presenceDeviceName!, bearerToken);
            // Replacing _deviceId makes the reconnect below, and every later backoff reconnect,
            // target the newly issued device.
            _deviceId = fresh.DeviceId;
        }
        catch (Exception regEx)
        {
            _log?.Invoke("relay: 403 heal fresh registration failed: " + regEx.Message);
            return false;
        }
        _log?.Invoke("relay: 403 heal re-registered as " + _deviceId + " — reconnecting presence");
        // Fire-and-forget: the caller is still inside the failed connect's catch, and the new
        // attempt runs on a fresh socket.
        _ = ConnectPresenceAsync();
        return true;
    }

    /// <summary>
    /// Should a failed presence open be treated as an invalidated-registration 403 and self-healed
    /// with a fresh device? <paramref name="failedStatus"/> is null when no response status was
    /// available. Pure and static so it is unit-testable.
    /// </summary>
    public static bool ShouldHealPresence403(
        HttpStatusCode? failedStatus,
        bool alreadyHealed,
        bool hasDeviceName,
        bool hasTokenProvider,
        bool autoHeal403) =>
        autoHeal403 && !alreadyHealed && failedStatus == HttpStatusCode.Forbidden &&
        hasDeviceName && hasTokenProvider;

    private async Task ListenPresenceAsync(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // Cleared per message so fragments of one message never mix with the previous
                // message.
                ms.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        ClearCurrentPresence(ws);
                        SetState(PresenceState.Error, "presence closed");
                        ScheduleReconnect();
                        return;
                    }
                    // Messages larger than the 8 KB buffer arrive in several frames and are
                    // concatenated until EndOfMessage.
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                HandlePresenceMessage(ws, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ClearCurrentPresence(ws);
            SetState(PresenceState.Error, "presence closed: " + ex.Message);
            ScheduleReconnect();
        }
    }

    private void HandlePresenceMessage(ClientWebSocket ws, string text)
    {
        var presenceMessage = ParsePresenceMessage(text);
        switch (presenceMessage.Kind)
        {
            case PresenceMessageKind.SystemReady:
                // A ready message means the relay accepted the device, so the backoff starts over
                // from 2 seconds after the next failure.
                _reconnectAttempt = 0;
                SetState(PresenceState.Connected);
                // The heartbeat uses the token of the current presence CTS, so
                // ClearCurrentPresence or ClosePresence stops it.
                _ = Task.Run(() => HeartbeatAsync(ws, _presenceCts?.Token ?? CancellationToken.None));
                break;
            case PresenceMessageKind.SystemReplaced:
                // Only the socket that is still current reacts; a replaced notice arriving on a
                // stale socket must not tear down its successor.
                if (ReferenceEquals(_presenceWs, ws))
                {
                    ClearCurrentPresence(ws);
                    // Disconnected with no ScheduleReconnect: another connection for this device
                    // has taken over, and reconnecting would just replace it in turn.
                    SetState(PresenceState.Disconnected, "presence replaced");
                }
                break;
            case PresenceMessageKind.Invite:
                if (!string.IsNullOrWhiteSpace(presenceMessage.SessionId))
                {
                    InviteReceived?.Invoke(presenceMessage.SessionId!);
                }
                break;
        }
    }

    /// <summary>
    /// Pure parser for the JSON presence broker messages. Public + static so it is unit-testable.
    /// </summary>
    public static PresenceMessage ParsePresenceMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var type))
            {
                return PresenceMessage.UnknownMessage;
            }

            switch (type.GetString())
            {
                case "system":
                    if (!root.TryGetProperty("event", out var evt)) return PresenceMessage.UnknownMessage;
                    return evt.GetString() switch
                    {
                        "ready" => new PresenceMessage(PresenceMessageKind.SystemReady, null),
                        "replaced" => new PresenceMessage(PresenceMessageKind.SystemReplaced, null),
                        _ => PresenceMessage.UnknownMessage,
                    };
                case "invite":
                    // An invite without a sessionId parses with a null id; HandlePresenceMessage
                    // then drops it without raising InviteReceived.
                    string? sessionId = root.TryGetProperty("sessionId", out var sid) ? sid.GetString() : null;
                    return new PresenceMessage(PresenceMessageKind.Invite, sessionId);
                default:
                    return PresenceMessage.UnknownMessage;
            }
        }
        catch (JsonException)
        {
            return PresenceMessage.UnknownMessage;
        }
        catch (InvalidOperationException)
        {
            return PresenceMessage.UnknownMessage;
        }
    }

    private async Task HeartbeatAsync(ClientWebSocket ws, CancellationToken token)
    {
        // Encoded once and reused for every send.
        var payload = Encoding.UTF8.GetBytes("{\"type\":\"heartbeat\"}");
        while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            try
            {
                // Waits first, so the first heartbeat goes out one interval after ready, not
                // immediately.
                await Task.Delay(_heartbeatInterval, token);
                if (token.IsCancellationRequested || ws.State != WebSocketState.Open) break;
                await ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, endOfMessage: true, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Failures on a stale socket are dropped; only the current socket's heartbeat may
                // trigger error state and a reconnect.
                if (!ReferenceEquals(_presenceWs, ws)) break;
                ClearCurrentPresence(ws);
                SetState(PresenceState.Error, "presence heartbeat failed: " + ex.Message);
                ScheduleReconnect();
                break;
            }
        }
    }

    private void ClearCurrentPresence(ClientWebSocket ws)
    {
        // A socket that is no longer current must not cancel or null out the fields now owned by
        // its replacement.
        if (!ReferenceEquals(_presenceWs, ws)) return;
        try { _presenceCts?.Cancel(); } catch { }
        try { ws.Abort(); } catch { }
        _presenceCts = null;
        _presenceWs = null;
    }

    private void ScheduleReconnect()
    {
        if (_deviceId is null || _presenceCredentialProvider is null) return;
        // Attempts count 1 through 6, so delays run about 2, 4, 8, 16, 32, 64 seconds (plus
        // jitter) and then stay near 64–65 seconds.
        _reconnectAttempt = NextReconnectAttempt(_reconnectAttempt);
        var delay = ComputeReconnectDelay(_reconnectAttempt);
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay); } catch { }
            // Re-checked after the delay because ClosePresence may have run while waiting; without
            // this a closed client would reconnect.
            if (_deviceId is null || _presenceCredentialProvider is null) return;
            await ConnectPresenceAsync();
        });
    }

    // ── reconnect backoff ───────────────────────────────────────────────────

    /// <summary>
    /// Bump the consecutive-failure counter, saturating at 6 so the backoff exponent stays
    /// bounded however long the reconnect loop runs.
    /// </summary>
    public static int NextReconnectAttempt(int current) =>
        Math.Min(current + 1, 6);

    /// <summary>
    /// Backoff before the next reconnect attempt: 2^attempt seconds plus up to one second of
    /// random jitter, which de-correlates simultaneous reconnects.
    /// </summary>
    public static TimeSpan ComputeReconnectDelay(int attempt) =>
        ComputeReconnectDelay(attempt, Random.Shared.NextDouble());

    /// <summary>
    /// For example, attempt 3 with jitter 0.4 gives 8.4 seconds.
    /// </summary>
    public static TimeSpan ComputeReconnectDelay(int attempt, double jitterSeconds) =>
        TimeSpan.FromSeconds(Math.Pow(2, attempt) + jitterSeconds);

    // ── signaling URL builds ────────────────────────────────────────────────

    /// <summary>
    /// Build the signaling WebSocket URL for a pairing session.
    /// <paramref name="code"/> is an optional one-time pairing code for the relay to enforce.
    /// </summary>
    public static string BuildSignalingUrl(string relayBaseUrl, string sessionId, string role, RelayCredential credential, string? code = null)
    {
        var extra = new List<string> { "role=" + Uri.EscapeDataString(role) };
        if (!string.IsNullOrEmpty(code))
        {
            extra.Add("code=" + Uri.EscapeDataString(code));
        }
        return BuildWsUrl(relayBaseUrl, "/v1/signal/" + sessionId, credential, extra);
    }

    /// <summary>
    /// Build the device presence-socket URL. Public + static so the query encodings are
    /// unit-testable in isolation.
    /// </summary>
    public static string BuildPresenceUrl(string relayBaseUrl, string deviceId, RelayCredential credential) =>
        BuildWsUrl(relayBaseUrl, "/v1/presence/" + deviceId, credential, null);

    private static string BuildWsUrl(string relayBaseUrl, string path, RelayCredential credential, IReadOnlyList<string>? extraQuery)
    {
        var normalized = relayBaseUrl.TrimEnd('/');
        var wsScheme = normalized.StartsWith("https", StringComparison.OrdinalIgnoreCase)
            ? "wss" + normalized["https".Length..]
            : "ws" + normalized["http".Length..];

        // Credential query parts come first and extras such as role and code after them.
        var query = new List<string>(credential.ToWebSocketQueryParts());
        if (extraQuery is not null && extraQuery.Count > 0)
        {
            query.AddRange(extraQuery);
        }

        return wsScheme + path + "?" + string.Join("&", query);
    }

    private void SetState(PresenceState next, string? message = null)
    {
        // Repeated identical state and message pairs raise no event; a new message with the same
        // state still does.
        if (_state == next && string.Equals(_stateMessage, message, StringComparison.Ordinal)) return;
        _state = next;
        _stateMessage = message;
        PresenceStateChanged?.Invoke(next, message);
    }

    private static StringContent JsonContent<T>(T value) =>
        new(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>Presence socket state.</summary>
    public enum PresenceState
    {
        Disconnected,
        Connecting,
        Connected,
        Error
    }

    /// <summary>A 4xx/5xx from the relay with its raw body.</summary>
    public sealed class RelayError : Exception
    {
        public int Status { get; }
        public string Body { get; }
        public RelayError(int status, string body) : base($"relay {status}: {body}")
        {
            Status = status;
            Body = body;
        }
    }
}

/// <summary>A parsed presence-socket message. One record per text frame, with value equality.</summary>
public sealed record PresenceMessage(PresenceMessageKind Kind, string? SessionId)
{
    /// <summary>
    /// A shared instance for every unrecognized, malformed or untyped message; value equality makes
    /// comparing against it reliable.
    /// </summary>
    public static readonly PresenceMessage UnknownMessage = new(PresenceMessageKind.Unknown, null);
}

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Scry.Core.Protocol;
using Scry.Core.Relay;
using ScryLinuxHost.Services;
using SIPSorcery.Net;

namespace Scry.Client;

/// <summary>
/// The viewer's half of the relay contract, called with the signed-in account's bearer: the
/// account's device list and its saved order, rename and remove, unattended session creation (the
/// relay invites the host over its presence socket), support-code resolution, ICE server fetches
/// and signaling URL builds. Device registration and presence stay with <see cref="RelayClient"/>.
/// </summary>
public sealed class ClientRelayClient
{
    /// <summary>A single shared HttpClient serves every instance and request.</summary>
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = ScryProtocolJson.Options;

    private readonly string _relayBaseUrl;

    /// <summary>
    /// <paramref name="relayBaseUrl"/> null or blank reads the configured relay
    /// (<see cref="ConfigLoader"/>: config file, then <c>SCRY_RELAY_URL</c>).
    /// </summary>
    public ClientRelayClient(string? relayBaseUrl = null)
    {
        var url = string.IsNullOrWhiteSpace(relayBaseUrl) ? ConfigLoader.Load().RelayBaseUrl : relayBaseUrl;
        // Trailing slashes are trimmed so the appended paths never produce a double slash.
        _relayBaseUrl = url.TrimEnd('/');
    }

    // ── codes and URLs ─────────────────────────────────────────────────────

    /// <summary>A typed support code in the relay's shape: ASCII letters and digits, upper-cased.</summary>
    public static string NormalizeSupportCode(string? rawCode) => JoinInputParser.Norm(rawCode);

    /// <summary>The same normalisation under the name the join sheet uses.</summary>
    public static string NormalizeJoinCode(string? rawCode) => NormalizeSupportCode(rawCode);

    /// <summary>A code as it is shown to people, e.g. <c>AB3F-9K2Q</c>.</summary>
    public static string FormatJoinCode(string? code) => JoinInputParser.FormatForField(code);

    /// <summary>The signaling WebSocket URL for a session, authenticated with the account token.</summary>
    public static string BuildSignalingUrl(string relayBaseUrl, string sessionId, string role, string token, string? code = null) =>
        RelayClient.BuildSignalingUrl(relayBaseUrl, sessionId, role, RelayCredential.ForAccount(token), code);

    // ── devices ────────────────────────────────────────────────────────────

    /// <summary><c>GET /v1/devices</c>: the account's devices and its saved order.</summary>
    public async Task<DeviceListResult> ListDevicesWithOrderAsync(string token, CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Get, "/v1/devices", token, null, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<DeviceListResult>(body, JsonOptions)
            ?? throw new RelayRequestException(200, "relay returned empty device list payload");
    }

    /// <summary><c>DELETE /v1/devices/{id}</c> (owner only).</summary>
    public Task DeleteDeviceAsync(string deviceId, string token, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, "/v1/devices/" + Uri.EscapeDataString(deviceId), token, null, cancellationToken);

    /// <summary><c>PATCH /v1/devices/{id}</c>: set the personal label; null or blank clears it.</summary>
    public Task RenameDeviceAsync(string deviceId, string? label, string token, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, "/v1/devices/" + Uri.EscapeDataString(deviceId), token, new { label }, cancellationToken);

    /// <summary><c>PUT /v1/account/order</c>: returns the order the relay now holds, or null when it sent none.</summary>
    public async Task<IReadOnlyList<string>?> SaveDeviceOrderAsync(IReadOnlyList<string> order, string token, CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Put, "/v1/account/order", token, new { order }, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<OrderBody>(body, JsonOptions)?.Order;
    }

    // ── sessions ───────────────────────────────────────────────────────────

    /// <summary>
    /// <c>POST /v1/sessions</c>: create an unattended session with an account device; the relay
    /// invites the host. A refusal throws <see cref="RelayStatusException"/> with its status.
    /// </summary>
    public async Task<CreateSessionResponse> CreateUnattendedSessionAsync(string hostDeviceId, string token, CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Post, "/v1/sessions", token, new { hostDeviceId }, cancellationToken,
            (status, text) => new RelayStatusException(status, text)).ConfigureAwait(false);
        var created = JsonSerializer.Deserialize<CreateSessionResponse>(body, JsonOptions);
        return string.IsNullOrEmpty(created?.SessionId)
            ? throw new RelayStatusException(200, "relay returned no session id")
            : created;
    }

    /// <summary>
    /// <c>GET /v1/support-sessions/{code}</c>: the session a support code names. Relay refusals come
    /// back as a status, not an exception; a network failure throws.
    /// </summary>
    public async Task<ResolveSupportResult> ResolveSupportSessionAsync(string code, string token, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeSupportCode(code);
        var (status, body) = await SendRawAsync(HttpMethod.Get, "/v1/support-sessions/" + Uri.EscapeDataString(normalized), token, null, cancellationToken).ConfigureAwait(false);
        switch (status)
        {
            case 401: return new(ResolveSupportStatus.AuthRequired, HttpStatus: status);
            case 402: return new(ResolveSupportStatus.ProRequired, HttpStatus: status);
            case 404: return new(ResolveSupportStatus.NotFound, HttpStatus: status);
            case < 200 or >= 300: return new(ResolveSupportStatus.Error, HttpStatus: status);
        }
        SupportSessionBody? resolved = null;
        try { resolved = JsonSerializer.Deserialize<SupportSessionBody>(body, JsonOptions); }
        catch (JsonException) { }
        if (string.IsNullOrEmpty(resolved?.SessionId)) return new(ResolveSupportStatus.Error, HttpStatus: status);
        return new(resolved.Kind == "host" ? ResolveSupportStatus.HostCode : ResolveSupportStatus.Resolved,
            resolved.SessionId, string.IsNullOrEmpty(resolved.Code) ? normalized : NormalizeSupportCode(resolved.Code), status);
    }

    // ── ICE ────────────────────────────────────────────────────────────────

    /// <summary>
    /// <c>GET /v1/ice</c> with the account token; <paramref name="planeModeList"/> asks for the
    /// Plane Mode (<c>stealth</c>) list. A refusal throws <see cref="RelayStatusException"/>.
    /// </summary>
    public async Task<List<RTCIceServer>> FetchIceServersAsync(string token, bool planeModeList, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<IceServer> servers;
        try
        {
            servers = await new RelayClient(_relayBaseUrl)
                .FetchIceServersAsync(RelayCredential.ForAccount(token), planeModeList, cancellationToken).ConfigureAwait(false);
        }
        catch (RelayClient.RelayError ex)
        {
            throw new RelayStatusException(ex.Status, ex.Body);
        }
        return servers.Select(s => new RTCIceServer { urls = s.Url, username = s.Username, credential = s.Credential }).ToList();
    }

    /// <summary>The fetch that never substitutes a fallback list: any failure throws to the caller.</summary>
    public Task<List<RTCIceServer>> FetchIceServersStrictAsync(string token, bool planeModeList, CancellationToken cancellationToken = default) =>
        FetchIceServersAsync(token, planeModeList, cancellationToken);

    // ── transport ──────────────────────────────────────────────────────────

    private async Task<string> SendAsync(HttpMethod method, string path, string token, object? payload,
        CancellationToken cancellationToken, Func<int, string, Exception>? refusal = null)
    {
        var (status, body) = await SendRawAsync(method, path, token, payload, cancellationToken).ConfigureAwait(false);
        if (status is < 200 or >= 300)
        {
            // The raw response body is kept in the exception so callers can inspect what the relay
            // refused.
            throw refusal?.Invoke(status, body) ?? new RelayRequestException(status, body);
        }
        return body;
    }

    private async Task<(int Status, string Body)> SendRawAsync(HttpMethod method, string path, string token, object? payload, CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(method, _relayBaseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload is not null)
        {
            req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
        }
        using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    // ── wire types ─────────────────────────────────────────────────────────

    /// <summary>One device of the account as the relay lists it. <see cref="LastSeenAt"/> is Unix milliseconds.</summary>
    public sealed record HostDeviceDto(string DeviceId, string Name, string? Label, string Platform, string Status, long? LastSeenAt);

    /// <summary>The device list and the account's saved order (null when it never saved one).</summary>
    public sealed class DeviceListResult
    {
        public List<HostDeviceDto> Devices { get; set; } = new();
        public List<string>? Order { get; set; }
    }

    /// <summary>The session the relay created.</summary>
    public sealed record CreateSessionResponse(string SessionId);

    private sealed record OrderBody(List<string>? Order);

    private sealed record SupportSessionBody(string? SessionId, string? Code, string? Kind);

    /// <summary>What a support-code lookup came to.</summary>
    public enum ResolveSupportStatus
    {
        Resolved,
        /// <summary>The code named a host rather than a live support session; the relay still gave a session.</summary>
        HostCode,
        AuthRequired,
        ProRequired,
        NotFound,
        Error,
    }

    /// <summary>The same answer as the older join sheet reads it.</summary>
    public enum RelayCallOutcome
    {
        Ok,
        NotFound,
        AuthRequired,
        ProRequired,
        PlanUnreadable,
        ClientError,
        RelayError,
        Malformed,
    }

    /// <summary>A support-code lookup: the session and normalised code on success, the HTTP status always.</summary>
    public sealed record ResolveSupportResult(
        ResolveSupportStatus Status,
        string? SessionId = null,
        string? NormalizedCode = null,
        int? HttpStatus = null)
    {
        public RelayCallOutcome Outcome => Status switch
        {
            ResolveSupportStatus.Resolved or ResolveSupportStatus.HostCode => RelayCallOutcome.Ok,
            ResolveSupportStatus.AuthRequired => RelayCallOutcome.AuthRequired,
            ResolveSupportStatus.ProRequired => RelayCallOutcome.ProRequired,
            ResolveSupportStatus.NotFound => RelayCallOutcome.NotFound,
            _ => HttpStatus switch
            {
                503 => RelayCallOutcome.PlanUnreadable,
                >= 400 and < 500 => RelayCallOutcome.ClientError,
                >= 500 => RelayCallOutcome.RelayError,
                _ => RelayCallOutcome.Malformed,
            },
        };

        /// <summary>The resolved session, null unless the lookup succeeded.</summary>
        public CreateSessionResponse? Body => SessionId is null ? null : new(SessionId);
    }

    /// <summary>A 4xx/5xx from the relay's device calls, with its raw body.</summary>
    public sealed class RelayRequestException(int statusCode, string body) : Exception($"relay {statusCode}: {body}")
    {
        public int StatusCode { get; } = statusCode;
    }
}

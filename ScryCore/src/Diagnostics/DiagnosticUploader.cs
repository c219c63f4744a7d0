using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Uploads a diagnostic report to Schwifty (<c>POST /diagnostics</c>) using the same sign-in
/// bearer as account sync. Two entry points: <see cref="UploadManualAsync"/> (Help screen "Send
/// diagnostic report"; requires sign-in) and <see cref="UploadAutoAsync"/> (the BSOD overlay's
/// silent terminate-time upload). The auto path swallows every failure; the manual path throws
/// so the UI can show it.
/// </summary>
public sealed class DiagnosticUploader
{
    public DiagnosticUploader(
        IDiagnosticAuth auth,
        IDiagnosticStatsProvider stats,
        IDiagnosticEnvironment env,
        IDiagnosticBlobSource blob,
        Func<bool> diagnosticsEnabled,
        DiagnosticThrottle throttle,
        HttpClient? http = null,
        Func<DateTimeOffset>? now = null,
        Action<string, object?>? analyticsTrack = null,
        string identityBaseUrl = "https://identity.example")
    {
        // Every collaborator except the HTTP client, clock and analytics hook is mandatory; a null
        // fails here rather than on the first upload.
        this.auth = auth ?? throw new ArgumentNullException(nameof(auth));
        this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
        this.env = env ?? throw new ArgumentNullException(nameof(env));
        this.blob = blob ?? throw new ArgumentNullException(nameof(blob));
        this.diagnosticsEnabled = diagnosticsEnabled ?? throw new ArgumentNullException(nameof(diagnosticsEnabled));
        this.throttle = throttle ?? throw new ArgumentNullException(nameof(throttle));
        // Falling back to one static client shares its 60 s timeout and connection pool across all
        // instances.
        this.http = http ?? SharedHttp;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.analyticsTrack = analyticsTrack;
        // Trimming the trailing slash keeps DiagnosticsUrl and HealthUrl from gaining a double
        // slash when the base ends in '/'.
        this.identityBaseUrl = identityBaseUrl.TrimEnd('/');
    }

    private readonly IDiagnosticAuth auth;
    private readonly IDiagnosticStatsProvider stats;
    private readonly IDiagnosticEnvironment env;
    private readonly IDiagnosticBlobSource blob;
    private readonly Func<bool> diagnosticsEnabled;
    private readonly DiagnosticThrottle throttle;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> now;
    private readonly Action<string, object?>? analyticsTrack;
    private readonly string identityBaseUrl;

    private static readonly TimeSpan ReachabilityTimeout = TimeSpan.FromSeconds(3);
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    public string DiagnosticsUrl => identityBaseUrl + "/diagnostics";
    public string HealthUrl => identityBaseUrl + "/health";

    /// <summary>
    /// Manual upload from the Help screen. Throws <see cref="InvalidOperationException"/> when not
    /// signed in (the caller should route to Account → Cloud sync first) and <see
    /// cref="HttpRequestException"/> for a non-2xx/network failure the user should see.
    /// </summary>
    public async Task<string?> UploadManualAsync(CancellationToken ct = default)
    {
        var bearer = await auth.GetBearerAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(bearer))
            throw new InvalidOperationException("Sign in to Scry before sending a diagnostic report.");

        var snapshot = stats.Capture();
        var metadata = BuildMetadata(kind: "manual", terminateReason: null, snapshot: snapshot);
        // The blob builder is asked to stay within 5 MB (5 × 1024 × 1024 = 5,242,880 bytes); the
        // metadata is capped separately at 16 KB.
        var blobBytes = await blob.BuildBlobAsync(metadata.SessionId, snapshot, 5L * 1024 * 1024, ct).ConfigureAwait(false);

        var responseBody = await PostAsync(bearer, DiagnosticMetadataSerializer.Serialize(metadata), blobBytes, metadata, ct).ConfigureAwait(false);
        // A 2xx response whose body is not JSON or lacks short_code still succeeds and returns
        // null.
        var shortCode = DiagnosticResponse.ExtractShortCode(responseBody);

        analyticsTrack?.Invoke("diagnostic_uploaded", new Dictionary<string, object?>
        {
            ["kind"] = "manual",
            ["short_code"] = shortCode,
        });
        return shortCode;
    }

    /// <summary>
    /// Best-effort silent upload from the BSOD overlay's terminate-time path. Checks the toggle,
    /// signed-in, and throttle; then performs a 3s reachability probe before building the bundle
    /// (so we don't pay the bundle cost when the service is down). Any failure is swallowed — the
    /// user already saw the BSOD; there's nothing useful to surface.
    /// </summary>
    public async Task UploadAutoAsync(
        string terminateReason,
        DiagnosticHostStats? snapshot = null,
        CancellationToken ct = default)
    {
        try
        {
            // The cheap local checks come first, so a disabled or throttled upload never awaits
            // the auth call or the network.
            if (!diagnosticsEnabled()) return;
            if (!throttle.ShouldUpload(terminateReason)) return;

            var bearer = await auth.GetBearerAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bearer)) return;

            // Cheap reachability check before the (relatively) expensive bundle build. A 4xx/5xx
            // from /health still counts as reachable here — the real /diagnostics POST will handle
            // the error gracefully.
            if (!await IsReachableAsync(ct).ConfigureAwait(false)) return;

            // A snapshot passed by the caller is used as is; only a missing one triggers a fresh
            // capture.
            var captured = snapshot ?? stats.Capture();
            var metadata = BuildMetadata(kind: "auto", terminateReason: terminateReason, snapshot: captured);
            var blobBytes = await blob.BuildBlobAsync(metadata.SessionId, captured, 5L * 1024 * 1024, ct).ConfigureAwait(false);

            await PostAsync(bearer, DiagnosticMetadataSerializer.Serialize(metadata), blobBytes, metadata, ct).ConfigureAwait(false);

            // Throttle records only a successful upload — a failed POST lets the next crash retry.
            throttle.RecordUpload(terminateReason);

            analyticsTrack?.Invoke("diagnostic_uploaded", new Dictionary<string, object?>
            {
                ["kind"] = "auto",
                ["terminate_reason"] = terminateReason,
            });
        }
        catch
        {
            // Intentionally swallow. Caller already returned to BSOD.
        }
    }

    internal async Task<bool> IsReachableAsync(CancellationToken ct)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 3 s limit applies only to the probe; the linked source still honours the
            // caller's token.
            timeoutCts.CancelAfter(ReachabilityTimeout);

            using var req = new HttpRequestMessage(HttpMethod.Head, HealthUrl);
            using var resp = await http.SendAsync(req, timeoutCts.Token).ConfigureAwait(false);
            // Any HTTP response means the service answered — 4xx/5xx later returns the real signal.
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal DiagnosticMetadata BuildMetadata(string kind, string? terminateReason, DiagnosticHostStats? snapshot)
    {
        // Free-text fields are cut to fixed lengths here, before serialization, so only extra can
        // push the JSON past the 16 KB cap.
        return new DiagnosticMetadata(
            Kind: kind,
            SessionId: Truncate(snapshot?.SessionId, 256),
            ClientKind: env.ClientKind,
            ClientVersion: Truncate(env.ClientVersion, 64) ?? string.Empty,
            ClientRole: stats.ResolveClientRole(),
            OsVersion: CapOsVersion(env.ResolveOsVersion(), OsVersionMaxChars),
            TerminateReason: Truncate(terminateReason, 64),
            Codec: Truncate(snapshot?.Codec, 32),
            Extra: DiagnosticExtra.Build(snapshot));
    }

    private const int OsVersionMaxChars = 128;

    internal static string CapOsVersion(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Line breaks become spaces so a multi-line OS string stays a single line; trimming
        // happens before the length check.
        value = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (value.Length <= maxChars) return value;
        // The three dots count toward the cap, so the result is exactly maxChars long: a 200-char
        // value with cap 128 keeps 125 chars plus "...".
        var slice = Math.Max(0, maxChars - 3);
        return value[..slice] + "...";
    }

    private async Task<string> PostAsync(string bearer, string metadataJson, byte[] blobBytes, DiagnosticMetadata metadata, CancellationToken ct)
    {
        // A fresh GUID with format N gives 32 hex digits and no hyphens, so the boundary holds
        // only token-safe characters and is very unlikely to appear in the payload.
        var boundary = "----scry-" + Guid.NewGuid().ToString("N");
        var body = DiagnosticMultipart.Build(boundary, metadataJson, blobBytes, BlobFileName(metadata));
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        // The body is fully buffered, so its exact length is known and set up front.
        content.Headers.ContentLength = body.LongLength;

        using var req = new HttpRequestMessage(HttpMethod.Post, DiagnosticsUrl) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check, so a rejection message can include the
        // server's error text.
        var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var err = DiagnosticResponse.ExtractServerError(respBody);
            throw new HttpRequestException(
                $"Diagnostic upload rejected ({(int)resp.StatusCode}): {err ?? respBody}");
        }
        return respBody;
    }

    private string BlobFileName(DiagnosticMetadata metadata)
    {
        // Without a session id the file name falls back to the current Unix time in seconds, such
        // as "desktop-1700000000.zip" for a client kind of "desktop".
        var stamp = string.IsNullOrWhiteSpace(metadata.SessionId)
            ? now().ToUnixTimeSeconds().ToString()
            : metadata.SessionId;
        return env.ClientKind + "-" + stamp + ".zip";
    }

    private static string? Truncate(string? value, int maxChars)
    {
        if (value is null) return null;
        // Cutting by char count can split a surrogate pair at the boundary.
        return value.Length <= maxChars ? value : value[..maxChars];
    }
}

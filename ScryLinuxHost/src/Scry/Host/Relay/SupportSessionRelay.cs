using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Scry.Host.Relay;

/// <summary>
/// Creates a support session on the relay (<c>POST /v1/support-sessions</c>) for a host that shares
/// its screen: the relay answers with the session id, the code the helper types in, and its expiry.
/// </summary>
public sealed class SupportSessionRelay
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public sealed record CreateSupportSessionResult(string SessionId, string JoinCode, double ExpiresAtMs);

    private sealed record Response(string SessionId, string Code, double ExpiresAt);

    public async Task<CreateSupportSessionResult> CreateSupportSessionAsync(string idToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, RelayConstants.RelayBaseUrl.TrimEnd('/') + "/v1/support-sessions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new RelayClient.RelayError((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var body = await response.Content.ReadFromJsonAsync<Response>(ct).ConfigureAwait(false)
            ?? throw new RelayClient.RelayError((int)response.StatusCode, "empty support session answer");
        return new CreateSupportSessionResult(body.SessionId, body.Code, body.ExpiresAt);
    }
}

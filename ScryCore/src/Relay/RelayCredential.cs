namespace Scry.Core.Relay;

/// <summary>
/// Credential proven to the Cloudflare relay Durable Object during the
/// WebSocket handshake. Two flavours (see relay/src/auth.ts):
/// <list type="bullet">
///   <item>Account token — raw account_tokens.token, used with query param <c>token</c>.</item>
///   <item>Device registration token — issued by the relay's
///   /api/devices/register endpoint for a freshly-claimed device shadow,
///   used with query param <c>registrationToken</c> + <c>deviceId</c>.</item>
/// </list>
/// Keeping the two flavours on one type lets DesktopRelayService stay
/// agnostic about how a desktop identifies itself to the DO.
/// </summary>
public sealed record RelayCredential(
    string  Token,
    string? DeviceId,
    bool    IsRegistrationToken)
{
    /// <summary>Use an Account API token (raw account_tokens.token).</summary>
    public static RelayCredential ForAccount(string token) =>
        new(token, DeviceId: null, IsRegistrationToken: false);

    /// <summary>Use a device registration JWT issued by /api/devices/register.</summary>
    public static RelayCredential ForDevice(string deviceId, string registrationToken) =>
        new(registrationToken, deviceId, IsRegistrationToken: true);

    /// <summary>
    /// Produce the WebSocket query-string fragment appropriate to this
    /// credential flavour. Roles (`role=governor|jarvis`) are always
    /// appended by the caller — they're transport-level, not credential
    /// state.
    /// </summary>
    public IReadOnlyList<string> ToWebSocketQueryParts()
    {
        // Registration flavour sends the token under registrationToken, never under token, so the
        // relay can tell which check to run.
        if (IsRegistrationToken)
        {
            // Each part is already escaped; a token with "&" or "=" would otherwise split into
            // extra query parameters.
            var parts = new List<string>
            {
                "registrationToken=" + Uri.EscapeDataString(Token),
            };
            // A blank or whitespace DeviceId is dropped rather than sent as an empty deviceId
            // parameter, so the result may hold only the token part.
            if (!string.IsNullOrWhiteSpace(DeviceId))
                parts.Add("deviceId=" + Uri.EscapeDataString(DeviceId!));
            // The caller joins these parts and appends the role itself; order here is
            // registrationToken first, then deviceId.
            return parts;
        }

        // Account flavour ignores DeviceId entirely, even if one was set through the constructor.
        return new[] { "token=" + Uri.EscapeDataString(Token) };
    }
}

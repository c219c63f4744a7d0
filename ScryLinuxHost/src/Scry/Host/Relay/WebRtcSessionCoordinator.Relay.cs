using SIPSorcery.Net;
using Scry.Core.Protocol;

namespace Scry.Host.Relay;

public partial class WebRtcSessionCoordinator
{
    /// <summary>The machine credential when the session has one, else the account token.</summary>
    private RelayCredential RelayCredentialFor(string? token) =>
        _deviceCredential ?? RelayCredential.ForAccount(token ?? string.Empty);

    private static List<RTCIceServer> ToRtcIceServers(IReadOnlyList<IceServer> servers) =>
        servers.Select(s => new RTCIceServer { urls = s.Url, username = s.Username, credential = s.Credential }).ToList();
}

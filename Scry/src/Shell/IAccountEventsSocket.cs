#if WINDOWS
namespace Scry.Shell;

/// <summary>The account-events WebSocket as <see cref="AccountEventsClient"/> drives it (tests swap it).</summary>
public interface IAccountEventsSocket : IDisposable
{
    Task ConnectAsync(Uri uri, CancellationToken ct);

    /// <summary>One whole text message, or null once the server closed.</summary>
    Task<string?> ReceiveAsync(CancellationToken ct);

    Task SendAsync(string text, CancellationToken ct);

    /// <summary>Drops the connection at once (no close handshake).</summary>
    void Abort();
}
#endif

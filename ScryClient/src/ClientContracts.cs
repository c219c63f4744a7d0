using System.Text.Json;
using SIPSorcery.Net;

namespace Scry.Client;

/// <summary>A clock and one-shot timers, so device-list timing can be driven by a test clock.</summary>
public interface IDeviceListScheduler
{
    DateTimeOffset Now { get; }

    /// <summary>Runs <paramref name="action"/> once after <paramref name="delay"/>; disposing the handle first cancels it.</summary>
    IDisposable? After(TimeSpan delay, Action action);
}

/// <summary>The account-events WebSocket, as <see cref="AccountEventsClient"/> uses it.</summary>
public interface IAccountEventsSocket : IDisposable
{
    Task ConnectAsync(Uri url, CancellationToken cancellationToken);

    Task SendAsync(string text, CancellationToken cancellationToken);

    /// <summary>One whole text message, or null once the server closed.</summary>
    Task<string?> ReceiveAsync(CancellationToken cancellationToken);
}

/// <summary>A local tunnel that carries the connection's TURN traffic to a TLS relay.</summary>
public interface IRelayTunnel : IDisposable
{
    /// <summary>The TURN URL the ICE agent is given instead of the relay's own.</summary>
    string LocalTurnUrl { get; }

    /// <summary>Accepts connections only from the library's own candidate sockets on these ports.</summary>
    void AcceptFrom(IEnumerable<int> libraryPorts);
}

/// <summary>Where the per-device host display choice is kept.</summary>
public interface IHostDisplayChoiceStore
{
    string? Get(string key);

    void Set(string key, string value);
}

/// <summary>The viewer's resolution choices for the host's display.</summary>
public enum ResolutionChoice
{
    Host,
    Match,
    Qhd,
    FullHd,
}

/// <summary>How one device-order save went.</summary>
public enum OrderSaveStatus
{
    Saved,
    Failed,
    /// <summary>The sign-in was refused; one more try with a renewed token follows.</summary>
    Unauthorized,
    /// <summary>The relay has no order endpoint; retrying cannot help.</summary>
    NotAvailable,
}

/// <summary>Which ICE server list a connection got, and why.</summary>
public enum NetworkRoute
{
    PlaneMode,
    TlsRelay,
    UdpRelay,
    Fallback,
    NoRoute,
}

/// <summary>
/// What the Plane Mode setting last did, shared by the connection (which reports the route it got) and
/// the settings screen (which shows it).
/// </summary>
public sealed class PlaneModeStatus
{
    public static readonly PlaneModeStatus Shared = new();

    private readonly object _gate = new();
    private NetworkRoute? _lastRoute;

    public event Action? Changed;

    /// <summary>A connection started on <paramref name="route"/>.</summary>
    public void ConnectionStarted(NetworkRoute route)
    {
        lock (_gate) _lastRoute = route;
        Changed?.Invoke();
    }

    /// <summary>The switch was flipped: what the last connection did no longer describes the setting.</summary>
    public void SwitchChanged(bool enabled)
    {
        lock (_gate) _lastRoute = null;
        Changed?.Invoke();
    }

    /// <summary>The line about the last connection, or, before one, the line for the switch as it stands.</summary>
    public string TextOr(bool enabled)
    {
        NetworkRoute? route;
        lock (_gate) route = _lastRoute;
        return route switch
        {
            NetworkRoute.PlaneMode or NetworkRoute.TlsRelay => "The last connection went through Plane Mode's secure relay.",
            NetworkRoute.Fallback => "Plane Mode couldn't reach its secure relay, so the last connection used the standard route.",
            NetworkRoute.UdpRelay => "The last connection used the standard route.",
            NetworkRoute.NoRoute => "The last connection couldn't reach a relay.",
            _ => enabled ? "Plane Mode is on. It applies to your next connection." : string.Empty,
        };
    }
}

/// <summary>How the local pointer is drawn over the picture.</summary>
public enum CursorDrawing
{
    Hidden,
    Shape,
}

/// <summary>
/// The host's pointer shapes from <c>cursor_update</c>, cached by id, and whether it is visible.
/// </summary>
public sealed class RemoteCursorCache
{
    /// <summary>Shapes kept at most; a new id beyond this clears the cache.</summary>
    private const int MaxShapes = 32;

    private readonly object _gate = new();
    private readonly Dictionary<long, RemoteCursorShape> _shapes = new();

    public RemoteCursorShape? Current { get; private set; }

    /// <summary>Whether the host's pointer shows; true until an update says otherwise.</summary>
    public bool Visible { get; private set; } = true;

    /// <summary>
    /// The pointer to draw: none of ours while the host draws its own into the video, hidden while
    /// the host's is hidden, the host's shape when there is one, else the default (null).
    /// </summary>
    public static CursorDrawing? Decide(bool? hostCursor, bool hasShape, bool drawing)
    {
        if (hostCursor == true) return null;
        if (!drawing) return CursorDrawing.Hidden;
        return hasShape ? CursorDrawing.Shape : null;
    }

    /// <summary>
    /// Applies one update: a missing cursorId is 0 and a missing "visible" is visible; a PNG shape is
    /// cached under its id, and an update without one reuses the cached shape. True when something changed.
    /// </summary>
    public bool Apply(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return false;
        long id = payload.TryGetProperty("cursorId", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var i) ? i : 0;
        bool visible = !(payload.TryGetProperty("visible", out var visEl) && visEl.ValueKind == JsonValueKind.False);
        int Int(string name) => payload.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d) && double.IsFinite(d) ? (int)Math.Round(d) : 0;
        lock (_gate)
        {
            if (payload.TryGetProperty("shapePngBase64", out var pngEl) && pngEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(pngEl.GetString()))
            {
                try
                {
                    var png = Convert.FromBase64String(pngEl.GetString()!);
                    if (_shapes.Count >= MaxShapes && !_shapes.ContainsKey(id)) _shapes.Clear();
                    _shapes[id] = new RemoteCursorShape(id, png, Int("hotspotX"), Int("hotspotY"));
                }
                catch (FormatException)
                {
                    // A bad shape leaves the one already cached for this id.
                }
            }
            _shapes.TryGetValue(id, out var chosen);
            bool changed = !ReferenceEquals(chosen, Current) || visible != Visible;
            Current = chosen;
            Visible = visible;
            return changed;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _shapes.Clear();
            Current = null;
            Visible = true;
        }
    }
}

/// <summary>Applies the host's offer to the peer connection.</summary>
internal static class IceDestinationPin
{
    /// <summary>Sets <paramref name="description"/> as the remote description; <paramref name="kind"/> names it for the log.</summary>
    public static SetDescriptionResultEnum SetRemoteDescription(RTCPeerConnection pc, RTCSessionDescriptionInit description, string kind)
    {
        var result = pc.setRemoteDescription(description);
        if (result != SetDescriptionResultEnum.OK)
            DiagnosticLogBuffer.Shared.Add("warn", "session", $"Remote {kind} was not accepted: {result}.");
        return result;
    }
}

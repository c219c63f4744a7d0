using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Shared.Ipc;

namespace Scry.Services;

/// <summary>
/// The Linux client of the host service's control socket (<c>host-control.sock</c>, served by the service's
/// ControlSocketListener). It says <c>ControlHello</c>, keeps the latest <see cref="HostStatusBody"/>, passes on the
/// file offers the service pushes and sends the GUI's commands (advertising with the account's credential, support
/// sessions, end session, microphone, preferred display, file answers). It reconnects on its own; commands made while
/// away are the wishes sent on the next connect.
/// </summary>
public sealed class HostControlClient : IDisposable
{
    /// <summary>The socket's file name in the service's socket directory.</summary>
    public const string SocketFileName = "host-control.sock";

    private static readonly TimeSpan ReconnectBaseDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReconnectMaxDelay = TimeSpan.FromSeconds(30);

    private readonly string _clientVersion;
    private readonly ILogger<HostControlClient>? _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly OutstandingFileOffers _offers = new();
    private readonly object _gate = new();
    private IpcFrameWriter? _writer;
    private bool? _wantAdvertising;
    private bool? _wantMicrophone;
    private (bool Set, int? Id) _wantDisplay;
    private volatile HostStatusBody? _latest;
    private Task? _loop;

    public HostControlClient(string clientVersion, ILogger<HostControlClient>? logger = null)
    {
        _clientVersion = clientVersion;
        _log = logger;
    }

    /// <summary>Raised (on a pool thread) after each status push and on connect/disconnect.</summary>
    public event Action? StatusChanged;

    public event Action<HostFileOfferBody>? FileOffered;
    public event Action<HostFileUpdateBody>? FileTransferUpdated;

    /// <summary>An offer id the service no longer holds for this client (the connection ended); the id may be offered anew.</summary>
    public event Action<string>? FileOfferRetired;

    public bool IsConnected { get; private set; }

    /// <summary>The last connect was refused for lack of permission on the socket.</summary>
    public bool PermissionDenied { get; private set; }

    /// <summary>The last status the service pushed on this connection; null before the first and after a disconnect.</summary>
    public HostStatusBody? LatestStatus => _latest;

    public string? RunningServiceVersion => _latest?.ServiceVersion;

    /// <summary>The signed-in account's credential for the service (<c>PUSH_CREDENTIAL</c>); null while signed out.</summary>
    public Func<Task<PushCredentialBody?>>? CredentialSource { get; set; }

    /// <summary>
    /// The socket path the service listens on: /run/scry when the service runs as root, else its fallback under
    /// $XDG_RUNTIME_DIR (or the temp dir). The first candidate that exists, else the root path.
    /// </summary>
    public static string ProbeControlSocketPath()
    {
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        var fallbackRoot = !string.IsNullOrEmpty(runtime) ? runtime : Path.Combine(Path.GetTempPath(), "scry-run");
        string[] candidates =
        [
            Path.Combine("/run/scry", SocketFileName),
            Path.Combine(fallbackRoot, "scry", SocketFileName),
        ];
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    public void Start() => _loop ??= Task.Run(() => RunAsync(_cts.Token));

    public void SetAdvertising(bool enabled)
    {
        lock (_gate) _wantAdvertising = enabled;
        if (enabled) PushCredential();
        Send("SET_ADVERTISING", new SetAdvertisingBody(enabled));
    }

    /// <summary>Hands the service the signed-in account's credential, with which it registers this machine at the relay.</summary>
    public void PushCredential() => _ = PushCredentialAsync();

    /// <summary>Asks the service to host the support session the app created at the relay (its host seat, capture and input).</summary>
    public void StartSupportSession(string sessionId, string idToken) =>
        Send("StartSupportSession", new Scry.Shared.Ipc.StartSupportSessionBody(idToken, sessionId));

    public void SetHostMicrophone(bool enabled)
    {
        lock (_gate) _wantMicrophone = enabled;
        Send("SET_HOST_MICROPHONE", new SetHostMicrophoneBody(enabled));
    }

    public void SetPreferredDisplay(int? displayId)
    {
        lock (_gate) _wantDisplay = (true, displayId);
        Send("SET_PREFERRED_DISPLAY", new SetPreferredDisplayBody(displayId));
    }

    /// <summary>Ends the session the service is hosting now.</summary>
    public void EndSession() => Send("END_SESSION", new EndSessionBody());

    public void AcceptFile(string fileId) => Send("HOST_FILE_ACCEPT", new HostFileAcceptBody(fileId));

    public void DeclineFile(string fileId) => Send("HOST_FILE_DECLINE", new HostFileDeclineBody(fileId));

    /// <summary>Raises <see cref="FileOffered"/> (then <see cref="FileTransferUpdated"/>) again for every offer still outstanding.</summary>
    public void ReplayOutstandingOffers()
    {
        var (offers, updates) = _offers.Snapshot();
        foreach (var offer in offers) FileOffered?.Invoke(offer);
        foreach (var update in updates) FileTransferUpdated?.Invoke(update);
    }

    private void Send<T>(string type, T body)
    {
        IpcFrameWriter? writer;
        lock (_gate) writer = _writer;
        if (writer is null)
        {
            _log?.LogDebug("control socket: {Type} not sent (not connected)", type);
            return;
        }
        _ = SendAsync(writer, type, body);
    }

    private async Task PushCredentialAsync()
    {
        try
        {
            if (CredentialSource is { } source && await source().ConfigureAwait(false) is { } credential)
                Send("PUSH_CREDENTIAL", credential);
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "control socket: no credential to push");
        }
    }

    private async Task SendAsync<T>(IpcFrameWriter writer, string type, T body)
    {
        try
        {
            await writer.WriteAsync(IpcEnvelopeFactory.Build(type, body), ct: _cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "control socket: sending {Type} failed", type);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = ReconnectBaseDelay;
        while (!ct.IsCancellationRequested)
        {
            var path = ProbeControlSocketPath();
            try
            {
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), ct).ConfigureAwait(false);
                PermissionDenied = false;
                delay = ReconnectBaseDelay;
                await using var stream = new NetworkStream(socket, ownsSocket: false);
                await ServeAsync(stream, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AccessDenied)
            {
                PermissionDenied = true;
                _log?.LogWarning("control socket: permission denied at {Path}", path);
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "control socket: connection to {Path} ended", path);
            }
            Disconnected();
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, ReconnectMaxDelay.Ticks));
        }
    }

    private async Task ServeAsync(Stream stream, CancellationToken ct)
    {
        var reader = new IpcFrameReader(stream);
        using var writer = new IpcFrameWriter(stream);
        await writer.WriteAsync(IpcEnvelopeFactory.Build("ControlHello", new ControlHelloBody(_clientVersion)), ct: ct).ConfigureAwait(false);
        bool? advertising, microphone;
        (bool Set, int? Id) display;
        lock (_gate)
        {
            _writer = writer;
            (advertising, microphone, display) = (_wantAdvertising, _wantMicrophone, _wantDisplay);
        }
        IsConnected = true;
        _log?.LogInformation("control socket: connected");
        // The account's newest credential on each connect (the service may have started without one); the service
        // forgets a client's wishes with its connection, so they are said again on each connect.
        await PushCredentialAsync().ConfigureAwait(false);
        if (advertising is { } a) await SendAsync(writer, "SET_ADVERTISING", new SetAdvertisingBody(a)).ConfigureAwait(false);
        if (microphone is { } m) await SendAsync(writer, "SET_HOST_MICROPHONE", new SetHostMicrophoneBody(m)).ConfigureAwait(false);
        if (display.Set) await SendAsync(writer, "SET_PREFERRED_DISPLAY", new SetPreferredDisplayBody(display.Id)).ConfigureAwait(false);
        StatusChanged?.Invoke();
        while (!ct.IsCancellationRequested)
        {
            var (envelope, _) = await reader.ReadAsync(ct).ConfigureAwait(false);
            switch (envelope.Type)
            {
                case "HOST_STATUS":
                    _latest = IpcEnvelopeFactory.BodyAs<HostStatusBody>(envelope);
                    StatusChanged?.Invoke();
                    break;
                case "HOST_FILE_OFFER":
                    var offer = IpcEnvelopeFactory.BodyAs<HostFileOfferBody>(envelope);
                    _offers.Offered(offer);
                    FileOffered?.Invoke(offer);
                    break;
                case "HOST_FILE_UPDATE":
                    var update = IpcEnvelopeFactory.BodyAs<HostFileUpdateBody>(envelope);
                    _offers.Moved(update);
                    FileTransferUpdated?.Invoke(update);
                    break;
                default:
                    _log?.LogDebug("control socket: <- {Type} (ignored)", envelope.Type);
                    break;
            }
        }
    }

    private void Disconnected()
    {
        lock (_gate) _writer = null;
        bool wasConnected = IsConnected;
        IsConnected = false;
        _latest = null;
        foreach (var offer in _offers.TakeAll()) FileOfferRetired?.Invoke(offer.FileId);
        if (wasConnected)
        {
            _log?.LogInformation("control socket: disconnected");
            StatusChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}

using System.Text.Json;

namespace Scry.Client;

/// <summary>
/// One connection's resolution choice: what was asked for, what the computer last reported as applied,
/// and the resend rules that keep them in agreement -- factored out of the shell so the rule that decides
/// WHETHER to send anything at all has a test that doesn't need a display, sockets or a window.
/// </summary>
/// <remarks>
/// It owns no socket, no analytics and no UI thread: the owner supplies one callback that frames and sends
/// (false exactly where the shell's own send reports false -- no connection, no handle, a throw, one frame
/// too large), one that reports the current screen size, and a setting store. A failed send is not an
/// error here -- the next request tries again. Changed/Refused fire whenever the displayed state moves.
/// </remarks>
public sealed class HostResolutionSession
{
    /// <summary>
    /// The send may return false or throw; SendDesired treats both as "not sent".
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, object>, bool> _send;
    private readonly Func<ClientScreen?> _readScreen;
    private readonly IHostDisplayChoiceStore _store;
    private readonly Func<ResolutionChoice?> _automatic;

    private string? _deviceId;
    private IReadOnlyCollection<string>? _features;
    private bool _off;
    private HostDisplayState? _applied;
    private HostDisplayState? _lastOk;
    private ResolutionChoice? _lastClientSent;
    /// <summary>The size a <i>client</i> request carried for Match, or null for any other request.</summary>
    private ClientScreen? _lastSentScreen;
    /// <summary>A size seen but not yet sent about, and when -- see <see cref="HostResolution.ScreenChangeDebounce"/>.</summary>
    private (ClientScreen Screen, DateTime Since)? _pendingScreen;

    public HostResolutionSession(
        Func<IReadOnlyDictionary<string, object>, bool> send,
        Func<ClientScreen?> readScreen,
        IHostDisplayChoiceStore store,
        Func<ResolutionChoice?>? automatic = null)
    {
        _send = send;
        _readScreen = readScreen;
        _store = store;
        // A missing automatic provider means automatic is off.
        _automatic = automatic ?? (() => null);
    }

    /// <summary>
    /// Whether this connection asks the computer to keep its own display off: set from the host info's
    /// headless flag when the computer can be turned off, cleared when a connection begins or ends.
    /// </summary>
    public bool Off => _off;

    /// <summary>
    /// Whether this computer can be asked for a resolution at all: the picker refuses to open otherwise, and
    /// every screen-size path waits for it too.
    /// </summary>
    public bool Available => HostResolution.CanChooseResolution(_features);
    /// <summary>What the user asked for. May differ from what's current or last refused.</summary>
    public ResolutionChoice Desired { get; private set; } = ResolutionChoice.Host;
    /// <summary>Which option is ticked right now -- see <see cref="HostResolution.CheckedChoice"/>.</summary>
    public ResolutionChoice? Checked => HostResolution.CheckedChoice(_applied, Desired, _lastClientSent);
    /// <summary>The size the computer last ACTUALLY applied. Null before anything has applied.</summary>
    public string? NowText => HostResolution.NowLabel(_lastOk);
    /// <summary>The refusal line; empty after a successful apply or a fresh connection.</summary>
    public string Error { get; private set; } = string.Empty;
    /// <summary>
    /// The screen size a Match request would send right now, or null before one exists -- read live, not
    /// cached from the last send, so the label can say what the NEXT request means.
    /// </summary>
    public string? ScreenLabel
        => SafeScreen() is { } screen ? HostResolution.SizeLabel(screen.Width, screen.Height) : null;

    /// <summary>Fires whenever any of what the picker shows moves.</summary>
    public event Action? Changed;
    /// <summary>Fires with the computer's line when it refuses a change -- the one message the user has to act on.</summary>
    public event Action<string>? Refused;

    /// <summary>
    /// Begins a connection: loads the per-device choice, clears everything the PREVIOUS connection knew,
    /// and sends nothing -- the computer's own ability list hasn't arrived yet.
    /// </summary>
    public void Begin(string? deviceId)
    {
        _deviceId = deviceId;
        // The automatic preference is read on every Begin, so a toggle change takes effect on the
        // next connection.
        Desired = HostResolution.LoadChoice(deviceId, _store, ReadAutomatic());
        _features = null;
        _off = false;
        // Only Begin clears _lastClientSent; End and OnHostInfo keep it, so the tick can still
        // follow the last client-sized choice.
        _lastClientSent = null;
        ResetConnection();
        Raise();
    }
    /// <summary>The connection ended: whatever the computer said then no longer applies.</summary>
    public void End()
    {
        _features = null;
        _off = false;
        ResetConnection();
        Raise();
    }

    /// <summary>
    /// The host info arrived: this is what turns everything on. Records what the computer understands,
    /// whether it starts off, and sends the desired choice when the computer understands any of it.
    /// </summary>
    public void OnHostInfo(IReadOnlyCollection<string>? features, bool headless)
    {
        _features = features;
        // Off is re-derived on each host info, so a reconnect follows the current headless flag,
        // not the previous one.
        _off = HostResolution.HostStartsOff(headless, features);
        // Reset before sending, so the send below records its screen into a cleared state.
        ResetConnection();
        if (HostResolution.ShouldSendAfterHostInfo(features))
        {
            SendDesired();
        }
        Raise();
    }

    /// <summary>Records the computer's report and raises Refused with its line when it refused.</summary>
    public void OnState(HostDisplayState state)
    {
        // A refusal still replaces _applied, while _lastOk keeps the last size that actually took
        // effect.
        _applied = state;
        if (state.Ok)
        {
            _lastOk = state;
            Error = string.Empty;
        }
        else
        {
            Error = HostResolution.RefusalText(state);
        }
        // Changed fires before Refused, so a Refused handler sees the updated Error and state.
        Raise();
        if (!state.Ok)
        {
            Refused?.Invoke(Error);
        }
    }

    /// <summary>
    /// Applies the user's choice, remembers it for the device and sends it; an Unavailable session ignores
    /// the choice.
    /// </summary>
    public void Choose(ResolutionChoice choice)
    {
        if (!Available)
        {
            return;
        }
        // Desired is set and saved even when the send fails; the next host info or screen tick
        // resends it.
        Desired = choice;
        Error = string.Empty;
        // A pending screen change is dropped because this send carries the current screen.
        _pendingScreen = null;
        HostResolution.SaveChoice(choice, _deviceId, _store);
        SendDesired();
        Raise();
    }

    /// <summary>
    /// Checks the screen size: re-sends a client-sized request once a changed size has held steady
    /// for the debounce. True exactly when a request went out.
    /// </summary>
    public bool ScreenTick(DateTime now)
    {
        var screen = SafeScreen();
        // Any tick where the change no longer matters, including a screen that became unusable,
        // clears the pending size so the debounce starts fresh.
        if (!Available || !HostResolution.ScreenChangeMatters(Desired, _lastSentScreen, screen))
        {
            _pendingScreen = null;
            return false;
        }
        var settled = screen!.Value;
        // A new or different size restarts the wait; only the same size seen on two ticks at least
        // a second apart goes out.
        if (_pendingScreen is not (var pending, var since) || pending != settled)
        {
            _pendingScreen = (settled, now);
            return false;
        }
        if (now - since < HostResolution.ScreenChangeDebounce)
        {
            return false;
        }
        // The pending size is cleared even if the send fails; the size still differs from
        // _lastSentScreen, so the next tick starts a fresh wait.
        _pendingScreen = null;
        var resent = SendDesired();
        Raise();
        return resent;
    }

    /// <summary>
    /// Frames the request for the current desired choice and the session's own off. Match carries the
    /// client's current screen, so a request that has no usable size is not sent at all rather than
    /// guessing a size.
    /// </summary>
    private bool SendDesired()
    {
        var choice = Desired;
        // The screen is read again here instead of reusing the ticked one, so the request carries
        // the size as it is now.
        var request = HostResolution.BuildRequest(choice, _off, SafeScreen(), _features);
        if (request is null)
        {
            return false;
        }
        bool sent;
        try
        {
            sent = _send(request);
        }
        catch
        {
            sent = false;
        }
        // The last-sent fields are recorded only after a successful send, so a failed send leaves
        // the screen change pending.
        if (!sent)
        {
            return false;
        }
        if ((string)request["mode"] == "client")
        {
            // Only Match tracks a sent screen; a fixed size ignores screen changes, so it records
            // null.
            _lastSentScreen = choice == ResolutionChoice.Match ? HostResolution.ClientOf(request) : null;
            _lastClientSent = choice;
        }
        else
        {
            _lastSentScreen = null;
        }
        return true;
    }

    private void ResetConnection()
    {
        _applied = null;
        _lastOk = null;
        Error = string.Empty;
        _lastSentScreen = null;
        _pendingScreen = null;
    }
    /// <summary>
    /// The automatic preference, or null when it can't be read -- a broken store degrades to normal mode,
    /// the same way LoadChoice treats one, rather than stopping the connection.
    /// </summary>
    private ResolutionChoice? ReadAutomatic()
    {
        // A throwing preference provider becomes null, so LoadChoice falls back to Host.
        try
        {
            return _automatic();
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// The current screen, never trusted as given: a throwing or wrong-sized provider degrades to "unknown"
    /// rather than to a host refusal about a size nobody meant.
    /// </summary>
    private ClientScreen? SafeScreen()
    {
        try
        {
            // Unusable sizes, such as zero or a non-finite scale, become null, the same as having
            // no screen.
            if (_readScreen() is { } screen && HostResolution.IsUsable(screen))
            {
                return screen;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
    private void Raise()
    {
        try
        {
            // Exceptions from subscribers are swallowed; the session's state is already updated
            // before Changed fires.
            Changed?.Invoke();
        }
        catch
        {
            // A failing subscriber must never surface through the connection.
        }
    }
}

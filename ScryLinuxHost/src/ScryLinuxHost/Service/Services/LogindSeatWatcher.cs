/*
 * Follows which logind session is active on seat0 over the system D-Bus, and raises
 * ActiveSessionChanged with a snapshot of that session. StartAsync connects and subscribes to
 * SessionNew and SessionRemoved. It also subscribes to Lock/Unlock for each existing session and
 * to seat0 property changes, resolves the active session once, and then parks until cancelled.
 * Every change path ends in ResolveActiveSessionAsync, which re-reads seat0.ActiveSession instead
 * of using the signal's payload, so the event always carries the current state. The signal
 * handlers start work fire-and-forget, and that work catches its own exceptions.
 */
using Tmds.DBus;

namespace ScryLinuxHost.Service.Services;

public sealed class LogindSeatWatcher : IDisposable
{
    private const string Login1Service = "org.freedesktop.login1";
    private const string Login1Path = "/org/freedesktop/login1";

    private readonly ILogger<LogindSeatWatcher> _log;
    private Connection? _bus;
    private ILogindManager? _manager;
    /// <summary>
    /// Holds the SessionNew/SessionRemoved watches and the seat0 property watch; they are released
    /// only by Dispose.
    /// </summary>
    private readonly List<IDisposable> _managerSubs = new();
    /// <summary>
    /// Keyed by session id, with one composite per session. A session is therefore subscribed at
    /// most once, and its pair can be released on SessionRemoved.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _lockSubs = new();

    /// <summary>
    /// Raised only when seat0 has a non-empty active session and every property read succeeds. It
    /// can fire again for an unchanged session, for example when a SessionNew arrives for a session
    /// that is not active.
    /// </summary>
    public event Action<ActiveSessionInfo>? ActiveSessionChanged;

    public LogindSeatWatcher(ILogger<LogindSeatWatcher> log) => _log = log;

    /// <summary>
    /// Runs until <paramref name="ct"/> is cancelled: connect to the system
    /// bus, arm the SessionNew/Removed watches, then wait (the session-change
    /// handlers do the work). If logind is unavailable (no system bus), log
    /// clearly and idle rather than spin.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            // A missing system bus address throws here, and the general catch below turns that
            // into a logged warning and an idle wait.
            var address = Tmds.DBus.Address.System
                ?? throw new InvalidOperationException("No system D-Bus address (DBUS_SYSTEM_BUS_ADDRESS unset).");
            _bus = new Connection(address);
            await _bus.ConnectAsync();

            _manager = _bus.CreateProxy<ILogindManager>(Login1Service, new ObjectPath(Login1Path));
            _log.LogInformation("logind: connected to {Service} on the system bus", Login1Service);

            // The signal watches are armed before sessions are enumerated. A session that both
            // appears in the list and raises SessionNew is absorbed by the ContainsKey guard in
            // SubscribeLockUnlockAsync.
            _managerSubs.Add(await _manager.WatchSessionNewAsync(OnSessionNew));
            _managerSubs.Add(await _manager.WatchSessionRemovedAsync(OnSessionRemoved));

            await EnumerateSessionsAsync();
            await SubscribeSeatActiveSessionAsync();
            await ResolveActiveSessionAsync("startup");
            _log.LogInformation("logind: seat watcher armed, following {Seat}", "seat0");

            // Cancellation throws OperationCanceledException here, which is rethrown below so the
            // caller sees the cancel.
            await Task.Delay(Timeout.Infinite, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as no bus or a failed proxy call, is logged once, and the
            // method then waits. On cancel it returns normally, unlike the success path.
            // Subscriptions added before the failure stay until Dispose.
            _log.LogWarning(ex, "logind: seat watcher unavailable on this host (no system bus?). Compile-ready; runs on testbox.example.");
            try { await Task.Delay(Timeout.Infinite, ct); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task EnumerateSessionsAsync()
    {
        // A failure here propagates to StartAsync's catch. A failure to subscribe one session is
        // only logged inside SubscribeLockUnlockAsync.
        var sessions = await _manager!.ListSessionsAsync();
        _log.LogInformation("logind: {Count} session(s) at startup", sessions.Length);
        foreach (var s in sessions)
        {
            _log.LogInformation("logind: session id={Session} uid={Uid} user={User} seat={Seat}",
                s.SessionId, s.Uid, s.UserName, string.IsNullOrEmpty(s.SeatId) ? "(none)" : s.SeatId);
            await SubscribeLockUnlockAsync(s.SessionId, s.Path);
        }
    }

    /// <summary>
    /// Watch `seat0`'s `ActiveSession` property. This catches VT switches and
    /// fast user switches, which do not necessarily come with a
    /// SessionRemoved; ResolveActiveSessionAsync re-reads the active session
    /// whenever the property changes.
    /// </summary>
    private async Task SubscribeSeatActiveSessionAsync()
    {
        try
        {
            // A failure here is not fatal: session signals still trigger re-resolution.
            var seatPath = await _manager!.GetSeatAsync("seat0");
            var seat = _bus!.CreateProxy<ILogindSeat>(Login1Service, seatPath);
            _managerSubs.Add(await seat.WatchPropertiesAsync(OnSeatPropertiesChanged));
            _log.LogInformation("logind: watching {Seat}.ActiveSession (VT switch / fast user switch)", "seat0");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "logind: could not watch {Seat}.ActiveSession — VT/fast-user-switch will lag until the next SessionNew/Removed", "seat0");
        }
    }

    private void OnSeatPropertiesChanged(PropertyChanges changes)
    {
        var changed = changes.Changed;
        // A null or empty Changed set counts as a change, so a bare notification still
        // re-resolves. Otherwise ActiveSession must appear in Changed or Invalidated. For example,
        // Changed={CanGraphical} alone is ignored.
        var activeSessionChanged =
            changed is null || changed.Length == 0
            || changed.Any(kv => string.Equals(kv.Key, "ActiveSession", StringComparison.Ordinal))
            || (changes.Invalidated ?? Array.Empty<string>()).Contains("ActiveSession");
        if (!activeSessionChanged) return;

        _log.LogInformation("logind: {Seat}.ActiveSession changed (VT/fast-user-switch) — re-resolving", "seat0");
        // The task is discarded; ResolveActiveSessionAsync catches its own errors, so it never
        // faults.
        _ = ResolveActiveSessionAsync("seat.ActiveSession");
    }

    private void OnSessionNew((string SessionId, ObjectPath Path) e)
    {
        _log.LogInformation("logind: SessionNew id={Session} path={Path}", e.SessionId, e.Path);
        _ = HandleSessionChangeAsync(e.SessionId, e.Path);
    }

    private void OnSessionRemoved((string SessionId, ObjectPath Path) e)
    {
        _log.LogInformation(
            "logind: SessionRemoved id={Session} path={Path} — back toward greeter posture", e.SessionId, e.Path);
        // Remove returns false for ids with no entry, such as a session whose subscription failed,
        // and then nothing is disposed.
        if (_lockSubs.Remove(e.SessionId, out var sub)) sub.Dispose();
        _ = ResolveActiveSessionAsync($"SessionRemoved({e.SessionId})");
    }

    private async Task HandleSessionChangeAsync(string sessionId, ObjectPath path)
    {
        try
        {
            await SubscribeLockUnlockAsync(sessionId, path);
            await ResolveActiveSessionAsync($"SessionNew({sessionId})");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "logind: failed handling SessionNew for {Session}", sessionId);
        }
    }

    private async Task SubscribeLockUnlockAsync(string sessionId, ObjectPath path)
    {
        // Makes subscription idempotent when startup enumeration and SessionNew report the same
        // session.
        if (_lockSubs.ContainsKey(sessionId)) return;
        try
        {
            var session = _bus!.CreateProxy<ILogindSession>(Login1Service, path);
            // Lock/Unlock are only logged; they do not drive the lifecycle.
            var lockSub = await session.WatchLockAsync(() =>
            {
                _log.LogInformation(
                    "logind: Session.Lock id={Session} — worker STAYS (X11 lock surface is in the user X server); mark locked in heartbeat",
                    sessionId);
            });
            var unlockSub = await session.WatchUnlockAsync(() =>
            {
                _log.LogInformation("logind: Session.Unlock id={Session}", sessionId);
            });
            // The entry is stored only after both watches succeed, so a failure leaves no entry
            // for this session.
            _lockSubs[sessionId] = new CompositeDisposable(lockSub, unlockSub);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "logind: could not subscribe Lock/Unlock for {Session}", sessionId);
        }
    }

    private async Task ResolveActiveSessionAsync(string reason)
    {
        try
        {
            var seatPath = await _manager!.GetSeatAsync("seat0");
            var seat = _bus!.CreateProxy<ILogindSeat>(Login1Service, seatPath);
            // ActiveSession is an (id, object path) pair. An empty id means the seat reports no
            // active session, which is logged without raising the event.
            var (activeId, activePath) = await seat.GetAsync<(string, ObjectPath)>("ActiveSession");

            if (string.IsNullOrEmpty(activeId))
            {
                _log.LogInformation("logind: {Seat} has no active session ({Reason})", "seat0", reason);
                return;
            }

            // A failed read inside ReadSessionAsync lands in the catch below, so a partial
            // snapshot is never raised.
            var info = await ReadSessionAsync(activeId, activePath);
            _log.LogInformation(
                "logind: ACTIVE session on {Seat} -> id={Session} class={Class} type={Type} display={Display} uid={Uid} vt={Vt} locked={Locked} xauth={Xauth} ({Reason})",
                "seat0", info.SessionId, info.SessionClass, info.Type, info.Display, info.Uid, info.Vtnr, info.LockedHint,
                info.XauthPath ?? "(unresolved)", reason);
            ActiveSessionChanged?.Invoke(info);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "logind: could not resolve active session ({Reason})", reason);
        }
    }

    private async Task<ActiveSessionInfo> ReadSessionAsync(string sessionId, ObjectPath path)
    {
        var session = _bus!.CreateProxy<ILogindSession>(Login1Service, path);
        // Each property is a separate await and round trip, read in sequence.
        var active = await session.GetAsync<bool>("Active");
        var sessionClass = await session.GetAsync<string>("Class");
        var type = await session.GetAsync<string>("Type");
        var display = await session.GetAsync<string>("Display");
        // User is a (uid, object path) pair; only the uid is kept, and it is formatted below as a
        // decimal string.
        var (uid, _) = await session.GetAsync<(uint, ObjectPath)>("User");
        var vt = await session.GetAsync<uint>("VTNr");
        // Session.LockedHint — current lock state, reported with the session info.
        var lockedHint = await session.GetAsync<bool>("LockedHint");
        return new ActiveSessionInfo(sessionId, uid.ToString(), sessionClass, type, display,
            ResolveXauthority(sessionClass, display), active, vt, lockedHint);
    }

    /// <summary>
    /// Only greeter sessions with a display get a path. For example, class "greeter" with display
    /// ":0" yields "/var/run/lightdm/root/:0". Any other class, or an empty display, yields null,
    /// which is logged as "(unresolved)".
    /// </summary>
    private static string? ResolveXauthority(string sessionClass, string display)
    {
        // Greeter sessions use lightdm's per-display Xauthority file.
        if (string.Equals(sessionClass, "greeter", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(display))
            return $"/var/run/lightdm/root/{display}";
        return null;
    }

    public void Dispose()
    {
        // The per-session and manager subscriptions are released before the connection they were
        // made on.
        foreach (var sub in _lockSubs.Values) sub.Dispose();
        _lockSubs.Clear();
        foreach (var sub in _managerSubs) sub.Dispose();
        _managerSubs.Clear();
        _bus?.Dispose();
    }

    private sealed class CompositeDisposable : IDisposable
    {
        private readonly IDisposable[] _items;
        public CompositeDisposable(params IDisposable[] items) => _items = items;
        public void Dispose()
        {
            foreach (var i in _items)
            {
                // Each item is disposed even if an earlier one throws.
                try { i.Dispose(); } catch { /* best-effort teardown */ }
            }
        }
    }
}

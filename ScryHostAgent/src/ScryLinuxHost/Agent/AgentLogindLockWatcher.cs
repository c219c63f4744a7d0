using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Tmds.DBus;

namespace ScryLinuxHost.Agent;

/// <summary>
/// Lock-state signal source for the Agent. Subscribes to logind's <c>Lock</c> / <c>Unlock</c>
/// signals for the session, plus a <c>LockedHint</c> property watch, on the system D-Bus.
/// Each change is reported through the supplied callback.
/// </summary>
/// <remarks>
/// If the watch cannot be set up (no system bus, session not resolvable), a warning is logged
/// and the lock state stays unlocked; capture is unaffected.
/// </remarks>
public sealed class AgentLogindLockWatcher : IAsyncDisposable
{
    private const string Login1Service = "org.freedesktop.login1";
    private const string Login1Path = "/org/freedesktop/login1";
    private readonly ILogger _log;
    private readonly string _sessionId;
    private readonly Action<bool> _onLockChanged;
    private Connection? _bus;
    private readonly List<IDisposable> _subs = new();

    public AgentLogindLockWatcher(ILogger log, string sessionId, Action<bool> onLockChanged)
    {
        _log = log;
        _sessionId = sessionId;
        _onLockChanged = onLockChanged;
    }

    /// <summary>
    /// Connect to the system bus, ask logind for the session object path, and
    /// subscribe to <c>Lock</c> / <c>Unlock</c> + <c>LockedHint</c>. Rethrows
    /// <see cref="OperationCanceledException"/>; any other failure is logged as a warning
    /// and leaves the lock state unlocked.
    /// </summary>
    public async Task StartAsync(System.Threading.CancellationToken ct)
    {
        // Only cancellation escapes; every other failure becomes a warning, so the caller can run
        // without lock reporting.
        try
        {
            string address = Address.System ?? throw new System.InvalidOperationException("No system D-Bus address.");
            _bus = new Connection(address);
            await _bus.ConnectAsync().ConfigureAwait(false);

            // Resolve the logind session object for this session id.
            ObjectPath sessionPath = await _bus.CreateProxy<IAgentLogindManager>(Login1Service, new ObjectPath(Login1Path))
                .GetSessionAsync(_sessionId).ConfigureAwait(false);
            IAgentLogindSession session = _bus.CreateProxy<IAgentLogindSession>(Login1Service, sessionPath);

            // Subscriptions are kept in _subs so DisposeAsync can detach them before the bus
            // connection is disposed.
            _subs.Add(await session.WatchLockAsync(() => OnSignal(locked: true)).ConfigureAwait(false));
            _subs.Add(await session.WatchUnlockAsync(() => OnSignal(locked: false)).ConfigureAwait(false));
            // LockedHint watch as a secondary source; the handler only acts on changes
            // that include "LockedHint" and ignores the other properties.
            try
            {
                _subs.Add(await session.WatchPropertiesAsync(OnSessionPropertiesChanged).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "agent lock: LockedHint property watch unavailable session={Session}", _sessionId);
            }

            // Initial state read, so the host reflects the current state immediately.
            bool initial = false;
            try
            {
                initial = await session.GetAsync<bool>("LockedHint").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "agent lock: initial LockedHint read failed session={Session}", _sessionId);
            }
            _log.LogInformation("agent lock: watching logind session={Session} for Lock/Unlock (initial locked={Locked}); capture continues through lock", _sessionId, initial);
            // The initial state is always reported, even when the read failed; a failed read
            // reports false (unlocked).
            _onLockChanged(initial);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "agent lock: logind lock watch unavailable (no system bus / session unresolved) — lock state stays 'unlocked' session={Session}", _sessionId);
        }
    }

    private void OnSignal(bool locked)
    {
        _log.LogInformation("agent lock: logind {Signal} session={Session}", locked ? "Lock" : "Unlock", _sessionId);
        // The callback runs on a D-Bus signal thread; an exception from it is logged at debug
        // level and never reaches the bus dispatcher.
        try { _onLockChanged(locked); }
        catch (Exception ex) { _log.LogDebug(ex, "agent lock: onLockChanged threw"); }
    }

    /// <summary>
    /// Handler for the session's <c>PropertiesChanged</c>: scans the changed properties and
    /// acts only on a boolean <c>LockedHint</c>; other properties are ignored.
    /// </summary>
    private void OnSessionPropertiesChanged(Tmds.DBus.PropertyChanges changes)
    {
        // Changed may be null for a signal that only invalidates properties; it is then treated as
        // empty.
        foreach (KeyValuePair<string, object> kvp in changes.Changed ?? System.Array.Empty<KeyValuePair<string, object>>())
        {
            if (!string.Equals(kvp.Key, "LockedHint", System.StringComparison.Ordinal)) continue;
            // A LockedHint value that is not a boolean is skipped, not reported.
            if (kvp.Value is not bool isLocked) continue;
            _log.LogInformation("agent lock: LockedHint={Locked} session={Session}", isLocked, _sessionId);
            try { _onLockChanged(isLocked); }
            catch (Exception ex) { _log.LogDebug(ex, "agent lock: onLockChanged threw"); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (IDisposable s in _subs)
        {
            try { s.Dispose(); } catch { /* best-effort */ }
        }
        _subs.Clear();
        // The bus is disposed after the subscriptions so no handler can fire on a torn-down
        // connection mid-loop.
        _bus?.Dispose();
        await Task.CompletedTask;
    }
}

// tmds D-Bus proxies for the logind manager + session interfaces this Agent subscribes to.

/// <summary>tmds D-Bus proxy for <c>org.freedesktop.login1.Manager</c> (get-session-by-id).</summary>
[Tmds.DBus.DBusInterface("org.freedesktop.login1.Manager")]
public interface IAgentLogindManager : Tmds.DBus.IDBusObject
{
    Task<Tmds.DBus.ObjectPath> GetSessionAsync(string sessionId);
}

/// <summary>tmds D-Bus proxy for <c>org.freedesktop.login1.Session</c> (Lock/Unlock + LockedHint).</summary>
[Tmds.DBus.DBusInterface("org.freedesktop.login1.Session")]
public interface IAgentLogindSession : Tmds.DBus.IDBusObject
{
    Task<IDisposable> WatchLockAsync(Action handler);
    Task<IDisposable> WatchUnlockAsync(Action handler);
    /// <summary>
    /// Watch <c>PropertiesChanged</c> for the session object; the caller filters by the
    /// changed property name.
    /// </summary>
    Task<IDisposable> WatchPropertiesAsync(Action<Tmds.DBus.PropertyChanges> handler);
    Task<T> GetAsync<T>(string prop);
}

namespace Scry.Client;

/// <summary>
/// How the Client's DEVICE LIST learns a registered host has come online.
///
/// This is not a steady poll of the presence. It is a bounded ladder: one read per rung, at
/// growing gaps, stopping as soon as the device shows online or the rungs are spent.
/// </summary>
public sealed class RegisteredSettleLadder : IDisposable
{
    /// <summary>
    /// Gaps between settle reads on ONE device: 1.5 s, 3 s, 5 s, 10 s, 15 s — 34.5 s in total.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Gaps =
    [
        TimeSpan.FromSeconds(1.5),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(15),
    ];

    private readonly IDeviceListScheduler _scheduler;
    private readonly Action _requestRead;
    private readonly Func<string, bool> _isOnline;
    private readonly object _gate = new();
    private readonly Dictionary<string, IDisposable> _timers = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <param name="requestRead">Requests ONE read. The call may legitimately be absorbed, and
    /// the ladder simply tries again next rung.</param>
    /// <param name="isOnline">Whether the device list already shows the device online.</param>
    public RegisteredSettleLadder(
        IDeviceListScheduler scheduler, Action requestRead, Func<string, bool> isOnline)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _requestRead = requestRead ?? throw new ArgumentNullException(nameof(requestRead));
        _isOnline = isOnline ?? throw new ArgumentNullException(nameof(isOnline));
    }

    /// <summary>
    /// Starts the ladder for a device. A device already running one is replaced, not duplicated.
    /// </summary>
    public void Start(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        Schedule(deviceId, rung: 0);
    }

    /// <summary>Stops every device's ladder.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            foreach (var timer in _timers.Values) timer.Dispose();
            _timers.Clear();
        }
    }

    /// <summary>
    /// Setting _disposed first stops any Fire already in progress from scheduling a new timer after
    /// Stop clears them.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
        Stop();
    }

    private void Schedule(string deviceId, int rung)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Replacing the pending timer first means a device never has two ladders running at
            // once.
            if (_timers.Remove(deviceId, out var previous)) previous.Dispose();
            // Past the last rung the device is already removed from _timers, so nothing is left to
            // cancel.
            if (rung >= Gaps.Count) return; // spent — a device that never registered just stops asking
            // The rung is captured in the callback so Fire knows which gap comes next.
            _timers[deviceId] = _scheduler.After(Gaps[rung], () => Fire(deviceId, rung));
        }
    }

    private void Fire(string deviceId, int rung)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Removing the entry under the lock lets Stop or a new Start race this firing without
            // disposing a timer twice.
            _timers.Remove(deviceId);
        }

        // A failing check reads as offline, which keeps the ladder running one rung longer.
        bool online;
        // The online check and the read request run outside the lock so a slow or re-entrant
        // callback cannot block Start or Stop.
        try { online = _isOnline(deviceId); } catch { online = false; }
        if (online) return;

        try { _requestRead(); }
        catch
        {
            // A transient failure must not be what ends the ladder.
        }
        // If Start replaced this ladder while it was firing, this reschedule restarts it from the
        // next rung of this older ladder.
        Schedule(deviceId, rung + 1);
    }
}

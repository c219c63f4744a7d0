namespace Scry.Shared.Ipc;

/// <summary>
/// Owns the helper's audio capture for ONE session and reconciles it against a
/// mid-session change of the SERVICE's audio preferences, without bouncing the
/// session.
/// </summary>
/// <remarks>
/// <para>
/// Capture starts once the helper is ready; the plan it started from is recorded
/// so that later switch changes are turned into the stop/start commands that move
/// capture to the new plan.
/// </para>
/// <para>
/// All transitions run under one gate. <see cref="EndAsync"/> closes the session,
/// after which neither <see cref="HelperReadyAsync"/> nor
/// <see cref="SwitchesChangedAsync"/> starts anything.
/// </para>
/// </remarks>
public sealed class HostAudioSession
{
    private readonly HostAudioSwitchState _switches;
    private readonly Func<AudioStopBody, Task> _stop;
    private readonly Func<AudioStartBody, Task> _start;

    /// <summary>
    /// The plan the CURRENT capturer was started with, or null while nothing is
    /// capturing. This — not the switches — is the reconciliation barrier.
    /// </summary>
    private HostAudioPlan? _helperPlan;
    private bool _ended;

    /// <summary>Serialises capture start/stop across the ready path, switch changes and End.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="stop">Sends a stop command.</param>
    /// <param name="start">Sends a start command.</param>
    public HostAudioSession(
        HostAudioSwitchState switches,
        Func<AudioStopBody, Task> stop,
        Func<AudioStartBody, Task> start)
    {
        _switches = switches;
        _stop = stop;
        _start = start;
    }

    /// <summary>The plan the current switches decide.</summary>
    public HostAudioPlan Plan => _switches.Plan;

    /// <summary>
    /// Arms the gate for a new session and forgets the previous session's plan.
    /// Runs under the same gate as <see cref="EndAsync"/>, so an in-flight
    /// <see cref="HelperReadyAsync"/> from the previous session cannot interleave
    /// with it.
    /// </summary>
    public async Task BeginSessionAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Clearing both under the gate means a ready call queued from the old session either
            // ran before this or sees a fresh session.
            _ended = false;
            _helperPlan = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called once the helper is ready: starts capture when the CURRENT switches
    /// call for it, and records what it started from so later changes can be
    /// reconciled. A no-op after <see cref="EndAsync"/>.
    /// </summary>
    public async Task HelperReadyAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A recorded plan means ready already ran this session, so a repeated ready signal
            // never sends a second start.
            if (_ended || _helperPlan is not null) return;
            var plan = _switches.Plan;
            _helperPlan = plan;
            // Always record the plan once we know it, whether or not it starts
            // capture, so a later change (None → Microphone, say) is seen as a
            // change rather than as "nothing desired before".
            if (plan.SendsAudio)
                await _start(plan.ToStartBody()).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called after the service's preferences changed: once the helper is ready,
    /// sends the stop/start commands that move capture from the recorded plan to
    /// the one the current switches decide. A no-op before
    /// <see cref="HelperReadyAsync"/> and after <see cref="EndAsync"/>.
    /// </summary>
    public async Task SwitchesChangedAsync(string stopReason)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ended) return;
            // Null means the helper is not ready yet; the ready path will read the current
            // switches itself.
            if (_helperPlan is not HostAudioPlan current) return;
            var desired = _switches.Plan;
            // Recorded before sending, so if a command throws the next change is computed from the
            // desired plan rather than retrying the old one.
            _helperPlan = desired;
            // Commands are awaited in the order given, one at a time, so a stop reaches the helper
            // before the matching start.
            foreach (var command in HostAudioPlan.ChangeCommands(current, desired, stopReason))
            {
                switch (command)
                {
                    case AudioStopBody stop:
                        await _stop(stop).ConfigureAwait(false);
                        break;
                    case AudioStartBody start:
                        await _start(start).ConfigureAwait(false);
                        break;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ends the session: no further reconciliation.
    /// </summary>
    public async Task EndAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Leaves _helperPlan in place; only BeginSessionAsync clears it, so nothing reconciles
            // until a new session begins.
            _ended = true;
        }
        finally
        {
            _gate.Release();
        }
    }
}

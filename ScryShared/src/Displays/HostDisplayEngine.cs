namespace Scry.Shared.Displays;

/// <summary>
/// The outcome of one request or one event, as the host describes the screen after it.
/// Every request answers, so the client always knows where the picture stands. The grace
/// timer and a restore answer from here too.
/// </summary>
/// <param name="Mode"><c>client</c> or <c>host</c>.</param>
/// <param name="Detail"><c>null</c> on success; otherwise why the mode was kept.</param>
/// <param name="Changed">Whether the engine touched the screen.</param>
/// <param name="Reason"><see cref="HostDisplayEngine.ReasonRequest"/>, <c>restore</c> or
/// <c>grace</c>.</param>
public sealed record HostDisplayOutcome(
    bool Ok,
    string? Detail,
    string Mode,
    int Width,
    int Height,
    int PixelWidth,
    int PixelHeight,
    bool Changed,
    string Reason);

/// <summary>
/// The host side of display management: matching the host's monitor mode to what the
/// client's screen asks for, and putting it back once it is over.
/// Nothing here knows a transport, a window or the clock.
/// </summary>
public sealed class HostDisplayEngine
{
    /// <summary>The answer to a request from the client.</summary>
    public const string ReasonRequest = "request";

    /// <summary>
    /// The grace timer fired: the client did not reconnect in time.
    /// </summary>
    public const string ReasonGrace = "grace";

    /// <summary>
    /// The host put its own monitors back on its own account rather than on a client's request.
    /// </summary>
    public const string ReasonRestore = "restore";

    private readonly HostDisplayRestoreSchedule schedule = new();

    /// <summary>
    /// The backoff between re-attempts of a failed restore.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RestoreRetryDelays =
        [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(120)];

    private readonly IHostDisplaySystem system;
    private string? originalDevice;     // set while we hold the device
    private HostDisplayModeInfo? originalMode;
    private HostDisplayModeInfo? appliedByUs;
    private HostDisplayClientScreen? lastClient;
    private bool changed;

    // Set when the last attempt to put the monitors back failed, and cleared at the start of
    // each new request.
    private bool restoreFailed;

    /// <param name="system">The host's screens; tests pass a fake.</param>
    public HostDisplayEngine(IHostDisplaySystem system) => this.system = system;

    /// <summary>"host" when the monitors are as the user had them, "client" while we hold them.</summary>
    public string AppliedMode => originalDevice is null ? "host" : "client";

    /// <summary>The device whose original mode we hold, or <c>null</c>.</summary>
    public string? HeldDevice => originalDevice;

    /// <summary>
    /// Supervision of the grace timer.
    /// </summary>
    public HostDisplayRestoreSchedule Schedule => schedule;

    /// <summary>
    /// Whether <paramref name="device"/> has a readable current mode and usable modes to
    /// change among.
    /// </summary>
    public bool CanChange(string device) =>
        system.CurrentMode(device) is { } current &&
        HostDisplayPolicy.CanChange(HostDisplayPolicy.UsableModes(system.ListModes(device), current.BitsPerPixel));

    /// <summary>
    /// Applies, or re-applies, a request, and answers where the picture now stands.
    /// </summary>
    /// <param name="capturedDevice">The display under the streamed window right now.</param>
    public HostDisplayOutcome Request(
        HostDisplayRequestMode mode,
        HostDisplayClientScreen? client,
        string capturedDevice)
    {
        // Cancelling first means a grace expiry already in flight finds its generation stale and
        // is discarded in GraceFired.
        schedule.Cancel();   // a genuine request is live state: the pending return is stale
        // A new request starts from a clean state, so any owed restore retry is dropped here; only
        // a later PutBack can set it again.
        restoreFailed = false;
        changed = false;
        string? detail;
        switch (mode)
        {
            case HostDisplayRequestMode.Host:
                detail = RestoreOriginal();
                break;

            case HostDisplayRequestMode.Client when client is { } asked:
                detail = MatchClient(asked, capturedDevice);
                // The client screen is remembered only on success, so DisplaySwitched re-applies
                // only a screen that was actually granted.
                if (detail is null) { lastClient = asked; }
                break;

            case HostDisplayRequestMode.Client:
                detail = "noClientScreen";
                break;

            default:
                detail = "unsupported";
                break;
        }
        return Describe(capturedDevice, detail, ReasonRequest);
    }

    /// <summary>
    /// The client's connection is gone. Arms a clock rather than acting, because a client
    /// may connect again, and acting at once would flash the host's native desktop mode.
    /// </summary>
    public int? SessionEnded() => schedule.SessionEnded(originalDevice is not null);

    /// <summary>
    /// Puts the host's monitors back because nobody reconnected. An expiry the host had since
    /// cancelled must be discarded rather than acted on, which is what the generation is for.
    /// </summary>
    public HostDisplayOutcome? GraceFired(int generation, string capturedDevice)
    {
        // A generation the schedule no longer expects is dropped, so the result is null and the
        // screen is left as it is.
        if (!schedule.GraceFired(generation)) { return null; }
        return PutBack(capturedDevice, ReasonGrace);
    }

    /// <summary>
    /// The host said to give the monitors back, now. A host with none held has nothing to
    /// give back, so it answers <c>null</c>.
    /// </summary>
    public HostDisplayOutcome? RestoreNow(string capturedDevice)
    {
        schedule.Cancel();
        // Cancelling first stops a pending grace expiry from restoring a second time after this
        // one.
        return originalDevice is null ? null : PutBack(capturedDevice, ReasonRestore);
    }

    /// <summary>
    /// Whether the last attempt to put the monitors back failed and is owed a retry.
    /// </summary>
    public bool NeedsRestoreRetry => restoreFailed && originalDevice is not null;

    /// <summary>
    /// Retries the put-back that failed, and does nothing otherwise.
    /// </summary>
    public HostDisplayOutcome? RetryRestore(string capturedDevice) =>
        NeedsRestoreRetry ? PutBack(capturedDevice, ReasonRestore) : null;

    /// <summary>
    /// The window's picture moved to another monitor. Answers the most recent client screen
    /// on the new device. A move that lands on the device already held is <c>null</c>, and so
    /// is a move when we hold nothing or no client has been granted.
    /// </summary>
    public HostDisplayOutcome? DisplaySwitched(string newDevice)
    {
        // A device name compares without regard to case, here and in MatchClient.
        if (originalDevice is null || lastClient is not { } client ||
            string.Equals(originalDevice, newDevice, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // changed is reset so the answer reports only what this switch did to the screen.
        changed = false;
        string? detail = MatchClient(client, newDevice);
        if (detail is null) { lastClient = client; }
        return Describe(newDevice, detail, ReasonRequest);
    }

    /// <summary>
    /// Something about the screen changed, so decide whether the mode we applied still
    /// stands. Answers <c>null</c> when we hold nothing or our mode is still in place;
    /// otherwise the hold is dropped and the screen as it now is gets described.
    /// </summary>
    public HostDisplayOutcome? DisplaysChanged(string? capturedDevice)
    {
        if (originalDevice is not { } device || appliedByUs is not { } applied)
        {
            return null;
        }
        // Still ours: the mode we applied is still in place.
        if (system.CurrentMode(device) is { } now && now.SameMode(applied))
        {
            return null;
        }
        // Gone: there is no screen of ours left to put back.
        Forget();
        changed = false;
        // A null capturedDevice falls back to the device that was held.
        return Describe(capturedDevice ?? device, null, ReasonRestore);
    }

    /// <summary>
    /// The answer, from whatever the screen is now. The device's scale is the whole
    /// conversion: the physical mode over it gives the logical size.
    /// </summary>
    public HostDisplayOutcome Describe(string device, string? detail, string reason)
    {
        HostDisplayModeInfo? mode = system.CurrentMode(device);
        double scale = system.Scale(device);
        // A scale that is zero, negative, NaN or infinite would give a meaningless logical size,
        // so it counts as 1. For example, 3840x2160 at scale 1.5 gives 2560x1440.
        if (!double.IsFinite(scale) || scale <= 0) { scale = 1.0; }
        // An unreadable mode is described as 0x0 rather than failing the answer.
        int pixelWidth = mode?.PixelWidth ?? 0;
        int pixelHeight = mode?.PixelHeight ?? 0;
        return new HostDisplayOutcome(
            Ok: detail is null,
            Detail: detail,
            AppliedMode,
            Width: (int)Math.Round(pixelWidth / scale, MidpointRounding.AwayFromZero),
            Height: (int)Math.Round(pixelHeight / scale, MidpointRounding.AwayFromZero),
            PixelWidth: pixelWidth,
            PixelHeight: pixelHeight,
            changed,
            reason);
    }

    private HostDisplayOutcome PutBack(string capturedDevice, string reason)
    {
        // A null capturedDevice falls back to the held device, and then to an empty name when
        // nothing is held.
        string device = capturedDevice ?? originalDevice ?? string.Empty;
        changed = false;
        string? detail = RestoreOriginal();
        // An attempt that failed while there is still an original mode held owes a retry.
        restoreFailed = detail is not null && originalDevice is not null;
        return Describe(device, detail, reason);
    }

    /// <summary>
    /// Finds, and applies, a mode matching <paramref name="client"/> on
    /// <paramref name="device"/>; <c>null</c> on success, otherwise the reason it could not,
    /// and the screen then keeps what it had.
    /// </summary>
    private string? MatchClient(HostDisplayClientScreen client, string device)
    {
        // Back to the host's original mode when the request came from another monitor.
        if (originalDevice is not null && !string.Equals(originalDevice, device, StringComparison.OrdinalIgnoreCase) &&
            RestoreOriginal() is { } reason)
        {
            return reason;
        }

        if (system.CurrentMode(device) is not { } current)
        {
            return "readMode";
        }

        IReadOnlyList<HostDisplayModeInfo> modes =
            HostDisplayPolicy.UsableModes(system.ListModes(device), current.BitsPerPixel);

        if (HostDisplayPolicy.BestMode(
                HostDisplayPolicy.Candidates(modes, system.Scale(device)),
                client,
                current.RefreshHz) is not { } best)
        {
            return "noMatch";
        }

        // best.Index points back into modes, so the candidates must be built from this same list
        // in the same order.
        HostDisplayModeInfo wanted = modes[best.Index];
        // The original is captured only on the first change, so re-matching on the same device
        // keeps the user's true mode rather than a mode we applied ourselves.
        bool firstChange = originalDevice is null;
        if (firstChange) { originalDevice = device; originalMode = current; }

        // When the best mode is already the current one, nothing is applied and appliedByUs stays
        // unset, so DisplaysChanged and RestoreOriginal have nothing of ours to watch or undo.
        if (!wanted.SameMode(current))
        {
            if (!system.Apply(device, wanted))
            {
                // Unheld before answering, so a refused change does not leave a held original.
                if (firstChange) { Forget(); }
                return "changeMode";
            }
            changed = true;
            // Verified, not just asked.
            if (system.CurrentMode(device) is not { } verified || !verified.SameMode(wanted))
            {
                // The device never reached the mode we applied: put it back and unhold it.
                system.Restore(device);
                Forget();
                return "changeMode";
            }
            appliedByUs = wanted;
        }
        return null;
    }

    /// <summary>Restores the host's original mode. Returns the failure reason, or null.</summary>
    private string? RestoreOriginal()
    {
        if (originalDevice is not { } device)
        {
            // Nothing was changed, so nothing can be left to restore.
            lastClient = null;
            return null;
        }

        // A user or shell action that reverted our change already put the mode where it
        // belongs, so only a mode that is still ours is restored.
        if (system.CurrentMode(device) is { } now &&
            appliedByUs is { } applied &&
            now.SameMode(applied) &&
            !now.SameMode(originalMode.GetValueOrDefault()))
        {
            // On failure the hold is kept, so NeedsRestoreRetry can see it and a later retry can
            // try again.
            if (!system.Restore(device))
            {
                return "restoreMode";
            }
            changed = true;
        }
        Forget();
        return null;
    }

    private void Forget()
    {
        originalDevice = null;
        originalMode = null;
        appliedByUs = null;
        lastClient = null;
        // Forgetting also clears any owed retry, because with nothing held there is nothing to
        // retry.
        restoreFailed = false;
    }
}

namespace ScryLinuxHost.Service.Services;

/// <summary>What to do about the connected viewer's worker when a session goes active.</summary>
public enum SwapAction
{
    /// <summary>No change — the worker already runs the right posture for the active session, or the
    /// session isn't graphical at all.</summary>
    None,
    /// <summary>Stop any running capture/input worker.</summary>
    SuspendToNone,
    /// <summary>Stop the user worker and start the greeter worker on the greeter session's display.</summary>
    StartGreeter,
    /// <summary>Stop the greeter worker (if any) and start the user worker on the incoming session's
    /// own display — a user logged in, or a returning greeter is now switching to its own session.</summary>
    StartUser,
}

/// <summary>Result of <see cref="WorkerSwapPlan.Decide"/> — what to do plus whether to tear down first.</summary>
public readonly record struct WorkerSwapPlan(SwapAction Action, bool StopCurrent)
{
    /// <summary>Already on the right posture — nothing to do.</summary>
    public static readonly WorkerSwapPlan NoOp = new(SwapAction.None, StopCurrent: false);

    /// <summary>Classify an incoming session by class and display — the pure rule applied to a session
    /// going active. Greeter is matched by sd-login class alone; every other session is
    /// <see cref="IncomingSessionKind.GraphicalUser"/> when it has a display (regardless of class) and
    /// <see cref="IncomingSessionKind.NonGraphical"/> otherwise, so a graphical user session gets the
    /// full <see cref="SwapAction.StartUser"/> posture.</summary>
    public static IncomingSessionKind Classify(string sessionClass, string display)
    {
        // Greeter wins on class alone, before the display check, so a greeter session without a
        // display still gets StartGreeter rather than being treated as non-graphical.
        if (string.Equals(sessionClass, "greeter", StringComparison.OrdinalIgnoreCase))
        {
            return IncomingSessionKind.Greeter;
        }
        // Null and empty display both count as non-graphical; any class other than greeter with a
        // display, including "user" or an unknown class, becomes GraphicalUser.
        return string.IsNullOrEmpty(display) ? IncomingSessionKind.NonGraphical : IncomingSessionKind.GraphicalUser;
    }

    /// <summary>Decide what to do, given the worker that's currently running and the session that just
    /// became active. Pure — no sockets, no subprocesses — so the state machine is testable without
    /// touching the worker path.
    ///
    /// <paramref name="incomingKind"/>: <see cref="IncomingSessionKind.Greeter"/> for a greeter session;
    /// <see cref="IncomingSessionKind.NonGraphical"/> leaves the worker untouched; every other kind is
    /// treated as a graphical user session.</summary>
    public static WorkerSwapPlan Decide(
        WorkerPosture currentPosture,
        string currentSessionId,
        bool currentAlive,
        IncomingSessionKind incomingKind,
        string incomingSessionId)
    {
        // Any posture other than None counts as a running worker, even a dead one, so a crashed
        // worker is still stopped before the replacement starts.
        bool hasWorker = currentPosture != WorkerPosture.None;

        // The no-op cases need the same posture, a live worker and an ordinal-equal session id;
        // failing any one of them forces a restart.
        switch (incomingKind)
        {
            case IncomingSessionKind.Greeter:
            {
                // Already running the greeter for this session — nothing to do.
                if (currentPosture == WorkerPosture.Greeter
                    && currentAlive
                    && string.Equals(currentSessionId, incomingSessionId, StringComparison.Ordinal))
                {
                    return NoOp;
                }
                // A greeter posture with a different session id, or a dead greeter worker, falls
                // through to here and restarts the greeter.
                return new WorkerSwapPlan(SwapAction.StartGreeter, StopCurrent: hasWorker);
            }
            case IncomingSessionKind.NonGraphical:
                // tty, remote-ssh, no graphical session — leave the current worker as it is.
                return NoOp;
            case IncomingSessionKind.GraphicalUser:
            // Unknown enum values share the graphical-user branch, so a new kind defaults to
            // starting a user worker rather than doing nothing.
            default:
            {
                // Already running a user worker for exactly this session and it's alive — don't churn.
                if (currentPosture == WorkerPosture.User
                    && currentAlive
                    && string.Equals(currentSessionId, incomingSessionId, StringComparison.Ordinal))
                {
                    return NoOp;
                }
                // A greeter worker for the same session id still gets StartUser here, because only
                // a User posture can match the no-op check.
                return new WorkerSwapPlan(SwapAction.StartUser, StopCurrent: hasWorker);
            }
        }
    }
}

/*
 * Runs a remote session's connection lifecycle as a pure fold. Step takes the current
 * LifecycleState, one event and the time in seconds, and returns a new state plus an ordered list
 * of effects for the caller to run: pills, analytics tracks, keyframe requests, codec switches,
 * rebuilds and teardown. Connection-scoped events act only when their connection number matches
 * the live state's ConnectionId, so answers from a superseded connection fall through unchanged.
 * Every timeout is a due time held in the state and checked on Tick, so the caller must tick
 * regularly with the same clock it passes as now. Phases run Connecting to Connected, from
 * Connected to Recovering or Rebuilding, and end in Failed through Fail, which emits a teardown
 * every time.
 */
using System.Collections.Immutable;

namespace Scry.Client;

/// <summary>The lifecycle as a pure transition function.</summary>
///
/// This is the exact port of internal/agent/session_lifecycle.go — constants, emitted
/// analytics field sets and their order, and failure tones identical everywhere. It never sleeps,
/// dials, or logs: a caller folds transitions and executes the returned effects. Go's `for !aborted()
/// { select { ticker/sig/timerCh } }` is its loop body, run once per input.
internal static class SessionLifecycle
{
    /// <summary>
    /// Durations in seconds, compared with the now values passed to Step; for example a connect
    /// requested at 100 fails as a timeout on the first tick at or after 130.
    /// </summary>
    public const double ConnectSeconds = 30;
    public const double WaitSeconds = 7;
    public const double AttemptSeconds = 12;
    /// <summary>
    /// An episode still unresolved 120 seconds after EpisodeStartedAt fails as Lost at the next
    /// ceiling check.
    /// </summary>
    public const double CeilingSeconds = 120;
    public const double StableSeconds = 30;
    /// <summary>
    /// A direct path that drops less than 6 seconds after coming up is a flap; the second flap in a
    /// row latches RelayOnly.
    /// </summary>
    public const double FlapSeconds = 6;
    public const int FlapLimit = 2;
    /// <summary>
    /// Three host departures within any 12-second span end the session as contested.
    /// </summary>
    public const double TakeoverWindowSeconds = 12;
    public const int TakeoverLimit = 3;
    public const double KeyframeRetrySeconds = 1.5;
    public const double NetworkKickSeconds = 2;
    /// <summary>
    /// First-frame ladder thresholds, measured from FirstFrameClockAt: pill at 3, keyframe request
    /// at 5, codec switch at 10, rebuild at 15, failure at 27.
    /// </summary>
    public const double FirstFramePillSeconds = 3;
    public const double FirstFrameKeyframeSeconds = 5;
    public const double FirstFrameCodecSeconds = 10;
    public const double FirstFrameRebuildSeconds = 15;
    public const double FirstFrameFailSeconds = 27;

    /// <summary>
    /// Indexed by the attempts made so far in the current episode; the last entry repeats.
    /// </summary>
    private static readonly double[] Backoff = { 1, 2, 4, 8, 15 };

    /// <summary>
    /// 1, 2, 4, 8, 15s by attempt number. Exposed so the same rule runs in CI and in the binary the
    /// fleet shipped.
    /// </summary>
    public static double BackoffSeconds(int attemptsSoFar)
    {
        // The index is clamped at both ends: -3 reads index 0 and gives 1, while 7 reads index 4
        // and gives 15.
        return Backoff[Math.Min(Math.Max(attemptsSoFar, 0), Backoff.Length - 1)];
    }

    /// <summary>Fold one input into the state, returning the new state and the effects to execute.</summary>
    public static (LifecycleState State, IReadOnlyList<LifecycleEffect> Effects) Step(
        LifecycleState state,
        LifecycleEvent ev,
        double now)
    {
        // Handlers append to this list as they run, so the effects keep the order in which the
        // transitions produced them.
        List<LifecycleEffect> fx = new();
        // An event type not listed here leaves the state as it is and produces no effects.
        LifecycleState next = ev switch
        {
            ConnectRequested e => OnConnect(state, e, now, fx),
            UserEnded e => OnUserEnded(state, e, now, fx),
            Tick e => OnTick(state, e, now, fx),
            NetworkLost => OnNetworkLost(state, now, fx),
            NetworkUsable => OnNetworkUsable(state, now, fx),
            // Every connection-scoped input first passes the connection gate at the call site.
            SessionCreated e => Current(state, e.Connection) ? state with { SessionId = e.SessionId } : state,
            CodecNegotiated e => Current(state, e.Connection) ? state with { NegotiatedCodec = NormalizeCodec(e.Codec) } : state,
            IceConnected e => Current(state, e.Connection) ? OnIceConnected(state, e, now, fx) : state,
            IceDropped e => Current(state, e.Connection) ? OnIceDropped(state, e, now, fx) : state,
            SignalClosed e => Current(state, e.Connection) ? OnSignalClosed(state, now, fx) : state,
            HostLeft e => Current(state, e.Connection) ? OnHostLeft(state, now, fx) : state,
            Displaced e => Current(state, e.Connection) ? OnDisplaced(state, e, now, fx) : state,
            Replaced e => Current(state, e.Connection)
                ? Fail(state with { HostLeftAt = ImmutableArray<double>.Empty },
                    SessionFailure.Of(FailureKey.EndReplaced), now, fx)
                : state,
            ByeReceived e => Current(state, e.Connection)
                ? Fail(state, SessionFailure.Of(FailureKey.EndHost), now, fx)
                : state,
            SystemError e => Current(state, e.Connection) ? OnSystemError(state, e, now, fx) : state,
            SetupFailed e => Current(state, e.Connection) ? OnSetupFailed(state, e, now, fx) : state,
            CreateFailed e => Current(state, e.Connection) ? OnCreateFailed(state, e, now, fx) : state,
            FirstFrame e => Current(state, e.Connection) ? OnFirstFrame(state, fx) : state,
            _ => state,
        };
        return (next, fx);
    }

    // MARK: events

    private static bool Current(LifecycleState s, int connection)
        => s.IsLive && connection == s.ConnectionId;

    /// <summary>
    /// Builds a fresh state; only Kind, the decoder capabilities, the connect deadline and an
    /// incremented ConnectionId are carried in.
    /// </summary>
    private static LifecycleState OnConnect(
        LifecycleState s, ConnectRequested e, double now, List<LifecycleEffect> fx)
    {
        // A live session is ended first, so its pill clear, session_ended and teardown come before
        // anything of the new one; OnUserEnded keeps ConnectionId, so the increment below still
        // moves past the old connection.
        if (s.IsLive) s = OnUserEnded(s, new UserEnded("user_ended"), now, fx);
        return new LifecycleState
        {
            Phase = LifecyclePhase.Connecting,
            Kind = e.Kind,
            ConnectionId = s.ConnectionId + 1,
            CanDecodeH264 = e.CanDecodeH264,
            CanDecodeVp8 = e.CanDecodeVp8,
            ConnectDueAt = now + ConnectSeconds,
        };
    }

    private static LifecycleState OnUserEnded(
        LifecycleState s, UserEnded e, double now, List<LifecycleEffect> fx)
    {
        // Only a live state produces effects; ending a state that is not live just resets it.
        if (s.IsLive)
        {
            ClearPill(s, fx);
            // session_ended is tracked only once the session has connected at least once.
            if (s.EverConnected) fx.Add(SessionEnded(s, e.Reason, now));
            fx.Add(new Teardown());
        }
        return new LifecycleState { ConnectionId = s.ConnectionId, Kind = s.Kind };
    }

    private static LifecycleState OnIceConnected(
        LifecycleState s, IceConnected e, double now, List<LifecycleEffect> fx)
    {
        // A relayed path resets the flap count and clears the direct timestamp, so a later drop
        // cannot count as a flap.
        if (e.Relayed)
        {
            s = s with { FlapCount = 0, DirectConnectedAt = null, IceUp = true };
        }
        else
        {
            // The direct connect time is what flap detection measures a later drop against.
            s = s with { DirectConnectedAt = now, IceUp = true };
        }

        switch (s.Phase)
        {
            case LifecyclePhase.Connecting:
                // The first connection clears the connect timeout, tracks session_started once and
                // starts the first-frame clock.
                s = s with { Phase = LifecyclePhase.Connected, ConnectDueAt = null };
                s = MarkStarted(s, now, fx);
                return StartFirstFrameClock(s, now);
            // ICE came back inside the recovery wait, so the session resumes without a rebuild.
            case LifecyclePhase.Recovering:
                return RecoverInPlace(s, e.Frames, now, fx);
            // AttemptPeer is set only by StartAttempt, so this is the rebuilt peer coming up: the
            // backoff and attempt timers stop and a 30-second stability timer starts.
            case LifecyclePhase.Rebuilding when s.AttemptPeer:
                s = s with { Phase = LifecyclePhase.Connected, BackoffDueAt = null, AttemptDueAt = null, StableDueAt = now + StableSeconds };
                s = MarkStarted(s, now, fx);
                s = Reconnected(s, "rebuild", now, fx);
                return StartFirstFrameClock(s, now);
            // The peer from a first-frame rebuild is up; only the in-flight flag clears, and the
            // first-frame clock keeps running, so the 27-second failure still counts from its
            // original start.
            case LifecyclePhase.Connected when s.FirstFrameRebuildInFlight:
                return s with { FirstFrameRebuildInFlight = false };
            default:
                return s;
        }
    }

    private static LifecycleState OnIceDropped(
        LifecycleState s, IceDropped e, double now, List<LifecycleEffect> fx)
    {
        // Captured before clearing, so a drop reported while ICE is already down is ignored below.
        bool wasUp = s.IceUp;
        s = s with { IceUp = false };

        // A repeated pair or relay transition in a quiet state is no news, and flap detection must not
        // read it as one.
        if (s.Phase != LifecyclePhase.Connected || wasUp == false)
        {
            return s;
        }

        // Worked case: direct up at 100 and dropped at 104 gives 4 < 6, so FlapCount becomes 1; a
        // second quick drop makes it 2 and sets RelayOnly. A drop at 110 resets the count to 0.
        if (s.DirectConnectedAt is { } since)
        {
            if (now - since < FlapSeconds)
            {
                int flaps = s.FlapCount + 1;
                s = s with { FlapCount = flaps, RelayOnly = s.RelayOnly || flaps >= FlapLimit };
            }
            else
            {
                s = s with { FlapCount = 0 };
            }
            // Each direct connection is judged only once; the timestamp is reset before recovery.
            s = s with { DirectConnectedAt = null };
        }
        // The trigger string is recorded only if this drop opens a new episode.
        return EnterRecovering(s, e.Failed ? "ice_failed" : "ice_disconnected", now, fx);
    }

    private static LifecycleState OnNetworkLost(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        // The socket death path owns it once it is there; and never on top of a scheduled retry.
        if (s.Phase != LifecyclePhase.Connected || s.FirstFrameRebuildInFlight) return s;
        // The network loss is treated like an ICE drop: recovery starts with its 7-second wait.
        return EnterRecovering(s, "network_lost", now, fx);
    }

    private static LifecycleState OnNetworkUsable(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        // A network kick matters only while a backoff is pending, not during an attempt in flight.
        if (s.Phase != LifecyclePhase.Rebuilding || s.BackoffDueAt is null) return s;

        // Kicks closer than 2 seconds apart are ignored, so a burst of network notifications
        // starts at most one attempt.
        if (s.LastNetworkKickAt is { } last && now - last < NetworkKickSeconds) return s;
        if (CeilingReached(s, now)) return Fail(s, SessionFailure.Of(FailureKey.Lost), now, fx);
        // The kick skips the rest of the backoff and starts the attempt now; the kick time is
        // stored for the debounce.
        return StartAttempt(s with { LastNetworkKickAt = now }, now, fx);
    }

    private static LifecycleState OnSignalClosed(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        // One death produces exactly one attempt, whichever signal saw it.
        if (s.Phase == LifecyclePhase.Rebuilding) return s;
        // When no rebuild is possible the session fails, as Lost if it ever connected and as Error
        // otherwise.
        if (!s.Rebuildable) return Fail(s, SessionFailure.Of(s.EverConnected ? FailureKey.Lost : FailureKey.Error), now, fx);
        return EnterRebuilding(s, "signal_closed", now, fx);
    }

    private static LifecycleState OnHostLeft(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        // Departures older than 12 seconds are pruned before this one is added. With departures at
        // 0 and 5, one at 10 makes three and ends the session; one at 20 keeps only itself, since
        // 20 - 5 = 15.
        ImmutableArray<double> recent =
            s.HostLeftAt.Where(at => now - at <= TakeoverWindowSeconds).ToImmutableArray().Add(now);
        s = s with { HostLeftAt = recent };
        if (recent.Length >= TakeoverLimit)
            return Fail(s, SessionFailure.Of(FailureKey.EndContested), now, fx);
        // The departure is counted before this check, so repeated departures during a rebuild can
        // still end the session as contested.
        if (s.Phase == LifecyclePhase.Rebuilding) return s;
        if (!s.Rebuildable) return Fail(s, SessionFailure.Of(FailureKey.HostLeft), now, fx);
        return EnterRebuilding(s, "host_left", now, fx);
    }

    private static LifecycleState OnDisplaced(
        LifecycleState s, Displaced e, double now, List<LifecycleEffect> fx)
    {
        // The message's session may legitimately be blank; only a different known one means another
        // replica of the host already holds the offer.
        if (!string.IsNullOrEmpty(e.SessionId) &&
            !string.Equals(e.SessionId, s.SessionId, StringComparison.Ordinal)) return s;
        // A blank or matching session id ends the session as displaced.
        return Fail(s with { HostLeftAt = ImmutableArray<double>.Empty },
            SessionFailure.Of(FailureKey.EndDisplaced), now, fx);
    }

    private static LifecycleState OnSystemError(
        LifecycleState s, SystemError e, double now, List<LifecycleEffect> fx)
    {
        // Only the plan and capture codes carry the host's message, cleaned, as the failure text;
        // every other code gets the generic failure.
        SessionFailure failure = e.Code switch
        {
            "host_pro_required" => SessionFailure.Of(FailureKey.HostPlan)
                with { Text = SessionStrings.CleanHostMessage(e.Message) },
            "host_capture_failed" => SessionFailure.Of(FailureKey.HostCapture)
                with { Text = SessionStrings.CleanHostMessage(e.Message) },
            _ => SessionFailure.Of(FailureKey.Generic),
        };
        return Fail(s, failure, now, fx);
    }

    private static LifecycleState OnSetupFailed(
        LifecycleState s, SetupFailed e, double now, List<LifecycleEffect> fx)
    {
        // A rebuild's own setup failure is one more failed attempt, judged by the backoff and the
        // ceiling.
        if (s.Phase == LifecyclePhase.Rebuilding) return s;
        // While a first-frame rebuild is in flight, a setup failure is left to the ladder's own
        // deadline.
        if (s.Phase == LifecyclePhase.Connected && s.FirstFrameRebuildInFlight) return s;
        // Live recovery already has a live session; a signaling hiccup while it is still finding its
        // way back must not end a session that may yet come back on its own.
        if (s.Phase == LifecyclePhase.Recovering) return s;
        // Otherwise the failure carried by the event ends the session.
        return Fail(s, e.Failure, now, fx);
    }

    private static LifecycleState OnCreateFailed(
        LifecycleState s, CreateFailed e, double now, List<LifecycleEffect> fx)
    {
        // These answers cannot change on retry; any other create failure counts as a busy or
        // transient answer.
        bool terminal = e.Failure is CreateFailure.PeerNotAllowed or CreateFailure.Denied
            or CreateFailure.NoDisplay or CreateFailure.CaptureUnavailable or CreateFailure.HostPlan;

        switch (s.Phase)
        {
            case LifecyclePhase.Connecting:
                // During the first connect any create failure ends the session, worded for the
                // session kind.
                return Fail(s, SessionFailure.ForCreate(e.Failure, s.Kind), now, fx);
            // This applies only while an attempt is in flight; a non-terminal answer closes it now
            // through AttemptOver, which fails at the ceiling or schedules the next backoff.
            case LifecyclePhase.Rebuilding when s.AttemptDueAt is not null:
                // A terminal answer ends at once; a busy replacement resolves at the attempt budget.
                return terminal
                    ? Fail(s, SessionFailure.ForCreate(e.Failure, s.Kind), now, fx)
                    : AttemptOver(s, now, fx);
            case LifecyclePhase.Connected when s.FirstFrameRebuildInFlight:
                // During a first-frame rebuild only a terminal answer ends the session; others
                // wait for the ladder.
                return terminal
                    ? Fail(s, SessionFailure.ForCreate(e.Failure, s.Kind), now, fx)
                    : s;
            default:
                return s;
        }
    }

    private static LifecycleState OnFirstFrame(LifecycleState s, List<LifecycleEffect> fx)
    {
        // Only the first frame counts; later ones change nothing.
        if (s.FrameSeen) return s;
        // A pill only over a session that was already running; the first session shows no staged story.
        if (s.Phase == LifecyclePhase.Connected && s.FirstFrameStage > 0) ClearPill(s, fx);
        // The ladder stops. In Connected the pill flag is cleared; in any other phase it keeps its
        // value, so a recovery pill stays up.
        return s with
        {
            FrameSeen = true,
            FirstFrameClockAt = null,
            FirstFrameStage = 0,
            PillShown = s.Phase != LifecyclePhase.Connected && s.PillShown,
        };
    }

    private static LifecycleState OnTick(
        LifecycleState s, Tick e, double now, List<LifecycleEffect> fx)
    {
        // Every clock the four states keep, in arming order — first due wins.
        switch (s.Phase)
        {
            case LifecyclePhase.Connecting:
                // A connect deadline that passes before ICE connects fails as a timeout.
                if (s.ConnectDueAt is { } connect && now >= connect)
                {
                    return Fail(s, SessionFailure.Of(FailureKey.Timeout), now, fx);
                }
                return s;
            case LifecyclePhase.Recovering:
                // Nothing happens during the wait window: an ICE drop at 50 holds until 57. After
                // that, ICE being up resumes the session, and otherwise the ceiling, then
                // rebuildability, decide between failing and rebuilding.
                if (s.WaitDueAt is { } wait && now < wait) return s;
                if (s.IceUp) return RecoverInPlace(s, e.Frames, now, fx);
                if (CeilingReached(s, now)) return Fail(s, SessionFailure.Of(FailureKey.Lost), now, fx);
                if (!s.Rebuildable) return Fail(s, SessionFailure.Of(FailureKey.Lost), now, fx);
                return EnterRebuilding(s, "ice_disconnected", now, fx);
            case LifecyclePhase.Rebuilding:
                // Backoff is checked before attempt expiry.
                if (s.BackoffDueAt is { } backoff)
                {
                    // The ceiling is checked before the backoff completes, so a long episode fails
                    // rather than starting one more attempt.
                    if (CeilingReached(s, now)) return Fail(s, SessionFailure.Of(FailureKey.Lost), now, fx);
                    if (now >= backoff) return StartAttempt(s, now, fx);
                    return s;
                }
                // The attempt budget ran out with no peer: decide between failing and another
                // backoff.
                if (s.AttemptDueAt is { } attempt && now >= attempt) return AttemptOver(s, now, fx);
                return s;
            case LifecyclePhase.Connected:
                return TickConnected(s, e, now, fx);
            default:
                return s;
        }
    }

    private static LifecycleState TickConnected(
        LifecycleState s, Tick e, double now, List<LifecycleEffect> fx)
    {
        // Stability: sustained direct media ends the episode.
        if (s.StableDueAt is { } stable && now >= stable)
        {
            // A reconnect followed by 30 stable seconds closes the episode and zeroes Attempts, so
            // the next episode's backoff starts again at 1 second.
            s = s with { StableDueAt = null, EpisodeStartedAt = null, Attempts = 0 };
        }

        // The keyframe retry.
        if (s.KeyframeRetryDueAt is { } retry && now >= retry)
        {
            // If the frame counter has not moved since recovery, the keyframe is requested once
            // more; the retry fires once either way.
            if (e.Frames == s.FramesAtRecovery)
            {
                fx.Add(new RequestKeyframe("ice_reconnect_retry"));
            }
            s = s with { KeyframeRetryDueAt = null };
        }

        // The ladder runs only until a first frame arrives, and only while its clock is armed.
        if (s.FrameSeen || s.FirstFrameClockAt is not { } clock) return s;

        // The no-first-frame ladder, one stage per failure shape.
        double age = now - clock;
        // Failure is checked first, so a tick 27 seconds or more in fails without running the
        // earlier stages.
        if (age >= FirstFrameFailSeconds)
            return Fail(s, SessionFailure.Of(FailureKey.NoVideo), now, fx);
        // Each stage fires once and in order; a tick that jumps from 2 to 12 seconds runs stages
        // one, two and three in the same step.
        if (s.FirstFrameStage < 1 && age >= FirstFramePillSeconds)
            s = Pill(s with { FirstFrameStage = 1 }, "Recovering session…", fx);
        if (s.FirstFrameStage < 2 && age >= FirstFrameKeyframeSeconds)
        {
            s = Pill(s with { FirstFrameStage = 2 }, "Asking the host for a fresh frame…", fx);
            fx.Add(new RequestKeyframe("no_first_frame_5s"));
        }
        if (s.FirstFrameStage < 3 && age >= FirstFrameCodecSeconds)
        {
            s = s with { FirstFrameStage = 3 };
            // The stage advances even when the other codec cannot be decoded, in which case no
            // switch or pill is emitted.
            if (OtherDecodableCodec(s) is { } other)
            {
                s = Pill(s, "Trying a different video codec…", fx);
                fx.Add(new SwitchCodec(WireCodec(other), "keyframe_request_failed"));
            }
        }
        if (s.FirstFrameStage < 4 && age >= FirstFrameRebuildSeconds)
        {
            s = s with { FirstFrameStage = 4 };
            // FirstFrameRebuildUsed limits this to one such rebuild; EnterRebuilding and
            // StartAttempt leave the flag set.
            if (s.Rebuildable && !s.FirstFrameRebuildUsed)
            {
                s = Pill(s, "Reconnecting…", fx);
                // Invalidate the diagnosed connection itself, so no late answer can negotiate onto the
                // session the takeover is about to replace.
                s = s with
                {
                    FirstFrameRebuildUsed = true,
                    FirstFrameRebuildInFlight = true,
                    ConnectionId = s.ConnectionId + 1,
                    SessionId = null,
                    IceUp = false,
                    DirectConnectedAt = null,
                };
                // The alternative codec is worked out before NegotiatedCodec is reset on the next
                // line, so the rebuild asks for the codec other than the one that failed.
                fx.Add(new Rebuild(s.ConnectionId, s.RelayOnly, OtherDecodableCodec(s)));
                s = s with { NegotiatedCodec = NegotiatedCodecs.Unknown };
            }
        }

        return s;
    }

    // MARK: transitions

    private static LifecycleState EnterRecovering(
        LifecycleState s, string trigger, double now, List<LifecycleEffect> fx)
    {
        // The episode is opened before the phase changes, so session_reconnecting is tracked only
        // for the first trigger.
        s = OpenEpisode(s, trigger, now, fx);
        s = s with { Phase = LifecyclePhase.Recovering, WaitDueAt = now + WaitSeconds,
                     StableDueAt = null, KeyframeRetryDueAt = null };
        // The recovery pill goes up at once, and 7 seconds are allowed for ICE to return.
        return Pill(s, "Reconnecting…", fx);
    }

    private static LifecycleState EnterRebuilding(
        LifecycleState s, string trigger, double now, List<LifecycleEffect> fx)
    {
        // ClearPill reads the state before PillShown is reset below.
        s = OpenEpisode(s, trigger, now, fx);
        ClearPill(s, fx);
        // Every Connected and Recovering clock is cleared; the first backoff of an episode uses
        // Attempts 0, so it is 1 second.
        return s with
        {
            Phase = LifecyclePhase.Rebuilding,
            PillShown = false,
            ConnectDueAt = null,
            WaitDueAt = null,
            StableDueAt = null,
            KeyframeRetryDueAt = null,
            FirstFrameClockAt = null,
            FirstFrameStage = 0,
            FirstFrameRebuildInFlight = false,
            AttemptDueAt = null,
            AttemptPeer = false,
            BackoffDueAt = now + BackoffSeconds(s.Attempts),
        };
    }

    private static LifecycleState StartAttempt(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        // Each attempt takes a new ConnectionId, so the previous peer's events fail the connection
        // gate. Attempts rises, so failed attempts are followed by backoffs of 2, 4, 8, 15, 15
        // seconds.
        s = s with
        {
            ConnectionId = s.ConnectionId + 1,
            Attempts = s.Attempts + 1,
            AttemptPeer = true,
            BackoffDueAt = null,
            AttemptDueAt = now + AttemptSeconds,
            SessionId = null,
            IceUp = false,
            FrameSeen = false,
            NegotiatedCodec = NegotiatedCodecs.Unknown,
            // The fresh peer may relay even where the old one was direct.
            DirectConnectedAt = null,
        };
        // A rebuild attempt asks for no particular codec.
        fx.Add(new Rebuild(s.ConnectionId, s.RelayOnly, null));
        return s;
    }

    private static LifecycleState AttemptOver(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        if (CeilingReached(s, now)) return Fail(s, SessionFailure.Of(FailureKey.Lost), now, fx);
        // The next backoff is sized by the attempts made so far.
        return s with { AttemptDueAt = null, BackoffDueAt = now + BackoffSeconds(s.Attempts) };
    }

    private static LifecycleState RecoverInPlace(
        LifecycleState s, long frames, double now, List<LifecycleEffect> fx)
    {
        // The pill clear uses the flag before it is reset below.
        ClearPill(s, fx);
        s = s with
        {
            Phase = LifecyclePhase.Connected,
            PillShown = false,
            WaitDueAt = null,
            StableDueAt = now + StableSeconds,
            KeyframeRetryDueAt = now + KeyframeRetrySeconds,
            FramesAtRecovery = frames,
        };
        // A keyframe is requested at once, and the retry 1.5 seconds later fires only if no frames
        // arrived.
        fx.Add(new RequestKeyframe("ice_reconnect"));
        s = Reconnected(s, "in_place", now, fx);
        // A session that had already drawn a frame skips the first-frame ladder.
        return s.FrameSeen ? s : StartFirstFrameClock(s, now);
    }

    private static LifecycleState Fail(
        LifecycleState s, SessionFailure failure, double now, List<LifecycleEffect> fx)
    {
        ClearPill(s, fx);
        // The analytics event depends on whether the session ever connected: session_ended with
        // duration if so, session_failed otherwise.
        fx.Add(s.EverConnected ? SessionEnded(s, failure.Reason, now) : SessionFailed(s, failure.Reason));
        fx.Add(new ShowFailure(failure));
        fx.Add(new Teardown());
        // A fresh state keeps only identity, history and the failure; Latched is set for failures
        // whose tone is Ended.
        return new LifecycleState
        {
            Phase = LifecyclePhase.Failed,
            Kind = s.Kind,
            ConnectionId = s.ConnectionId,
            EverConnected = s.EverConnected,
            Failure = failure,
            Latched = failure.Tone == FailureTone.Ended,
        };
    }

    private static LifecycleState OpenEpisode(
        LifecycleState s, string trigger, double now, List<LifecycleEffect> fx)
    {
        // An episode already open keeps its start time and attempt count, and is tracked only
        // once.
        if (s.EpisodeStartedAt is not null) return s;
        Dictionary<string, object?> fields = Common(s);
        fields["trigger"] = trigger;
        fx.Add(new Track("session_reconnecting", fields));
        return s with { EpisodeStartedAt = now, Attempts = 0 };
    }

    private static LifecycleState MarkStarted(LifecycleState s, double now, List<LifecycleEffect> fx)
    {
        // session_started is tracked once per state lifetime, and StartedAt anchors the ended
        // duration.
        if (s.EverConnected) return s;
        fx.Add(new Track("session_started", Common(s)));
        return s with { EverConnected = true, StartedAt = now };
    }

    private static LifecycleState Reconnected(
        LifecycleState s, string method, double now, List<LifecycleEffect> fx)
    {
        // Outside an episode there is nothing to report. Worked case: episode opened at 10 and
        // reconnected at 13.25 gives elapsed_ms 3250.
        if (s.EpisodeStartedAt is not { } since) return s;
        Dictionary<string, object?> fields = Common(s);
        fields["method"] = method;
        fields["attempts"] = s.Attempts;
        fields["elapsed_ms"] = (long)Math.Round((now - since) * 1000);
        fields["relay_only"] = s.RelayOnly;
        fx.Add(new Track("session_reconnected", fields));
        return s with { Reconnects = s.Reconnects + 1 };
    }

    private static LifecycleState StartFirstFrameClock(LifecycleState s, double now)
        => s.FrameSeen ? s : s with { FirstFrameClockAt = now, FirstFrameStage = 0 };

    /// <summary>
    /// No open episode means there is no ceiling to reach.
    /// </summary>
    private static bool CeilingReached(LifecycleState s, double now)
        => s.EpisodeStartedAt is { } since && now - since >= CeilingSeconds;

    // MARK: codec fallback

    /// <summary>
    /// The decodable codec the agent should ask for instead of the one that is negotiated, or null.
    /// Shared by the stage-three request and the stage-four rebuild, so both ask for the
    /// same thing.
    /// </summary>
    internal static string? OtherDecodableCodec(LifecycleState s)
    {
        // Anything other than VP8, including Unknown, makes VP8 the alternative; it is returned
        // only if this client can decode it, so Unknown with no VP8 decoder gives null.
        string other = s.NegotiatedCodec == NegotiatedCodecs.Vp8
            ? NegotiatedCodecs.H264
            : NegotiatedCodecs.Vp8;
        return (other == NegotiatedCodecs.Vp8 ? s.CanDecodeVp8 : s.CanDecodeH264) ? other : null;
    }

    /// <summary>The on-wire token for a negotiated codec.</summary>
    internal static string WireCodec(string codec) => codec.ToUpperInvariant();

    /// <summary>
    /// Spacing and case are ignored, so " H.264 " maps to H264; null or anything unrecognised maps
    /// to Unknown.
    /// </summary>
    internal static string NormalizeCodec(string? codec) => codec?.Trim().ToLowerInvariant() switch
    {
        "h264" or "h.264" => NegotiatedCodecs.H264,
        "vp8" => NegotiatedCodecs.Vp8,
        _ => NegotiatedCodecs.Unknown,
    };

    // MARK: effects and analytics field sets, in the order Go emits them

    private static LifecycleState Pill(LifecycleState s, string text, List<LifecycleEffect> fx)
    {
        fx.Add(new ShowPill(text));
        return s with { PillShown = true };
    }

    private static void ClearPill(LifecycleState s, List<LifecycleEffect> fx)
    {
        // A clear (ShowPill with null) is emitted only if a pill is marked as shown.
        if (s.PillShown) fx.Add(new ShowPill(null));
    }

    /// <summary>
    /// Fields shared by every analytics event; session_id may be null before a session is created
    /// or after a rebuild resets it.
    /// </summary>
    private static Dictionary<string, object?> Common(LifecycleState s) => new(StringComparer.Ordinal)
    {
        ["role"] = "client",
        ["kind"] = s.Kind == SessionKind.Support ? "support" : "unattended",
        ["session_id"] = s.SessionId,
    };

    private static Track SessionEnded(LifecycleState s, string reason, double now)
    {
        Dictionary<string, object?> fields = Common(s);
        fields["reason"] = reason;
        // The duration counts from StartedAt; without it the duration is 0.
        fields["duration_ms"] = (long)Math.Round((now - (s.StartedAt ?? now)) * 1000);
        fields["reconnects"] = s.Reconnects;
        return new Track("session_ended", fields);
    }

    private static Track SessionFailed(LifecycleState s, string reason)
    {
        Dictionary<string, object?> fields = Common(s);
        fields["reason"] = reason;
        return new Track("session_failed", fields);
    }
}

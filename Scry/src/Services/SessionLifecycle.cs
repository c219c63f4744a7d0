using System;
using System.Collections.Generic;
using System.Linq;

namespace Scry.Services;

/// <summary>
/// Pure reducer for the Session Screen (MYC-162). No I/O, no dispatch back into the session:
/// <c>Step</c> is a total function from (state, event, clock) to (state', effects). Everything a
/// transition *requests* — start a connection, tear one down, request a keyframe, switch codec,
/// show a pill, fire analytics, treat a 401 as "signed out" — comes back as an effect the shell
/// performs. Anything time-based is computed from the carried <c>nowMs</c>, never read off a
/// wall clock, so the same event sequence always yields the same verdict (that is what makes the
/// tests exact).
///
/// The states match the Electron/Swift shells; the *mechanisms* differ and are deliberately not
/// copied: a trouble watchdog with
/// hysteresis does not exist here. ICE DISCONNECTED/FAILED is the ICE trigger for recovery.
/// RTP silence and dropped frames are diagnostic counters, never triggers.
///
/// Every guard mirrors the platforms' guards; comments cite the test IDs (e.g. <c>ST-03</c>)
/// they were written against.
/// </summary>
public static class SessionLifecycle
{
    // ------------------------------------------------------------------
    // Numeric contract — the same numbers the shell's watchdog and the native app's
    // retry runner use, so the two recover on the same schedule.
    // ------------------------------------------------------------------

    /// <summary>Connect deadline: first exchange + ICE (ST-03) — 30s.</summary>
    public const long ConnectTimeoutMs = 30_000;
    /// <summary>How long a drop waits for the host to come back before a rebuild (NET-06) — 7s.</summary>
    public const long WaitMs = 7_000;
    /// <summary>Ceiling for one rebuild attempt — 12s.</summary>
    public const long AttemptMs = 12_000;
    /// <summary>Total recovery budget per episode (ST-09, RST-04) — 120s.</summary>
    public const long CeilingMs = 120_000;
    /// <summary>An in-place recovery that holds this long ends the episode (Swift stableResetSeconds, ST-05).</summary>
    public const long StableMs = 30_000;
    /// <summary>A direct connection that lives less than this counts as a flap (Swift NET-07, ST-13).</summary>
    public const long FlapMs = 6_000;
    /// <summary>Consecutive flaps before the client forces relay-only for the rest of the session (NET-07).</summary>
    public const int FlapLimit = 2;
    /// <summary>Host takeover/recovery window for correlating HOST_LEFT (Swift, CTRL-05).</summary>
    public const long TakeoverWindowMs = 12_000;
    /// <summary>Three HOST_LEFT frames inside the window look like takeover contention (CTRL-05).</summary>
    public const int TakeoverLimit = 3;
    /// <summary>Re-request a keyframe ~1.5s into a recovery if no frame has decoded.</summary>
    public const long KeyframeRetryMs = 1_500;
    /// <summary>Minimum gap between network-up rebuild kicks (ST-14).</summary>
    public const long NetworkKickMinMs = 2_000;
    /// <summary>First-frame ladder steps, <see cref="State.FirstFrameClockStart"/>-relative.</summary>
    public const long FirstFramePillMs = 3_000;
    public const long FirstFrameKeyframeMs = 5_000;
    /// <summary>10s: offer the other codec when the host has both.</summary>
    public const long FirstFrameCodecMs = 10_000;
    public const long FirstFrameRebuildMs = 15_000;
    /// <summary>27s: give up, log <c>black_screen_recovery_failed</c> and show the error card.</summary>
    public const long FirstFrameFailMs = 27_000;

    public const string CodecH264 = "H264";
    public const string CodecVp8 = "VP8";
    public const string CodecUnknown = "unknown";

    /// <summary>The close reason a host sends when the user stops sharing their screen.</summary>
    public const string ByeReasonSharingStopped = "sharing_stopped";

    /// <summary>Backoffs between rebuild attempts (shared so app.js and tests agree).</summary>
    public static readonly long[] BackoffMs = { 1000, 2000, 4000, 8000, 15000 };

    // ------------------------------------------------------------------
    // Copy catalogue — the contract test (WinTest SE-1) reads every string here and
    // asserts banned-term freedom, nothing else.
    // ------------------------------------------------------------------

    public static class Strings
    {
        public const string ConnectingSub = "Setting up a secure session…";
        public const string ReconnectPill = "Reconnecting…";

        public const string PillRecovering = "Recovering session…";
        public const string PillKeyframe = "Asking the host for a fresh frame…";
        public const string PillCodec = "Trying a different video codec…";
        public const string PillReconnect = "Reconnecting…";

        public const string CardTitleFailed = "Session failed";
        public const string CardTitleEnded = "Session ended";
        public const string ActionRetry = "Try again";
        public const string ActionBack = "Back to devices";

        // Close reasons (ControlCloseCode reasons) and failures — load-bearing wording.
        public const string EndHost = "The host ended the session.";
        public const string EndSharingStopped = "The host stopped sharing its screen.";
        public const string EndDisplaced = "Another device connected to this computer.";
        public const string EndReplaced = "Session replaced on another device.";
        public const string EndContested = "Another device is using this computer. Try again to take over.";
        public const string FailLost = "Connection lost.";
        public const string FailHostLeft = "The host disconnected.";
        public const string FailNoVideo = "Couldn't get video from this computer. Try again.";
        public const string FailSignal = "Couldn't start the connection. Try again.";
        public const string FailSetup = "Couldn't set up the connection. Try again.";
        public const string FailGeneric = "Couldn't complete the connection. Try again.";
        public const string FailUnreachable = "Couldn't reach Scry. Check your connection and try again.";
        public const string FailSignIn = "Sign in to start a session.";
        public const string FailSignInJoin = "Sign in to join a session.";
        public const string FailExpired = "Session expired — sign in again.";
        public const string FailGone = "This device is no longer online.";
        public const string FailPlan = "This session requires an active Scry subscription.";
        public const string FailForbidden = "You don't have access to this device.";
        public const string FailHostPlan = "This computer needs an active Scry plan before it can be controlled remotely.";
        public const string FailHostCapture = "This computer couldn't start screen sharing. Open Scry on it and check Settings.";

        public static string ConnectingTitle(string name) => Scry.Shell.DeviceNaming.ConnectingText(name);
        public static string ReconnectTitle(string name) => $"Reconnecting to {name}…";
        public static string FailTimeout(string name) =>
            $"{name} isn't responding. It may be asleep or offline. Open Scry on that device to bring it back online, or have someone there use 'Get a code for someone to join' and share the code.";
    }

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    public enum Phase { Idle, Connecting, Connected, Recovering, Rebuilding, Failed }
    public enum SessionKind { Unattended, Support }
    public enum RebuildStep { None, Backoff, Attempt }
    public enum Tone { Failed, Ended }

    /// <summary>The setup step a connect attempt died at — the Swift shell's RTCSessionMonitor
    /// taxonomy, carried here as a value because this reducer never touches the network.</summary>
    public enum SetupFailure { NoToken, Unauthorized, PlanRequired, Forbidden, NotFound, Unreachable, Server, Signal, Setup }

    public sealed record State
    {
        public Phase Phase { get; init; } = Phase.Idle;
        public SessionKind Kind { get; init; } = SessionKind.Unattended;
        public string DeviceName { get; init; } = "";

        /// <summary>Monotonic connection attempt id — the caller stamps every event it
        /// delivers from a session instance with this, and the reducer drops events whose id
        /// doesn't match the live attempt. This is exactly the Swift shell's
        /// <c>generation()</c> guard and the Electron shell's per-attempt <c>myGeneration</c>.</summary>
        public int ConnId { get; init; }
        public string? SessionId { get; init; }

        /// <summary>Last reported ICE agent state: true for connected/completed.</summary>
        public bool IceConnected { get; init; }
        public bool EverConnected { get; init; }
        /// <summary>Clock tick of the session's first ready step; duration_ms base.</summary>
        public long SessionStartedAt { get; init; }
        public int Reconnects { get; init; }

        /// <summary>Set by terminal verdicts (host ended, displaced, replaced, contested); transport
        /// events are ignored while it holds — the Swift terminal latch (SE-18).</summary>
        public bool Latch { get; init; }

        /// <summary>Connecting — now + 30s (ST-03).</summary>
        public long? ConnectDeadline { get; init; }
        /// <summary>Recovering — the 7s wait for the host (NET-06).</summary>
        public long? WaitDeadline { get; init; }
        /// <summary>The current recovery started from a network outage.</summary>
        public bool WaitFromNetwork { get; init; }
        /// <summary>Recovery budget base: set on the first drop, cleared once a recovery holds for <see cref="StableMs"/> (RST-04).</summary>
        public long? EpisodeStartedAt { get; init; }
        public int Attempts { get; init; }
        /// <summary>Connected — now + 30s; counters reset when it fires without a new drop (ST-05).</summary>
        public long? StableDeadline { get; init; }
        public RebuildStep RebuildStep { get; init; } = RebuildStep.None;
        public long? RebuildDeadline { get; init; }
        public long? LastNetworkKickAt { get; init; }
        /// <summary>Two flaps: every connect from here on prefers TURN-only (NET-07).</summary>
        public bool RelayOnly { get; init; }
        public int FlapCount { get; init; }
        /// <summary>When the current ICE-connected stretch began — flap measurement (Swift directConnectedAt).</summary>
        public long? DirectConnectedAt { get; init; }
        /// <summary>Recent HOST_LEFT timestamps for takeover contention (CTRL-05).</summary>
        public IReadOnlyList<long> HostLeftAt { get; init; } = Array.Empty<long>();
        /// <summary>Connected — one keyframe retry ~1.5s into recovery.</summary>
        public long? KeyframeRetryAt { get; init; }
        /// <summary>Frames decoded when the recovery started — the retry's "is decode progressing" base.</summary>
        public long FramesAtRecovery { get; init; }
        public long LastFrames { get; init; }

        /// <summary>The terminal first-frame latch: once a frame decodes, the ladder stops
        /// (Swift <c>hasReceivedFrame</c>, RTCSessionMonitor.swift).</summary>
        public bool HasFrame { get; init; }

        /// <summary>The first-frame ladder's clock start — any of the three connect triggers, or
        /// a mid-stream recovery. <c>null</c> = no active drill. LATCHED: read it with
        /// <see cref="HasFrame"/>, because every frame-wait consumer (rebuild exemption, local
        /// abort, RST-09) must honor the same latch the ladder does, and the native app's ladder
        /// clears on first frame — the same clock point <see cref="HasFrame"/> covers.</summary>
        public long? FirstFrameClockStart { get; init; }
        /// <summary>0 = nothing happened; 1 = pill at 3s fired; 2 = keyframe at 5s fired;
        /// 3 = codec switch at 10s fired; 4 = rebuild at 15s fired.</summary>
        public int FirstFrameStep { get; init; }
        /// <summary>The 15s rebuild fires at most once per ladder (Swift FirstFrameRebuildCoordinator.swift).
        /// Consumed even on the silent abort — a failed rebuild must not re-fire on the
        /// next tick.</summary>
        public bool FirstFrameRebuildUsed { get; init; }
        /// <summary>A 15s rebuild is negotiating right now: drops, signal closes and host-left
        /// are ignored until it connects or a frame decodes.</summary>
        public bool FirstFrameRebuildInFlight { get; init; }

        /// <summary>The host's last reported codec, normalized (<see cref="NormalizeCodec"/>).
        /// Captured only from the host's own declaration — the decoded frame's codec is
        /// deliberately NOT sampled: a renegotiation can change the container while the frame in
        /// hand was decoded before it.</summary>
        public string Codec { get; init; } = CodecUnknown;
        /// <summary>The host's PREFERRED_CODECS ∩ device-decodable set has both codecs, so the
        /// 10s mitigation may offer "try the other one" (rebuild-only).</summary>
        public bool CanDecodeOther { get; init; }

        /// <summary>Set at the 5s ladder step with no frame yet — marks a user cancel as a
        /// failed black-screen recovery.</summary>
        public bool BlackScreenDetected { get; init; }
        public IReadOnlyList<string> Mitigations { get; init; } = Array.Empty<string>();

        // Failed-card content; empty while not in Failed.
        public string? FailureKey { get; init; }
        public string? FailureMessage { get; init; }
        public Tone FailureTone { get; init; } = Tone.Failed;
        public string? FailureReason { get; init; }

        public bool IsLive => Phase is Phase.Connecting or Phase.Connected or Phase.Recovering or Phase.Rebuilding;
        public bool Rebuildable => Kind == SessionKind.Unattended;
    }

    // ------------------------------------------------------------------
    // Events — the shell delivers these, all stamped with the attempt's ConnId.
    // ------------------------------------------------------------------

    public abstract record Event;
    /// <summary>A new connect (sidebar, deep link, WM_POWERBROADCAST resume, app-side kick).</summary>
    public sealed record Connect(SessionKind Kind, string DeviceName) : Event;
    /// <summary>HTTP exchange succeeded — the live session id, for the abort and takeover paths.</summary>
    public sealed record SessionCreated(int ConnId, string SessionId) : Event;
    /// <summary>A connect died at a named step — classifies into the failed copy (ST-04).</summary>
    public sealed record SetupFailed(int ConnId, SetupFailure Failure) : Event;
    /// <summary>ICE agent CONNECTED/COMPLETED — from the dispatcher, or observed from WebRTC stats.</summary>
    public sealed record IceConnected(int ConnId, bool Relayed) : Event;
    /// <summary>ICE agent DISCONNECTED or FAILED — the single recovery trigger.</summary>
    public sealed record IceDropped(int ConnId, bool Failed) : Event;
    /// <summary>The control websocket closed (NET-01) — an independent rebuild trigger.</summary>
    public sealed record SignalClosed(int ConnId) : Event;
    /// <summary>The host left (CTRL-05) — rebuild, wait, or contest depending on takeover count.</summary>
    public sealed record HostLeft(int ConnId) : Event;
    /// <summary>The host announced CONTROL_REPLACED (CTRL-01) — terminal, switch the active verdict to displaced.</summary>
    public sealed record Displaced(int ConnId, string? SessionId, string? Reason) : Event;
    /// <summary>This client's own control socket announced CONTROL_REPLACED — another device
    /// connected to this computer and bumped us. Distinct from <see cref="Displaced"/>: no
    /// SessionId filter (the web shell's board client treats reason alone as conclusive,
    /// app.js:ctrlFail), and the verdict is "session replaced on another device" rather than
    /// the host-side "Another device connected to this computer." one.</summary>
    public sealed record Replaced(int ConnId) : Event;
    /// <summary>The host closed the signal normally (signal-vocab.md: CONTROL_BYE).</summary>
    public sealed record Bye(int ConnId, string? Reason) : Event;
    /// <summary>A terminal error frame (ST-04, SIG-07) — e.g. <c>host_pro_required</c>.</summary>
    public sealed record SystemError(int ConnId, string Code, string? Message) : Event;
    /// <summary>The negotiated/observed video codec, for the first-frame ladder's 10s gate and
    /// the <c>black_screen_recovered</c> analytics property.</summary>
    public sealed record CodecNegotiated(int ConnId, string Codec, bool CanDecodeOther) : Event;
    /// <summary>The session observed a decoded frame (WebRTC inbound-rtp framesDecoded and
    /// currentFrameId both rose this sample) — NOT a weak first-decode edge: the web shell's one,
    /// in app.js. Cancels the watchdog and the first-frame ladder; the sticky
    /// <see cref="State.HasFrame"/> latch makes repeats free, which is why no per-platform
    /// once-flag is carried.</summary>
    public sealed record FrameDecoded(int ConnId) : Event;
    /// <summary>The shell lost usable network (Swift pathMonitor unsatisfied, NET-06) —
    /// a connected session enters the 7s wait.</summary>
    public sealed record NetworkLost : Event;
    /// <summary>The shell has usable network or reconnected it (pathMonitor satisfied) — kicks a
    /// waiting rebuild backoff early (NET-06, ST-14).</summary>
    public sealed record NetworkUsable : Event;
    /// <summary>The ~1s watchdog sample: FramesDecoded from <c>framesDecoded</c>/
    /// <c>currentFrameId</c>; VideoPackets the cumulative video RTP packets received (>0 = the
    /// 5s keyframe request counts as a PLI).</summary>
    public sealed record Tick(long FramesDecoded, long VideoPackets) : Event;
    public enum EndReason { User, SignedOut, PlanRequired }
    /// <summary>Terminate the session and return to idle (ST-07).
    /// <see cref="EndReason.User"/> is the Back button / picker re-entry; the other two are
    /// tray actions. On a non-live session it only returns to idle, emitting nothing.</summary>
    public sealed record End(EndReason Reason) : Event;

    // ------------------------------------------------------------------
    // Effects — the shell performs these; the reducer never touches I/O.
    // ------------------------------------------------------------------

    public abstract record Effect;
    /// <summary>HTTP/socket/tokens → POST /control → wss://…/signal. <c>attempt = ConnId</c>
    /// becomes the created WebRtcSession's <c>generation</c>, its single stale guard,
    /// already tested at 38 call sites (Swift sessionDeps).
    /// <paramref name="ConnId"/> is the port's own monotonic attempt id — Electron's numbering is
    /// the shell's business and never enters the module. Session ids are never logged.</summary>
    public sealed record StartConnection(int ConnId, bool RelayOnly, string? PreferCodec, bool IsRebuild) : Effect;
    /// <summary>Close the attempt's WebRtcSession; <c>sendBye</c> also posts the session end
    /// (ownCloseCode done) without waiting for the transport to notice.</summary>
    public sealed record Teardown(int ConnId, bool SendBye) : Effect;
    /// <summary>Sender.RequestKeyframe — which is a PLI, the real decoder keeper (ST-05, RST-02).
    /// <see cref="Pli"/> is false on the 5s first-frame step while no video RTP has arrived yet;
    /// only then is the <c>pli</c> mitigation left out.</summary>
    public sealed record RequestKeyframe(string Reason, bool Pli) : Effect;
    /// <summary>PATCH/renegotiate to the other codec — a RE-NEGOTIATION, never an in-place switch
    /// (the receiver pipeline is built-per-SPS/PPS with no mid-stream switch). If that
    /// renegotiation hangs or fails, the escalation is the ordinary TEARDOWN + REBUILD:
    /// the 15s rebuild (<see cref="State.FirstFrameRebuildUsed"/> flips, the codec rides
    /// PREFER_CODECS) is what makes the switch land.</summary>
    public sealed record SwitchCodec(string Codec, string Reason) : Effect;
    /// <summary>Window banner. <c>null</c> clears.</summary>
    public sealed record Pill(string? Text) : Effect;
    /// <summary>An analytics event (Swift AnalyticsClient.event names/props,
    /// instrumentation.md) — always attributed: role=client, kind, session_id.</summary>
    public sealed record Track(string Name, IReadOnlyDictionary<string, object?> Props) : Effect;
    /// <summary>Bearer token refused — clear the stale token and stay signed out (SIG-06 → ST-09).</summary>
    public sealed record SignInExpired : Effect;
    /// <summary>Device bug report for an unexpected failure — only failed-tone verdicts that carry
    /// a diagnostic (<c>connect_failed</c>, <c>ice_failed</c>, <c>frame_stall</c>) report; sign-in,
    /// plan, access and host errors never do.</summary>
    public sealed record ReportUnexpectedEnd(string? TerminateReason) : Effect;

    // ------------------------------------------------------------------
    // Reducer
    // ------------------------------------------------------------------

    public static (State, IReadOnlyList<Effect>) Step(State s, Event e, long nowMs)
    {
        var fx = new List<Effect>();
        State next = e switch
        {
            Connect connect => OnConnect(s, connect, nowMs, fx),
            SessionCreated created => created.ConnId != s.ConnId || !s.IsLive ? s : s with { SessionId = created.SessionId },
            SetupFailed failed => OnSetupFailed(s, failed, nowMs, fx),
            IceConnected connected => OnIceConnected(s, connected, nowMs, fx),
            IceDropped dropped => OnIceDropped(s, dropped, nowMs, fx),
            SignalClosed closed => OnSignalClosed(s, closed, nowMs, fx),
            HostLeft left => OnHostLeft(s, left, nowMs, fx),
            Displaced displaced => OnDisplaced(s, displaced, nowMs, fx),
            Replaced replaced => replaced.ConnId == s.ConnId && s.IsLive
                ? Fail(s with { HostLeftAt = Array.Empty<long>() }, nowMs, fx, "end.replaced", Strings.EndReplaced, Tone.Ended, "replaced", latch: true)
                : s,
            Bye bye => bye.ConnId == s.ConnId && s.IsLive ? OnBye(s, bye, nowMs, fx) : s,
            SystemError error => OnSystemError(s, error, nowMs, fx),
            CodecNegotiated codec => codec.ConnId != s.ConnId || !s.IsLive
                ? s
                : s with { Codec = NormalizeCodec(codec.Codec), CanDecodeOther = codec.CanDecodeOther },
            FrameDecoded frame => OnFrameDecoded(s, frame, nowMs, fx),
            NetworkLost => OnNetworkLost(s, nowMs, fx),
            NetworkUsable => OnNetworkUsable(s, nowMs, fx),
            Tick tick => OnTick(s, tick, nowMs, fx),
            End end => OnEnd(s, end, nowMs, fx),
            _ => s,
        };
        // Effects keep their append order, and the shell is expected to perform them in that
        // order.
        return (next, fx);
    }

    private static State OnConnect(State s, Connect c, long now, List<Effect> fx)
    {
        // A connect while live is ignored; the session must end first.
        if (s.IsLive) return s;

        // Each connect takes the next id above the last one used, including ids used up by
        // rebuilds.
        var connId = s.ConnId + 1;
        fx.Add(new Pill(null));
        fx.Add(new StartConnection(connId, false, null, false));
        // This is a fresh State, so the latch, relay-only, flap count and episode from an earlier
        // session are not carried over.
        return new State
        {
            Phase = Phase.Connecting,
            Kind = c.Kind,
            DeviceName = c.DeviceName,
            ConnId = connId,
            ConnectDeadline = now + ConnectTimeoutMs,
        };
    }

    private static State OnSetupFailed(State s, SetupFailed f, long now, List<Effect> fx)
    {
        if (f.ConnId != s.ConnId || !s.IsLive) return s;
        if (s.Phase == Phase.Connecting) return FailForSetup(s, f.Failure, now, fx);

        // Outside the attempt step, setup failures from a live session are ignored, because no
        // connect is pending.
        if (s.Phase == Phase.Rebuilding && s.RebuildStep == RebuildStep.Attempt)
        {
            // Account and device verdicts fail every retry the same way; transport failures back off.
            return f.Failure is SetupFailure.NoToken or SetupFailure.Unauthorized or SetupFailure.PlanRequired
                or SetupFailure.Forbidden or SetupFailure.NotFound
                ? FailForSetup(s, f.Failure, now, fx)
                : BeginBackoff(s, now, fx);
        }
        return s;
    }

    private static State FailForSetup(State s, SetupFailure failure, long now, List<Effect> fx)
    {
        switch (failure)
        {
            case SetupFailure.NoToken:
                return s.Kind == SessionKind.Support
                    ? Fail(s, now, fx, "fail.signin_join", Strings.FailSignInJoin, Tone.Failed, "signed_out")
                    : Fail(s, now, fx, "fail.signin", Strings.FailSignIn, Tone.Failed, "signed_out");
            case SetupFailure.Unauthorized:
                // The card state is built first, then the token clear is queued, so the shell sees
                // the teardown before SignInExpired.
                var expired = Fail(s, now, fx, "fail.expired", Strings.FailExpired, Tone.Failed, "signed_out");
                fx.Add(new SignInExpired());
                return expired;
            case SetupFailure.PlanRequired:
                return Fail(s, now, fx, "fail.plan", Strings.FailPlan, Tone.Failed, "plan_required");
            case SetupFailure.Forbidden:
                return Fail(s, now, fx, "fail.forbidden", Strings.FailForbidden, Tone.Failed, "forbidden");
            case SetupFailure.NotFound:
                return Fail(s, now, fx, "fail.gone", Strings.FailGone, Tone.Failed, "not_found");
            case SetupFailure.Unreachable:
                return Fail(s, now, fx, "fail.unreachable", Strings.FailUnreachable, Tone.Failed, "unreachable", diagnostic: "connect_failed");
            case SetupFailure.Signal:
                return Fail(s, now, fx, "fail.signal", Strings.FailSignal, Tone.Failed, "setup_failed", diagnostic: "connect_failed");
            case SetupFailure.Setup:
                return Fail(s, now, fx, "fail.setup", Strings.FailSetup, Tone.Failed, "setup_failed", diagnostic: "connect_failed");
            default:
                return Fail(s, now, fx, "fail.generic", Strings.FailGeneric, Tone.Failed, "error", diagnostic: "connect_failed");
        }
    }

    private static State OnIceConnected(State s, IceConnected c, long now, List<Effect> fx)
    {
        if (c.ConnId != s.ConnId || !s.IsLive || s.Latch) return s;

        // A relayed path can't flap the direct path: it resets the flap count.
        s = c.Relayed
            ? s with { IceConnected = true, FlapCount = 0, DirectConnectedAt = null }
            : s with { IceConnected = true, DirectConnectedAt = now };

        switch (s.Phase)
        {
            case Phase.Connecting:
                s = s with { Phase = Phase.Connected, ConnectDeadline = null };
                s = MarkSessionStarted(s, now, fx);
                return StartFirstFrameLadder(s, now);
            case Phase.Recovering:
                return RecoveredInPlace(s, now, fx);
            case Phase.Rebuilding:
                // Attempts stays 0 when the signal or host-left path enters Rebuilding and ICE
                // comes back before any attempt starts, so this is reported as in-place.
                var method = s.Attempts == 0 ? "in_place" : "rebuild";
                s = s with
                {
                    Phase = Phase.Connected,
                    RebuildStep = RebuildStep.None,
                    RebuildDeadline = null,
                    StableDeadline = now + StableMs,
                    Reconnects = s.Reconnects + 1,
                };
                s = MarkSessionStarted(s, now, fx);
                fx.Add(TrackReconnected(s, now, method));
                return StartFirstFrameLadder(s, now);
            case Phase.Connected:
                // Here an ICE connect while Connected can only be the first-frame rebuild landing;
                // this clears its in-flight guard.
                return s.FirstFrameRebuildInFlight ? s with { FirstFrameRebuildInFlight = false } : s;
            default:
                return s;
        }
    }

    private static State MarkSessionStarted(State s, long now, List<Effect> fx)
    {
        // Only the first connect of a session sets SessionStartedAt, so duration_ms covers the
        // whole session across rebuilds.
        if (s.EverConnected) return s;

        s = s with { EverConnected = true, SessionStartedAt = now };
        fx.Add(new Track("session_started", Props(s)));
        return s;
    }

    private static State RecoveredInPlace(State s, long now, List<Effect> fx)
    {
        s = s with
        {
            Phase = Phase.Connected,
            WaitDeadline = null,
            WaitFromNetwork = false,
            StableDeadline = now + StableMs,
            KeyframeRetryAt = now + KeyframeRetryMs,
            FramesAtRecovery = s.LastFrames,
            Reconnects = s.Reconnects + 1,
        };
        fx.Add(new Pill(null));
        fx.Add(new RequestKeyframe("ice_reconnect", true));
        fx.Add(TrackReconnected(s, now, "in_place"));
        // A recovery restarts the ladder only if no frame has decoded yet.
        return StartFirstFrameLadder(s, now);
    }

    private static Track TrackReconnected(State s, long now, string method) =>
        new("session_reconnected", Props(s,
            ("method", method),
            ("attempts", s.Attempts),
            ("elapsed_ms", now - (s.EpisodeStartedAt ?? now)),
            ("relay_only", s.RelayOnly)));

    private static State OnIceDropped(State s, IceDropped d, long now, List<Effect> fx)
    {
        if (d.ConnId != s.ConnId || !s.IsLive || s.Latch) return s;

        s = s with { IceConnected = false };
        // A drop during the wait only updates the flags; the deadline set by the first drop still
        // holds.
        if (s.Phase == Phase.Recovering) return s with { WaitFromNetwork = false };
        if (s.Phase != Phase.Connected || s.FirstFrameRebuildInFlight) return s;

        if (s.DirectConnectedAt is long connectedAt)
        {
            // A direct path that lasted under 6000ms is a flap. The second flap in a row sets
            // RelayOnly, and only a fresh session clears it.
            if (now - connectedAt < FlapMs)
            {
                var flaps = s.FlapCount + 1;
                s = s with { FlapCount = flaps, RelayOnly = s.RelayOnly || flaps >= FlapLimit };
            }
            else
            {
                // A stretch of 6000ms or more breaks the run, so two flaps must be consecutive.
                s = s with { FlapCount = 0 };
            }
            s = s with { DirectConnectedAt = null };
        }
        return EnterRecovering(s, now, fx, d.Failed ? "ice_failed" : "ice_disconnected", fromNetwork: false);
    }

    private static State OnNetworkLost(State s, long now, List<Effect> fx)
    {
        // Only Connected enters the network wait; other phases already have their own timers.
        if (s.Phase != Phase.Connected || s.FirstFrameRebuildInFlight || s.Latch) return s;
        return EnterRecovering(s, now, fx, "network_lost", fromNetwork: true);
    }

    private static State EnterRecovering(State s, long now, List<Effect> fx, string trigger, bool fromNetwork)
    {
        // The first trigger opens the episode and starts the 120s budget. Later drops in the same
        // episode keep the original start and attempt count.
        s = OpenEpisode(s, now, fx, trigger);
        fx.Add(new Pill(Strings.ReconnectPill));
        return s with
        {
            Phase = Phase.Recovering,
            WaitDeadline = now + WaitMs,
            WaitFromNetwork = fromNetwork,
            StableDeadline = null,
            KeyframeRetryAt = null,
            FirstFrameClockStart = null,
            FirstFrameStep = 0,
        };
    }

    private static State OpenEpisode(State s, long now, List<Effect> fx, string trigger)
    {
        if (s.EpisodeStartedAt.HasValue) return s;

        s = s with { EpisodeStartedAt = now, Attempts = 0 };
        fx.Add(new Track("session_reconnecting", Props(s, ("trigger", trigger))));
        return s;
    }

    private static State OnNetworkUsable(State s, long now, List<Effect> fx)
    {
        if (s.Phase != Phase.Rebuilding || s.RebuildStep != RebuildStep.Backoff) return s;
        // Network-up kicks are rate-limited to one per 2000ms so a flapping adapter cannot spin
        // attempts.
        if (s.LastNetworkKickAt is long lastKick && now - lastKick < NetworkKickMinMs) return s;
        return StartAttempt(s with { LastNetworkKickAt = now }, now, fx);
    }

    private static State OnSignalClosed(State s, SignalClosed c, long now, List<Effect> fx)
    {
        if (c.ConnId != s.ConnId || !s.IsLive || s.Latch) return s;
        // A rebuild already owns recovery; a closing signal socket from an attempt is left to the
        // attempt deadline.
        if (s.Phase == Phase.Rebuilding) return s;
        if (s.FirstFrameRebuildInFlight) return s;

        if (!s.Rebuildable)
        {
            // Support sessions cannot rebuild. Their card depends on whether the session was ever
            // connected.
            return s.EverConnected
                ? Fail(s, now, fx, "fail.lost", Strings.FailLost, Tone.Failed, "connection_lost", diagnostic: "ice_failed")
                : Fail(s, now, fx, "fail.signal", Strings.FailSignal, Tone.Failed, "setup_failed", diagnostic: "connect_failed");
        }
        return EnterRebuilding(s, now, fx, "signal_closed");
    }

    private static State OnHostLeft(State s, HostLeft h, long now, List<Effect> fx)
    {
        if (h.ConnId != s.ConnId || !s.IsLive || s.Latch) return s;

        // Only HOST_LEFT stamps within the last 12000ms are kept. For example, with stamps at 0
        // and 5000, a third one at 11000 makes three and contests the session; a third one at
        // 13000 drops the stamp at 0 and leaves two.
        var recent = s.HostLeftAt.Where(t => now - t <= TakeoverWindowMs).Append(now).ToArray();
        s = s with { HostLeftAt = recent };
        // Contention is counted before the rebuilding and in-flight guards, so repeated host-left
        // still ends the session mid-rebuild.
        if (recent.Length >= TakeoverLimit)
            return Fail(s, now, fx, "end.contested", Strings.EndContested, Tone.Ended, "replaced", latch: true);

        if (s.Phase == Phase.Rebuilding) return s;
        if (s.FirstFrameRebuildInFlight) return s;
        if (!s.Rebuildable)
            return Fail(s, now, fx, "fail.host_left", Strings.FailHostLeft, Tone.Failed, "host_left");
        return EnterRebuilding(s, now, fx, "host_left");
    }

    private static State OnBye(State s, Bye b, long now, List<Effect> fx) =>
        b.Reason == ByeReasonSharingStopped
            ? Fail(s, now, fx, "end.sharing_stopped", Strings.EndSharingStopped, Tone.Ended, "host_ended", latch: true)
            : Fail(s, now, fx, "end.host", Strings.EndHost, Tone.Ended, "host_ended", latch: true);

    private static State OnDisplaced(State s, Displaced d, long now, List<Effect> fx)
    {
        if (d.ConnId != s.ConnId || !s.IsLive) return s;
        // An empty or missing SessionId is not filtered and counts as a match; a present one must
        // equal the live session id exactly.
        if (!string.IsNullOrEmpty(d.SessionId) && !string.Equals(d.SessionId, s.SessionId, StringComparison.Ordinal)) return s;

        fx.Add(new Track("session_displaced", Props(s, ("reason", d.Reason ?? "unspecified"))));
        // The takeover stamps are cleared so a later session does not inherit them.
        return Fail(s with { HostLeftAt = Array.Empty<long>() }, now, fx, "end.displaced", Strings.EndDisplaced, Tone.Ended, "displaced", latch: true);
    }

    private static State OnSystemError(State s, SystemError err, long now, List<Effect> fx)
    {
        if (err.ConnId != s.ConnId || !s.IsLive || s.Latch) return s;

        string? message = null;
        if (!string.IsNullOrWhiteSpace(err.Message))
        {
            message = err.Message.Trim();
            // Host-supplied text is trimmed and cut to 512 characters before it reaches the card;
            // a blank message falls back to the built-in copy.
            if (message.Length > Scry.Client.SessionStrings.HostMessageMaxLength) message = message.Substring(0, Scry.Client.SessionStrings.HostMessageMaxLength);
        }

        return err.Code switch
        {
            "host_pro_required" => Fail(s, now, fx, "fail.host_plan", message ?? Strings.FailHostPlan, Tone.Failed, "host_pro_required"),
            "host_capture_failed" => Fail(s, now, fx, "fail.host_capture", message ?? Strings.FailHostCapture, Tone.Failed, "host_capture_failed"),
            _ => Fail(s, now, fx, "fail.generic", Strings.FailGeneric, Tone.Failed, "error"),
        };
    }

    private static State OnFrameDecoded(State s, FrameDecoded f, long now, List<Effect> fx)
    {
        // HasFrame makes every later FrameDecoded a no-op, so analytics and pill clearing happen
        // once per ladder.
        if (f.ConnId != s.ConnId || !s.IsLive || s.HasFrame) return s;

        if (s.FirstFrameClockStart is long clockStart)
        {
            // A pill is showing only once step 1 or later has fired; before 3s there is nothing to
            // clear.
            if (s.FirstFrameStep > 0) fx.Add(new Pill(null));
            if (s.Mitigations.Count > 0)
            {
                fx.Add(new Track("black_screen_recovered", Props(s,
                    ("mitigation_that_worked", s.Mitigations[s.Mitigations.Count - 1]),
                    ("time_to_recovery_ms", now - clockStart))));
            }
        }

        return s with
        {
            HasFrame = true,
            FirstFrameClockStart = null,
            FirstFrameStep = 0,
            FirstFrameRebuildInFlight = false,
            BlackScreenDetected = false,
            Mitigations = Array.Empty<string>(),
        };
    }

    private static State OnEnd(State s, End end, long now, List<Effect> fx)
    {
        // In Failed, End only clears back to Idle. Fail has already torn the session down and
        // tracked the end, so nothing is emitted again.
        if (s.Phase == Phase.Idle) return s;

        if (s.IsLive)
        {
            fx.Add(new Pill(null));
            fx.Add(new Teardown(s.ConnId, true));
            if (s.EverConnected)
            {
                var reason = end.Reason switch
                {
                    EndReason.SignedOut => "signed_out",
                    EndReason.PlanRequired => "plan_required",
                    _ => "user_ended",
                };
                fx.Add(TrackEnded(s, now, reason));
            }
            // A user cancel counts as a failed black-screen recovery only after the 5s step or a
            // mitigation; an earlier Back press is not reported.
            if (end.Reason == EndReason.User && !s.HasFrame && s.FirstFrameClockStart is long clockStart
                && (s.BlackScreenDetected || s.Mitigations.Count > 0))
            {
                fx.Add(new Track("black_screen_recovery_failed", Props(s,
                    ("total_duration_ms", now - clockStart),
                    ("mitigations_tried", s.Mitigations.ToArray()),
                    ("final_state", "user_cancelled"))));
            }
        }
        // ConnId is carried into Idle so that the next connect numbers above every earlier attempt
        // and stale events stay filtered.
        return new State { ConnId = s.ConnId };
    }

    private static State OnTick(State s, Tick t, long now, List<Effect> fx)
    {
        if (!s.IsLive) return s;

        s = s with { LastFrames = t.FramesDecoded };
        switch (s.Phase)
        {
            case Phase.Connecting:
                // The deadline is set only by OnConnect; now >= connectBy makes a tick that lands
                // exactly on 30000ms count as a timeout.
                if (s.ConnectDeadline is long connectBy && now >= connectBy)
                    return Fail(s, now, fx, "fail.timeout", Strings.FailTimeout(s.DeviceName), Tone.Failed, "timeout", diagnostic: "connect_failed");
                return s;
            case Phase.Recovering:
                if (s.WaitDeadline is long waitUntil && now >= waitUntil)
                {
                    // If ICE came back during the wait without reporting it, the expired wait is
                    // treated as an in-place recovery instead of a rebuild.
                    if (s.IceConnected) return RecoveredInPlace(s, now, fx);
                    // The ceiling is checked before the rebuild so that a long episode ends as
                    // lost rather than opening another backoff.
                    if (CeilingReached(s, now)) return FailLost(s, now, fx);
                    if (!s.Rebuildable) return FailLost(s, now, fx);
                    return EnterRebuilding(s, now, fx, "ice_disconnected");
                }
                return s;
            case Phase.Rebuilding:
                if (s.RebuildStep == RebuildStep.Backoff)
                {
                    // The ceiling is checked on every backoff tick, so a long backoff cannot carry
                    // the episode past 120s.
                    if (CeilingReached(s, now)) return FailLost(s, now, fx);
                    return s.RebuildDeadline is long backoffUntil && now >= backoffUntil ? StartAttempt(s, now, fx) : s;
                }
                // An attempt that has not connected by its 12s deadline falls back into backoff
                // with the next, longer delay.
                return s.RebuildDeadline is long attemptUntil && now >= attemptUntil ? BeginBackoff(s, now, fx) : s;
            case Phase.Connected:
                return OnConnectedTick(s, t, now, fx);
            default:
                return s;
        }
    }

    private static State OnConnectedTick(State s, Tick t, long now, List<Effect> fx)
    {
        if (s.KeyframeRetryAt is long retryAt && now >= retryAt)
        {
            // The retry is skipped if decoding moved past the frame count held when recovery
            // began, so only a stalled decoder asks again.
            if (t.FramesDecoded <= s.FramesAtRecovery)
                fx.Add(new RequestKeyframe("ice_reconnect_retry", true));
            s = s with { KeyframeRetryAt = null };
        }

        // Holding Connected for StableMs without a new drop closes the episode. The next drop then
        // starts a fresh 120s budget and attempt count. For example, with a 30000 ms stable hold,
        // a reconnect at 10000 is reset at 40000.
        if (s.StableDeadline is long stableAt && now >= stableAt)
            s = s with { StableDeadline = null, EpisodeStartedAt = null, Attempts = 0 };

        // Keyframe retry and stable reset run before this early return, so they still apply once a
        // frame has decoded.
        if (s.HasFrame || s.FirstFrameClockStart is not long clockStart) return s;

        var elapsed = now - clockStart;
        if (s.FirstFrameStep < 1 && elapsed >= FirstFramePillMs)
        {
            s = s with { FirstFrameStep = 1 };
            fx.Add(new Pill(Strings.PillRecovering));
        }

        if (s.FirstFrameStep < 2 && elapsed >= FirstFrameKeyframeMs)
        {
            s = s with { FirstFrameStep = 2, BlackScreenDetected = true };
            fx.Add(new Track("black_screen_detected", Props(s, ("trigger", "no_first_frame_5s"))));
            fx.Add(new Pill(Strings.PillKeyframe));
            // Any video RTP means the host is sending and a PLI can land. With zero packets the
            // request still goes out, but the pli mitigation is not recorded.
            var pli = t.VideoPackets > 0;
            fx.Add(new RequestKeyframe("no_first_frame_5s", pli));
            if (pli) s = Mitigate(s, fx, "pli");
            s = Mitigate(s, fx, "request_keyframe");
        }

        if (s.FirstFrameStep < 3 && elapsed >= FirstFrameCodecMs)
        {
            s = s with { FirstFrameStep = 3 };
            fx.Add(new Track("black_screen_detected", Props(s, ("trigger", "no_first_frame_10s"))));
            if (s.CanDecodeOther)
            {
                fx.Add(new Pill(Strings.PillCodec));
                fx.Add(new SwitchCodec(OtherCodec(s.Codec), "keyframe_request_failed"));
                s = Mitigate(s, fx, "switch_codec");
            }
        }

        if (s.FirstFrameStep < 4 && elapsed >= FirstFrameRebuildMs)
        {
            s = s with { FirstFrameStep = 4 };
            // The step counter advances even when the rebuild is skipped, so a support session or
            // a used rebuild is not re-checked on every tick.
            if (s.Rebuildable && !s.FirstFrameRebuildUsed && !s.Latch)
            {
                fx.Add(new Track("black_screen_detected", Props(s, ("trigger", "no_first_frame_15s"))));
                fx.Add(new Pill(Strings.PillReconnect));
                // The first-frame rebuild swaps the attempt id like StartAttempt does, but stays
                // in Connected with FirstFrameRebuildInFlight set. Until it connects or a frame
                // decodes, drops, signal closes and host-left are ignored.
                var oldConnId = s.ConnId;
                var preferCodec = s.CanDecodeOther ? OtherCodec(s.Codec) : null;
                s = s with
                {
                    ConnId = oldConnId + 1,
                    SessionId = null,
                    IceConnected = false,
                    DirectConnectedAt = null,
                    FirstFrameRebuildUsed = true,
                    FirstFrameRebuildInFlight = true,
                };
                s = Mitigate(s, fx, "reconnect_flipped_codec");
                fx.Add(new Teardown(oldConnId, true));
                fx.Add(new StartConnection(s.ConnId, s.RelayOnly, preferCodec, true));
            }
        }

        // There is no step guard here, because Fail leaves Connected and the ladder is not reached
        // again.
        if (elapsed >= FirstFrameFailMs)
        {
            fx.Add(new Track("black_screen_recovery_failed", Props(s,
                ("total_duration_ms", elapsed),
                ("mitigations_tried", s.Mitigations.ToArray()),
                ("final_state", "shown_error_overlay"))));
            return Fail(s, now, fx, "fail.no_video", Strings.FailNoVideo, Tone.Failed, "no_video", diagnostic: "frame_stall");
        }
        return s;
    }

    private static State Mitigate(State s, List<Effect> fx, string mitigation)
    {
        fx.Add(new Track("black_screen_mitigation_sent", Props(s, ("mitigation", mitigation))));
        // A mitigation is tracked each time it is sent, but it is listed only once, so
        // mitigations_tried holds no duplicates.
        return s.Mitigations.Contains(mitigation)
            ? s
            : s with { Mitigations = s.Mitigations.Append(mitigation).ToArray() };
    }

    private static State StartFirstFrameLadder(State s, long now) =>
        s.HasFrame ? s : s with { FirstFrameClockStart = now, FirstFrameStep = 0 };

    private static State EnterRebuilding(State s, long now, List<Effect> fx, string trigger)
    {
        s = OpenEpisode(s, now, fx, trigger);
        // The reconnect pill is cleared for the silent backoff; rebuild progress shows no banner.
        fx.Add(new Pill(null));
        s = s with
        {
            Phase = Phase.Rebuilding,
            ConnectDeadline = null,
            WaitDeadline = null,
            WaitFromNetwork = false,
            StableDeadline = null,
            KeyframeRetryAt = null,
            FirstFrameClockStart = null,
            FirstFrameStep = 0,
        };
        // BeginBackoff checks the ceiling, so a trigger that comes after 120s fails at once.
        return BeginBackoff(s, now, fx);
    }

    private static State BeginBackoff(State s, long now, List<Effect> fx)
    {
        if (CeilingReached(s, now)) return FailLost(s, now, fx);

        // Attempts indexes the backoff table and clamps at its last entry: attempt 0 waits 1000ms,
        // attempt 3 waits 8000ms, and attempt 5 and every later one waits 15000ms.
        var delay = BackoffMs[Math.Min(s.Attempts, BackoffMs.Length - 1)];
        return s with { RebuildStep = RebuildStep.Backoff, RebuildDeadline = now + delay };
    }

    private static State StartAttempt(State s, long now, List<Effect> fx)
    {
        if (CeilingReached(s, now)) return FailLost(s, now, fx);

        // The attempt id moves forward before the old attempt is torn down. Late events from the
        // old session then fail the ConnId check and are dropped.
        var oldConnId = s.ConnId;
        s = s with
        {
            ConnId = oldConnId + 1,
            SessionId = null,
            IceConnected = false,
            DirectConnectedAt = null,
            HasFrame = false,
            Attempts = s.Attempts + 1,
            RebuildStep = RebuildStep.Attempt,
            RebuildDeadline = now + AttemptMs,
        };
        fx.Add(new Teardown(oldConnId, true));
        fx.Add(new StartConnection(s.ConnId, s.RelayOnly, null, true));
        return s;
    }

    private static bool CeilingReached(State s, long now) =>
        s.EpisodeStartedAt is long startedAt && now - startedAt >= CeilingMs;

    private static State FailLost(State s, long now, List<Effect> fx) =>
        Fail(s, now, fx, "fail.lost", Strings.FailLost, Tone.Failed, "connection_lost", diagnostic: "ice_failed");

    private static State Fail(State s, long now, List<Effect> fx, string key, string message, Tone tone, string reason, bool latch = false, string? diagnostic = null)
    {
        fx.Add(new Pill(null));
        // Only failed-tone verdicts that carry a diagnostic send a bug report; ended tones never
        // do, even if one is passed.
        if (diagnostic != null && tone == Tone.Failed)
            fx.Add(new ReportUnexpectedEnd(diagnostic));
        fx.Add(new Teardown(s.ConnId, true));
        // Once connected, a failure is tracked as session_ended with a duration; before that it is
        // tracked as session_failed.
        fx.Add(s.EverConnected
            ? TrackEnded(s, now, reason)
            : new Track("session_failed", Props(s, ("reason", reason))));

        // Failed keeps only the identity, the latch, relay-only and the card. Every deadline and
        // the ladder are dropped, so no later tick can fire a timer from the dead attempt.
        return new State
        {
            Phase = Phase.Failed,
            Kind = s.Kind,
            DeviceName = s.DeviceName,
            ConnId = s.ConnId,
            EverConnected = s.EverConnected,
            Latch = s.Latch || latch,
            RelayOnly = s.RelayOnly,
            FailureKey = key,
            FailureMessage = message,
            FailureTone = tone,
            FailureReason = reason,
        };
    }

    private static Track TrackEnded(State s, long now, string reason) =>
        new("session_ended", Props(s,
            ("reason", reason),
            ("duration_ms", now - s.SessionStartedAt),
            ("reconnects", s.Reconnects)));

    private static IReadOnlyDictionary<string, object?> Props(State s, params (string Key, object? Value)[] extra)
    {
        var props = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["role"] = "client",
            ["kind"] = s.Kind == SessionKind.Support ? "support" : "unattended",
            ["session_id"] = s.SessionId ?? string.Empty,
        };
        foreach (var (key, value) in extra)
            props[key] = value;
        return props;
    }

    public static string NormalizeCodec(string codec)
    {
        // H264 is matched with or without the dot and in any letter case; anything but H264 or VP8
        // becomes unknown.
        if (string.Equals(codec, CodecH264, StringComparison.OrdinalIgnoreCase)
            || string.Equals(codec, "H.264", StringComparison.OrdinalIgnoreCase))
            return CodecH264;
        return string.Equals(codec, CodecVp8, StringComparison.OrdinalIgnoreCase) ? CodecVp8 : CodecUnknown;
    }

    /// <summary>
    /// Anything not exactly VP8, unknown included, maps to VP8; only VP8 maps to H264.
    /// </summary>
    public static string OtherCodec(string codec) =>
        string.Equals(codec, CodecVp8, StringComparison.Ordinal) ? CodecH264 : CodecVp8;
}

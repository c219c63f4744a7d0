using System.Collections.Immutable;

namespace Scry.Client;

/**
 * The connect/resume/watchdog lifecycle, as ONE value.
 *
 * The whole lifecycle reads one enum. Each transition produces a new value
 * (`this with { ... }`), so a state is an immutable snapshot. This type owns
 * no clock, no socket, no UI, no log and no live reference: every time it
 * holds is a plain number.
 */
internal sealed record LifecycleState
{
  /// <summary>
  /// Shared starting value; transitions copy it with `with`, so it is never mutated.
  /// </summary>
  public static readonly LifecycleState Initial = new();

  // Identity and browser decode facts.
  public LifecyclePhase Phase { get; init; } = LifecyclePhase.NoSession;
  public SessionKind Kind { get; init; } = SessionKind.None;
  public int ConnectionId { get; init; }
  public string SessionId { get; init; }
  /// <summary>
  /// Both decode flags start true, so a codec counts as usable until something clears it.
  /// </summary>
  public bool CanDecodeH264 { get; init; } = true;
  public bool CanDecodeVp8 { get; init; } = true;
  public string NegotiatedCodec { get; init; } = "unknown";

  // Unattended supervision.
  public bool EverConnected { get; init; }
  /// <summary>
  /// Times are plain numbers on one caller-supplied clock; null means unset.
  /// </summary>
  public double? StartedAt { get; init; }
  public int Reconnects { get; init; }
  public bool Latched { get; init; }
  public SessionFailure Failure { get; init; } = SessionFailure.None;

  // Offer, ICE, sync and presentation state.
  public bool IceUp { get; init; }
  public bool PillShown { get; init; }
  public double? ConnectDueAt { get; init; }
  public double? WaitDueAt { get; init; }
  public double? BackoffDueAt { get; init; }
  public double? AttemptDueAt { get; init; }
  public double? StableDueAt { get; init; }
  public double? KeyframeRetryDueAt { get; init; }
  public long FramesAtRecovery { get; init; }

  // Connection episode, attempt backoff and network recovery.
  public double? EpisodeStartedAt { get; init; }
  public int Attempts { get; init; }
  public bool AttemptPeer { get; init; }
  public double? DirectConnectedAt { get; init; }
  public int FlapCount { get; init; }
  public bool RelayOnly { get; init; }
  /// <summary>
  /// Kept as immutable so copies made by `with` share it without one state changing another.
  /// </summary>
  public ImmutableArray<double> HostLeftAt { get; init; } = ImmutableArray<double>.Empty;
  public double? LastNetworkKickAt { get; init; }

  // First-present fallback-rebuild machine.
  public bool FrameSeen { get; init; }
  public double? FirstFrameClockAt { get; init; }
  public int FirstFrameStage { get; init; }
  public bool FirstFrameRebuildUsed { get; init; }
  public bool FirstFrameRebuildInFlight { get; init; }

  /** Teardown to attach-completion or actual Close. */
  public bool IsLive =>
    Phase is LifecyclePhase.Opening or LifecyclePhase.Connecting or LifecyclePhase.Connected
      or LifecyclePhase.Recovering or LifecyclePhase.Rebuilding or LifecyclePhase.Closing;

  /// <summary>
  /// Only unattended sessions may be rebuilt in place; every other kind needs a fresh session.
  /// </summary>
  public bool Rebuildable => Kind == SessionKind.Unattended;

  /// <summary>
  /// A tick is only wanted while live and at least one deadline or the first-frame clock is set; a
  /// non-live state with stale deadlines never asks for one.
  /// </summary>
  public bool NeedsTick =>
    IsLive && (ConnectDueAt.HasValue || WaitDueAt.HasValue || BackoffDueAt.HasValue ||
    AttemptDueAt.HasValue || StableDueAt.HasValue || KeyframeRetryDueAt.HasValue ||
    FirstFrameClockAt.HasValue);

  /// <summary>
  /// Input is sent only once connected; Opening, Connecting and Closing count as live but still
  /// drop input.
  /// </summary>
  public bool SendsInput => Phase == LifecyclePhase.Connected;
}

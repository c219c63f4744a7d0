using System;
using System.Collections.Generic;

namespace Scry.Shell;

/// <summary>
/// How the Computers list (the relay device-list read) is scheduled. This is a pure decision seam
/// (no I/O): callers ask it and meter themselves, so the policy is table-tested without a window or a relay call.
/// </summary>
public static class DeviceListReadPolicy
{
    /// <summary>A read on reactivation runs only when the last successful read is older than this.</summary>
    public static readonly TimeSpan ActivationStaleAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// What to do with a read the caller wants made while a read may be in flight.
    /// Convergent triggers queue one more read so the newest answer is always applied; a connect
    /// to an offline computer joins the in-flight read; anything else is dropped while a read is in flight.
    /// </summary>
    public static DeviceListReadDecision Decide(DeviceListReadTrigger trigger, bool readInFlight)
    {
        // With nothing in flight every trigger starts a read, so the switch below only decides how
        // a trigger behaves while another read is already running.
        if (!readInFlight) return DeviceListReadDecision.Start;
        // Triggers not listed here, such as ShellPass and FirstAppearance, fall to the discard arm
        // and are dropped while a read runs.
        return trigger switch
        {
            DeviceListReadTrigger.Manual => DeviceListReadDecision.QueueOneMore,
            DeviceListReadTrigger.CheckAgain => DeviceListReadDecision.QueueOneMore,
            DeviceListReadTrigger.OwnChange => DeviceListReadDecision.QueueOneMore,
            DeviceListReadTrigger.Push => DeviceListReadDecision.QueueOneMore,
            DeviceListReadTrigger.ConnectToOffline => DeviceListReadDecision.JoinInFlight,
            _ => DeviceListReadDecision.Drop,
        };
    }

    /// <summary>
    /// How the ONE queued follow-up run is announced: it is a PUSH run only when every trigger
    /// queued so far was a push — otherwise it runs as a manual read.
    /// </summary>
    public static DeviceListReadTrigger QueuedRunTrigger(DeviceListReadTrigger? queuedSoFar, DeviceListReadTrigger incoming)
    {
        // A single non-push trigger taints the queued run for good: Push then Manual gives Manual,
        // and a Push arriving after that still gives Manual.
        var reason = incoming == DeviceListReadTrigger.Push && queuedSoFar is null or DeviceListReadTrigger.Push
            ? DeviceListReadTrigger.Push
            : DeviceListReadTrigger.Manual;
        // Since a Manual run shows the spinner, any queued run that mixes triggers is shown on the
        // spinner.
        return reason;
    }

    /// <summary>The trigger a connected-shell pass reports.</summary>
    public static DeviceListReadTrigger ShellPassTrigger(bool hasLoaded) =>
        hasLoaded ? DeviceListReadTrigger.ShellPass : DeviceListReadTrigger.FirstAppearance;

    /// <summary>Whether a read should run on reactivating the window (stale, or no successful read yet).</summary>
    public static bool ShouldReadOnActivation(DateTimeOffset? lastSuccessfulRead, DateTimeOffset now) =>
        lastSuccessfulRead is not { } last || now - last > ActivationStaleAfter;

    /// <summary>Whether a read is shown on the busy spinner.</summary>
    public static bool ShowsSpinner(DeviceListReadTrigger trigger) =>
        trigger is DeviceListReadTrigger.FirstAppearance or DeviceListReadTrigger.Manual;

    /// <summary>
    /// The follow-up reads registered after a join: at 1.5 s, 3 s, 5 s, 10 s and 15 s.
    /// <see cref="RegisteredFollowUpGaps"/> gives the intervals between them.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RegisteredFollowUpOffsets = new[]
    {
        TimeSpan.FromSeconds(1.5),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(15),
    };

    /// <summary>The gaps between the registered follow-up reads, in cadence order.</summary>
    public static IReadOnlyList<TimeSpan> RegisteredFollowUpGaps()
    {
        // Each gap is an offset minus the previous offset, starting from zero: 1.5, 1.5, 2, 5 and
        // 5 seconds.
        var gaps = new List<TimeSpan>(RegisteredFollowUpOffsets.Count);
        var previous = TimeSpan.Zero;
        foreach (var offset in RegisteredFollowUpOffsets)
        {
            gaps.Add(offset - previous);
            previous = offset;
        }
        return gaps;
    }
}

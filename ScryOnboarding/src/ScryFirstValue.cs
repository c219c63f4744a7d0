using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>The first-connection moment. The connected moment walks the experience cursor to
/// the connect step and fires the first_connection signal; the durable first-value event is
/// emitted here only when the cursor did not end on the connect step, whose own action is the
/// same signal.</summary>
public static class ScryFirstValue
{
    /// <summary>The first_connection action.</summary>
    public const string Action = "first_connection";

    /// <summary>Delivery without driving the guide to the connect step.</summary>
    public static Task<bool> RaiseAsync(
        OnboardingSignals signals, BravelyJourney? journey,
        IBravelyStorage? storage, CancellationToken ct = default)
        => RaiseAsync(signals, journey, storage, experience: null, ct);

    /// <summary>Walks the experience cursor to the connect step, fires the signal, and emits the
    /// durable event through the journey. `experience` is nullable so watchdog paths and direct
    /// callers are not gated on a visible guide window. A backend throw is caught at the boundary
    /// and reported as false; cancellation still propagates.</summary>
    public static async Task<bool> RaiseAsync(
        OnboardingSignals signals, BravelyJourney? journey,
        IBravelyStorage? storage, IScryExperienceCursor? experience,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(signals);

        // The walk runs before the signal fires, so the cursor's position is settled when
        // reachedConnectStep is read.
        await WalkToTheConnectStepAsync(experience, ct).ConfigureAwait(true);
        var reachedConnectStep = experience?.CurrentStepId == ScryOnboarding.ConnectStepId;

        // The signal fires on every path past the argument check, including when no journey or
        // storage is given.
        signals.Fire(Action);
        // When the guide is on the connect step, that step's own action already carries this
        // signal, so no durable event is emitted and the result is false.
        if (reachedConnectStep)
            return false;

        if (journey is null || storage is null)
            return false;

        try
        {
            return await journey.TryEmitFirstValueAsync(Action, storage, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the catch-all below so a cancellation is not reported as a plain
            // false.
            throw;
        }
        catch
        {
            // Out-of-contract storage/journey backends return false; role hosts must not inherit their exceptions.
            return false;
        }
    }

    /// <summary>Advances through Scry's declared guide steps until connect. Each advance waits
    /// briefly for the step id to change, bounded against a window that won't move on, and the
    /// loop is capped at the number of declared steps so a cursor that keeps reporting another
    /// step cannot spin.</summary>
    private static async Task WalkToTheConnectStepAsync(
        IScryExperienceCursor? experience, CancellationToken ct)
    {
        if (experience is null)
            return;

        var guard = 0;
        // The cap is the declared step count, which is two today, so at most two advances are
        // tried.
        while (guard < ScryOnboarding.Steps.Count)
        {
            var current = experience.CurrentStepId;
            if (current is null || current == ScryOnboarding.ConnectStepId)
                return;

            if (!experience.Advance())
                return;

            // Yield first so a cursor that updates asynchronously gets a chance to move before
            // polling begins.
            await Task.Yield();
            var settle = 0;
            // Polls at most 50 times, 10 ms apart, so one advance waits about half a second; the
            // walk then continues even if the id never changed.
            while (settle < 50 && experience.CurrentStepId == current)
            {
                await Task.Delay(10, ct).ConfigureAwait(true);
                settle++;
            }

            guard++;
        }
    }
}

using System;
using Scry.Onboarding;

namespace Scry.Services;

/// <summary>
/// The per-account, lifetime memory of whether that account has now seen Scry connect at all - see
/// <see cref="Scry.Onboarding.ScryFirstConnectionRules"/>.
/// </summary>
internal static class FirstConnection
{
    private static readonly object Sync = new();

    /// <summary>The stored marker's content prefix.</summary>
    private const string DeliveredPrefix = "v2:";

    /// <summary>True when a stored marker records a delivered first connection.</summary>
    public static bool IsDelivered(string storedValue)
        => Scry.Onboarding.ScryFirstConnectionRules.IsDelivered(storedValue);

    /// <summary>True when this BA account has already been through a first connection.</summary>
    public static bool HasCompleted(string baId)
    {
        string key = Normalize(baId);
        // A null from normalising the id counts as not completed, and nothing is stored for it.
        if (key is null)
            return false;

        // The lock makes load and check atomic against MarkCelebrated in this process.
        lock (Sync)
        {
            var state = Scry.PayFirst.PayFirstOnboardingState.Load();
            return state.FirstConnectionAt.TryGetValue(key, out var at) && IsDelivered(at);
        }
    }

    /// <summary>
    /// Record the first connection exactly once. Returns true only when the caller should run the
    /// congratulation flow (i.e. this is the first connection the account sees).
    /// </summary>
    public static bool MarkCelebrated(string baId)
    {
        string key = Normalize(baId);
        if (key is null)
            return false;

        lock (Sync)
        {
            var state = Scry.PayFirst.PayFirstOnboardingState.Load();
            // A stored value that does not count as delivered is overwritten, so only a delivered
            // marker blocks the celebration.
            if (state.FirstConnectionAt.TryGetValue(key, out var existing) && IsDelivered(existing))
                return false;

            // Load, check and save run under one lock, so two threads racing here celebrate once;
            // the second finds the marker and gets false.
            state.FirstConnectionAt[key] = Scry.Onboarding.ScryFirstConnectionRules.DeliveredValue(DateTime.UtcNow);
            state.Save();
            return true;
        }
    }

    /// <summary>True when connecting should still go through the first-connection gate.</summary>
    public static bool ShouldGateConnect(
        BravelyAccount.Onboarding.AccessState access,
        bool accessResolved,
        bool hasCompleted)
        => Scry.Onboarding.ScryFirstConnectionRules.ShouldGateConnect(access, accessResolved, hasCompleted);

    /// <summary>True when connecting should still go through the first-connection gate.</summary>
    public static bool ShouldGateConnect(BravelyAccount.Onboarding.AccessState access, bool accessResolved, string? baId)
        => ShouldGateConnect(access, accessResolved, HasCompleted(baId));

    /// <summary>What the first-connection flow should do once the host connection opens.</summary>
    public enum ConnectedAction
    {
        None,
        SkipEntitled,
        RunCelebration,
        Defer,
    }

    /// <summary>
    /// Maps the rules' outcome onto this enum; any outcome not listed becomes Defer.
    /// </summary>
    public static ConnectedAction DecideOnConnected(
        bool alreadyCompleted,
        bool accessResolved,
        BravelyAccount.Onboarding.AccessState access)
    {
        return Scry.Onboarding.ScryFirstConnectionRules.DecideOnConnected(
            alreadyCompleted,
            accessResolved,
            access) switch
        {
            Scry.Onboarding.ScryFirstConnectionRules.ConnectedAction.None => ConnectedAction.None,
            Scry.Onboarding.ScryFirstConnectionRules.ConnectedAction.SkipEntitled => ConnectedAction.SkipEntitled,
            Scry.Onboarding.ScryFirstConnectionRules.ConnectedAction.RunCelebration => ConnectedAction.RunCelebration,
            _ => ConnectedAction.Defer,
        };
    }

    /// <summary>
    /// Passes straight through to the rules; the frame counts taken at start and now decide whether
    /// the connection counts as proven.
    /// </summary>
    public static bool FramesProveConnection(long framesAtStart, long framesNow)
        => Scry.Onboarding.ScryFirstConnectionRules.FramesProveConnection(framesAtStart, framesNow);

    private static string? Normalize(string? baId)
    {
        return Scry.Onboarding.ScryFirstConnectionRules.NormalizeAccountId(baId);
    }
}

using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// The one answer to "what happens to the money question when the experience is decided" — a
/// pure function of (how the experience ended, the resolved access, whether the ceremony was
/// delivered).
/// </summary>
public static class ScryExperienceEnding
{
    /// <summary>
    /// Whether this ending escorts a user to pay: only a completed run whose first-connection
    /// ceremony was not delivered and whose resolved access does not route to the content handoff.
    ///
    /// <paramref name="sequenceDelivered"/>: delivering the ceremony already confirms the user
    /// drove the experience, so the ending does not raise the money question on top of it.
    /// </summary>
    public static bool OwesMoneyQuestion(
        OnboardingRunOutcome outcome, AccessState access, bool sequenceDelivered)
        => outcome == OnboardingRunOutcome.Completed
           && !sequenceDelivered
           && BravelyLaunchRouter.RouteAfterExperience(access) != BravelyLaunchRoute.ContentHandoff;
}

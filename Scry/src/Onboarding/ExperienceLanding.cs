using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

public static class ExperienceLanding
{
    /// <summary>
    /// Where the presenter goes after the experience window closes.
    /// </summary>
    public static ExperienceLandingKind Decide(OnboardingRunOutcome? outcome, AccessState access, bool surfaceAlreadyStanding, bool sequenceDeliveredDuringRun)
    {
        // A surface already standing before the run stays where it is.
        if (surfaceAlreadyStanding)
        {
            return ExperienceLandingKind.LeaveStanding;
        }

        // Any run that neither completed nor ended in a free claim lands on the app.
        if (outcome is not (OnboardingRunOutcome.Completed or OnboardingRunOutcome.FreeClaim))
        {
            return ExperienceLandingKind.App;
        }

        // A connect the sequence itself completed through lands on the app.
        if (sequenceDeliveredDuringRun)
        {
            return ExperienceLandingKind.App;
        }

        return BravelyLaunchRouter.RouteAfterExperience(access) switch
        {
            LaunchRoute.App => ExperienceLandingKind.App,
            LaunchRoute.Hold => ExperienceLandingKind.Hold,
            _ => ExperienceLandingKind.MoneySurface,
        };
    }

    /// <summary>
    /// Whether the landing still leaves the calling app's question open.
    /// </summary>
    public static bool LeavesTheQuestionOpen(ExperienceLandingKind landing)
        => landing is ExperienceLandingKind.MoneySurface or ExperienceLandingKind.EndingQuestion;

    /// <summary>
    /// The uncovered arrival: the account-aware sign-in once the sequence was delivered,
    /// else the ending question when one is owed, else the app.
    /// </summary>
    public static UncoveredArrivalKind ForUncoveredArrival(bool endingOwed, bool sequenceDelivered)
        => sequenceDelivered
            ? UncoveredArrivalKind.AccountAwareSignIn
            : endingOwed
                ? UncoveredArrivalKind.EndingQuestion
                : UncoveredArrivalKind.App;
}

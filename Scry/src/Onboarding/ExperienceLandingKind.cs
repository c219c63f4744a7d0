/*
 * Five landing kinds, valued 0 to 4 in declaration order.
 */
namespace Scry.Onboarding;

public enum ExperienceLandingKind
{
    LeaveStanding,
    App,
    MoneySurface,
    Hold,
    EndingQuestion,
}

/*
 * Three arrival kinds, with EndingQuestion as the default value, 0.
 */
namespace Scry.Onboarding;

public enum UncoveredArrivalKind
{
    EndingQuestion,
    App,
    AccountAwareSignIn,
}

/*
 * Twelve money triggers, numbered by declaration order, so FirstConnectionSequence is 0 and the
 * default value.
 */
namespace Scry.Onboarding;

public enum MoneyTrigger
{
    FirstConnectionSequence,
    SubsequentConnectAttempt,
    PurchaseResume,
    ContinueToPlans,
    SettingsAffordance,
    SettingsUnlockRow,
    ExperienceEnded,
    Launch,
    SignIn,
    Watchdog,
    BlackScreenTimeout,
    Corridor,
}

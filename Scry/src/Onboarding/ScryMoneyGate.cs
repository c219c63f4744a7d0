namespace Scry.Onboarding;

/// <summary>
/// Scry's Money-rule gate: decides whether a trigger may raise the paywall. The
/// sequence-dependent moments REQUIRE a delivered sequence.
/// </summary>
public static class ScryMoneyGate
{
    /// <summary>True when the trigger may raise the paywall in this state.</summary>
    public static bool MayRaise(MoneyTrigger trigger, bool sequenceDelivered) => trigger switch
    {
        MoneyTrigger.FirstConnectionSequence => true,
        MoneyTrigger.PurchaseResume => true,
        MoneyTrigger.SettingsUnlockRow => true,
        MoneyTrigger.ExperienceEnded => true,
        MoneyTrigger.SubsequentConnectAttempt => sequenceDelivered,
        MoneyTrigger.ContinueToPlans => sequenceDelivered,
        MoneyTrigger.SettingsAffordance => sequenceDelivered,
        _ => false,
    };
}

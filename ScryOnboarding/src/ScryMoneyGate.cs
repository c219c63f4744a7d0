namespace Scry.Onboarding;

/// <summary>What a money affordance was touched from. The commitment a money surface
/// may raise is one whose trigger the user has already driven: the ceremony's claim,
/// the continue-to-plans press, or a connect attempt a user who has been through the
/// ceremony already chose to make.</summary>
public enum MoneyTrigger
{
    /// <summary>The connection-ceremony claim.</summary>
    FirstConnectionSequence,

    /// <summary>A connect attempt on a sequence-delivered user.</summary>
    SubsequentConnectAttempt,

    /// <summary>A status-read settlement.</summary>
    PurchaseResume,

    /// <summary>The continue-to-plans press.</summary>
    ContinueToPlans,

    /// <summary>The standing money affordance — surface visibility is a ceiling, not a
    /// cause.</summary>
    SettingsAffordance,

    SettingsUnlockRow,

    /// <summary>Where the Decline button ends the experience.</summary>
    ExperienceEnded,

    /// <summary>The cold-open "did an earlier attempt take over?" check.</summary>
    Launch,

    SignIn,

    Watchdog,

    BlackScreenTimeout,

    /// <summary>A corridor open — opening the app is a note, not the click.</summary>
    Corridor,
}

/// <summary>
/// Money may reach a surface only through a trigger the user has driven. The evaluators ask
/// the gate before any offers screen opens (the router DECIDES where; the gate permits it at
/// all); an unpermitted one defers, and its own later settlement re-asks with a user-driven
/// trigger. Pure.
/// </summary>
public static class ScryMoneyGate
{
    /// <summary>
    /// Only the ceremony claim, a purchase resume, the unlock row and the experience ending raise
    /// money unconditionally. The other user-driven triggers need the ceremony to have been
    /// delivered, and system-driven ones never raise money. An unlisted value is false.
    /// </summary>
    public static bool MayRaise(MoneyTrigger trigger, bool sequenceDelivered) => trigger switch
    {
        MoneyTrigger.FirstConnectionSequence => true,
        MoneyTrigger.PurchaseResume => true,
        MoneyTrigger.SettingsUnlockRow => true,
        MoneyTrigger.ExperienceEnded => true,
        MoneyTrigger.SubsequentConnectAttempt => sequenceDelivered,
        MoneyTrigger.ContinueToPlans => sequenceDelivered,
        MoneyTrigger.SettingsAffordance => sequenceDelivered,
        MoneyTrigger.Launch => false,
        MoneyTrigger.SignIn => false,
        MoneyTrigger.Watchdog => false,
        MoneyTrigger.BlackScreenTimeout => false,
        MoneyTrigger.Corridor => false,
        _ => false,
    };
}

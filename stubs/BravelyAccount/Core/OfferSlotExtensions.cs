// Stand-in for the maker's account and billing library (offer slot wire names), written from this project's calls.
// In the global namespace: the WPF client calls WireValue()/TelemetryValue() on OfferSlot in files that import no
// BravelyAccount namespace (Views/ClientWindow.xaml.cs, Views/ClientWindow.OnboardingGate.cs).
using BravelyAccount.Offer;

public static class OfferSlotExtensions
{
    /// <summary>The slot as stored and sent (<c>HOOK</c>, <c>GSO</c>, <c>FRONT_LTV</c> ...).</summary>
    public static string WireValue(this OfferSlot slot) => slot switch
    {
        OfferSlot.Hook => "HOOK",
        OfferSlot.GsoBackup => "GSO",
        OfferSlot.FrontLtv => "FRONT_LTV",
        OfferSlot.Monthly => "MONTHLY",
        OfferSlot.Annual => "ANNUAL",
        OfferSlot.Lifetime => "LIFETIME",
        _ => "PRO_ANNUAL",
    };

    /// <summary>The plan the slot checks out.</summary>
    public static string PlanToken(this OfferSlot slot) => slot switch
    {
        OfferSlot.Hook or OfferSlot.Monthly => "monthly",
        OfferSlot.GsoBackup or OfferSlot.Annual => "premium_annual",
        OfferSlot.FrontLtv or OfferSlot.Lifetime => "premium_lifetime",
        _ => "pro_annual",
    };

    /// <summary>The slot's analytics name.</summary>
    public static string TelemetryValue(this OfferSlot slot) => slot.WireValue().ToLowerInvariant();
}

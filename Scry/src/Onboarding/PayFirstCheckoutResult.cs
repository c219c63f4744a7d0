namespace Scry.Onboarding;

/// <summary>
/// RC-1 — the pay-first checkout result returned by
/// <see cref="ScryOnboardingFlow.StartPayFirstCheckoutAsync"/>. Carries the checkout
/// URL the caller opens in the system browser, and the provisional
/// <see cref="ClaimToken"/>/<see cref="ProvisionalId"/> it later claims with via
/// <see cref="ScryOnboardingFlow.ClaimPendingAsync"/>.
/// </summary>
public sealed class PayFirstCheckoutResult
{
    /// <summary>True when the handoff was created and <see cref="CheckoutUrl"/> is usable.</summary>
    public bool Succeeded { get; private init; }

    /// <summary>The Stripe/Swell checkout URL to open in the user's browser.</summary>
    public string? CheckoutUrl { get; private init; }

    /// <summary>The provisional claim token (sent as the <c>_claim</c> query param).</summary>
    public string? ClaimToken { get; private init; }

    /// <summary>The Swell provisional subscription id the App owns the claim over.</summary>
    public string? ProvisionalId { get; private init; }

    /// <summary>Human-readable message when <see cref="Succeeded"/> is false.</summary>
    public string? ErrorMessage { get; private init; }

    /// <summary>
    /// Only this factory sets Succeeded to true, and it always fills the URL, the token and the id
    /// together, so a successful result carries all three.
    /// </summary>
    public static PayFirstCheckoutResult Success(string checkoutUrl, string claimToken, string provisionalId) =>
        new() { Succeeded = true, CheckoutUrl = checkoutUrl, ClaimToken = claimToken, ProvisionalId = provisionalId };

    /// <summary>
    /// A failed result carries only the message; CheckoutUrl, ClaimToken and ProvisionalId stay
    /// null, so callers must check Succeeded before reading them.
    /// </summary>
    public static PayFirstCheckoutResult Fail(string message) =>
        new() { Succeeded = false, ErrorMessage = message };
}

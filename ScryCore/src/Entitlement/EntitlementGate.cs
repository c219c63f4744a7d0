/*
 * Turns an entitlement signal into one of two prebuilt Results: Allow with an empty message, or
 * Deny with NoEntitlement and the customer-facing rejection text. The resolver and state overloads
 * both reduce to the bool overload.
 */
using LanvabexAccount;

namespace Scry.Core.Entitlement;

public static class EntitlementGate
{
    public const string CustomerSafeRejectionMessage = "This Scry host requires Scry Pro. Visit vendor.example/scry to upgrade.";

    public enum Decision
    {
        Allow,
        Deny,
    }

    public enum DenyReason
    {
        None,
        NoEntitlement,
    }

    public readonly record struct Result(Decision Outcome, DenyReason Reason, string Message)
    {
        public bool IsAllowed => Outcome == Decision.Allow;
    }

    /// <summary>
    /// Both Results are built once and shared by every Evaluate call.
    /// </summary>
    private static readonly Result Allowed = new(Decision.Allow, DenyReason.None, string.Empty);
    private static readonly Result Denied = new(Decision.Deny, DenyReason.NoEntitlement, CustomerSafeRejectionMessage);

    public static Result Evaluate(bool isPro)
    {
        return isPro ? Allowed : Denied;
    }

    public static Result Evaluate(EntitlementResolver resolver)
    {
        // A null resolver counts as not pro and yields Denied instead of throwing; the state
        // overload does the same.
        return Evaluate(resolver?.IsPro ?? false);
    }

    public static Result Evaluate(EntitlementState state)
    {
        return Evaluate(state?.IsPro ?? false);
    }
}

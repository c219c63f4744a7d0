using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// Whether a connect may proceed.
/// </summary>
/// <remarks>
/// A connect is allowed while access is still unresolved, when access routes to the
/// app, or when the sequence has not been shown yet.
/// </remarks>
public static class ConnectGate
{
    /// <summary>
    /// Unresolved access lets the connect through, so a slow account check never blocks a connect.
    /// </summary>
    public static bool Allows(AccessState access, bool accessResolved, bool hasBeenShownTheSequence)
        => !accessResolved
            || MoneySurfaceRouter.For(access) == MoneySurface.App
            || !hasBeenShownTheSequence;
}

namespace Scry.Shared.Input;

/// <summary>How a requested scroll becomes <c>WM_MOUSEWHEEL</c>/<c>WM_MOUSEHWHEEL</c> for one window:
/// vertical first, then horizontal, each axis limited to one detent per request.</summary>
public static class WheelInputPlan
{
    /// <summary>One detent — the most the plan injects per request, per axis.</summary>
    public const int WheelDelta = 120;

    /// <summary>Wheel batches for one scroll request, in injection order. Empty when the request's axes
    /// are both zero/null.</summary>
    public static IReadOnlyList<PlannedWheel> ForScroll(double? dx, double? dy)
    {
        var plan = new List<PlannedWheel>(2);
        // Vertical always comes before horizontal in the plan.
        if (Math.Abs(dy ?? 0) > 0) plan.Add(new(OneNotchAtMost((int)(dy ?? 0)), false));
        // The horizontal sign is flipped, so a dx of 50 gives a WM_MOUSEHWHEEL delta of -50.
        if (Math.Abs(dx ?? 0) > 0) plan.Add(new(-OneNotchAtMost((int)(dx ?? 0)), true));
        return plan;
    }

    /// <summary>At most one detent, sign-preserving.</summary>
    private static int OneNotchAtMost(int delta) =>
        Math.Sign(delta) * Math.Min(Math.Abs(delta), WheelDelta);

    /// <summary>One <c>WM_MOUSEWHEEL</c> (or <c>WM_MOUSEHWHEEL</c>) delivery.</summary>
    public readonly record struct PlannedWheel(int MouseData, bool Horizontal);
}

namespace Scry.Shared.Displays;

/// <summary>The host-display mode selection: what "follow the client" picks, and how a bounce ends.</summary>
public static class HostDisplayPolicy
{
    /// <summary>
    /// Fractional error tolerated when matching proportions, small enough that a "close" match never
    /// crosses ratios such as 5/4 against 16/10.
    /// </summary>
    public const double AspectTolerance = 0.01;

    /// <summary>
    /// The modes Windows lists for the current colour depth that a person can actually be shown,
    /// deduplicated on (size, rate). Interlaced and fixed-output modes are left out. A listing can also
    /// repeat a (size, rate) pair; only the first entry per pair is kept, so Windows' own ordering decides.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<HostDisplayModeInfo> UsableModes(
        System.Collections.Generic.IEnumerable<HostDisplayModeInfo> listed, int currentBitsPerPixel)
    {
        // The key is (width, height, refresh) only, so two modes that differ in some other field
        // still count as duplicates.
        var seen = new System.Collections.Generic.HashSet<(int, int, int)>();
        var usable = new System.Collections.Generic.List<HostDisplayModeInfo>();
        foreach (HostDisplayModeInfo mode in listed)
        {
            // A zero or negative size is dropped before anything else, so the Ratio and Area of a
            // later candidate never divide by zero.
            if (mode.PixelWidth <= 0 || mode.PixelHeight <= 0)
            {
                continue;
            }
            // Only the current colour depth is kept, so switching modes never changes the depth as
            // a side effect.
            if (mode.BitsPerPixel != currentBitsPerPixel || mode.Interlaced || mode.FixedOutput != 0)
            {
                continue;
            }
            if (seen.Add((mode.PixelWidth, mode.PixelHeight, mode.RefreshHz)))
            {
                usable.Add(mode);
            }
        }
        return usable;
    }

    /// <summary>
    /// Rounds the server's real modes to the client's own layout units, which is what the client's
    /// drawable area is measured in. Scale 1 and 2 are exact; fractional scales can round away a pixel,
    /// while <see cref="HostDisplayCandidate.PixelWidth"/> stays exact for any caller that needs it.
    /// A scale that isn't a usable number is treated as 1.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<HostDisplayCandidate> Candidates(
        System.Collections.Generic.IReadOnlyList<HostDisplayModeInfo> usable, double scale)
    {
        // This guard repeats the wire validation, so a caller that bypasses ParseRequest still
        // gets a finite division.
        if (!double.IsFinite(scale) || scale <= 0)
        {
            scale = 1d;
        }
        var candidates = new System.Collections.Generic.List<HostDisplayCandidate>(usable.Count);
        for (int i = 0; i < usable.Count; i++)
        {
            HostDisplayModeInfo mode = usable[i];
            // The index is the position within usable, so candidates[i] always maps back to
            // usable[i].
            candidates.Add(new HostDisplayCandidate(
                i,
                (int)System.Math.Round(mode.PixelWidth / scale, System.MidpointRounding.AwayFromZero),
                (int)System.Math.Round(mode.PixelHeight / scale, System.MidpointRounding.AwayFromZero),
                mode.PixelWidth,
                mode.PixelHeight,
                mode.RefreshHz));
        }
        return candidates;
    }

    /// <summary>
    /// Whether the usable modes offer more than one size, so there is somewhere else to go.
    /// </summary>
    public static bool CanChange(System.Collections.Generic.IReadOnlyList<HostDisplayModeInfo> usable) =>
        System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(usable, static m => (m.PixelWidth, m.PixelHeight))), 1));

    /// <summary>
    /// The mode to put its host on, given the client's screen and the host's modes in the same units.
    /// </summary>
    /// <param name="currentRefreshHz">The refresh rate in effect right now, so an otherwise equal choice
    /// prefers keeping it rather than flickering the panel; null when nothing was read or nothing usable.</param>
    /// <returns>Null for an unworkable client screen, which the caller refuses rather than guesses at.</returns>
    public static HostDisplayCandidate? BestMode(
        System.Collections.Generic.IReadOnlyList<HostDisplayCandidate> candidates,
        HostDisplayClientScreen client, int? currentRefreshHz)
    {
        // These checks run before any division, so a zero height can never reach clientRatio.
        if (client.Width <= 0 || client.Height <= 0)
        {
            return null;
        }
        // A candidate whose layout size rounded down to 0 (a tiny mode at a high scale) is
        // excluded here.
        var pool = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(candidates, c => c.Width > 0 && c.Height > 0));
        if (pool.Count == 0)
        {
            return null;
        }

        double clientArea = (double)client.Width * client.Height;
        double clientRatio = (double)client.Width / client.Height;

        // Exact size first, ahead of proportions and refresh preference.
        var exact = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pool, c => c.Width == client.Width && c.Height == client.Height));
        if (exact.Count > 0)
        {
            return Pick(exact, currentRefreshHz);
        }

        // Different size, same proportions: the same resolution seen at a different DPI lands here.
        // The largest mode that fits within the client's area wins; if none fits, the smallest one.
        var fits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pool, c => System.Math.Abs(c.Ratio - clientRatio) <= clientRatio * AspectTolerance));
        if (fits.Count > 0)
        {
            var covering = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(fits, c => c.Area <= clientArea));
            double target = covering.Count > 0
                ? System.Linq.Enumerable.Max(covering, c => c.Area)
                : System.Linq.Enumerable.Min(fits, c => c.Area);
            // Area is compared for exact equality, which works because every area in fits comes
            // from the same integer products.
            return Pick(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(fits, c => c.Area == target)), currentRefreshHz);
        }

        // No mode shares the client's proportions: take the closest proportions, then the nearest
        // area among those.
        double bestGap = System.Linq.Enumerable.Min(pool, c => System.Math.Abs(c.Ratio - clientRatio));
        // The 1e-9 slack absorbs floating-point noise, so modes whose ratios are truly equal count
        // as tied.
        var narrowest = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pool, c => System.Math.Abs(c.Ratio - clientRatio) - bestGap < 1e-9));
        double bestArea = System.Linq.Enumerable.Min(narrowest, c => System.Math.Abs(c.Area - clientArea));
        return Pick(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(narrowest, c => System.Math.Abs(c.Area - clientArea) == bestArea)), currentRefreshHz);
    }

    // Keep the current refresh rate when any candidate has it; otherwise the highest one present.
    // Remaining ties go to whichever came first in the host's own mode order.
    private static HostDisplayCandidate Pick(System.Collections.Generic.List<HostDisplayCandidate> pool, int? currentRefreshHz)
    {
        if (currentRefreshHz is int rate)
        {
            var kept = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pool, c => c.RefreshHz == rate));
            if (kept.Count > 0)
            {
                return Highest(kept);
            }
        }
        return Highest(pool);
    }

    /// <summary>
    /// Ordering by Index breaks refresh ties in the order of the usable modes; the pool is never
    /// empty here, so First cannot throw.
    /// </summary>
    private static HostDisplayCandidate Highest(System.Collections.Generic.List<HostDisplayCandidate> pool) =>
        System.Linq.Enumerable.First(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderByDescending(pool, c => c.RefreshHz), c => c.Index));
}

/// <summary>
/// Schedules putting the server's display back once the last client has left, after a grace period.
///
/// Not thread-safe; the owner serialises calls.
/// </summary>
public sealed class HostDisplayRestoreSchedule
{
    /// <summary>
    /// How long a restore waits after the last client leaves before putting the server's display back,
    /// so a client switching quickly between devices doesn't flap the host back and forth.
    /// </summary>
    public static readonly System.TimeSpan Grace = System.TimeSpan.FromSeconds(5);

    private int _generation;

    /// <summary>Generation of the one pending restore, or null when nothing is scheduled.</summary>
    public int? Pending { get; private set; }

    /// <summary>
    /// The last client left. Schedules a restore only when there is something to restore at all; every
    /// call advances the generation, which is what makes a superseded timer's completion recognisable as
    /// stale (see <see cref="GraceFired"/>) without the timer itself knowing it was superseded.
    /// </summary>
    /// <param name="somethingToRestore">Whether any change is recorded — false clears any pending restore and schedules nothing.</param>
    /// <returns>The generation to check when the grace period elapses, or null when nothing was scheduled.</returns>
    public int? SessionEnded(bool somethingToRestore)
    {
        // The generation is bumped even when nothing gets scheduled, so an earlier timer still in
        // flight becomes stale as well.
        _generation++;
        Pending = somethingToRestore ? _generation : null;
        return Pending;
    }

    /// <summary>A client connected, or restoring started for another reason: whatever was scheduled is off.</summary>
    public void Cancel() => Pending = null;

    /// <summary>
    /// A scheduled restore's grace period elapsed. Consumes it only when <paramref name="generation"/>
    /// is still the pending one — the timer can't be cancelled from outside once fired, so this check
    /// is how a late fire from a superseded schedule finds itself already obsolete and does nothing.
    /// </summary>
    public bool GraceFired(int generation)
    {
        // After Cancel, Pending is null, so every generation fails this check and a late timer
        // does nothing.
        if (Pending != generation)
        {
            return false;
        }
        // Clearing Pending makes a repeated fire with the same generation return false, so a
        // restore runs at most once.
        Pending = null;
        return true;
    }
}

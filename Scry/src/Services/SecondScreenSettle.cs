namespace Scry.Services;

using Scry.Shared.Displays;

/// <summary>
/// Decides when the second window's client has settled on a new screen and
/// should ask to be reopened there.
///
/// Moving the second window to another monitor fires a storm of OS messages,
/// and the screen passes through values that never hold still. This class only
/// debounces: a candidate must persist for SecondDisplay.ScreenSettle before it
/// is returned, and a screen equal to the one last sent is never returned.
/// </summary>
public sealed class SecondScreenSettle
{
    private HostResolution.ClientScreen _sent;
    private HostResolution.ClientScreen _candidate;
    private TimeSpan _since;

    /// Records the screen last requested and drops any pending candidate.
    public void MarkSent(HostResolution.ClientScreen screen)
    {
        _sent = screen;
        _candidate = null;
    }

    public HostResolution.ClientScreen Observe(HostResolution.ClientScreen now, TimeSpan at)
    {
        // An unusable screen, or a return to the one last sent, clears the candidate. A later move
        // then starts its wait from zero.
        if (!HostResolution.IsUsable(now) || HostResolution.SameScreen(_sent, now))
        {
            _candidate = null;
            return null;
        }
        // Any change of candidate restarts the clock, so only an unbroken run of equal screens
        // counts.
        if (_candidate == null || !HostResolution.SameScreen(_candidate, now))
        {
            _candidate = now;
            _since = at;
            return null;
        }
        // Worked example: a candidate first seen at 1.0s with a settle time of S is returned on
        // every Observe from 1.0s+S. It keeps being returned until MarkSent records it.
        return at - _since >= SecondDisplay.ScreenSettle ? now : null;
    }
}

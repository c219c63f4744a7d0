using System;

namespace Scry.Services;

/// <summary>
/// A touchpad's two-finger swipe, classified by the direction it travels.
/// </summary>
/// <remarks>
/// <para>On a view that can pan, two fingers either move the picture or scroll the remote machine.
/// The first samples of a gesture are held back until the travel passes <see cref="Slop"/>; then the
/// travel, and whether the view has room to pan that way, decides which it is for the rest of the
/// gesture. The held travel is released with the decision rather than dropped.</para>
///
/// <para>A view that cannot pan at all forwards everything as scroll and never holds.</para>
///
/// <para>GTK-free, so a test can reach it.</para>
/// </remarks>
public sealed class TouchpadSwipe
{
    /// <summary>Travel before the gesture owns a course.</summary>
    /// <remarks>
    /// Large enough that a jitter of a few pixels on a stationary finger is not read as a swipe.
    /// </remarks>
    public const double Slop = 8;

    /// <summary>A longer pause than this is a new gesture, not a pause inside one.</summary>
    public const long GapMs = 200;

    /// <summary>What the current gesture has been decided to be.</summary>
    public Kind Current { get; private set; } = Kind.None;
    private double _pendingX;
    private double _pendingY;
    private long _lastMs;

    /// <summary>
    /// One wheel sample.
    /// </summary>
    /// <returns>
    /// The decided step; while the travel is still below the slop, an <see cref="Kind.Undecided"/>
    /// step with no travel.
    /// </returns>
    public Step Next(double dx, double dy, long nowMs, double panX, double panY, double mx, double my)
    {
        // A pause longer than 200 ms ends the old gesture first, so the new samples are classified
        // afresh.
        if (Current != Kind.None && nowMs - _lastMs > GapMs)
        {
            // A new gesture inherits nothing.
            End();
        }

        // The time is updated on every sample, so the gap is measured from the latest sample, not
        // from the gesture start.
        _lastMs = nowMs;

        switch (Current)
        {
            case Kind.Pan:
                return new Step(Kind.Pan, dx, dy);

            case Kind.Scroll:
                return new Step(Kind.Scroll, dx, dy);

            case Kind.None:
                // A screen that cannot pan forwards everything and never decides.
                if (!ViewportMath.CanPanAtAll(mx, my))
                {
                    Current = Kind.Scroll;
                    return new Step(Kind.Scroll, dx, dy);
                }

                break;
        }

        Current = Kind.Undecided;
        _pendingX += dx;
        _pendingY += dy;

        // The slop is measured on the accumulated vector, so 5 px right then 5 px down is about
        // 7.07 and still held, while 6 and 6 is about 8.49 and decides.
        if (Math.Sqrt((_pendingX * _pendingX) + (_pendingY * _pendingY)) <= Slop)
        {
            return new Step(Kind.Undecided, 0, 0);
        }

        var travelX = _pendingX;
        var travelY = _pendingY;
        // The held travel is cleared once it has been handed over with the decision, so it is
        // never sent twice.
        _pendingX = 0;
        _pendingY = 0;

        // The decision is final until End or a gap; later samples go straight to Pan or Scroll
        // without rechecking room.
        Current = ViewportMath.HasPanRoom(travelX, travelY, panX, panY, mx, my) ? Kind.Pan : Kind.Scroll;
        return new Step(Current, travelX, travelY);
    }

    /// <summary>The gesture ended (or the pointer left): the next one decides from scratch.</summary>
    public void End()
    {
        // The last sample time is kept; only the decision and the held travel are cleared.
        Current = Kind.None;
        _pendingX = 0;
        _pendingY = 0;
    }

    /// <summary>What a gesture currently is, as far as it has travelled.</summary>
    public enum Kind
    {
        /// <summary>Nothing is in progress.</summary>
        None,

        /// <summary>Travel is smaller than the slop: keep holding it back.</summary>
        Undecided,

        /// <summary>The travel pans this view.</summary>
        Pan,

        /// <summary>
        /// The travel is forwarded as a scroll.
        /// </summary>
        Scroll,
    }

    /// <summary>One decided travel.</summary>
    /// <remarks>
    /// Every decided sample travels <i>with</i> its decision, so the held travel is not lost.
    /// </remarks>
    public readonly record struct Step(Kind Kind, double Dx, double Dy);
}

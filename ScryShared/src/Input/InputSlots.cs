namespace Scry.Shared.Input;

/// <summary>The client's view of where its windows are, used to map wire input onto them.</summary>
/// <remarks>
/// <para>
/// A window slot is an <see langword="int"/> here. A positioned event carries <c>0..1</c> fractions of
/// a slot's window. They are turned into desktop pixels inside the bounds recorded for that slot.
/// </para>
/// <para>
/// Only the bounds of <i>this</i> client's windows are held. A slot with no bounds is not reachable and
/// its input drops. The exception is Main, which may use a fallback rectangle supplied by the caller.
/// </para>
/// </remarks>
public sealed class InputSlots
{
    /// <summary>The Main slot — the only one that may use a fallback rectangle when it has no bounds.</summary>
    public const int Main = 1;

    /// <summary>The Second slot — with no bounds it has no window to be input for, and its input drops.</summary>
    public const int Second = 2;

    /// <summary>
    /// Only usable rectangles are stored here, so every rectangle read back from this map is fit to
    /// map into.
    /// </summary>
    private readonly Dictionary<int, SlotRect> _bounds = [];
    /// <summary>
    /// Clamped fractions per slot, kept so a later wheel can return the cursor to where the pointer
    /// last was in that slot.
    /// </summary>
    private readonly Dictionary<int, (double X, double Y)> _lastFraction = [];

    /// <summary>The slot the pointer last moved to, <c>null</c> if it never has.</summary>
    public int? LastPointerSlot { get; private set; }

    /// <summary>Records where a slot's window is. A missing or unusable rectangle forgets the bounds, the
    /// last pointer position in that slot, and the slot as last pointer slot — the slot's input then drops
    /// rather than mapping into a rectangle that is gone.</summary>
    public void Set(int slot, SlotRect? bounds)
    {
        if (bounds is { IsUsable: true } b)
            _bounds[slot] = b;
        else
        {
            // Forgetting the remembered fraction as well keeps a wheel from moving the cursor into
            // a window whose bounds are gone.
            _bounds.Remove(slot);
            _lastFraction.Remove(slot);
            if (LastPointerSlot == slot)
                LastPointerSlot = null;
        }
    }

    /// <summary>Bounds recorded for a slot, or <c>null</c>.</summary>
    public SlotRect? BoundsOf(int slot) => _bounds.TryGetValue(slot, out var r) ? r : null;

    /// <summary>Maps a wire slot to the client's. An absent slot means Main; a number this build does not
    /// know gives <c>null</c>, and the caller drops that input rather than falling back to Main.</summary>
    public static int? SlotOf(int? wireSlot) => wireSlot switch
    {
        null or 1 => Main,
        2 => Second,
        _ => null,
    };

    /// <summary>Resolves a positioned event to desktop coordinates, or <c>null</c> to drop it — no known
    /// client slot, no bounds, or a non-finite number. Fractions are clamped to <c>0..1</c>.</summary>
    /// <remarks>
    /// Main uses <paramref name="fallback"/> when it has no bounds and the fallback is usable. Second has
    /// no fallback: with no bounds its input drops, never onto Main.
    /// </remarks>
    public (int X, int Y)? Point(int? wireSlot, double x, double y, SlotRect fallback)
    {
        // An unknown wire slot, NaN or infinity drops the event before any state changes, so a
        // dropped event never moves LastPointerSlot.
        if (SlotOf(wireSlot) is not { } slot || !double.IsFinite(x) || !double.IsFinite(y))
            return null;
        SlotRect rect;
        if (_bounds.TryGetValue(slot, out var bounds))
            rect = bounds;
        else if (slot == Main && fallback.IsUsable)
            rect = fallback;
        else
            return null;
        // Clamping after the finite check keeps out-of-range fractions on the window edge, so x =
        // 1.7 maps like x = 1.
        var fx = Math.Clamp(x, 0.0, 1.0);
        var fy = Math.Clamp(y, 0.0, 1.0);
        // This is set only once the event is known to map, so a dropped event leaves the last
        // pointer slot as it was.
        LastPointerSlot = slot;
        _lastFraction[slot] = (fx, fy);
        return Map(rect, fx, fy);
    }

    /// <summary>How a wheel event must be routed. <see cref="X"/>/<see cref="Y"/> are the cursor position
    /// to move to for <see cref="ScrollKind.MoveThenPost"/>; otherwise they are 0.</summary>
    public readonly record struct Scroll(ScrollKind Kind, int X = 0, int Y = 0);

    /// <summary>What <see cref="ScrollFor"/> decided.</summary>
    public enum ScrollKind
    {
        /// <summary>No known slot, or a Second wheel with no bounds — drop silently.</summary>
        Drop,

        /// <summary>Post at the cursor as it stands.</summary>
        Post,

        /// <summary>Move the cursor to X/Y — the slot's last pointer position — then post.</summary>
        MoveThenPost,
    }

    /// <summary>
    /// Routes a wheel event: Second's input to Second, Main's to Main (<see cref="SlotOf"/>). When the
    /// pointer last moved in another slot and this slot has both a remembered pointer position and bounds,
    /// the cursor moves back to that position before the wheel is posted, and this slot becomes the last
    /// pointer slot. Otherwise the wheel is posted at the cursor as it stands.
    /// </summary>
    public Scroll ScrollFor(int? wireSlot)
    {
        if (SlotOf(wireSlot) is not { } slot)
            return new(ScrollKind.Drop);
        // Main has no matching check: a Main wheel with no bounds is still posted at the cursor as
        // it stands.
        if (slot == Second && !_bounds.ContainsKey(Second))
            return new(ScrollKind.Drop);
        // The cursor is moved only when the pointer is in another slot; within the same slot it is
        // already where the last move put it.
        if (LastPointerSlot is { } last && last != slot &&
            _lastFraction.TryGetValue(slot, out var at) && _bounds.TryGetValue(slot, out var rect))
        {
            // The switch is recorded here, so the next wheel for this slot posts without moving
            // the cursor again.
            LastPointerSlot = slot;
            // The stored fraction is mapped into the current bounds, so a window that moved since
            // the pointer event still gets its own pixel.
            var (px, py) = Map(rect, at.X, at.Y);
            return new(ScrollKind.MoveThenPost, px, py);
        }
        return new(ScrollKind.Post);
    }

    /// <summary>Maps a fraction of a window's rectangle to the desktop pixel it names: <c>fx = 0</c> lands
    /// on X, <c>fx = 1</c> on the window's last column, so the result stays inside the window.</summary>
    public static (int X, int Y) Map(SlotRect rect, double fx, double fy) =>
        ((int)Math.Round(rect.X + fx * Math.Max(1, rect.Width - 1)),
         (int)Math.Round(rect.Y + fy * Math.Max(1, rect.Height - 1)));
}

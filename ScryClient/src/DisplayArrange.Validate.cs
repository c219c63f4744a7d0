namespace Scry.Client;

public static partial class DisplayArrange
{
    /// <summary>
    /// Why <paramref name="layout"/> can't be sent against the host's displays
    /// (<paramref name="hostIds"/>), as a detail code <see cref="DetailText"/> reads, or null when it
    /// can. A layout whose displays are not exactly the host's, or whose main is not among them, is
    /// <see cref="Stale"/>; then overlap is judged before a display standing apart, as the host does.
    /// </summary>
    public static string? Validate(ArrangeLayout layout, IReadOnlyCollection<int> hostIds)
    {
        var ids = layout.Displays.Select(d => d.Id).ToHashSet();
        if (ids.Count != layout.Displays.Count || !ids.SetEquals(hostIds) || !ids.Contains(layout.MainId))
        {
            return Stale;
        }

        if (!layout.Displays.All(InBounds))
        {
            return Failed;
        }

        if (AnyOverlap(layout.Displays))
        {
            return Overlap;
        }

        return Connected(layout.Displays) ? null : Apart;
    }
}

#if WINDOWS
namespace Scry.Services;

public static partial class DisplayArrange
{
    /// <summary>
    /// Why <paramref name="layout"/> can't be sent against the host's displays
    /// (<paramref name="hostIds"/>), or <see cref="Problem.None"/>. Displays that are not exactly the
    /// host's are <see cref="Problem.Stale"/>, a main display not among them is <see cref="Problem.Main"/>;
    /// then bounds, overlap before a display standing apart, as the host judges.
    /// </summary>
    public static Problem Validate(Layout layout, IReadOnlyCollection<int> hostIds)
    {
        var ids = layout.Displays.Select(d => d.Id).ToHashSet();
        if (ids.Count != layout.Displays.Count || !ids.SetEquals(hostIds)) return Problem.Stale;
        if (!ids.Contains(layout.MainId)) return Problem.Main;
        if (layout.Displays.Any(d => Math.Abs((long)d.X) > MaxCoordinate || Math.Abs((long)d.Y) > MaxCoordinate)) return Problem.Bounds;
        for (var i = 0; i < layout.Displays.Count; i++)
            for (var j = i + 1; j < layout.Displays.Count; j++)
                if (Overlaps(layout.Displays[i], layout.Displays[j])) return Problem.Overlap;
        return Connected(layout.Displays) ? Problem.None : Problem.Apart;
    }
}

/// <summary>The second window's display names, as the display picker shows them.</summary>
public static class DisplayPicker
{
    public static string NameFor(RemoteDisplay d) => string.IsNullOrWhiteSpace(d.Name) ? $"Display {d.Id}" : d.Name;
}
#endif

using System;
using System.Collections.Generic;

namespace Scry.Shell;

/// <summary>
/// The Computers list's order: the account's order, ids it doesn't hold skipped, with any device
/// missing from it appended in relay order; without an account order, relay order.
/// </summary>
public static class DeviceOrder
{
    public static List<T> Apply<T>(
        IReadOnlyList<T> devices, IEnumerable<string> order, Func<T, string> idOf)
    {
        var ordered = new List<T>(devices.Count);
        // A null order keeps relay order. An empty order also ends in relay order, because the
        // final loop below appends every device.
        if (order is null)
        {
            ordered.AddRange(devices);
            return ordered;
        }

        var byId = new Dictionary<string, T>(StringComparer.Ordinal);
        // TryAdd keeps the first device for a duplicated id.
        foreach (var d in devices) byId.TryAdd(idOf(d), d);

        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in order)
            if (id is not null && byId.TryGetValue(id, out var d) && placed.Add(id))
                ordered.Add(d);
        foreach (var d in devices)
            if (placed.Add(idOf(d))) ordered.Add(d);
        return ordered;
    }

    /// <summary>Whether the computer at an id can move up — the first computer cannot.</summary>
    public static bool CanMoveUp(IReadOnlyList<string> ids, string id) => IndexOf(ids, id) > 0;

    /// <summary>Whether the computer at an id can move down — the final computer cannot.</summary>
    public static bool CanMoveDown(IReadOnlyList<string> ids, string id)
    {
        var index = IndexOf(ids, id);
        return index >= 0 && index < ids.Count - 1;
    }

    /// <summary>One row toward the front.</summary>
    public static List<string> MoveUp(IReadOnlyList<string> ids, string id)
    {
        var index = IndexOf(ids, id);
        return index > 0 ? MoveToIndex(ids, index, index - 1) : new(ids);
    }

    /// <summary>One row toward the end.</summary>
    public static List<string> MoveDown(IReadOnlyList<string> ids, string id)
    {
        var index = IndexOf(ids, id);
        return index >= 0 && index < ids.Count - 1 ? MoveToIndex(ids, index, index + 1) : new(ids);
    }

    /// <summary>
    /// The exact gap drop: the gap insertion slot 0..N → final 0-based
    /// index — <c>k-1</c> downward, <c>k</c> upward — clamped for the drop's two ends.
    /// </summary>
    public static List<string> MoveToSlot(IReadOnlyList<string> ids, string id, int slot)
    {
        var from = IndexOf(ids, id);
        if (from < 0) return new List<string>(ids);
        slot = Math.Clamp(slot, 0, ids.Count);
        // Taking the item out shifts every later slot down by one. Moving from index 1 to slot 4
        // lands at index 3, while slot 0 lands at index 0.
        var target = slot > from ? slot - 1 : slot;
        return MoveToIndex(ids, from, target);
    }

    public static bool SameSequence(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Two null lists count as the same sequence, but a null list never matches a non-null one.
        if (a is null || b is null) return a is null && b is null;
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>The position-bearing sentence a keyboard move announces.</summary>
    public static string PositionAnnouncement(string displayName, int position, int total) =>
        $"{displayName}, position {position} of {total}";

    static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        for (var i = 0; i < ids.Count; i++)
            if (string.Equals(ids[i], id, StringComparison.Ordinal)) return i;
        return -1;
    }

    static List<string> MoveToIndex(IReadOnlyList<string> ids, int from, int to)
    {
        var result = new List<string>(ids);
        if (from == to) return result;
        var id = result[from];
        result.RemoveAt(from);
        result.Insert(to, id);
        return result;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Scry.Services;

/// <summary>
/// The viewer's "Send Keys" menu: key gestures offered per host platform
/// ("windows", "linux"; anything else is treated as mac). On Windows the
/// secure-attention item comes first. On Linux, Ctrl+Alt+Del is sent as an ordinary
/// chord. Items are grouped into chords (1), single keys (2) and function keys (3).
///
/// <see cref="Plan"/> turns an item's press/release <see cref="Item.Steps"/> into
/// wire events (<c>key-down</c>/<c>key-up</c>, or a single <c>send-sas</c>). Each event
/// carries the modifier mask held at that point, plus any extra mask.
/// </summary>
public static class SendKeysCatalog
{
    /// <summary>
    /// One shared instance serves both the Windows row and the gated mac row. It carries no steps
    /// because Plan turns it into one send-sas event.
    /// </summary>
    private static readonly Item SasItem = new("ctrl_alt_del",
        "Ctrl+Alt+Del", 1, Sas: true, Array.Empty<Step>());

    private static Item Chord(string slug, string label, params string[] keys)
    {
        var steps = new List<Step>();
        foreach (var k in keys) steps.Add(new Step(k, true));
        // Releases run in reverse press order, so the first modifier pressed is the last let go.
        // For Ctrl+Shift+Esc the steps are Ctrl, Shift, Esc down, then Esc, Shift, Ctrl up.
        for (var i = keys.Length - 1; i >= 0; i--) steps.Add(new Step(keys[i], false));
        return new Item(slug, label, Group: 1, Sas: false, steps);
    }

    private static Item Single(string slug, string label, string code, int group = 2) =>
        new(slug, label, group, Sas: false, new[] { new Step(code, true), new Step(code, false) });

    /// <summary>
    /// <paramref name="hostPlatform"/> is "windows", "linux" or "mac" (the default).
    /// <paramref name="features"/> gates some rows. The Linux Super row needs a
    /// non-null feature set. The mac secure-attention row needs "send_sas".
    /// </summary>
    public static IReadOnlyList<Item> ItemsFor(string hostPlatform, IReadOnlyCollection<string> features)
    {
        var items = new List<Item>();
        // A null feature set counts as lacking "send_sas", so the mac secure-attention row is left
        // out.
        var sas = features?.Contains("send_sas") == true;

        switch (hostPlatform)
        {
            case "windows":
                items.Add(SasItem);
                items.Add(Chord("alt_tab", "Switch Windows (Alt+Tab)", "AltLeft", "Tab"));
                items.Add(Chord("win", "Windows Key", "MetaLeft"));
                items.Add(Chord("alt_f4", "Close Window (Alt+F4)", "AltLeft", "F4"));
                items.Add(Chord("task_manager", "Task Manager (Ctrl+Shift+Esc)",
                    "ControlLeft", "ShiftLeft", "Escape"));
                AddPcSingles(items);
                break;
            case "linux":
                items.Add(Chord("alt_tab", "Switch Windows (Alt+Tab)", "AltLeft", "Tab"));
                if (features != null)
                    items.Add(Chord("super", "Super Key", "MetaLeft"));
                items.Add(Chord("alt_f4", "Close Window (Alt+F4)", "AltLeft", "F4"));
                // This is an ordinary chord with steps, not the secure-attention item, so Plan
                // sends it as six key events.
                items.Add(Chord("ctrl_alt_del", "Ctrl+Alt+Del", "ControlLeft", "AltLeft", "Delete"));
                AddPcSingles(items);
                break;
            // Any platform string other than "windows" or "linux", including null, lands here.
            default: // mac
                if (sas) items.Add(SasItem);
                items.Add(Chord("cmd_tab", "Switch Apps (⌘Tab)", "MetaLeft", "Tab"));
                items.Add(Chord("cmd_space", "Spotlight (⌘Space)", "MetaLeft", "Space"));
                items.Add(Chord("cmd_q", "Quit App (⌘Q)", "MetaLeft", "KeyQ"));
                items.Add(Chord("cmd_w", "Close Window (⌘W)", "MetaLeft", "KeyW"));
                items.Add(Chord("cmd_h", "Hide App (⌘H)", "MetaLeft", "KeyH"));
                items.Add(Chord("cmd_m", "Minimize (⌘M)", "MetaLeft", "KeyM"));
                items.Add(Chord("force_quit", "Force Quit (⌥⌘Esc)", "AltLeft", "MetaLeft", "Escape"));
                items.Add(Single("esc", "Esc", "Escape"));
                items.Add(Single("tab", "Tab", "Tab"));
                items.Add(Single("delete", "Forward Delete", "Delete"));
                items.Add(Single("home", "Home", "Home"));
                items.Add(Single("end", "End", "End"));
                items.Add(Single("page_up", "Page Up", "PageUp"));
                items.Add(Single("page_down", "Page Down", "PageDown"));
                break;
        }

        // Every platform ends with F1–F12 in group 3, after its own rows.
        for (var n = 1; n <= 12; n++)
            items.Add(Single($"f{n}", $"F{n}", $"F{n}", group: 3));

        return items;
    }

    /// <summary>PC navigation and editing keys, plus Print Screen.</summary>
    private static void AddPcSingles(List<Item> items)
    {
        items.Add(Single("esc", "Esc", "Escape"));
        items.Add(Single("tab", "Tab", "Tab"));
        items.Add(Single("delete", "Delete", "Delete"));
        items.Add(Single("insert", "Insert", "Insert"));
        items.Add(Single("home", "Home", "Home"));
        items.Add(Single("end", "End", "End"));
        items.Add(Single("page_up", "Page Up", "PageUp"));
        items.Add(Single("page_down", "Page Down", "PageDown"));
        items.Add(Single("print_screen", "Print Screen", "PrintScreen"));
    }

    /// <summary>One step of a gesture: the key <paramref name="Code"/> is pressed
    /// (<paramref name="Down"/> true) or released. The code is a
    /// <c>KeyboardEvent.code</c>-style name. <see cref="Plan"/> maps it to a wire value
    /// for the host platform.</summary>
    public readonly record struct Step(string Code, bool Down);

    /// <summary>
    /// One wire message: <c>key-down</c>/<c>key-up</c> for a key, or <c>send-sas</c>
    /// for the secure-attention sequence, together with its modifier mask.
    /// </summary>
    public readonly record struct WireEvent(string Type, int KeyCode, int Modifiers);

    /// <summary>
    /// Turns a catalog item into wire messages for a host platform. Steps whose code
    /// has no wire value on that platform are skipped. A secure-attention item
    /// becomes a single <c>send-sas</c> event.
    /// </summary>
    public static IReadOnlyList<WireEvent> Plan(Item item, string hostPlatform, int extraMask = 0)
    {
        // A secure-attention item ignores extraMask and always sends a zero mask.
        if (item.Sas) return new[] { new WireEvent("send-sas", 0, 0) };

        var events = new List<WireEvent>();
        var held = new HashSet<KeyTable.Family>();
        foreach (var (code, down) in item.Steps)
        {
            // Only modifier families are tracked. Other keys never add bits to the mask.
            var family = KeyTable.FamilyOf(code);
            if (family != KeyTable.Family.None)
            {
                // The held set is updated before the mask is built. A modifier's own key-down
                // therefore carries its bit, and its key-up does not.
                if (down) held.Add(family); else held.Remove(family);
            }
            var wire = KeyTable.WireCode(code, hostPlatform);
            // Codes with no wire value on this platform are dropped, but their press or release
            // still changes the held set above.
            if (wire is not { } keyCode) continue;
            // The extra mask is ORed into every event, including releases.
            var mask = extraMask;
            foreach (var f in held) mask |= KeyTable.Bit(f);
            events.Add(new WireEvent(down ? "key-down" : "key-up", keyCode, mask));
        }
        return events;
    }

    /// <summary>Every slug that any host platform can offer.</summary>
    public static IEnumerable<string> AllSlugs() =>
        new[] { "windows", "linux", "mac" }
            .SelectMany(p => ItemsFor(p, new[] { "send_sas" }))
            .Select(i => i.Slug)
            .Distinct();

    /// <summary>
    /// One entry of the "Send Keys" menu. A gesture row carries
    /// <paramref name="Steps"/>: its presses in order, then the releases in reverse.
    /// The secure-attention row has <paramref name="Sas"/> set and carries no steps.
    /// </summary>
    public sealed record Item(string Slug, string Label, int Group, bool Sas,
                              IReadOnlyList<Step> Steps);
}

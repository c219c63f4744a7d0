using System.Collections.Generic;
using System.Linq;

namespace Scry.Services.Input;

/// <summary>
/// The "Send Keys" menu's contents: gestures a desktop application can't deliver because
/// the local OS reserves them, sent as finished chords rather than raw key events.
/// </summary>
public static class SendKeysCatalog
{
    /// <summary>
    /// SecureAttention is delivered as one injected event. Chord, used for single keys too, names
    /// the closing key together with its modifiers.
    /// </summary>
    public enum ItemKind
    {
        /// <summary>The OS's secure attention sequence, injected as one event.</summary>
        SecureAttention,

        /// <summary>
        /// A modifier set together with the key that completes it, sent as one declaration.
        /// </summary>
        Chord,
    }

    /// <summary>
    /// Group only decides where separators go, so items must be added in group order or separators
    /// will repeat.
    /// </summary>
    public sealed record Item(
        /// <summary>Stable identifier for analytics and tests.</summary>
        string Slug,

        /// <summary>The text shown in the menu.</summary>
        string Label,

        ItemKind Kind,

        /// <summary>
        /// The modifiers held in front of <see cref="Key"/> in a chord. Empty for single
        /// keys and <see cref="ItemKind.SecureAttention"/>.
        /// </summary>
        IReadOnlyList<string> Modifiers,

        /// <summary>
        /// The key code of the closing key, or empty for
        /// <see cref="ItemKind.SecureAttention"/>.
        /// </summary>
        string Key,

        /// <summary>
        /// Separator bar grouping. Items sharing a value form one section; the separators
        /// go where the value changes.
        /// </summary>
        int Group);

    /// <summary>Section headers.</summary>
    public const string MenuLabel = "Send Keys";
    public const string MenuToolTip = "Send keys to the remote computer";
    public const string FunctionKeysLabel = "Function Keys";

    // Group 1 — secure attention
    private static readonly Item CtrlAltDelSas = new(
        "ctrl_alt_del", "Ctrl+Alt+Del", ItemKind.SecureAttention, System.Array.Empty<string>(),
        string.Empty, Group: 1);

    // Group 1 — shared by Windows and Linux
    private static readonly Item AltTab = Chord(
        "alt_tab", "Switch Windows (Alt+Tab)", "Tab", "AltLeft");

    // Group 1 — shared by Windows and Linux
    private static readonly Item AltF4 = Chord(
        "alt_f4", "Close Window (Alt+F4)", "F4", "AltLeft");

    /// <summary>
    /// Every chord lands in group 1, next to the secure attention item.
    /// </summary>
    private static Item Chord(string slug, string label, string key, params string[] modifiers) =>
        new(slug, label, ItemKind.Chord, modifiers, key, Group: 1);

    /// <summary>
    /// A single key is a chord with no modifiers, placed in group 2.
    /// </summary>
    private static Item Single(string slug, string label, string key) =>
        new(slug, label, ItemKind.Chord, System.Array.Empty<string>(), key, Group: 2);

    /// <summary>
    /// Group 3 is added last for every platform, so it always closes the menu.
    /// </summary>
    private static IEnumerable<Item> FunctionKeys()
    {
        // F1–F12 only.
        return Enumerable.Range(1, 12).Select(n => new Item(
            $"f{n}", $"F{n}", ItemKind.Chord, System.Array.Empty<string>(), $"F{n}", Group: 3));
    }

    // Group 2 — single keys, used by both the Windows and Linux item lists.
    private static IEnumerable<Item> PcSingleKeys()
    {
        yield return Single("esc", "Esc", "Escape");
        yield return Single("tab", "Tab", "Tab");
        yield return Single("delete", "Delete", "Delete");
        yield return Single("insert", "Insert", "Insert");
        yield return Single("home", "Home", "Home");
        yield return Single("end", "End", "End");
        yield return Single("page_up", "Page Up", "PageUp");
        yield return Single("page_down", "Page Down", "PageDown");
        yield return Single(
            "print_screen", "Print Screen", "PrintScreen");
    }

    /// <param name="hostFeaturesKnown">
    /// Whether the remote side's features are known; a Linux host gets the Super-key item
    /// only then.
    /// </param>
    public static IReadOnlyList<Item> ItemsFor(HostKeyTranslator.HostPlatformKind host, bool hostFeaturesKnown)
    {
        var items = new List<Item>();
        switch (host)
        {
        // Adding items in order 1, 2, 3 gives exactly two separators.
        case HostKeyTranslator.HostPlatformKind.Windows:
            items.Add(CtrlAltDelSas);
            items.Add(AltTab);
            // Windows Key (g1)
            items.Add(Chord("win", "Windows Key", "MetaLeft"));

            items.Add(AltF4);
            // Ctrl+Shift+Esc opens Task Manager directly on Windows.
            items.Add(Chord(
                "task_manager", "Task Manager (Ctrl+Shift+Esc)", "Escape",
                "ControlLeft", "ShiftLeft"));

            items.AddRange(PcSingleKeys());
            break;
        // Linux has no secure attention item. Its Ctrl+Alt+Del is an ordinary chord that closes on
        // Delete.
        case HostKeyTranslator.HostPlatformKind.Linux:
            items.Add(AltTab);
            // Super key: only when the host's features are known.
            if (hostFeaturesKnown)
            {
                // When the host's features are unknown, this item is left out and the Linux menu
                // has no Super key entry.
                items.Add(Chord("super", "Super Key", "MetaLeft"));
            }

            items.Add(AltF4);
            items.Add(Chord(
                "ctrl_alt_del", "Ctrl+Alt+Del", "Delete",
                "ControlLeft", "AltLeft"));

            items.AddRange(PcSingleKeys());
            break;
        // This branch serves MacOS and every other value, including hosts whose platform is
        // unknown.
        default:
            // macOS ⌘ keys via MetaLeft.
            items.Add(Chord("cmd_tab", "Switch Apps (⌘Tab)", "Tab", "MetaLeft"));
            items.Add(Chord("cmd_space", "Spotlight (⌘Space)", "Space", "MetaLeft"));
            items.Add(Chord("cmd_q", "Quit App (⌘Q)", "KeyQ", "MetaLeft"));
            items.Add(Chord("cmd_w", "Close Window (⌘W)", "KeyW", "MetaLeft"));
            items.Add(Chord("cmd_h", "Hide App (⌘H)", "KeyH", "MetaLeft"));
            items.Add(Chord("cmd_m", "Minimize (⌘M)", "KeyM", "MetaLeft"));
            items.Add(Chord(
                "force_quit", "Force Quit (⌥⌘Esc)", "Escape", "AltLeft", "MetaLeft"));

            // Single keys (g2)
            items.Add(Single("esc", "Esc", "Escape"));
            items.Add(Single("tab", "Tab", "Tab"));
            items.Add(Single("delete", "Forward Delete", "Delete"));
            items.Add(Single("home", "Home", "Home"));
            items.Add(Single("end", "End", "End"));
            items.Add(Single("page_up", "Page Up", "PageUp"));
            items.Add(Single("page_down", "Page Down", "PageDown"));
            break;
        }
        items.AddRange(FunctionKeys());
        return items;
    }

    /// <summary>
    /// Any value that isn't one of the three named platforms maps to "unknown".
    /// </summary>
    public static string PlatformSlug(HostKeyTranslator.HostPlatformKind host) => host switch
    {
        HostKeyTranslator.HostPlatformKind.MacOS => "mac",
        HostKeyTranslator.HostPlatformKind.Windows => "windows",
        HostKeyTranslator.HostPlatformKind.Linux => "linux",
        _ => "unknown",
    };
}

namespace Scry.Shared.Input;

/// <summary>How key events and text become injected keys. The platform-neutral half of the keyboard
/// path: the injector maps each planned key onto Win32 <c>KEYBDINPUT</c> and injects them in order.</summary>
/// <remarks>
/// Key events go as virtual key plus scancode. Text goes as <c>KEYEVENTF_UNICODE</c> events, one
/// DOWN/UP pair per UTF-16 unit, except Tab and newline, which are typed as the literal Tab and Enter
/// keys. Text is rejected while Ctrl, Alt or a Windows key is held.
/// </remarks>
public static class KeyboardInputPlan
{
    /// <summary>KEYEVENTF_EXTENDEDKEY — set for keys addressed by their extended-scancode form.</summary>
    public const uint KeyEventFExtendedKey = 0x1;

    /// <summary>KEYEVENTF_KEYUP — set for releases.</summary>
    public const uint KeyEventFKeyUp = 0x2;

    /// <summary>KEYEVENTF_UNICODE — the injection leg for text.</summary>
    public const uint KeyEventFUnicode = 0x4;

    /// <summary>Virtual-key code of the literal Tab key the text path types for '\t'.</summary>
    public const int VkTab = 0x09;

    /// <summary>Virtual-key code of the literal Enter key the text path types for '\n'.</summary>
    public const int VkReturn = 0x0D;

    /// <summary>The longest text, in UTF-16 units, the planner will type.</summary>
    public const int MaxTextUnits = 1024;

    /// <summary>Virtual-key codes sent in their extended-scancode form: navigation cluster, PrintScreen,
    /// Insert/Delete, LWin/RWin/Apps, numpad Divide, NumLock, RControl and RMenu.</summary>
    private static readonly HashSet<int> ExtendedVks =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, // PageUp..DownArrow
        0x2C, 0x2D, 0x2E, // PrintScreen, Insert, Delete
        0x5B, 0x5C, 0x5D, // LWin, RWin, Apps
        0x6F, 0x90, 0xA3, 0xA5, // numpad Divide, NumLock, RControl, RMenu
    ];

    /// <summary>True for the keys the injector must mark as extended.</summary>
    public static bool IsExtendedKey(int virtualKey) => ExtendedVks.Contains(virtualKey);

    /// <summary>The injection plan for a key event, platform-neutral: the virtual key, its scancode and
    /// the key-up / extended flags. <c>mapVirtualKeyToScan</c> is passed in (the injector supplies the OS
    /// mapper), keeping this a pure function that tests can drive through a stub mapper.</summary>
    public static PlannedKey ForKey(int virtualKey, bool pressed, Func<int, uint> mapVirtualKeyToScan)
    {
        // The mapper is checked before any call, so a null argument throws rather than planning a
        // partial key.
        ArgumentNullException.ThrowIfNull(mapVirtualKeyToScan);
        var scan = mapVirtualKeyToScan(virtualKey);
        var flags = pressed ? 0u : KeyEventFKeyUp;
        if (IsExtendedKey(virtualKey)) flags |= KeyEventFExtendedKey;
        // Only the low 16 bits of the mapper's result fit the scancode field; the virtual key is
        // cast to ushort as given.
        return new((ushort)virtualKey, (ushort)(scan & 0xFFFF), flags);
    }

    /// <summary>The Unicode injection plan for text: each UTF-16 unit becomes an injected key the focused
    /// control receives as a character, in order. '\t' and '\n' are typed as the literal
    /// <see cref="VkTab"/> / <see cref="VkReturn"/> keys, with any held Shift keys released around them
    /// and pressed again after; other control characters are dropped; every other unit goes by scan 0 +
    /// KEYEVENTF_UNICODE — one DOWN/UP pair per UTF-16 unit, so surrogate pairs need no special casing
    /// here.</summary>
    public static IReadOnlyList<PlannedKey> ForText(
        string text,
        IReadOnlyCollection<int> heldVirtualKeys,
        Func<int, uint> mapVirtualKeyToScan,
        out TextRejection rejection)
    {
        ArgumentNullException.ThrowIfNull(heldVirtualKeys);
        ArgumentNullException.ThrowIfNull(mapVirtualKeyToScan);
        // Each rejection returns an empty plan with the reason in the out value, so the caller can
        // tell an empty plan apart from text that held only dropped control characters.
        if (string.IsNullOrEmpty(text))
        {
            rejection = TextRejection.Empty;
            return [];
        }
        // Length counts UTF-16 units, so a surrogate pair uses two of the 1024, matching the units
        // typed below.
        if (text.Length > MaxTextUnits)
        {
            rejection = TextRejection.TooLong;
            return [];
        }
        // One blocking modifier rejects the whole text; nothing is typed in part.
        foreach (var vk in heldVirtualKeys)
            if (IsBlockingModifier(vk))
            {
                rejection = TextRejection.ModifierHeld;
                return [];
            }

        // Held Shift keys are released around Tab/Enter so those keys arrive unshifted.
        var modifierKeys = heldVirtualKeys.Where(IsShift).OrderBy(vk => vk).ToArray();
        // Two events per unit is the size when every unit is typed as Unicode; Tab and Enter with
        // held Shifts add more, dropped controls fewer.
        var plan = new List<PlannedKey>(text.Length * 2);
        foreach (var ch in text)
        {
            if (ch is '\n' or '\t')
            {
                var vk = ch == '\n' ? VkReturn : VkTab;
                // Shifts go up before the key and down again after, so for one held Shift a Tab
                // plans four events: Shift up, Tab down, Tab up, Shift down.
                foreach (var mod in modifierKeys) plan.Add(ForKey(mod, false, mapVirtualKeyToScan));
                plan.Add(ForKey(vk, true, mapVirtualKeyToScan));
                plan.Add(ForKey(vk, false, mapVirtualKeyToScan));
                foreach (var mod in modifierKeys) plan.Add(ForKey(mod, true, mapVirtualKeyToScan));
                continue;
            }
            // Other control characters have no typed-input meaning here and are dropped.
            if (char.IsControl(ch)) continue;
            // Virtual key 0 with the character as the scan value is the KEYEVENTF_UNICODE form;
            // surrogate halves go in separately, one unit each.
            plan.Add(new(0, ch, KeyEventFUnicode));
            plan.Add(new(0, ch, KeyEventFUnicode | KeyEventFKeyUp));
        }
        rejection = TextRejection.None;
        return plan;
    }

    /// <summary>
    /// Generic Shift plus left and right Shift.
    /// </summary>
    private static bool IsShift(int vk) => vk is 0x10 or 0xA0 or 0xA1;
    /// <summary>
    /// Generic Ctrl and Alt, left and right Windows keys, and left and right Ctrl and Alt; Shift is
    /// absent, so shifted text is still allowed.
    /// </summary>
    private static bool IsBlockingModifier(int vk) => vk is 0x11 or 0x12 or 0x5B or 0x5C or 0xA2 or 0xA3 or 0xA4 or 0xA5;

    /// <summary>One planned <c>KEYBDINPUT</c>.</summary>
    public readonly record struct PlannedKey(ushort Vk, ushort Scan, uint Flags)
    {
        /// <summary>True for a release.</summary>
        public bool IsKeyUp => (Flags & KeyEventFKeyUp) != 0;

        /// <summary>True for a Unicode character event.</summary>
        public bool IsUnicode => (Flags & KeyEventFUnicode) != 0;

        /// <summary>True for an extended key.</summary>
        public bool IsExtended => (Flags & KeyEventFExtendedKey) != 0;
    }

    /// <summary>Why <see cref="ForText"/> planned nothing.</summary>
    public enum TextRejection
    {
        /// <summary>The text was planned.</summary>
        None,

        /// <summary>The text was null or empty.</summary>
        Empty,

        /// <summary>The text was longer than <see cref="MaxTextUnits"/>.</summary>
        TooLong,

        /// <summary>Ctrl, Alt or a Windows key was held.</summary>
        ModifierHeld,
    }
}

using System.Collections.Generic;

namespace Scry.Shared.Input;

/// <summary>
/// Wire-modifier bit constants for present-gating on Windows, and helpers
/// the stand-in key-up reconciliation needs to recognise modifier VKs.
///
/// <para>
/// <see cref="StandInFamilies"/> maps each presence bit to the VK family a
/// held modifier appears as.
/// </para>
/// </summary>
public static class WireModifiers
{
    /// <summary>
    /// Bits 17 to 20 are distinct powers of two, so any set of held modifiers ORs into one int and
    /// each is tested alone with a mask.
    /// </summary>
    public const int Shift = 1 << 17;     // 131072 - ShiftPresent
    public const int Control = 1 << 18;   // 262144 - ControlPresent
    public const int Option = 1 << 19;    // 524288 - MetaOptionPresent
    public const int Command = 1 << 20;   // 1048576 - CommandPresent

    /// <summary>
    /// One modifier family on the stand-in corrective-<c>keyup</c> seam:
    /// the wire present-bit, the VK pressed for it, and the neutral, left
    /// and right VKs a held modifier can surface as.
    /// </summary>
    public readonly record struct Family(int Bit, int PressVk, int NeutralVk, int LeftVk, int RightVk)
    {
        /// <summary>
        /// Whether <paramref name="vk"/> is one of this family's holder VKs
        /// (neutral, left or right) — i.e. would appear in the held set for
        /// this family.
        /// </summary>
        public bool Holds(int vk) => vk == NeutralVk || vk == LeftVk || vk == RightVk;
    }

    /// <summary>
    /// The family set the legacy stand-in reconciliation handles, in
    /// bit-declaration order.
    /// </summary>
    public static readonly IReadOnlyList<Family> StandInFamilies =
    [
        new Family(Shift,   0xA0, 0x10, 0xA0, 0xA1),   // VK_LSHIFT, VK_SHIFT, VK_LSHIFT, VK_RSHIFT
        new Family(Control, 0xA2, 0x11, 0xA2, 0xA3),   // VK_LCONTROL, VK_CONTROL, VK_LCONTROL, VK_RCONTROL
        new Family(Option,  0xA4, 0x12, 0xA4, 0xA5),   // VK_LMENU, VK_MENU, VK_LMENU, VK_RMENU
    ];

    /// <summary>
    /// Whether a virtual-key code is a modifier VK: shift/ctrl/alt (the
    /// generic and left/right-specific variants) or the left/right Windows key.
    /// </summary>
    public static bool IsModifierVk(int vk) =>
        vk is >= 0x10 and <= 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;
}

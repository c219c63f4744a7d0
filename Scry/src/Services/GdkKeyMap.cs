using Gdk;

namespace Scry.Services;

/// <summary>
/// Keyval and modifier helpers for GDK key events.
/// </summary>
public static class GdkKeyMap
{
  /// <summary>ISO_Level3_Shift: the AltGr position on many layouts.</summary>
  public const uint IsoLevel3Shift = 0xFE03;

  /// <summary>ISO_Level5_Shift.</summary>
  public const uint IsoLevel5Shift = 0xFE11;

  /// <summary>Multi_key (Compose): starts a compose sequence.</summary>
  public const uint MultiKey = 0xFF20;

  /// <summary>True when the keyval is a level shift rather than a character.</summary>
  public static bool IsLevelShift(uint keyval)
  {
    // Level shifts change which character other keys produce rather than producing one themselves.
    return keyval == IsoLevel3Shift || keyval == IsoLevel5Shift;
  }

  /// <summary>True when the keyval begins a composition: dead keys and the Compose key.</summary>
  public static bool StartsComposition(uint keyval)
  {
    // Multi_key and the dead-key range starting at dead_grave.
    return keyval == MultiKey
      || keyval is >= 0xFE50 and <= 0xFE93;
  }

  /// <summary>Gdk.ModifierType bits onto Scry's wire modifier set.</summary>
  public static ScryModifiers FromState(ModifierType state)
  {
    var modifiers = ScryModifiers.None;
    // Each mask is tested independently, so any combination of held modifiers carries over.
    if (state.HasFlag(ModifierType.ShiftMask)) modifiers |= ScryModifiers.Shift;
    if (state.HasFlag(ModifierType.ControlMask)) modifiers |= ScryModifiers.Control;
    // AltMask only; any level-shift state held in other masks is not carried onto the wire set.
    if (state.HasFlag(ModifierType.AltMask)) modifiers |= ScryModifiers.Alt;
    // Super and Meta both map to Meta.
    if (state.HasFlag(ModifierType.SuperMask) || state.HasFlag(ModifierType.MetaMask)) modifiers |= ScryModifiers.Meta;

    return modifiers;
  }
}

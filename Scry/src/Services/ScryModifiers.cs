namespace Scry.Services;

/// <summary>
/// Keyboard modifiers held with an input event.
/// </summary>
[System.Flags]
public enum ScryModifiers
{
    /// <summary>
    /// Values are powers of two so they combine; Control plus Shift is 3.
    /// </summary>
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Meta = 8,
}

namespace ScryLinuxHost.Shared.Input;

/// <summary>
/// The Win/Super key reaches the agent over the wire with no modifier mask,
/// so it is tracked as held state; this decides how a held Super interacts
/// with the key-downs that follow it.
/// </summary>
public static class SuperKey
{
    /// <summary>The Cmd bit of the text-path modifier mask (Mac flags space).</summary>
    public const int MacCommandModifier = 0x00100000;

    /// <summary>
    /// Whether Super must be released before a key-down is forwarded: Super
    /// is held, this is not the Super press itself, and the chord either
    /// carries no modifier mask or carries a mask with Command off.
    /// </summary>
    public static bool ReleaseBeforeKeyDown(bool superHeld, bool keyIsSuper, bool hasMask, int mask)
    {
        // Without a mask, Command state is unknown, so a held Super is released. With Command set
        // in the mask, Super stays held.
        return superHeld
            && !keyIsSuper
            && (!hasMask || (mask & MacCommandModifier) == 0);
    }
}

namespace Scry.Services.Input;

/// <summary>
/// The connection menu's "Send system shortcuts" switch: forward Alt+Tab, the Windows key
/// and friends to a focused remote session instead of leaving them to the local operating
/// system. On for a fullscreen session by default.
/// </summary>
/// <remarks>
/// Switching the fullscreen default off holds within the session only — "off this time
/// only" rather than restart-sticky.
///
/// Shortcuts are captured only while streaming and while the window and the remote view
/// both have focus; <see cref="IsLive"/> carries all of these.
/// </remarks>
public sealed class SystemShortcutCapture
{
    public const string SwitchLabel = "Send system shortcuts";
    public const string SwitchToolTip =
        "While this session has focus, shortcuts like Alt+Tab and the Windows key go to " +
        "the remote computer.";

    /// <summary>
    /// The user's own choice. It is kept apart from the session suppression flag.
    /// </summary>
    public bool Stored { get; set; }
    public bool Fullscreen { get; set; }

    /// <summary>
    /// Set by switching the fullscreen default off or by the escape chord. Holds within
    /// the session only; <see cref="NewSession"/> clears it.
    /// </summary>
    public bool SuppressedThisSession { get; private set; }

    /// <summary>Whether the switch renders checked.</summary>
    public bool SwitchShowsOn => !SuppressedThisSession && (Stored || Fullscreen);

    public bool Streaming { get; set; }
    public bool WindowActive { get; set; }
    public bool SurfaceFocused { get; set; }

    /// <summary>
    /// All four conditions must hold at once. Losing window focus or surface focus stops capture
    /// without changing the switch.
    /// </summary>
    public bool IsLive => SwitchShowsOn && Streaming && WindowActive && SurfaceFocused;

    /// <summary>
    /// Applies a switch click, returning whether shortcuts are captured afterwards:
    /// stored when windowed, session-suppression in fullscreen.
    /// </summary>
    public bool Toggle()
    {
        // Turning off clears Stored. In fullscreen that alone would leave the switch showing on,
        // so the session is suppressed as well.
        if (SwitchShowsOn)
        {
            Stored = false;
            if (Fullscreen) SuppressedThisSession = true;
        }
        else
        {
            // Turning on always lifts any suppression, or the switch would keep showing off.
            Stored = true;
            SuppressedThisSession = false;
        }
        return SwitchShowsOn;
    }

    /// <summary>
    /// The escape chord: turns capture off until the next session, returning whether it
    /// was on.
    /// </summary>
    public bool EscapeChord()
    {
        // The value is read before suppressing, so the caller learns whether the chord actually
        // turned anything off.
        bool was = SwitchShowsOn;
        SuppressedThisSession = true;
        return was;
    }

    /// <summary>
    /// A new session gets the fullscreen default back.
    /// </summary>
    public void NewSession()
    {
        // Stored and Fullscreen are left as they are. Only the session-scoped suppression is
        // cleared.
        SuppressedThisSession = false;
    }
}

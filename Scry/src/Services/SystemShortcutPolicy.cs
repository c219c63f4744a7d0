namespace Scry.Services;

/// <summary>
/// The shortcut switch's rules, and its one place of truth on each side.
/// </summary>
/// <remarks>
/// <para>
/// <b>One switch, never two.</b> Turning fullscreen <em>on</em> turns this on; turning fullscreen
/// <em>off</em> returns it to the stored choice. But you can change your mind during a fullscreen
/// session — turn shortcuts off for this session without leaving fullscreen.
/// </para>
/// <para>
/// A switch the user controls is what makes an exclusive grab acceptable.
/// </para>
/// <para>
/// <b>The choice is the viewer's alone.</b> It is stored on the machine doing the capturing, and the
/// host is not asked and is not told.
/// </para>
/// </remarks>
public sealed class SystemShortcutPolicy
{
    /// <summary>The switch's label.</summary>
    public const string SwitchLabel = "Send system shortcuts";

    /// <summary>
    /// States the consequence in the remote computer's terms.
    /// </summary>
    public const string SwitchTooltip =
        "While this session has focus, shortcuts like Alt+Tab and Super go to the remote computer.";

    /// <summary>
    /// What the window says when the grab could not be taken.
    /// </summary>
    public const string RefusedMessage = "This desktop didn't allow Scry to take system shortcuts.";

    private bool _stored;
    private bool _fullscreen;
    /// <summary>
    /// Set when the person turns shortcuts off during fullscreen, or when the grab is refused or
    /// focus is lost; it overrides both the stored choice and fullscreen.
    /// </summary>
    private bool _offThisSession;

    /// <param name="stored">What the last session left it at, read from the preference by the caller.</param>
    public SystemShortcutPolicy(bool stored)
    {
        _stored = stored;
    }

    /// <summary>The state the last session left, and therefore the state a new one starts in.</summary>
    public bool Stored => _stored;

    /// <summary>Whether the window is fullscreen, which turns the switch on unless it was turned off for this session.</summary>
    public bool IsFullscreen => _fullscreen;

    /// <summary>
    /// Whether shortcuts should be sent: the stored choice, or fullscreen — and not either while the
    /// person has pressed the switch off for this session.
    /// </summary>
    public bool Enabled => (_stored || _fullscreen) && !_offThisSession;

    /// <summary>Whether a keystroke should go to the remote computer right now.</summary>
    /// <remarks>
    /// <b>Streaming, because before that there is no remote to send to.</b>
    ///
    /// <b>Focused, because a grab belongs to a window.</b> Switching away must let it go rather than
    /// leaving the computer stuck with its key events going nowhere.
    /// </remarks>
    public bool IsLive(bool streaming, bool focused) => Enabled && streaming && focused;

    /// <summary>
    /// Fullscreen arrived or left. Either change clears any earlier decline for this session.
    /// </summary>
    public void SetFullscreen(bool on)
    {
        // Repeating the same fullscreen state is ignored so it does not wipe a decline made during
        // that state.
        if (_fullscreen == on)
        {
            return;
        }

        _fullscreen = on;
        // Entering or leaving fullscreen gives the switch a fresh start: a decline made in one
        // mode does not carry into the other.
        _offThisSession = false;
    }

    /// <summary>
    /// The switch was pressed.
    ///
    /// Off while fullscreen only turns off <em>this session's</em> shortcuts; the stored choice is left
    /// as it was.
    /// </summary>
    /// <returns>
    /// Whether the stored preference changed and should be saved.
    /// </returns>
    public bool Toggle(bool on)
    {
        // In fullscreen the switch only sets the session decline and never writes the stored
        // choice, so leaving fullscreen restores what was saved.
        if (_fullscreen)
        {
            _offThisSession = !on;
            return false;
        }

        // Outside fullscreen a press also clears any earlier session decline, so turning it on
        // takes effect at once.
        _offThisSession = false;

        // Returns true only when the value really changed, so the caller saves only then.
        if (_stored == on)
        {
            return false;
        }

        _stored = on;
        return true;
    }

    /// <summary>
    /// The grab was refused, or the window lost focus. For this session only: stored is unchanged, and
    /// the next session asks again.
    /// </summary>
    public void TurnOffForSession()
    {
        _offThisSession = true;
    }

    /// <summary>Replaces the stored choice without touching the session state.</summary>
    public void SyncStored(bool stored)
    {
        // The session decline is left alone, so a refused grab stays off even if the stored value
        // is reloaded.
        _stored = stored;
    }

    /// <summary>
    /// A new session. A shortcut that was refused last time gets asked for again.
    /// </summary>
    public void NewSession()
    {
        _offThisSession = false;
    }
}

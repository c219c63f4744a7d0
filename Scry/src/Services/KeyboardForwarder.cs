using Gdk;
using Gtk;
using Scry.Client;

namespace Scry.Services;

/// <summary>
/// Keyboard capture for a Linux client window, including the text layer.
/// An <c>IMMulticontext</c> filters keypresses, so dead keys and composition
/// are applied on the client. Committed text is sent to the host as text input,
/// but only when the host advertises the <c>text_input_v1</c> feature. All other
/// keys are sent as hardware key codes, and Level-3 shift is forwarded separately.
/// </summary>
public sealed class KeyboardForwarder : System.IDisposable
{
    private readonly Widget _input;
    private readonly ClientSessionController? _controller;
    private readonly System.Action _releaseButtons;
    private readonly IMMulticontext _im;
    private string? _pendingCode;
    private uint _pendingKeyval;
    private bool _pendingActive;
    private bool _pendingCommitIsKey;
    private bool _composing;
    private bool _levelShiftHeld;
    private bool _attached;
    private bool _disposed;

    public KeyboardForwarder(
        Widget input,
        ClientSessionController controller,
        System.Action releaseButtons)
        : this(input, releaseButtons, sink: null,
               hostPlatform: () => controller.HostPlatform,
               hostTextInput: () => controller.HasHostFeature("text_input_v1"))
    {
        // The base constructor has already used controller in lambdas. This check is what rejects
        // null, and SendWire relies on it to tell the injected-sink case apart.
        _controller = controller ?? throw new System.ArgumentNullException(nameof(controller));
    }

    /// <summary>Decoupled injection seam; <paramref name="sink"/> receives the wire messages.</summary>
    internal KeyboardForwarder(
        Widget input,
        System.Action releaseButtons,
        System.Action<KeyboardCore.Wire>? sink,
        System.Func<string> hostPlatform,
        System.Func<bool> hostTextInput)
    {
        _input = input ?? throw new System.ArgumentNullException(nameof(input));
        _releaseButtons = releaseButtons ?? (() => { });
        Core = new KeyboardCore(sink ?? SendWire, hostPlatform, hostTextInput);
        _im = IMMulticontext.New();
    }

    public KeyboardCore Core { get; }
    public bool HasFocus { get; private set; }
    public event System.Action<bool>? FocusChanged;
    public event System.Action? EscapeChordPressed;

    // --- attach / dispose ------------------------------------------------

    public void Attach()
    {
        // Attach is idempotent; a second call would register duplicate handlers and double every
        // event.
        if (_attached || _disposed)
            return;
        _attached = true;

        _im.SetClientWidget(_input);
        _im.OnCommit += (_, e) => OnCommit(e.Str);
        _im.OnPreeditStart += (_, _) => _composing = true;
        _im.OnPreeditEnd += (_, _) => _composing = false;

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (sender, e) => OnKeyPressed(sender, e.Keyval, e.Keycode, e.State);
        keys.OnKeyReleased += (_, e) => OnKeyReleased(e.Keyval, e.Keycode, e.State);
        _input.AddController(keys);

        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) => OnFocusEnter();
        focus.OnLeave += (_, _) => OnFocusLost();
        _input.AddController(focus);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Detaching the input method from the widget is best-effort during teardown.
        try { _im.SetClientWidget(null); } catch { }
        Core.ResetForNewSession();
    }

    public void ReleaseAll()
    {
        _pendingActive = false;
        _composing = false;
        _levelShiftHeld = false;
        try { _im.Reset(); } catch { }
        Core.ReleaseAll(_releaseButtons);
    }

    // --- key events ------------------------------------------------------

    private bool OnKeyPressed(EventControllerKey controller, uint keyval, uint keycode, ModifierType state)
    {
        string? code = KeyTable.FromHardwareKeycode(keycode);
        ScryModifiers flags = GdkKeyMap.FromState(state);

        // The escape chord is checked before anything else, so it is never forwarded. Held keys
        // are released before control returns to the local user.
        if (Core.IsEscapeChord(code, flags))
        {
            ReleaseAll();
            EscapeChordPressed?.Invoke();
            return true;
        }

        if (GdkKeyMap.IsLevelShift(keyval))
        {
            // Level-3 shift is tracked locally so the commit path can tell AltGr-produced
            // characters apart, and it is forwarded on its own instead of through KeyDown.
            _levelShiftHeld = true;
            Core.LevelShift(true, flags);
            return true;
        }

        // Only presses with no Control, Alt or Meta held go to the input method; everything else
        // goes straight to the hardware path at the end.
        if (ShouldFilter(code, keyval, flags))
        {
            Gdk.Event? ev = controller.GetCurrentEvent();
            if (ev is not null)
            {
                // The pending fields are only meaningful while FilterKeypress runs, because
                // OnCommit may fire synchronously inside that call and reads them to decide how
                // the commit is sent.
                _pendingCode = code;
                _pendingKeyval = keyval;
                _pendingCommitIsKey = false;
                _pendingActive = true;
                bool handled;
                try { handled = _im.FilterKeypress(ev); }
                catch { handled = false; }
                // This is cleared right after filtering, so a commit that arrives later (such as
                // the end of a composition) is never treated as belonging to this press.
                _pendingActive = false;
                if (handled)
                {
                    // OnCommit flagged this press as plain ASCII matching its keyval, so it is
                    // sent as a key code instead of text. This keeps host layout mapping and
                    // autorepeat intact.
                    if (_pendingCommitIsKey)
                        Core.KeyDown(code, flags);
                    // The press is consumed even when nothing was committed, for example a dead
                    // key that only started a preedit.
                    return true;
                }
            }
        }

        return Core.KeyDown(code, flags) != KeyboardCore.KeyResult.Unmapped;
    }

    private void OnKeyReleased(uint keyval, uint keycode, ModifierType state)
    {
        if (GdkKeyMap.IsLevelShift(keyval))
        {
            _levelShiftHeld = false;
            Core.LevelShift(false, GdkKeyMap.FromState(state));
            return;
        }
        Core.KeyUp(KeyTable.FromHardwareKeycode(keycode), GdkKeyMap.FromState(state));
    }

    // --- pre-IM key filter -----------------------------------------------

    /// <summary>True when the IM layer should get first refusal on this press:
    /// no command modifier (ctrl/alt/meta — pure Shift text like Level-3 rides
    /// along), no non-shift modifier held, and a key the IM can meaningfully
    /// compose from.</summary>
    private bool ShouldFilter(string? code, uint keyval, ScryModifiers flags)
    {
        if ((flags & (ScryModifiers.Control | ScryModifiers.Alt | ScryModifiers.Meta)) != 0)
            return false;
        if (Core.NonShiftModifierHeld)
            return false;
        // Once a preedit is active, every key goes through the input method, even keys that are
        // normally not text, so it can finish or cancel the composition.
        if (_composing || GdkKeyMap.StartsComposition(keyval))
            return true; // dead/compose keys always; keys while a preedit is in flight
        // A key with no known code still goes to the input method first, because it has no other
        // way to be sent as text.
        return code is null || !IsNonTextKey(code);
    }

    /// <summary>Keys that never produce a commit, so they must take the
    /// hardware path.</summary>
    private static bool IsNonTextKey(string code) =>
        KeyTable.IsModifier(code)
        || code.StartsWith("Arrow", System.StringComparison.Ordinal)
        || (code.Length >= 2 && code[0] == 'F' && char.IsDigit(code[1]))
        || code is "Tab" or "Backspace" or "Enter" or "NumpadEnter"
            or "Escape" or "Delete" or "Insert" or "Home" or "End"
            or "PageUp" or "PageDown" or "CapsLock" or "Pause"
            or "PrintScreen" or "ScrollLock" or "NumLock" or "ContextMenu";

    // --- IM commit handling ----------------------------------------------

    private void OnCommit(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        // Layout-preserving ASCII (US/Colemak/Dvorak typing, Shift+key):
        // keycode path so host layout mapping and autorepeat stay correct.
        if (_pendingActive && !_pendingCommitIsKey && _pendingCode is not null
            && !_levelShiftHeld && text.Length == 1
            && text[0] is >= ' ' and < (char)127
            && KeyvalChar(_pendingKeyval) == text[0])
        {
            // Returning here means the text itself is never sent; the caller sends the key
            // instead.
            _pendingCommitIsKey = true;
            return;
        }
        Core.CommitText(text);
    }

    private static char KeyvalChar(uint keyval)
    {
        try
        {
            uint u = Gdk.Functions.KeyvalToUnicode(keyval);
            // Only BMP code points map to a single char. Zero, or anything above 0xFFFF, gives
            // '\0', which never equals a printable commit.
            return u is > 0 and < 0x10000 ? (char)u : '\0';
        }
        catch
        {
            // This fallback treats a keyval in 0x20-0x7E as its ASCII character, so printable
            // ASCII still matches when the conversion throws.
            return keyval is >= 0x20 and < 0x7f ? (char)keyval : '\0';
        }
    }

    // --- focus / release -------------------------------------------------

    private void OnFocusEnter()
    {
        try { _im.FocusIn(); } catch { }
        HasFocus = true;
        FocusChanged?.Invoke(true);
    }

    private void OnFocusLost()
    {
        try { _im.FocusOut(); } catch { }
        HasFocus = false;
        // Releasing on focus loss keeps the host from seeing keys stuck down whose key-up arrives
        // in another window.
        ReleaseAll();
        FocusChanged?.Invoke(false);
    }

    // --- wire bridge -----------------------------------------------------

    /// <summary>The key event's payload as the host reads it (<c>keyCode</c>, <c>modifiers</c>).</summary>
    internal static object KeyPayload(KeyboardCore.Wire w) => new { keyCode = w.KeyCode, modifiers = w.Modifiers };

    private void SendWire(KeyboardCore.Wire w)
    {
        if (_controller is null)
            return;
        switch (w.Type)
        {
            case "key-down":
            case "key-up":
                _controller.SendInput(w.Type, KeyPayload(w));
                break;
            case "text-input":
                _controller.SendInput("text-input", new { text = w.Text! });
                break;
            case "send-sas":
                _controller.SendCtrlAltDel();
                break;
            default:
                _controller.SendInput(w.Type, new { });
                break;
        }
    }
}

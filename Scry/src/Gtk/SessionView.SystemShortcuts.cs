using System.Runtime.CompilerServices;
using Bravely.AccountRelay.Abstractions;
using BravelyAccount.Ui;
using BravelyAccountGtk;
using Gtk;
using Scry.Client;
using Scry.Services;
using ShortcutCatalog = Scry.Services.SendKeysCatalog;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

internal sealed partial class SessionView
{
    private SystemShortcutPolicy ShortcutPolicy =>
        _shortcutPolicy ??= new SystemShortcutPolicy(_guiSettings?.SendSystemShortcuts ?? false);

    private Widget BuildSendKeysButton()
    {
        _sendKeys = NewSendKeysButton();
        return _sendKeys.Button;
    }

    private Widget BuildCapsuleSendKeysButton()
    {
        _capsuleSendKeys = NewSendKeysButton();
        _capsuleSendKeys.Button.AddCssClass("flat");
        return _capsuleSendKeys.Button;
    }

    private SendKeysMenuButton NewSendKeysButton() => new(
        () => _controller.HostPlatform,
        () => _controller.HostFeatures,
        () => ShortcutPolicy.Enabled,
        on => SetSystemShortcuts(on, "menu"),
        OnSendKeysItem);

    /// <summary>Core must be wired before both ends start, or events latch into the void.</summary>
    private void WireKeyboard()
    {
        var keyboard = _forwarder.Keyboard;
        keyboard.FocusChanged += _ => UpdateShortcutCapture();
        keyboard.EscapeChordPressed += () =>
        {
            if (ShortcutPolicy.Enabled)
            {
                // The Escape chord turns shortcuts off only for this session; the stored choice is
                // kept.
                ShortcutPolicy.TurnOffForSession();
                TrackShortcutsToggled(false, "escape_chord");
            }
            _captureLive = false;
            UpdateShortcutCapture();
        };
        keyboard.Core.UpdateNoticeNeeded += () =>
            _inputNotice.Show("This computer's Scry can't type that character yet. Update Scry on it.");
        _controller.SasFailed += () => UiDispatcher.Post(() => _inputNotice.Show(SasFailedMessage));

        _shortcutInhibitor = new SystemShortcutInhibitor(_video.Surface);
        _shortcutInhibitor.Refused += () =>
        {
            // The capture is refused; the switch says off. Fullscreen only ever holds the
            // session value, matching what the menu shows in that mode.
            if (ShortcutPolicy.IsFullscreen) ShortcutPolicy.TurnOffForSession();
            else if (ShortcutPolicy.Toggle(false))
            {
                var guiSettings = _guiSettings;
                if (guiSettings is not null) guiSettings.SendSystemShortcuts = false;
            }
            _sendKeys?.SetNote("This desktop didn't allow Scry to take system shortcuts.");
            _capsuleSendKeys?.SetNote("This desktop didn't allow Scry to take system shortcuts.");
            _inputNotice.Show("This desktop didn't allow Scry to take system shortcuts.");
            UpdateShortcutCapture();
        };
    }

    private void OnSendKeysItem(ShortcutCatalog.Item item)
    {
        _forwarder.Keyboard.Core.SendItem(item);
        _analytics?.Track("send_keys_used", new Dictionary<string, object>
        {
            ["item"] = item.Slug,
            ["host_platform"] = _controller.HostPlatform,
        });
        FocusVideoSurface();
    }

    /// <summary>Switch and Escape chord share one setter, so toggle events cannot drift apart.</summary>
    private void SetSystemShortcuts(bool on, string source)
    {
        var policy = ShortcutPolicy;
        bool before = policy.Enabled;
        // Toggle reports whether the stored choice changed; only then is it written to GUI
        // settings.
        if (policy.Toggle(on)) // fullscreen holds the choice without overwriting the stored value
        {
            var guiSettings = _guiSettings;
            if (guiSettings is not null) guiSettings.SendSystemShortcuts = policy.Stored;
        }
        if (policy.Enabled != before) TrackShortcutsToggled(policy.Enabled, source); // edges only, never a fullscreen round trip
        UpdateShortcutCapture();
    }

    private void TrackShortcutsToggled(bool enabled, string source) =>
        _analytics?.Track("system_shortcuts_toggled", new Dictionary<string, object>
        {
            ["enabled"] = enabled,
            ["source"] = source,
        });

    private void OnFullscreenChangedForKeys(bool on)
    {
        ShortcutPolicy.SetFullscreen(on);
        UpdateShortcutCapture();
    }

    /// <summary>Connect flow: every new session starts from a clean keyboard state.</summary>
    private void ResetKeysForConnect()
    {
        ShortcutPolicy.NewSession();
        _shortcutInhibitor?.ResetForSession();
        // The forwarder is assigned before this can run, so the null-conditional only guards early
        // calls.
        _forwarder?.Keyboard.Core.ResetForNewSession();
        _inputNotice.Hide();
        _keysStreaming = false;
        UpdateShortcutCapture();
    }

    private void OnStateChangedForKeys(SessionState state)
    {
        _keysStreaming = state == SessionState.Connected;
        if (!_keysStreaming)
        {
            // Recovery can begin without a GTK leave event. A held modifier must not survive
            // into the next stream.
            _forwarder?.Keyboard.Core.ForgetHeld();
        }
        UpdateShortcutCapture();
    }

    private void UpdateShortcutCapture()
    {
        if (_shortcutInhibitor is null) return;
        // GUI settings writes apply outside fullscreen; fullscreen holds its value until exit
        // so restore is exact.
        var guiSettings = _guiSettings;
        // Fullscreen ignores setting changes so leaving it restores the exact choice from before.
        if (guiSettings is not null && !ShortcutPolicy.IsFullscreen)
            ShortcutPolicy.SyncStored(guiSettings.SendSystemShortcuts);
        // Capture needs both keyboard focus on the surface and an active window.
        bool focused = _forwarder.Keyboard.HasFocus
            && (_video.Surface.GetRoot() as Window)?.IsActive == true;
        bool wanted = ShortcutPolicy.IsLive(_keysStreaming, focused);
        // Releasing keys while still focused and streaming prevents a key pressed under capture
        // from staying down on the host.
        if (_captureLive && !wanted && focused && _keysStreaming)
            _forwarder.Keyboard.ReleaseAll(); // close the held key before capture drops
        _captureLive = wanted;
        _shortcutInhibitor.SetLive(wanted);
    }

}

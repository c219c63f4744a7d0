using System.Runtime.InteropServices;
using Gtk;
using BravelyAccountGtk;

namespace Scry.Gtk;

/// <summary>
/// The second door on the host sign-in screen: "Have an install token?".
///
/// Collapsed by default and one click away.
/// </summary>
internal sealed class InstallTokenSignInPanel : Box
{
    private readonly Button _toggle;
    private readonly Revealer _revealer;
    private readonly Entry _entry;
    private readonly Button _signIn;
    private readonly Label _error;
    private readonly Label _notice;

    private bool _busy;
    private bool _locked;

    /// <summary>Raised with the raw token, exactly once per click of Sign in.</summary>
    public event Action<string>? Submitted;

    public InstallTokenSignInPanel() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 6);
        Halign = Align.Fill;

        _revealer = Revealer.New();
        _revealer.SetTransitionType(RevealerTransitionType.SlideDown);
        _revealer.SetTransitionDuration(150u);
        _revealer.SetRevealChild(false);

        // Shown above the toggle, so a collapsed reveal cannot hide it.
        _notice = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center,
        };
        _notice.AddCssClass("error-text");
        _notice.SetMaxWidthChars(40);
        _notice.Visible = false;
        Append(_notice);

        _toggle = Button.NewWithLabel("Have an install token?");
        _toggle.AddCssClass("flat");
        _toggle.AddCssClass("muted");
        _toggle.Halign = Align.Center;
        _toggle.OnClicked += (_, _) => SetExpanded(!_revealer.GetRevealChild());
        Append(_toggle);

        var column = GtkUi.Box(Orientation.Vertical, 8);
        column.MarginTop = 2;

        var caption = Label.New("Install token");
        caption.AddCssClass("muted");
        caption.Halign = Align.Start;
        column.Append(caption);

        _entry = Entry.New();
        _entry.SetPlaceholderText("bit_…");
        _entry.Hexpand = true;
        // Input beyond 1024 characters is not accepted.
        _entry.SetMaxLength(1024);
        // A token is an opaque bearer string: no spellcheck, no emoji.
        _entry.SetInputPurpose(InputPurpose.FreeForm);
        _entry.SetInputHints(InputHints.NoSpellcheck | InputHints.NoEmoji);
        GtkUi.AddInlineCss(_entry, "entry { font-family: 'JetBrains Mono','Cascadia Mono',monospace; }");
        _entry.OnActivate += (_, _) => Submit();
        _entry.OnNotify += (_, e) =>
        {
            // Only text changes affect whether Sign in is enabled; other property notifications
            // are ignored.
            if (e.Pspec.GetName() == "text")
                SyncSensitivity();
        };
        column.Append(_entry);

        _signIn = Button.NewWithLabel("Sign in");
        _signIn.AddCssClass("cta-ghost");
        _signIn.Hexpand = true;
        _signIn.OnClicked += (_, _) => Submit();
        column.Append(_signIn);

        _error = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center,
        };
        _error.AddCssClass("error-text");
        _error.SetMaxWidthChars(40);
        _error.Visible = false;
        column.Append(_error);

        _revealer.SetChild(column);
        Append(_revealer);

        GtkAccessibility.SetLabel(_entry, "Install token");
        GtkAccessibility.SetExpanded(_toggle, false);

        // The field starts empty, so Sign in starts disabled.
        SyncSensitivity();
    }

    public bool IsExpanded => _revealer.GetRevealChild();

    public void SetExpanded(bool expanded)
    {
        _revealer.SetRevealChild(expanded);
        GtkAccessibility.SetExpanded(_toggle, expanded);
        // Focus moves to the field only when opening; collapsing leaves focus where it is.
        if (expanded)
            _entry.GrabFocus();
    }

    public bool IsBusy
    {
        get => _busy;
        set
        {
            _busy = value;
            SyncSensitivity();
        }
    }

    /// <summary>
    /// While set, the panel cannot start a sign-in.
    /// </summary>
    public bool IsLocked
    {
        get => _locked;
        set
        {
            _locked = value;
            SyncSensitivity();
        }
    }

    /// <summary>
    /// Actionable problem. Showing one opens the panel: hiding a validation
    /// failure behind a collapsed reveal would look like "nothing happened".
    /// </summary>
    public string? ErrorMessage
    {
        get => _error.Visible ? _error.GetText() : null;
        set
        {
            bool show = !string.IsNullOrWhiteSpace(value);
            _error.SetText(value ?? string.Empty);
            _error.Visible = show;
            // An error on a collapsed panel expands it, which also focuses the entry.
            if (show && !IsExpanded)
                SetExpanded(true);
        }
    }

    /// <summary>
    /// A message shown above the toggle so the reveal cannot hide it, and
    /// without opening the panel. Submitting a token clears it.
    /// </summary>
    public string? Notice
    {
        get => _notice.Visible ? _notice.GetText() : null;
        set
        {
            _notice.SetText(value ?? string.Empty);
            _notice.Visible = !string.IsNullOrWhiteSpace(value);
        }
    }

    /// <summary>Forget the token once a sign-in succeeds.</summary>
    public void ClearField() => _entry.SetText(string.Empty);

    private void Submit()
    {
        if (_busy || _locked)
            return;

        // Whitespace picked up around a pasted token is trimmed; an empty or all-whitespace field
        // raises nothing.
        string raw = (_entry.GetText() ?? string.Empty).Trim();
        if (raw.Length == 0)
            return;

        // Old messages are cleared before Submitted fires, so a handler can set fresh ones without
        // them being wiped.
        ErrorMessage = null;
        Notice = null;
        Submitted?.Invoke(raw);
    }

    private void SyncSensitivity()
    {
        // The toggle can reopen an editable panel and moving focus to it is normal
        // use; entries do not release focus on insensitivity.
        bool editable = !_busy && !_locked;
        // Focus is taken away from the entry or anything inside it, so typing cannot reach a field
        // that has just become insensitive. Widgets are matched by their native handle.
        if (!editable && GetRoot() is Window focusWindow && focusWindow.GetFocus() is { } focused &&
            (focused.Handle.DangerousGetHandle() == _entry.Handle.DangerousGetHandle() ||
             focused.IsAncestor(_entry)))
            focusWindow.SetFocus(null);

        // The toggle always stays usable, even while busy or locked.
        _toggle.Sensitive = true;
        _entry.Sensitive = editable;
        // Sign in is offered only when the field holds more than whitespace, in line with Submit's
        // trim-and-ignore-empty rule.
        _signIn.Sensitive = editable && !string.IsNullOrWhiteSpace(_entry.GetText());
    }
}

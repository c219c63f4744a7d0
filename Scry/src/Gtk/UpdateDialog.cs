using BravelyAccountGtk;
using Gtk;

namespace Scry.Gtk;

/// <summary>
/// The one "check for updates" dialog every desk surface routes to — Settings' button and the
/// tray's right-click "Check for updates" item both. A transient, non-modal window styled
/// like the rest of the desk owns the whole flow: a busy "Checking for updates…" while Velopack
/// probes, then — depending on what's there — OK on an error, "Up to date" when current,
/// "Update available" with an Install button, then a busy "Downloading…" / "Installing…".
/// <see cref="SettingsWindow"/> only triggers it; it holds no update UI of its own.
/// </summary>
internal sealed class UpdateDialog : Window
{
    private readonly Label _headline;
    private readonly Label _body;
    private readonly Label _note;
    private readonly ProgressBar _progress;
    private readonly Button _primary;
    private readonly Button _secondary;
    private TaskCompletionSource<bool>? _choice;
    private bool _closed;

    /// <summary>True once the user closed the window.</summary>
    public bool Dismissed { get; private set; }

    /// <summary>
    /// The window is transient for <paramref name="parent"/> (a desk surface, when one is visible)
    /// so it sits above the desk window it came from.
    /// </summary>
    public UpdateDialog(Application app, Window? parent)
    {
        Application = app;
        Title = "Scry Update";
        SetResizable(false);
        // Height -1 leaves it to content, so the dialog grows as states add body, note or
        // progress.
        SetDefaultSize(420, -1);
        SetIconName("scry");
        if (parent is not null)
            SetTransientFor(parent);

        Box content = GtkUi.Box(Orientation.Vertical, 12);
        content.MarginStart = 22;
        content.MarginEnd = 22;
        content.MarginTop = 20;
        content.MarginBottom = 20;

        _headline = Label.New("Checking for updates…");
        _headline.AddCssClass("h2");
        _headline.Halign = Align.Start;
        _headline.Wrap = true;
        content.Append(_headline);

        _body = Label.New(string.Empty);
        _body.AddCssClass("muted");
        _body.Wrap = true;
        _body.Halign = Align.Start;
        // Limits wrapped lines to about 46 characters so long copy wraps instead of widening the
        // fixed-width dialog.
        _body.MaxWidthChars = 46;
        _body.Visible = false;
        content.Append(_body);

        // A second line under the body: the install prompt's note.
        _note = Label.New(string.Empty);
        _note.Wrap = true;
        _note.Halign = Align.Start;
        _note.MaxWidthChars = 46;
        _note.Visible = false;
        content.Append(_note);

        _progress = ProgressBar.New();
        _progress.SetShowText(true);
        _progress.Visible = false;
        content.Append(_progress);

        Box actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.MarginTop = 6;
        _secondary = Button.NewWithLabel("Later");
        _secondary.AddCssClass("flat");
        _secondary.Hexpand = true;
        _secondary.Visible = false;
        _secondary.OnClicked += (_, _) => ResolveChoice(false);
        actions.Append(_secondary);
        _primary = Button.NewWithLabel("Install now");
        _primary.AddCssClass("cta-default");
        _primary.Hexpand = true;
        _primary.Visible = false;
        _primary.OnClicked += (_, _) => ResolveChoice(true);
        actions.Append(_primary);
        content.Append(actions);

        SetChild(content);

        // Closing the window = a dismissal: remember it and release any pending choice with
        // "decline", so a pending prompt doesn't wait on a closed dialog.
        OnCloseRequest += (_, _) =>
        {
            Dismissed = true;
            _closed = true;
            // A pending prompt resolves as decline so its awaiting caller is released.
            _choice?.TrySetResult(false);
            // Returning false lets the close go ahead.
            return false;
        };
    }

    private void ResolveChoice(bool primary)
    {
        // Cleared before resolving, so a second click on either button does nothing.
        TaskCompletionSource<bool>? gate = _choice;
        _choice = null;
        gate?.TrySetResult(primary);
    }

    private void Post(Action apply)
    {
        UiDispatcher.Post(() =>
        {
            // Updates posted after close are dropped rather than touching a closed window.
            if (_closed)
                return;

            apply();
        });
    }

    private void SetState(
        string headline,
        string? body,
        string? note = null,
        string? primaryText = null,
        string? secondaryText = null,
        bool showProgress = false)
    {
        _headline.SetText(headline);
        // A null or empty body hides the label; its old text is kept but not shown.
        _body.Visible = !string.IsNullOrEmpty(body);
        if (body is not null)
            _body.SetText(body);
        _note.Visible = !string.IsNullOrEmpty(note);
        if (note is not null)
            _note.SetText(note);
        _progress.Visible = showProgress;
        // A null label hides the button, so a state lists only the buttons it needs.
        _primary.Visible = primaryText is not null;
        if (primaryText is not null)
            _primary.SetLabel(primaryText);
        _secondary.Visible = secondaryText is not null;
        if (secondaryText is not null)
            _secondary.SetLabel(secondaryText);
    }

    /// <summary>The dialog's initial busy state while the Velopack probe runs.</summary>
    public void ShowChecking()
        => Post(() => SetState("Checking for updates…", null));

    /// <summary>
    /// A terminal info state: the flow's verdict — headline + body, one "OK" that closes,
    /// so the user confirms rather than the window vanishing.
    /// </summary>
    public void ShowInfo(string headline, string body)
    {
        Post(() =>
        {
            SetState(headline, body, primaryText: "OK");
            // The primary button's click handler that resolves the choice stays attached; with the
            // choice cleared it does nothing and only the close handler acts.
            RearmSingleButtonClose();
        });
    }

    /// <summary>
    /// A terminal error state: the flow's failure reason, one "OK" that closes the dialog.
    /// </summary>
    public void ShowError(string headline, string body)
    {
        Post(() =>
        {
            SetState(headline, body, primaryText: "OK");
            RearmSingleButtonClose();
        });
    }

    /// <summary>
    /// Terminal states reuse the primary button as their one "OK": drop any pending choice so
    /// the button no longer answers a prompt, and arm a one-shot close handler.
    /// </summary>
    private void RearmSingleButtonClose()
    {
        _choice = null;
        // Each terminal state adds the handler once more; it removes one copy per click.
        _primary.OnClicked += TerminalCloseHandler;
    }

    /// <summary>
    /// The close handler armed by <see cref="RearmSingleButtonClose"/>: it unhooks itself and
    /// closes the window.
    /// </summary>
    private void TerminalCloseHandler(Button sender, EventArgs args)
    {
        _primary.OnClicked -= TerminalCloseHandler;
        // Marked closed before Close, so posts still queued do nothing.
        _closed = true;
        Close();
    }

    /// <summary>The "Install now" / "Later" prompt; resolves true on Install, false on Later or dismiss.</summary>
    public Task<bool> AskInstallAsync(string headline, string currentVersion, string targetVersion, string noteLine)
    {
        // Continuations run asynchronously so awaiting code doesn't run inside the GTK click
        // handler.
        TaskCompletionSource<bool> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcher.Post(() =>
        {
            // A dialog already closed answers decline at once instead of showing a prompt nobody
            // sees.
            if (_closed)
            {
                tcs.TrySetResult(false);
                return;
            }

            // Replaces any earlier pending choice without resolving it.
            _choice = tcs;
            SetState(
                headline,
                $"You're on {currentVersion} — Scry {targetVersion} is available.",
                noteLine,
                primaryText: "Install now",
                secondaryText: "Later");
        });
        return tcs.Task;
    }

    /// <summary>
    /// The deferring prompt: an update is ready but a remote-support session is live.
    /// Same Install/Later choice, but it explains the wait — "End session &amp; install" resolves true.
    /// </summary>
    public Task<bool> AskDeferredAsync()
    {
        TaskCompletionSource<bool> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcher.Post(() =>
        {
            if (_closed)
            {
                tcs.TrySetResult(false);
                return;
            }

            _choice = tcs;
            SetState(
                "Finish your session to update",
                "Scry doesn't install updates during an active remote session, so it never interrupts you mid-screen. End the session and Scry will install the update and restart.",
                primaryText: "End session & install",
                secondaryText: "Not now");
        });
        return tcs.Task;
    }

    /// <summary>The visible download step: a determinate bar fed by <see cref="SetDownloadProgress"/>.</summary>
    public void ShowDownloading()
        => Post(() =>
        {
            SetState("Downloading update…", null, showProgress: true);
            _progress.SetFraction(0);
            _progress.SetText("Starting…");
        });

    /// <summary>Marshaled display of the download's percent.</summary>
    public void SetDownloadProgress(int percent)
        => Post(() =>
        {
            // Out-of-range reports are clamped: 150 shows 100%, -5 shows 0%.
            int clamped = Math.Clamp(percent, 0, 100);
            _progress.SetFraction(clamped / 100.0);
            _progress.SetText($"{clamped}%");
        });

    /// <summary>The apply step: Velopack takes over and restarts Scry into the new build.</summary>
    public void ShowInstalling()
        => Post(() => SetState("Installing update…", "Scry will restart to finish."));

    /// <summary>Tear the window down, marshaled.</summary>
    public void CloseDialog()
        => UiDispatcher.Post(() =>
        {
            // Guards against closing twice, for example after the user already closed the window.
            if (_closed)
                return;
            _closed = true;
            Close();
        });
}

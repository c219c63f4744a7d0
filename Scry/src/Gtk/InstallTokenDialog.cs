/*
 * Builds a modal window with two pages: a form that takes an expiry choice, a use count and an
 * optional label, and a result page that shows the created install token along with macOS/Linux
 * and Windows install commands and copy buttons. Pressing Create, or Enter in the label field,
 * runs CreateAsync, which disables the form, asks the view model to create the token, and then
 * either switches to the result page through ShowCreated or shows an error on the form. Closing
 * the window sets _closed, blanks every label that holds the token, and raises Finished once. The
 * static helpers at the end build the shared widgets.
 */
using BravelyAccount;
using Gtk;
using BravelyAccountGtk;
using Scry.InstallTokens;

namespace Scry.Gtk;

/// <summary>
/// The one place an install token exists in full. It is the credential that
/// signs a whole computer into an organisation, so the window forgets it the
/// moment the user closes it: the plaintext never sits in a view model, a
/// settings store, or a field that outlives this dialog.
///
/// The window is two stack pages rather than two dialogs. "The token plus the
/// install commands" is one decision broken across two steps, so the second
/// page replaces the form in place instead of becoming a second window the
/// user has to go find.
/// </summary>
internal sealed class InstallTokenDialog : Window
{
    /// <summary>
    /// Performs the creation. The dialog hands it the chosen values and a still-open check, and
    /// reads only the returned result.
    /// </summary>
    private readonly InstallTokensViewModel _vm;

    /// <summary>
    /// Holds the "form" and "result" pages, which are both built in the constructor. Moving between
    /// steps only changes the visible child name.
    /// </summary>
    private readonly Stack _pages;

    // Form page.
    private readonly DropDown _expires;
    private readonly SpinButton _uses;
    private readonly Entry _label;
    private readonly Label _formError;
    private readonly Button _cancel;
    private readonly Button _create;
    private readonly Spinner _spinner;

    // Result page.
    private readonly Label _token;
    private readonly Label _unixCommand;
    private readonly Label _windowsCommand;
    private readonly Label _note;
    private readonly Button _copyToken;
    private readonly Button _copyUnix;
    private readonly Button _copyWindows;
    private readonly Button _done;

    /// <summary>
    /// Non-null exactly while the result page is showing.
    /// </summary>
    private string? _createdToken;

    /// <summary>
    /// Set in the close handler. It is checked after the await in CreateAsync and also passed to
    /// the view model as a callback, so a creation that finishes after close never fills the result
    /// page.
    /// </summary>
    private bool _closed;

    /// <summary>Raised once, when the dialog goes away.</summary>
    public event Action? Finished;

    /// <summary>
    /// When parent is null, the dialog is still modal but has no transient parent or application
    /// set here.
    /// </summary>
    public InstallTokenDialog(Window? parent, InstallTokensViewModel vm) : base()
    {
        _vm = vm;

        Title = "Create install token";
        SetModal(true);
        if (parent is not null)
        {
            SetTransientFor(parent);
            Application = parent.Application;
            ModalParentGuard.CloseWhenParentHides(this, parent, () => { });
        }
        SetIconName("scry");
        SetResizable(false);
        // Sets the width to 640. A height of -1 leaves the height to GTK, which sizes it from the
        // content.
        SetDefaultSize(640, -1);

        _pages = new Stack();
        _pages.SetTransitionType(StackTransitionType.Crossfade);
        _pages.SetTransitionDuration(150u);
        // Without this, the stack would keep the height of its tallest page, and the short form
        // would sit in the result page's height.
        _pages.SetVhomogeneous(false);

        // ------------------------------------------------------------------
        // Form page
        // ------------------------------------------------------------------

        var form = Page();
        form.Append(Heading("Create install token"));
        form.Append(Muted("Choose how long it lasts and how many computers can use it."));

        var grid = Grid.New();
        grid.SetRowSpacing(12);
        grid.SetColumnSpacing(16);
        grid.MarginTop = 4;

        // The dropdown index later becomes ExpiryIndex, so these three strings must stay in the
        // same order as ExpiryChoices. ExpiryChoices also needs at least three entries, or this
        // indexing throws.
        _expires = DropDown.NewFromStrings(
        [
            InstallTokenText.ExpiryChoices[0].Item1,
            InstallTokenText.ExpiryChoices[1].Item1,
            InstallTokenText.ExpiryChoices[2].Item1,
        ]);
        // Preselects the second choice, index 1.
        _expires.SetSelected(1u);
        _expires.Halign = Align.Start;
        AddRow(grid, 0, "Expires", _expires);

        // The step is 1, the spin button shows zero digits and accepts only numbers, so Choices
        // always reads a whole number between MinUses and MaxUses.
        _uses = SpinButton.NewWithRange(InstallTokenText.MinUses, InstallTokenText.MaxUses, 1);
        _uses.SetValue(1);
        _uses.SetDigits(0);
        _uses.SetNumeric(true);
        _uses.Halign = Align.Start;
        AddRow(grid, 1, "Uses", _uses);

        _label = Entry.New();
        _label.SetPlaceholderText("The computer's name");
        _label.SetMaxLength(InstallTokenText.MaxLabelLength);
        _label.Hexpand = true;
        // The returned task is discarded. The guard at the top of CreateAsync stops Enter and the
        // button from starting a second creation.
        _label.OnActivate += (_, _) => _ = CreateAsync();
        AddRow(grid, 2, "Label (optional)", _label);

        form.Append(grid);

        _formError = Error();
        form.Append(_formError);

        var formButtons = ButtonRow();
        _spinner = new Spinner { Valign = Align.Center, Visible = false };
        formButtons.Append(_spinner);

        _cancel = MakeButton("Cancel", loud: false);
        _cancel.OnClicked += (_, _) => Close();
        formButtons.Append(_cancel);

        _create = MakeButton("Create", loud: true);
        _create.OnClicked += (_, _) => _ = CreateAsync();
        formButtons.Append(_create);

        form.Append(formButtons);
        _pages.AddNamed(form, "form");

        // ------------------------------------------------------------------
        // Result page
        // ------------------------------------------------------------------

        var result = Page();
        result.Append(Heading("Install token created"));

        var (tokenBox, token, copyToken) = CopyBlock("Install token", large: true);
        _token = token;
        _copyToken = copyToken;
        result.Append(tokenBox);

        var (unixBox, unix, copyUnix) = CopyBlock("macOS and Linux", large: false);
        _unixCommand = unix;
        _copyUnix = copyUnix;
        result.Append(unixBox);

        var (windowsBox, windows, copyWindows) = CopyBlock("Windows (PowerShell)", large: false);
        _windowsCommand = windows;
        _copyWindows = copyWindows;
        result.Append(windowsBox);

        result.Append(Muted("Or install Scry and paste the token on the sign-in screen."));

        var noteBox = GtkUi.Box(Orientation.Horizontal, 10);
        noteBox.AddCssClass("card");
        var noteGlyph = Image.NewFromIconName("dialog-warning-symbolic");
        noteGlyph.SetPixelSize(16);
        noteGlyph.Valign = Align.Start;
        noteGlyph.MarginTop = 1;
        GtkUi.AddInlineCss(noteGlyph, "image { color: #FF9500; }");
        noteBox.Append(noteGlyph);

        _note = new Label
        {
            Halign = Align.Fill,
            Xalign = 0,
            Wrap = true,
            Hexpand = true,
        };
        noteBox.Append(_note);

        noteBox.MarginTop = 2;
        GtkUi.AddInlineCss(noteBox, "box { padding: 12px 14px; }");
        result.Append(noteBox);

        var resultButtons = ButtonRow();
        _done = MakeButton("Done", loud: true);
        _done.OnClicked += (_, _) => Close();
        resultButtons.Append(_done);
        result.Append(resultButtons);

        _pages.AddNamed(result, "result");

        // These handlers read _createdToken at click time, not the label text. After Forget it is
        // null, so CopyText returns without touching the clipboard.
        _copyToken.OnClicked += (_, _) => CopyText(_copyToken, _createdToken);
        _copyUnix.OnClicked += (_, _) => CopyText(_copyUnix, _createdToken is null ? null : InstallTokenText.UnixInstallCommand(_createdToken));
        _copyWindows.OnClicked += (_, _) => CopyText(_copyWindows, _createdToken is null ? null : InstallTokenText.WindowsInstallCommand(_createdToken));

        SetChild(_pages);
        _pages.SetVisibleChildName("form");

        GtkAccessibility.SetLabel(_expires, "Expires");
        GtkAccessibility.SetLabel(_uses, "Uses");
        GtkAccessibility.SetLabel(_label, "Label");
        GtkAccessibility.SetLabel(_token, "Install token");
        GtkAccessibility.SetLabel(_unixCommand, "Install command for macOS and Linux");
        GtkAccessibility.SetLabel(_windowsCommand, "Install command for Windows");

        // Returning false lets the window close. Finished is cleared after it is invoked, so a
        // second close request does not raise it again.
        OnCloseRequest += (_, _) =>
        {
            _closed = true;

            // Closing forgets the token.
            Forget();
            Finished?.Invoke();
            Finished = null;
            return false;
        };

        // Enter anywhere in the form activates Create until ShowCreated moves the default to Done.
        SetDefaultWidget(_create);
        _create.GrabFocus();
    }

    /// <summary>
    /// A snapshot of the form. The dropdown's uint index is cast to int, and a null label becomes
    /// an empty string.
    /// </summary>
    internal (int ExpiryIndex, int Uses, string Label) Choices
        => ((int)_expires.GetSelected(), _uses.GetValueAsInt(), _label.GetText() ?? string.Empty);

    private async Task CreateAsync()
    {
        // Create is insensitive while a request is running, and a non-null token means the result
        // page is already showing. Either case ignores the click or Enter, so one dialog creates
        // at most one token per request cycle.
        if (!_create.Sensitive || _createdToken is not null)
            return;

        var (expiryIndex, uses, label) = Choices;
        // The form is locked before the await so its values cannot change while the request runs.
        ShowFormState(busy: true, null);

        InstallTokenCreateResult result;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the widget updates after
            // the await run where the dialog's code started. No cancellation token is passed; the
            // close check is passed as a callback instead.
            result = await _vm
                .CreateAsync(expiryIndex, uses, label, default, () => !_closed)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes an ordinary result carrying a message, so it reaches the
            // same error display as a failure the view model reports.
            result = new InstallTokenCreateResult(null, InstallTokenText.ForException(ex));
        }

        // The user closed the window while we were creating: nothing is shown.
        if (_closed)
            return;

        // A created token goes to the result page. Otherwise the form is re-enabled with
        // result.Error, and a null or blank error just leaves the error label hidden.
        var created = result.Created;
        if (created is not null)
        {
            ShowFormState(busy: false, null);
            ShowCreated(created);
            return;
        }

        ShowFormState(busy: false, result.Error);
    }

    /// <summary>
    /// For example, busy=true makes every form input insensitive, starts the spinner, and relabels
    /// Create as "Creating…". error=null or whitespace empties and hides the error label.
    /// </summary>
    internal void ShowFormState(bool busy, string? error)
    {
        _create.Sensitive = !busy;
        _cancel.Sensitive = !busy;
        _expires.Sensitive = !busy;
        _uses.Sensitive = !busy;
        _label.Sensitive = !busy;

        _spinner.Visible = busy;
        if (busy) _spinner.Start(); else _spinner.Stop();

        SetButtonText(_create, busy ? "Creating…" : "Create");

        _formError.SetText(error ?? string.Empty);
        _formError.Visible = !string.IsNullOrWhiteSpace(error);
    }

    /// <summary>
    /// Storing the token here is what lets the copy buttons work and makes the CreateAsync guard
    /// refuse another run. A MaxUses of 0 or less is shown in the note as 1.
    /// </summary>
    internal void ShowCreated(BravelyCreatedInstallToken created)
    {
        _createdToken = created.Token;
        _token.SetText(created.Token);
        _unixCommand.SetText(InstallTokenText.UnixInstallCommand(created.Token));
        _windowsCommand.SetText(InstallTokenText.WindowsInstallCommand(created.Token));
        _note.SetText(InstallTokenText.ShownOnceNote(created.MaxUses > 0 ? created.MaxUses : 1));

        Title = "Install token created";
        _pages.SetVisibleChildName("result");
        // Enter on the result page now closes the dialog, which also forgets the token.
        SetDefaultWidget(_done);
        CalmSelection();
        // Again when idle, or GTK's focus scroll drags the page.
        GLib.Functions.IdleAdd(200, () => { CalmSelection(); return false; });
    }

    /// <summary>Focus the token's copy button and clear any selection in the selectable labels.</summary>
    private void CalmSelection()
    {
        // Moving focus to a button keeps it off the selectable labels. SelectRegion(0, 0) empties
        // any selection the labels got when their text was set.
        _copyToken.GrabFocus();
        _token.SelectRegion(0, 0);
        _unixCommand.SelectRegion(0, 0);
        _windowsCommand.SelectRegion(0, 0);
    }

    /// <summary>
    /// Runs from the close handler. It clears the stored token and the three labels that display it
    /// or embed it in a command.
    /// </summary>
    private void Forget()
    {
        _createdToken = null;
        _token.SetText(string.Empty);
        _unixCommand.SetText(string.Empty);
        _windowsCommand.SetText(string.Empty);
    }

    // ------------------------------------------------------------------
    // Clipboard
    // ------------------------------------------------------------------

    private void CopyText(Button button, string? text)
    {
        // This happens when no token exists or a command could not be built, and nothing is
        // copied.
        if (string.IsNullOrEmpty(text))
            return;

        try
        {
            // Any exception from reaching the clipboard falls into the catch below, which leaves
            // the button text unchanged.
            GetDisplay()?.GetClipboard().SetText(text);
            SetButtonText(button, "Copied");
            // Put the button's text back after a moment.
            GLib.Functions.TimeoutAdd(0, 1600, () => { SetButtonText(button, "Copy"); return false; });
        }
        catch
        {
            // No clipboard on this display; the token is still selectable on screen.
        }
    }

    // ------------------------------------------------------------------
    // Widgets
    // ------------------------------------------------------------------

    private static Box Page()
    {
        // Both pages use the same margins and spacing, so the crossfade does not shift the content
        // sideways.
        var box = GtkUi.Box(Orientation.Vertical, 14);
        box.MarginStart = 24;
        box.MarginEnd = 24;
        box.MarginTop = 22;
        box.MarginBottom = 20;
        return box;
    }

    private static Label Heading(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("h2");
        label.Halign = Align.Start;
        return label;
    }

    private static Label Muted(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("muted");
        label.Wrap = true;
        label.Xalign = 0;
        label.Halign = Align.Fill;
        label.Hexpand = true;
        return label;
    }

    private static Label Error()
    {
        var label = new Label
        {
            Halign = Align.Fill,
            Hexpand = true,
            Xalign = 0,
            Wrap = true,
            Visible = false,
        };
        label.AddCssClass("error-text");
        return label;
    }

    /// <summary>
    /// Puts the caption in column 0 and the control in column 1 of the given row. The form uses
    /// rows 0 to 2.
    /// </summary>
    private static void AddRow(Grid grid, int row, string caption, Widget control)
    {
        var label = Label.New(caption);
        label.AddCssClass("value");
        label.Halign = Align.Start;
        label.Valign = Align.Center;
        grid.Attach(label, 0, row, 1, 1);

        control.Valign = Align.Center;
        grid.Attach(control, 1, row, 1, 1);
    }

    private static Box ButtonRow()
    {
        var box = GtkUi.Box(Orientation.Horizontal, 8);
        box.Halign = Align.End;
        box.MarginTop = 6;
        return box;
    }

    /// <summary>
    /// The text goes in a Label child so SetButtonText can change it in place, and the CSS classes
    /// stay on the button itself.
    /// </summary>
    private static Button MakeButton(string text, bool loud)
    {
        var button = Button.New();
        button.AddCssClass(loud ? "cta-loud" : "cta-ghost");
        button.AddCssClass("settings-control");
        button.Valign = Align.Center;
        button.SetChild(Label.New(text));
        return button;
    }

    private static void SetButtonText(Button button, string text)
    {
        // All buttons made by MakeButton take this branch.
        if (button.GetChild() is Label label)
            label.SetText(text);
        else
            button.SetLabel(text); // SetLabel discards a custom child: only for the text-only buttons
    }

    /// <summary>
    /// Stop Pango from hyphenating. <c>WrapMode.WordChar</c> already permits the break
    /// at the character itself; the hyphen is an extra inserted before it, so the
    /// character is there — it just carries a stray <c>-</c> at the end of the
    /// line. Install tokens must copy verbatim, so that glyph matters.
    /// </summary>
    private static void NoHyphens(Label label)
    {
        // If the attribute list cannot be built, the label keeps its default attributes and still
        // wraps.
        try
        {
            var attrs = Pango.AttrList.FromString("0 4294967295 insert-hyphens false");
            if (attrs is not null)
                label.SetAttributes(attrs);
        }
        catch
        {
            // Attribute parsing unavailable; wrapping still works.
        }
    }

    /// <summary>A caption over a selectable, copyable value.</summary>
    private static (Box Box, Label Value, Button Copy) CopyBlock(string caption, bool large)
    {
        // Returns the value label and the Copy button so the constructor can store them. The copy
        // handlers are attached there, because they need _createdToken.
        var box = GtkUi.Box(Orientation.Vertical, 6);

        var label = Label.New(caption);
        label.AddCssClass("muted");
        label.Halign = Align.Start;
        box.Append(label);

        var row = GtkUi.Box(Orientation.Horizontal, 8);

        var value = new Label
        {
            Selectable = true,
            Wrap = true,
            Xalign = 0,
            Halign = Align.Fill,
            Hexpand = true,
        };
        // WordChar breaks at word boundaries and falls back to single characters, so a long token
        // with no spaces still wraps inside the 640-pixel width.
        value.SetWrapMode(Pango.WrapMode.WordChar);
        NoHyphens(value);
        value.Valign = Align.Center;
        // large=true gives the token 15px semibold text, and the commands get 12px. All three use
        // a monospace font on a dark rounded background.
        GtkUi.AddInlineCss(value, "label { font-family: 'JetBrains Mono','Cascadia Mono',monospace; " +
                                  $"{(large ? "font-size: 15px; font-weight: 600; " : "font-size: 12px; ")}" +
                                  "padding: 9px 11px; background-color: rgba(0,0,0,0.35); border-radius: 6px; }");
        row.Append(value);

        var copy = MakeButton("Copy", loud: false);
        copy.Valign = Align.Center;
        row.Append(copy);

        box.Append(row);

        return (box, value, copy);
    }
}

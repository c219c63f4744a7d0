/*
 * Binds a session-code text field and an install-token list to their view models.
 * JoinEntryController clears the view model's join error whenever the user edits the field, keeps
 * the submit button's state in step, and reformats the text through JoinInputParser on a later
 * idle pass. InstallTokensSection rebuilds its token rows whenever InstallTokensViewModel raises
 * Changed. It merges bursts of changes into one pending idle render and keeps at most one token
 * dialog open at a time.
 */
using System;
using System.Collections.Generic;
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gtk;
using Pango;
using Scry.InstallTokens;
using Scry.Client;
using Scry.ViewModels;

namespace Scry.Gtk;

internal sealed class JoinEntryController
{
    private readonly Entry _entry;
    private readonly Button _submit;
    private readonly Label _error;
    private readonly DeviceListViewModel _vm;
    /// <summary>
    /// True only while SetText writes the field, so the notify handler ignores the rewrite instead
    /// of clearing errors and queueing another format in a loop.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Set while one idle format callback is pending, so several keystrokes before it runs lead to
    /// a single Format.
    /// </summary>
    private bool _formatQueued;

    public JoinEntryController(Box form, Entry entry, Button submit, DeviceListViewModel vm)
    {
        _entry = entry;
        _submit = submit;
        _vm = vm;
        A11y.SetLabel(entry, "Session code");
        _error = Label.New(string.Empty);
        _error.AddCssClass("error-text");
        _error.Wrap = true;
        _error.Halign = Align.Start;
        _error.Visible = false;
        form.Append(_error);

        // Only "text" notifications from user edits count here; clearing JoinError makes a stale
        // error disappear as soon as the user types.
        entry.OnNotify += (_, spec) =>
        {
            if (spec.Pspec.GetName() == "text" && !_formatting)
            {
                if (_vm.JoinError != null) _vm.JoinError = null;
                Sync();
                QueueFormat();
            }
        };
        entry.OnActivate += (_, _) => Submit();
        submit.OnClicked += (_, _) => Submit();
        // Initial sync so the error label and submit button match the view model before the first
        // edit.
        Sync();
    }

    /// <summary>
    /// Submit is enabled only when no join is running and the field has non-whitespace text; a
    /// field holding "  " leaves it disabled.
    /// </summary>
    public void Sync()
    {
        var error = _vm.JoinError;
        _error.Visible = !string.IsNullOrEmpty(error);
        _error.SetText(error ?? string.Empty);
        _submit.SetSensitive(!_vm.IsJoining && !string.IsNullOrWhiteSpace(_entry.GetText()));
    }

    /// <summary>
    /// Blank input is ignored. SetText already calls Sync, but JoinError is cleared after it, so
    /// the Sync below is what hides the error label.
    /// </summary>
    public void Prefill(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        SetText(JoinInputParser.FormatForField(text));
        if (_vm.JoinError != null) _vm.JoinError = null;
        Sync();
    }

    public void Focus() => _entry.GrabFocus();

    /// <summary>
    /// Both Enter and the button end up here. The task is discarded, so its outcome only shows
    /// through the view model's IsJoining and JoinError.
    /// </summary>
    private void Submit()
    {
        if (!_vm.IsJoining) _ = _vm.SubmitJoinAsync(_entry.GetText());
    }

    private void QueueFormat()
    {
        if (_formatQueued) return;
        _formatQueued = true;
        GLib.Functions.IdleAdd(200, () =>
        {
            _formatQueued = false;
            Format();
            // Returning false removes the idle source, so the callback runs once per queue.
            return false;
        });
    }

    private void Format()
    {
        var text = _entry.GetText();
        // The parser is told whether the caret is at the end; a null result means no change, so
        // the text and caret are left as they are.
        var rewrite = JoinInputParser.FieldRewrite(text, _entry.GetPosition() == text.Length);
        if (rewrite != null) SetText(rewrite);
    }

    private void SetText(string text)
    {
        _formatting = true;
        try
        {
            _entry.SetText(text);
            // -1 puts the caret at the end after a programmatic rewrite.
            _entry.SetPosition(-1);
        }
        finally
        {
            // Resetting in finally keeps the notify handler active even if SetText throws.
            _formatting = false;
        }
        Sync();
    }
}

internal sealed class InstallTokensSection : Box
{
    private readonly InstallTokensViewModel _vm;
    private readonly Func<Window> _parent;
    private readonly Button _create;
    private readonly Box _list;
    private readonly Label _placeholder;
    private readonly Label _error;
    private readonly Button _revokeAll;
    private readonly Button _retry;
    /// <summary>
    /// The dialog that is currently open, or null; it is cleared when the dialog finishes.
    /// </summary>
    private InstallTokenDialog? _dialog;
    /// <summary>
    /// Set while one idle render is pending; it works like _formatQueued for list redraws.
    /// </summary>
    private bool _renderScheduled;

    public InstallTokensSection(InstallTokensViewModel vm, Func<Window> parent) : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        BravelyAccountGtk.GtkUi.ConfigureBox(this, Orientation.Vertical, 8);
        _vm = vm;
        _parent = parent;
        var heading = Label.New("Add another computer");
        heading.AddCssClass("h2");
        heading.Halign = Align.Start;
        Append(heading);
        var intro = Label.New("Sign in to Scry on a new computer without a browser.");
        intro.AddCssClass("muted");
        intro.Wrap = true;
        intro.Xalign = 0f;
        intro.Halign = Align.Start;
        Append(intro);
        _create = SettingsWindow.SettingsAction("Create install token…");
        _create.MarginTop = 2;
        _create.OnClicked += (_, _) => OpenDialog();
        Append(_create);
        _placeholder = Label.New("Loading install tokens…");
        _placeholder.AddCssClass("muted");
        _placeholder.Halign = Align.Start;
        Append(_placeholder);
        _list = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 0);
        _list.AddCssClass("card");
        _list.Visible = false;
        Append(_list);
        _error = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        _error.AddCssClass("error-text");
        _error.Visible = false;
        Append(_error);
        _retry = SettingsWindow.SettingsAction("Refresh");
        _retry.Visible = false;
        _retry.OnClicked += (_, _) => Refresh();
        Append(_retry);
        _revokeAll = SettingsWindow.SettingsAction("Revoke all");
        _revokeAll.Visible = false;
        _revokeAll.OnClicked += (_, _) => _ = _vm.RevokeAllAsync();
        Append(_revokeAll);
        // Changed is posted to the UI dispatcher and then merged, so a burst of changes gives one
        // Render.
        _vm.Changed += () => UiDispatcher.Post(ScheduleRender);
        // Rendered once immediately so the loading placeholder and buttons reflect the view
        // model's current state.
        Render();
    }

    private void ScheduleRender()
    {
        if (_renderScheduled) return;
        _renderScheduled = true;
        GLib.Functions.IdleAdd(200, () =>
        {
            _renderScheduled = false;
            Render();
            return false;
        });
    }

    public void Refresh() => _ = _vm.RefreshAsync();

    internal InstallTokenDialog OpenDialog()
    {
        // A second request brings the existing dialog forward instead of opening another.
        if (_dialog != null) { _dialog.Present(); return _dialog; }
        var dialog = new InstallTokenDialog(_parent(), _vm);
        dialog.Finished += () =>
        {
            _dialog = null;
            // Refreshing after the dialog finishes lets the list pick up any token it created.
            Refresh();
        };
        _dialog = dialog;
        dialog.Present();
        return dialog;
    }

    /// <summary>
    /// All rows are discarded and rebuilt from _vm.Rows on every call. With no rows: while loading,
    /// "Loading…" is shown; when idle without an error, "No install tokens yet." is shown; when
    /// idle with an error, the placeholder is hidden and the error and Refresh button appear.
    /// </summary>
    private void Render()
    {
        var rows = _vm.Rows;
        _create.Sensitive = !_vm.IsBusy;
        ClearList();
        if (rows.Count == 0)
        {
            _list.Visible = false;
            _placeholder.SetText(_vm.IsLoading ? "Loading install tokens…" : "No install tokens yet.");
            _placeholder.Visible = _vm.IsLoading || _vm.Error is null;
        }
        else
        {
            _placeholder.Visible = false;
            _list.Visible = true;
            for (var index = 0; index < rows.Count; index++)
            {
                // Separators go only between rows, so three rows get two hairlines.
                if (index > 0) _list.Append(Hairline());
                _list.Append(BuildRow(rows[index]));
            }
        }
        _error.SetText(_vm.Error ?? string.Empty);
        _error.Visible = _vm.Error is not null;
        _revokeAll.Visible = _vm.CanRevokeAll;
        _revokeAll.Sensitive = !_vm.IsBusy;
        _retry.Visible = rows.Count == 0 && !_vm.IsLoading && _vm.Error is not null;
    }

    /// <summary>
    /// Each row shows the name (ellipsized, with the full name in a tooltip), an optional hint, the
    /// status and, when allowed, a Revoke button that is disabled while the view model is busy.
    /// </summary>
    private Widget BuildRow(InstallTokenRow row)
    {
        var outer = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 12);
        outer.MarginStart = 14;
        outer.MarginEnd = 10;
        outer.MarginTop = 10;
        outer.MarginBottom = 10;
        outer.HeightRequest = 44;

        var text = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        text.Valign = Align.Center;

        var title = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 8);
        var name = new Label { Halign = Align.Start, Xalign = 0f };
        name.SetText(row.Name);
        name.AddCssClass("value");
        name.SetEllipsize(EllipsizeMode.End);
        name.SetTooltipText(row.Name);
        title.Append(name);
        if (row.Hint.Length != 0)
        {
            var hint = Label.New(row.Hint);
            hint.AddCssClass("muted");
            BravelyAccountGtk.GtkUi.AddInlineCss(hint, "label { font-family: 'JetBrains Mono','Cascadia Mono',monospace; font-size: 12px; }");
            title.Append(hint);
        }
        text.Append(title);

        var status = new Label { Halign = Align.Start, Xalign = 0f, Wrap = true };
        status.SetText(row.Status);
        status.AddCssClass("muted");
        text.Append(status);
        outer.Append(text);

        if (row.CanRevoke)
        {
            var revoke = SettingsWindow.SettingsAction("Revoke");
            revoke.Sensitive = !_vm.IsBusy;
            // The id is copied into a local so the click handler revokes the token this row was
            // built for.
            var id = row.Id;
            revoke.OnClicked += (_, _) => _ = _vm.RevokeAsync(id);
            // Trim drops the trailing space when Hint is empty, e.g. "Revoke Laptop " becomes
            // "Revoke Laptop".
            GtkAccessibility.SetLabel(revoke, $"Revoke {row.Name} {row.Hint}".Trim());
            outer.Append(revoke);
        }
        return outer;
    }

    private static Widget Hairline()
    {
        var line = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 0);
        line.HeightRequest = 1;
        BravelyAccountGtk.GtkUi.AddInlineCss(line, "box { background-color: rgba(255,255,255,0.08); }");
        return line;
    }

    private void ClearList()
    {
        var child = _list.GetFirstChild();
        while (child is not null)
        {
            // The next sibling is read before Remove, because the removed child can no longer be
            // used to walk the list.
            var next = child.GetNextSibling();
            _list.Remove(child);
            child = next;
        }
    }
}

using System;
using System.Threading.Tasks;
using LanvabexAccountGtk;
using Gtk;
using Button = Gtk.Button;
using Label = Gtk.Label;
using Orientation = Gtk.Orientation;

namespace Scry.Gtk;

/// <summary>
/// M8 – a small confirmation dialog with Cancel + a confirm button. Back
/// navigation, "end this remote session", Clear history, and removing an
/// added remote all use this so a stray click can't end anything.
/// </summary>
internal sealed class ConfirmDialog : global::Gtk.Window
{
    /// <summary>
    /// Continuations run asynchronously so an awaiter resumed by TrySetResult doesn't run inline
    /// inside the click or close handler while the window is still being torn down.
    /// </summary>
    private readonly TaskCompletionSource<ConfirmAnswer> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by whichever path settles first: button, window close or parent loss. Later paths see it
    /// and leave the task alone, so the result is decided exactly once.
    /// </summary>
    private bool _decided;

    private ConfirmDialog(global::Gtk.Window parent, string headline, string body, string confirmText, bool destructive, string? cancelText) : base()
    {
        // The dialog joins the parent's application, so it counts as one of its windows while it
        // is open.
        Application = parent.Application;
        Title = headline;
        SetTransientFor(parent);
        SetModal(true);
        SetResizable(false);
        // A height of -1 leaves the height to the content, so only the width is fixed at 400.
        SetDefaultSize(400, -1);
        SetIconName("scry");

        var frame = GtkUi.Box(Orientation.Vertical, 12);
        frame.MarginStart = frame.MarginEnd = 22;
        frame.MarginTop = frame.MarginBottom = 20;

        var headLabel = Label.New(headline);
        headLabel.AddCssClass("h2");
        headLabel.Halign = global::Gtk.Align.Start;
        headLabel.Wrap = true;
        frame.Append(headLabel);

        var bodyLabel = Label.New(body);
        bodyLabel.AddCssClass("muted");
        bodyLabel.Wrap = true;
        bodyLabel.Halign = global::Gtk.Align.Start;
        bodyLabel.MaxWidthChars = 46;
        frame.Append(bodyLabel);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.MarginTop = 6;

        // Cancel always goes on the leading side; the confirm action (or
        // the single-button "pure notice" case) goes trailing. Equal
        // hexpand so the two buttons share the width evenly.
        if (cancelText is not null)
        {
            var cancel = Button.NewWithLabel(cancelText);
            cancel.AddCssClass("flat");
            cancel.Hexpand = true;
            cancel.OnClicked += (_, _) => Resolve(false);
            actions.Append(cancel);
        }
        var confirm = Button.NewWithLabel(confirmText);
        confirm.AddCssClass("cta-default");
        confirm.Hexpand = true;
        if (destructive)
        {
            GtkUi.AddInlineCss(confirm, "button { background-color: #F87171; color: #FFFFFF; }");
        }
        confirm.OnClicked += (_, _) => Resolve(true);
        actions.Append(confirm);

        frame.Append(actions);
        SetChild(frame);

        // If the user closes the window via the WM (Escape / titlebar X),
        // treat it as Declined rather than leaving the awaiter hanging.
        OnCloseRequest += (_, _) =>
        {
            if (!_decided)
            {
                _decided = true;
                _tcs.TrySetResult(ConfirmAnswer.Declined);
            }
            // Returning false lets GTK go on closing the window. The task has already been settled
            // above.
            return false; // allow close
        };

        // The dialog is modal, so its lifetime is strictly subordinate to the
        // window it was raised against. If that parent is destroyed
        // while the awaiter is still waiting on us — a failed connection
        // closed it mid-dispatch — tear the dialog down too, and settle the
        // task as Interrupted so the awaiter acts on a veto instead of
        // assuming the unavailable action succeeded.
        ModalParentGuard.CloseWhenParentHides(this, parent, () =>
        {
            // Closing the dialog through Resolve can also count as the parent going away. This
            // early return keeps Confirmed or Declined from being overwritten with Interrupted.
            if (_decided)
            {
                return;
            }
            _decided = true;
            _tcs.TrySetResult(ConfirmAnswer.Interrupted);
        });
    }

    /// <summary>
    /// Settles the task before Close(). The close handler that Close() raises then finds _decided
    /// set and doesn't record a second answer.
    /// </summary>
    private void Resolve(bool result)
    {
        if (_decided)
        {
            return;
        }
        _decided = true;
        _tcs.TrySetResult(result ? ConfirmAnswer.Confirmed : ConfirmAnswer.Declined);
        // Close() runs only when this call settled the answer. A second click after the decision
        // does nothing.
        Close();
    }

    /// <summary>Show and await the user's choice, reduced to a yes/no.</summary>
    public static async Task<bool> ShowAsync(
        global::Gtk.Window parent,
        string headline,
        string body,
        string confirmText,
        bool destructive = false,
        string cancelText = "Cancel")
        => await ShowForAnswerAsync(parent, headline, body, confirmText, destructive, cancelText) == ConfirmAnswer.Confirmed;

    /// <summary>
    /// Show and await the user's (or the system's) <see cref="ConfirmAnswer"/>.
    /// Use this when "the parent window vanished underneath us" must be told
    /// apart from a deliberate decline.
    /// </summary>
    public static Task<ConfirmAnswer> ShowForAnswerAsync(
        global::Gtk.Window parent,
        string headline,
        string body,
        string confirmText,
        bool destructive = false,
        string cancelText = "Cancel")
    {
        var dialog = new ConfirmDialog(parent, headline, body, confirmText, destructive, cancelText);
        dialog.Present();
        // The task outlives this method. Its completion doesn't depend on the caller keeping the
        // dialog, because the window's own handlers settle it.
        return dialog._tcs.Task;
    }
}

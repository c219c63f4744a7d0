using BravelyAccountGtk;
using Gtk;

namespace Scry.Gtk;

/// <summary>
/// A one-line notice anchored along the bottom of the control window's stack so it reads as the
/// client's own. It hides on its own after a few seconds and never takes focus.
/// </summary>
internal sealed class SessionNotice
{
    private const uint ShowForMs = 6000;
    private readonly Label _label;
    private uint _hideSource;

    /// <summary>The widget to add to the control window's stack (hidden until a notice arrives).</summary>
    public Widget Widget { get; }

    internal string TextForTest => _label.GetText();

    public SessionNotice()
    {
        Box card = GtkUi.Box(Orientation.Horizontal, 0);
        card.AddCssClass("card");
        card.Halign = Align.Center;
        card.Valign = Align.End;
        card.MarginBottom = 24;

        _label = Label.New(string.Empty);
        _label.Wrap = true;
        _label.MaxWidthChars = 60;
        _label.MarginStart = 16; _label.MarginEnd = 16;
        _label.MarginTop = 10; _label.MarginBottom = 10;
        card.Append(_label);

        card.Visible = false;
        Widget = card;
    }

    /// <summary>
    /// Show <paramref name="message"/>, restarting the hide timer, so a burst of failures reads as
    /// one notice rather than flickering.
    /// </summary>
    public void Show(string message)
        => Show(message, ShowForMs);

    /// <summary>
    /// As <see cref="Show(string)"/> with a caller-chosen display time, for errors that need
    /// long enough to be read rather than just noticed.
    /// </summary>
    public void Show(string message, uint showForMs)
    {
        _label.SetText(message);
        Widget.Visible = true;
        A11y.Announce(Widget, message);

        // Removing the pending source before adding a new one keeps at most one hide timer.
        // Otherwise an older timer could hide a newer message early.
        if (_hideSource != 0)
        {
            GLib.Functions.SourceRemove(_hideSource);
        }

        // The callback returns false, so the timeout runs once. It clears _hideSource first so
        // that Hide does not remove a source that has already finished.
        _hideSource = GLib.Functions.TimeoutAdd(0, showForMs, () =>
        {
            _hideSource = 0;
            Widget.Visible = false;
            return false;
        });
    }

    public void Hide()
    {
        if (_hideSource != 0)
        {
            GLib.Functions.SourceRemove(_hideSource);
            // Cleared after removal, so a later Show or Hide never removes a stale source id.
            _hideSource = 0;
        }

        Widget.Visible = false;
    }
}

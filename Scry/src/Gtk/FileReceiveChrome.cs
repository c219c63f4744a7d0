/*
 * Wraps file-receive content in a card whose first child is a WindowHandle header, so dragging the
 * header moves the undecorated window. In the header row, an empty box that expands pushes a close
 * glyph to the right edge. Clicking the glyph calls the supplied onClose callback.
 */
using BravelyAccountGtk;
using Gtk;

namespace Scry.Gtk;

/// Draggable header with a close button plus the rounded card around the file-receive content.
internal static class FileReceiveChrome
{
    public static Box Wrap(Widget content, Action onClose)
    {
        Box card = GtkUi.Box(Orientation.Vertical, 0);
        card.AddCssClass("card");

        WindowHandle header = new WindowHandle();
        Box row = GtkUi.Box(Orientation.Horizontal, 8);
        row.MarginStart = 12;
        row.MarginEnd = 6;
        row.MarginTop = 4;
        row.MarginBottom = 0;

        // Holds nothing; it only expands to take up the row's spare width.
        Box titles = GtkUi.Box(Orientation.Horizontal, 0);
        titles.Hexpand = true;

        Button close = A11y.GlyphButton("×", "Close");
        close.Valign = Align.Center;
        close.SetName("close-file-prompt");
        // Removes the button's background, border and image so only the glyph shows, dimmed until
        // hover turns it white.
        GtkUi.AddInlineCss(close, """
            button {
                background-image: none;
                background-color: transparent;
                border: none;
                padding: 0 6px;
                font-size: 16px;
                color: rgba(255,255,255,0.68);
            }
            button:hover { color: #FFFFFF; }
            """);
        close.OnClicked += (_, _) => onClose();

        row.Append(titles);
        row.Append(close);
        header.SetChild(row);
        card.Append(header);
        card.Append(content);
        return card;
    }
}

/*
 * An undecorated, non-resizable window that shows shared file-receive content inside
 * FileReceiveChrome. It is created only through Reopening, which hands ReopeningWindow callbacks
 * to create an instance, test whether it is visible, present it anchored top-right, and retire it.
 * Retiring takes the content out of the card, so the next instance can take the same widget as its
 * child.
 */
using Gtk;

namespace Scry.Gtk;

/// Floating undecorated window for the incoming-file receiver.
internal sealed class FileReceiveWindow : Window
{
    private readonly Widget _content;
    private readonly Box _card;

    private FileReceiveWindow(Application app, Widget content, int width)
    {
        _content = content;
        Application = app;
        Title = "Scry — Files";
        // The close button and window close only hide the window; ReopeningWindow then sees it as
        // not visible and retires it on the next Present.
        SetHideOnClose(true);
        SetIconName("scry");
        SetDefaultSize(width, -1);
        SetDecorated(false);
        SetResizable(false);

        _card = FileReceiveChrome.Wrap(content, () => Hide());
        SetChild(_card);
    }

    private void Retire()
    {
        // The content is detached first, because a GTK widget can have only one parent and the
        // next window reuses it.
        _card.Remove(_content);
        DesktopWindowPlacement.Retire(this);
        // Destroy is deferred to an idle callback at priority 200; returning false makes the
        // callback run once.
        GLib.Functions.IdleAdd(200, () =>
        {
            Destroy();
            return false;
        });
    }

    internal static ReopeningWindow<FileReceiveWindow> Reopening(
        Application app,
        Widget content,
        int width,
        Action<FileReceiveWindow>? opened = null) =>
        new(
            open: () =>
            {
                FileReceiveWindow window = new(app, content, width);
                opened?.Invoke(window);
                return window;
            },
            isOpen: window => window.GetVisible(),
            present: window =>
                DesktopWindowPlacement.PresentAnchored(
                    window,
                    DesktopWindowPlacement.Anchor.TopRight,
                    keepAbove: false,
                    fallbackWidth: width),
            retire: window => window.Retire());
}

/*
 * Builds a FileTransferPanel bound to the transfer engine and places it in a scroller that grows
 * with its content up to a height cap. The scroller goes into a ReopeningWindow of
 * FileReceiveWindow, and Present and Close forward to it. The same panel and scroller are reused
 * by every window instance the wrapper creates.
 */
using Gdk;
using Gtk;
using BravelyAccountGtk;
using Scry.Core;
using Scry.ViewModels;
using Scry.Views;
using Scry.Shared.FileTransfer;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

/// Status-bar receive panel for incoming transfers during a host session.
internal sealed class HostFileReceiveWindow
{
    internal const int PanelWidth = 300;
    private const int RowsMaxHeight = 220;

    private readonly ReopeningWindow<FileReceiveWindow> _window;

    public HostFileReceiveWindow(
        Application app,
        FileTransferService engine)
    {
        ScrolledWindow scroll = new()
        {
            Hexpand = true,
            Vexpand = false,
        };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetHasFrame(false);
        scroll.SetPropagateNaturalHeight(true);
        // The scroller follows the panel's natural height up to 220 pixels and then scrolls
        // vertically; it never scrolls horizontally.
        scroll.SetMaxContentHeight(RowsMaxHeight);

        FileTransferPanel panel = new();
        panel.MarginStart = 12;
        panel.MarginEnd = 12;
        panel.MarginTop = 4;
        panel.MarginBottom = 12;
        panel.SetEmptyHint("Files someone sends you during a session appear here.");
        // No parent window is passed here; the Reopening callback below sets one once a window
        // exists.
        panel.Bind(engine, parent: null);
        scroll.SetChild(panel);

        // SetParentWindow is passed as the opened callback, so the panel is pointed at each newly
        // created window.
        _window = FileReceiveWindow.Reopening(
            app,
            scroll,
            PanelWidth,
            panel.SetParentWindow);
    }

    public void Present() => _window.Present();

    public void Close() =>
        _window.Close();
}

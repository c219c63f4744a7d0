using Gtk;
using BravelyAccountGtk;
using Scry.Services;
using Scry.Shared.FileTransfer;
using ScryLinuxHost.Services;

namespace Scry.Views;

/// <summary>
/// The file-transfer panel for the session window's left rail.
/// Compact row list — one row per transfer: name, direction/size, measured progress, cancel /
/// download / dismiss. Stays hidden while capability is off (A19); a concluded row can be removed
/// from the list.
/// The rail's cap bar hangs off this panel (<see cref="CompactRowsMaxHeight"/>) — the rows scroll
/// at five visible rows even in the old embedded presets, where there are no Remote-Event cards.
/// Both the approval-card buttons (<see cref="EnableSendActions"/>) and this panel's own "Send
/// file…" button feed <see cref="ScryLinuxHost.Services.FileTransferService.OfferFile"/> — one
/// state machine.
/// </summary>
public sealed class FileTransferPanel : Box
{
    /// <summary>
    /// The list's vertical cap in compact mode — five rows at the card's ~38px row height,
    /// so a sixth row scrolls inside the list instead of pushing the rail past the video (design
    /// "compact-transfer-list.html", Variation B/C).
    /// </summary>
    private const int CompactRowsMaxHeight = 190;

    private FileTransferService? _engine;
    /// <summary>The session window — the parent handle for the chooser/save portals (the A13 rule).</summary>
    private Window? _parentWindow;
    /// <summary>The remote screen has the real cursor — the drag affordance steps aside.</summary>
    private bool _suppressed;
    private bool _compact;
    private FileChooserNative? _chooser;
    private readonly Label _title;
    private readonly Label _count;
    private readonly Label _hint;
    private readonly Button _sendButton;
    private readonly Button _pasteButton;
    private readonly Label _refusal;
    private readonly Box _rows;
    private readonly ScrolledWindow _rowsScroller;

    /// <summary>The session window the save/send portals parent to (the A13 rule) — the drop-copy affordance's show/hide gate.</summary>
    internal Window? ParentWindow => _parentWindow;

    /// <summary>Set the portal parent window — called by the session window when the affordance mounts.</summary>
    public void SetParentWindow(Window parent) => _parentWindow = parent;

    public FileTransferPanel() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        MarginStart = 14;
        MarginEnd = 14;
        MarginTop = 12;
        MarginBottom = 12;
        Visible = false;

        var header = GtkUi.Box(Orientation.Horizontal, 8);
        _title = Label.New("Files");
        _title.AddCssClass("h2");
        _title.Halign = Align.Start;
        _title.Hexpand = true;
        header.Append(_title);
        _count = Label.New(string.Empty);
        _count.AddCssClass("muted");
        _count.Valign = Align.Center;
        _count.Visible = false; // compact mode only: the "n/5" count that stepper-checks the 5-slot cap
        header.Append(_count);
        Append(header);

        _hint = Label.New("Drop a file on the remote screen or use Send file… to send it.");
        _hint.AddCssClass("muted");
        _hint.Wrap = true;
        _hint.Halign = Align.Start;
        Append(_hint);

        // The sharer's own send entry points — the design's buttons at the top of the list,
        // and (design "clipboard-delivery-ux.html" Variation B) the deliberate Paste button.
        var sendRow = GtkUi.Box(Orientation.Horizontal, 8);
        _sendButton = Button.NewWithLabel("Send file…");
        _sendButton.AddCssClass("cta-default");
        _sendButton.Halign = Align.Start;
        _sendButton.Visible = false; // shown by EnableSendActions (⇒ Send enabled) — viewers never see it
        _sendButton.OnClicked += (_, _) => BeginSendPick();
        sendRow.Append(_sendButton);
        _pasteButton = Button.NewWithLabel("Paste");
        _pasteButton.AddCssClass("flat");
        _pasteButton.Halign = Align.Start;
        _pasteButton.Visible = false; // shown by EnableSendActions, like Send
        _pasteButton.TooltipText = "Send the files you copied (Ctrl+V)";
        _pasteButton.OnClicked += (_, _) => BeginPaste();
        sendRow.Append(_pasteButton);
        Append(sendRow);

        // Ctrl+V anywhere in the panel reads the clipboard and sends what's there — the paste entry
        // point the design keeps as "ideally", and the way the Linux viewer ingests a remote copy.
        // A Paste click is correctness-equivalent to Ctrl+V: the clipboard holds one selection, and
        // the explicit action wins when it holds nothing file-shaped.
        try
        {
            var keys = EventControllerKey.New();
            keys.OnKeyPressed += (_, e) =>
            {
                // Ctrl+V only acts while the Paste button is shown, so a panel without send
                // actions lets the key press continue to other handlers.
                if (!_pasteButton.Visible || !IsPasteAccel(e.Keyval, e.State)) return false;
                BeginPaste();
                return true;
            };
            AddController(keys);
        }
        catch { /* no GDK display — use the buttons */ }

        _refusal = Label.New(string.Empty);
        _refusal.AddCssClass("error-text");
        _refusal.Wrap = true;
        _refusal.Halign = Align.Start;
        _refusal.Visible = false;
        Append(_refusal);

        _rows = GtkUi.Box(Orientation.Vertical, 8);
        // Full width and hugging its rows up to the scroll cap — the design's list reads as one
        // contained block (a content-sized 266px column left a void under "Incoming").
        _rowsScroller = new ScrolledWindow { Hexpand = true };
        _rowsScroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The scroller takes its rows' natural height, so a short list doesn't leave blank space
        // under it.
        _rowsScroller.SetPropagateNaturalHeight(true);
        _rowsScroller.SetHasFrame(false);
        _rowsScroller.SetMinContentHeight(0);
        _rowsScroller.Visible = false; // hidden until a transfer exists
        _rowsScroller.SetChild(_rows);
        Append(_rowsScroller);
    }

    public void Bind(FileTransferService engine, Window? parent)
    {
        _engine = engine;
        _parentWindow = parent;
        // Engine events may fire off the UI thread, so every refresh and refusal update is posted
        // through the UI dispatcher.
        engine.TransfersChanged += () => UiDispatcher.Post(Refresh);
        engine.TransfersChanged += () => { if (engine.LastRefusal is { } reason) UiDispatcher.Post(() => ShowRefusal(reason)); };
        Refresh();
    }

    /// <summary>Override the panel's empty hint — FILE-03: the viewer's own trust/approval wording.</summary>
    public void SetEmptyHint(string text) => _hint.SetText(text);

    /// <summary>
    /// Turn the panel into the compact send-capability rail (it replaces the
    /// drifted full panel in embedded layouts): offer-only send-capable viewers get it at all —
    /// Send stays the subsetted default state, not a horizontal-mode feature.
    /// </summary>
    public void EnableSendActions()
    {
        _sendButton.Visible = true;
        _pasteButton.Visible = true;
        _hint.SetText("Drop a file on the remote screen, paste a copied file here, or use Send file… to send it.");
        _compact = true;
        // Header restructure (compact-transfer-list.html): the card heading takes the value style,
        // and the "n/5" count appears beside it.
        _title.SetText("Send a file");
        _title.RemoveCssClass("h2");
        _title.AddCssClass("value");
        _count.SetText("0/5");
        _count.Visible = true;
        // The cap applies only in compact mode, and it works together with propagated natural
        // height so the list grows to fit its rows up to 190px and then scrolls.
        _rowsScroller.SetMaxContentHeight(CompactRowsMaxHeight);
        Refresh();
    }

    /// <summary>
    /// True hides this panel's own rail entirely — the viewer moved its send entry points onto the
    /// Remote Event cards (A19).
    /// </summary>
    public void SetSuppressed(bool suppressed)
    {
        if (_suppressed == suppressed) return;
        _suppressed = suppressed;
        Refresh();
    }

    private async void BeginSendPick()
    {
        // The engine is checked again here because capability can be switched off while the button
        // is still on screen.
        if (_engine is null || !_engine.IsEnabled) return;
        try
        {
            string? path;
            if (!HasFileDialog) path = await ChooseWithNativeAsync("Send a file", FileChooserAction.Open, null);
            else
            {
                var dialog = FileDialog.New();
                dialog.SetTitle("Send a file");
                // The login UI's ambient parent — the A13 rule for portal requests
                path = (await dialog.OpenAsync(_parentWindow))?.GetPath();
            }
            // A dismissed chooser or a non-local file with no path returns here, and nothing is
            // offered.
            if (string.IsNullOrWhiteSpace(path)) return;
            _engine.OfferFile(path);
        }
        catch { /* dialog dismissed / portal missing — ignore */ }
    }

    /// <summary>Ctrl+V (⌘V is Command+V on macOS, not Control here).</summary>
    private static bool IsPasteAccel(uint keyval, Gdk.ModifierType state)
    {
        // Only these five modifiers are compared, so lock keys such as Caps Lock or Num Lock don't
        // stop Ctrl+V from matching, while Ctrl+Shift+V does not match.
        var mods = state & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask
            | Gdk.ModifierType.AltMask | Gdk.ModifierType.MetaMask | Gdk.ModifierType.SuperMask);
        return (keyval is 'v' or 'V') && mods == Gdk.ModifierType.ControlMask;
    }

    /// <summary>
    /// Read the GDK clipboard and send each copied local path through the same offer engine the
    /// Drop hook feeds (design "clipboard-delivery-ux.html" Variation B). Text/URI clipboards are
    /// interpreted by the shared <see cref="Scry.Services.PastedFiles"/>.
    /// </summary>
    private async void BeginPaste()
    {
        if (_engine is null || !_engine.IsEnabled) return;
        try
        {
            var display = Gdk.Display.GetDefault();
            var clipboard = display?.GetClipboard();
            // A missing display or clipboard passes null to Parse, which comes back as an empty
            // list and shows the "Nothing to paste" refusal.
            var paths = Scry.Services.PastedFiles.Parse(clipboard is null
                ? null
                : await clipboard.ReadTextAsync());
            if (paths.Count == 0)
            {
                ShowRefusal("Nothing to paste. Copy a file in your file manager first.");
                return;
            }
            // A successful paste clears any earlier refusal before the offers go out, and each
            // path is offered separately.
            ShowRefusal(null);
            foreach (var path in paths) _engine.OfferFile(path);
        }
        catch { ShowRefusal("Couldn't read the clipboard. Use Send file… instead."); }
    }

    private void ShowRefusal(string? reason)
    {
        _refusal.SetText(reason ?? string.Empty);
        // Null or whitespace hides the label, so ShowRefusal(null) is the way to clear the
        // message.
        _refusal.Visible = !string.IsNullOrWhiteSpace(reason);
    }

    private void Refresh()
    {
        if (_engine is null) return;
        // Hiding returns before the rows are touched, so a disabled or suppressed panel keeps its
        // stale rows until it becomes visible again.
        Visible = _engine.IsEnabled && !_suppressed; // A19: gone while capability is off
        if (!Visible) return;
        // Capture the next sibling before removing the child, because the removed widget no longer
        // links to the rest of the list.
        for (var child = _rows.GetFirstChild(); child is not null;)
        {
            var next = child.GetNextSibling();
            _rows.Remove(child);
            child = next;
        }
        var any = false;
        // Rows are rebuilt from scratch on every change, incoming first and then outgoing, so row
        // order follows the engine's lists.
        foreach (var item in _engine.SnapshotIncoming()) { _rows.Append(BuildRow(item)); any = true; }
        foreach (var item in _engine.SnapshotOutgoing()) { _rows.Append(BuildRow(item)); any = true; }
        // Empty area gets the viewer-trust / sharer-drop hints; the row scroller appears below
        // them only once transfers exist.
        _hint.Visible = !any;
        _rowsScroller.Visible = any;
        if (_compact)
        {
            // The "n/5" count tracks the live slots.
            var live = _engine.SnapshotIncoming().Concat(_engine.SnapshotOutgoing()).Count(i => !i.IsTerminal);
            _count.SetText($"{live}/5");
        }
    }

    private Widget BuildRow(FileTransferService.TransferItem item)
    {
        var card = GtkUi.Box(Orientation.Vertical, 4);
        card.AddCssClass("card");
        card.MarginTop = 2;
        card.MarginBottom = 2;

        var body = GtkUi.Box(Orientation.Vertical, 4);
        body.MarginStart = 12;
        body.MarginEnd = 12;
        body.MarginTop = 10;
        body.MarginBottom = 10;

        var name = Label.New(item.Name);
        name.AddCssClass("value");
        name.Halign = Align.Start;
        name.Ellipsize = Pango.EllipsizeMode.Middle;
        body.Append(name);

        var status = Label.New(StatusLine(item));
        status.AddCssClass("muted");
        status.Halign = Align.Start;
        status.Wrap = true;
        status.MaxWidthChars = 28;
        body.Append(status);

        // An incoming offer that is still pending gets Download or Decline, any other live
        // transfer gets Cancel, and a concluded one gets Remove.
        if (item.Direction == FileTransferService.Direction.Incoming
            && item.State == FileTransferService.TransferStateKind.Offered)
        {
            var actions = GtkUi.Box(Orientation.Horizontal, 8);
            actions.MarginTop = 4;
            var download = Button.NewWithLabel("Download");
            download.AddCssClass("cta-default");
            download.OnClicked += (_, _) => BeginSave(item);
            actions.Append(download);
            var decline = Button.NewWithLabel("Decline");
            decline.AddCssClass("flat");
            decline.OnClicked += (_, _) => _engine?.DeclineOffer(item.Id, "save_panel_dismissed");
            actions.Append(decline);
            body.Append(actions);
        }
        else if (!item.IsTerminal)
        {
            var cancel = Button.NewWithLabel("Cancel");
            cancel.AddCssClass("flat");
            cancel.MarginTop = 4;
            cancel.Halign = Align.Start;
            cancel.OnClicked += (_, _) => _engine?.Cancel(item.Id, "user_cancel");
            body.Append(cancel);
        }
        else
        {
            var remove = Button.NewWithLabel("Remove");
            remove.AddCssClass("flat");
            remove.MarginTop = 4;
            remove.Halign = Align.Start;
            remove.TooltipText = "Remove from this list";
            // The id is copied now so the handler keeps the value this row was built for.
            var id = item.Id;
            remove.OnClicked += (_, _) => _engine?.RemoveSlot(id);
            body.Append(remove);
        }

        card.Append(body);
        return card;
    }

    /// <summary>
    /// The receiver's save portal (the A13 rule — the login UI's own main window is the parent
    /// handle). A dismissed dialog declines the offer.
    /// </summary>
    private async void BeginSave(FileTransferService.TransferItem item)
    {
        if (_engine is null) return;
        try
        {
            string? path;
            if (!HasFileDialog) path = await ChooseWithNativeAsync("Save file", FileChooserAction.Save, item.Name);
            else
            {
                var dialog = FileDialog.New();
                dialog.SetTitle("Save file");
                dialog.SetInitialName(item.Name);
                path = (await dialog.SaveAsync(_parentWindow))?.GetPath();
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                // Dismissal declines rather than holding the slot open: a re-offer then carries a
                // SERVER-chosen ulid (the viewer's client prefix rule).
                _engine.DeclineOffer(item.Id, "save_panel_dismissed");
                return;
            }
            _engine.AcceptOffer(item.Id, path);
        }
        catch
        {
            // The save portal should not throw, but an awaited async-void would take the viewer down
            // via AppDomain.UnhandledException — and a silent throw here left the Pending row dead
            // with no click response. Declining also stops the sharer's auto-cancel timer.
            try { _engine.DeclineOffer(item.Id, "save_panel_dismissed"); } catch { /* declining itself failed */ }
        }
    }

    /// <summary>GTK's FileDialog came with 4.10; Debian 12 runs 4.8, which has only the native file chooser.</summary>
    private static bool HasFileDialog => global::Gtk.Functions.GetMinorVersion() >= 10;

    /// <summary>
    /// The native file chooser (the portal's when one runs, else GTK's own dialog) for runtimes without FileDialog,
    /// parented like the FileDialog (the A13 rule). Null when dismissed.
    /// </summary>
    private Task<string?> ChooseWithNativeAsync(string title, FileChooserAction action, string? name)
    {
        var done = new TaskCompletionSource<string?>();
        // GTK does not keep a native dialog alive: the field holds it until it answers.
        var chooser = _chooser = FileChooserNative.New(title, _parentWindow, action, null, null);
        chooser.Modal = true;
        if (name is not null) chooser.SetCurrentName(name);
        chooser.OnResponse += (_, e) =>
        {
            done.TrySetResult(e.ResponseId == (int)ResponseType.Accept ? chooser.GetFile()?.GetPath() : null);
            chooser.Destroy();
            _chooser = null;
        };
        chooser.Show();
        return done.Task;
    }

    private static string StatusLine(FileTransferService.TransferItem item)
    {
        var size = FormatSize(item.Size);
        return item.State switch
        {
            FileTransferService.TransferStateKind.Offered => item.Direction == FileTransferService.Direction.Incoming
                ? $"Offered · {size}" : $"Waiting · {size}",
            FileTransferService.TransferStateKind.Accepted => $"Accepted · {size}",
            FileTransferService.TransferStateKind.Sending => $"Sending… {item.Progress:P0}",
            FileTransferService.TransferStateKind.Saving => $"Preparing… {size}",
            FileTransferService.TransferStateKind.Receiving => $"Receiving… {item.Progress:P0}",
            FileTransferService.TransferStateKind.Downloaded => "Sent",
            FileTransferService.TransferStateKind.Saved => "Saved",
            FileTransferService.TransferStateKind.Declined => $"Declined{Suffix("Declined", item.DetailReason)}",
            FileTransferService.TransferStateKind.Cancelled => $"Cancelled{Suffix("Cancelled", item.DetailReason)}",
            FileTransferService.TransferStateKind.Failed => $"Failed{Suffix("Failed", item.DetailReason)}",
            _ => size
        };
    }

    /// <summary>Append a non-empty reason to a terminal label — skips a reason that is just its own label name, which would otherwise read `Failed · Failed`.</summary>
    private static string Suffix(string prefix, string? detail) =>
        !string.IsNullOrWhiteSpace(detail) && !string.Equals(prefix, detail, StringComparison.OrdinalIgnoreCase)
            ? $" · {detail}" : string.Empty;

    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divide by 1024 until the value is below 1024 or the units run out, for example 1536
        // gives "1.5 KB" and 1048576 gives "1 MB".
        while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
        // Byte counts are printed exactly as integers, and larger units show at most one decimal
        // place.
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }
}

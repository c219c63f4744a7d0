using System;
using System.Collections.Generic;
using BravelyAccountGtk;
using Gtk;
using Scry.Services;
using ScryLinuxHost.Shared.Ipc;

namespace Scry.Gtk;

/// <summary>
/// The receiving list for the always-on service: one waiting card per incoming file offer, each
/// with Save and Decline, turning into a quiet progress status while the bytes arrive. Facts are
/// owned by the transfer's lifeline — this only renders offers and updates.
/// </summary>
internal sealed class ServiceFileReceiveWindow
{
    private readonly HostControlClient _control;
    private readonly Box _rows;
    private readonly ReopeningWindow<FileReceiveWindow> _window;

    /// <summary>The panel's content width. Matches the clipboard panel.</summary>
    internal const int PanelWidth = 300;
    private const int RowsMaxHeight = 200;

    /// <summary>
    /// Cards are keyed by the host's file id with ordinal comparison, so ids that differ only in
    /// case get separate cards.
    /// </summary>
    private readonly Dictionary<string, Row> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids the host has retired while their card is still shown. An entry is consumed by the next
    /// offer with that id, and that offer replaces the card.
    /// </summary>
    private readonly HashSet<string> _retired = new(StringComparer.Ordinal);

    public ServiceFileReceiveWindow(global::Gtk.Application app, HostControlClient control)
    {
        _control = control;

        Box stack = GtkUi.Box(Orientation.Vertical, 8);
        stack.MarginStart = 12; stack.MarginEnd = 12;
        stack.MarginTop = 4; stack.MarginBottom = 12;

        var title = Label.New("Files");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        stack.Append(title);

        _rows = GtkUi.Box(Orientation.Vertical, 8);
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = false };
        // Never scroll sideways, so long names must ellipsize. Scroll vertically only after the
        // list passes RowsMaxHeight.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetHasFrame(false);
        // The list takes its natural height up to RowsMaxHeight, so a single card leaves no empty
        // scroll area below it.
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetMaxContentHeight(RowsMaxHeight);
        scroller.SetChild(_rows);
        stack.Append(scroller);

        _window = FileReceiveWindow.Reopening(app, stack, PanelWidth);
    }

    public void Present() => _window.Present();

    public void Close() => _window.Close();

    /// <summary>A new offer becomes a card with Save / Decline while it waits.</summary>
    public void ShowOffer(HostFileOfferBody offer)
    {
        // Remove and replace both depend on the id being a key in _byId. RetireOffer marks only
        // ids that are already keys.
        if (_byId.TryGetValue(offer.FileId, out Row? earlier))
        {
            // A card is already on screen for this id. Until that card has been retired the
            // same id can only be a replay of it — keep the card, because it may already hold
            // the answer. Once retired, the id belongs to a fresh offer, so the old card is
            // replaced.
            if (!_retired.Remove(offer.FileId))
            {
                return;
            }

            if (earlier.Card is { } stale)
            {
                _rows.Remove(stale);
            }

            // Dropping the old Row also drops its click handlers' effect on the status, because
            // updates look up the new Row by id.
            _byId.Remove(offer.FileId);
        }

        var row = new Row(offer);
        _byId[offer.FileId] = row;

        var card = GtkUi.Box(Orientation.Vertical, 4);
        card.AddCssClass("card");
        var inner = GtkUi.Box(Orientation.Vertical, 4);
        inner.MarginStart = 12; inner.MarginEnd = 12; inner.MarginTop = 10; inner.MarginBottom = 10;

        var name = Label.New(offer.Name);
        name.AddCssClass("value");
        name.Halign = Align.Start;
        name.Ellipsize = Pango.EllipsizeMode.Middle;
        inner.Append(name);

        row.Status = Label.New("Offered · " + FormatSize(offer.Size));
        row.Status.AddCssClass("muted");
        row.Status.Halign = Align.Start;
        row.Status.Wrap = true;
        row.Status.MaxWidthChars = 28;
        inner.Append(row.Status);

        row.Actions = GtkUi.Box(Orientation.Horizontal, 8);
        row.Actions.MarginTop = 4;
        Button save = Button.NewWithLabel("Save");
        save.AddCssClass("cta-default");
        // The handler captures this row, not the id, so a click on a card that has since been
        // replaced never touches the new card's status.
        save.OnClicked += (_, _) =>
        {
            // Hide Save/Decline and immediately say something concrete: the bytes are only
            // *requested* here, so this line is Preparing until the host reports progress.
            // Deliberately not "0%": a transfer that has not begun shows no progress.
            row.Actions!.Visible = false;
            row.Status!.SetText("Preparing… " + FormatSize(offer.Size));
            _control.AcceptFile(offer.FileId);
        };
        row.Actions.Append(save);
        Button decline = Button.NewWithLabel("Decline");
        decline.AddCssClass("flat");
        decline.OnClicked += (_, _) =>
        {
            row.Actions!.Visible = false;
            row.Status!.SetText("Declined");
            _control.DeclineFile(offer.FileId);
        };
        row.Actions.Append(decline);
        inner.Append(row.Actions);

        card.Append(inner);
        row.Card = card;
        _rows.Append(card);
    }

    /// <summary>Marks a card as retired, so a later offer with the same id replaces it.</summary>
    public void RetireOffer(string fileId)
    {
        if (_byId.ContainsKey(fileId))
        {
            _retired.Add(fileId);
        }
    }

    /// <summary>A transfer fact rewrites the card's status; terminal hides the buttons.</summary>
    public void ApplyUpdate(HostFileUpdateBody update)
    {
        // An update for an id with no card is dropped. The presenter still records it as settled.
        if (!_byId.TryGetValue(update.FileId, out Row? row) || row.Status is null)
        {
            return;
        }

        // Buttons are hidden only for terminal updates. A non-terminal update leaves them in
        // whatever state a click left them.
        if (update.Terminal && row.Actions is not null)
        {
            row.Actions.Visible = false;
        }

        row.Status.SetText(update.State switch
        {
            "offered" => "Offered · " + FormatSize(row.Offer.Size),
            // "Preparing…" — the card must not imply the transfer has begun; the first progress
            // fact flips it to the "Receiving…" line.
            "accepted" or "saving" => "Preparing… " + FormatSize(row.Offer.Size),
            "receiving" => $"Receiving… {update.Progress:P0}",
            "saved" => "Saved to " + row.Offer.SavePath,
            // The headline is the named state; the host's own reason is appended so the reader
            // learns what happened without reading a log.
            "declined" => Detail("Declined", update.Detail),
            "cancelled" => Detail("Cancelled", update.Detail),
            "failed" => Detail("Couldn't save this file", update.Detail),
            // Unknown states keep the current line rather than inventing one.
            _ => row.Status.GetText(),
        });
    }

    /// <summary>
    /// A card's status words: the headline, followed by the host's reason when there is one that
    /// says something the headline doesn't. Separated by a middot — the line is short and has no
    /// room for a sentence.
    /// </summary>
    internal static string Detail(string headline, string detail)
        => !string.IsNullOrWhiteSpace(detail)
           && !string.Equals(headline, detail, StringComparison.OrdinalIgnoreCase)
            ? $"{headline} · {detail}"
            : headline;

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is TB. For example, 1536 gives
    /// "1.5 KB", 1023 gives "1023 B", and 5 PB stays in TB as "5120 TB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1)
        {
            v /= 1024;
            u++;
        }

        // Bytes are printed exactly with no decimals. Larger units keep at most one decimal.
        return u == 0 ? $"{bytes} {units[0]}" : $"{v:0.#} {units[u]}";
    }

    private sealed class Row(HostFileOfferBody offer)
    {
        public HostFileOfferBody Offer { get; } = offer;
        public Label? Status { get; set; }
        public Box? Actions { get; set; }
        public Widget? Card { get; set; }
    }
}

/// <summary>
/// Presents the in-session receive prompt for the body display client. All window construction is
/// marshalled to GTK's main thread because callbacks arrive from the IPC task.
/// </summary>
public sealed class ServiceFileReceivePresenter : IDisposable
{
    private readonly global::Gtk.Application _app;
    private readonly HostControlClient _control;
    private ServiceFileReceiveWindow? _window;
    private bool _disposed;

    // Ids whose transfer has settled. A replayed offer for one of these is a repeat rather than
    // news, until the host retires the id.
    private readonly HashSet<string> _settled = new(StringComparer.Ordinal);

    public ServiceFileReceivePresenter(global::Gtk.Application app, HostControlClient control)
    {
        _app = app;
        _control = control;
        // Handlers are attached before the replay request, so offers replayed in answer to it
        // reach OnOffered.
        _control.FileOffered += OnOffered;
        _control.FileTransferUpdated += OnUpdated;
        _control.FileOfferRetired += OnRetired;
        _control.ReplayOutstandingOffers();
    }

    private void OnOffered(HostFileOfferBody offer)
    {
        UiDispatcher.Post(() =>
        {
            // Dispose sets the flag on the caller's thread, and work already queued checks it, so
            // nothing reopens the window after disposal.
            if (_disposed)
            {
                return;
            }

            // Nothing to answer for a transfer that has since settled.
            if (_settled.Contains(offer.FileId))
            {
                return;
            }

            // The window is created on the first offer that is not settled. Updates that arrive
            // before then are recorded in _settled only.
            _window ??= new ServiceFileReceiveWindow(_app, _control);
            _window.ShowOffer(offer);
            _window.Present();
        });
    }

    private void OnUpdated(HostFileUpdateBody update)
    {
        UiDispatcher.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            if (!string.Equals(update.State, "offered", StringComparison.Ordinal))
            {
                _settled.Add(update.FileId);
            }

            // The window may not exist yet in this process run — the host outlives the client,
            // so its facts can arrive first.
            _window?.ApplyUpdate(update);
        });
    }

    private void OnRetired(string fileId)
    {
        UiDispatcher.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            // Only now may a transfer that reuses this id start a new card.
            _settled.Remove(fileId);
            _window?.RetireOffer(fileId);
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a second Dispose returns early and posted callbacks see it.
        _disposed = true;
        _control.FileOffered -= OnOffered;
        _control.FileTransferUpdated -= OnUpdated;
        _control.FileOfferRetired -= OnRetired;
        // Closing is posted because Dispose may run off the GTK main thread.
        UiDispatcher.Post(() =>
        {
            _window?.Close();
            _window = null;
        });
    }
}

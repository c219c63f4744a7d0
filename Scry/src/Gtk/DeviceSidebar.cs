/*
 * Builds a fixed-width, scrollable device sidebar and keeps it in step with a DeviceListViewModel.
 * Every PropertyChanged event and every change to the Devices collection posts SyncAll to
 * UiDispatcher. SyncAll sets the loading, error, empty-state and pairing-code widgets from
 * view-model flags, then rebuilds every device row from scratch. User actions go back to the view
 * model as commands or async calls: refresh, retry, join a device, reveal or submit a pairing
 * code, rename and remove. The parent window is kept only to own the rename, confirm and error
 * dialogs.
 */
using BravelyAccountGtk;
using Gtk;
using Scry.Core;
using Scry.ViewModels;

namespace Scry.Gtk;

/// Device list panel: lists the user's machines with an online/offline dot, a Refresh button,
/// loading / error-with-Retry / empty states, per-device Rename and Remove actions, and a
/// join-by-pairing-code form that stays hidden until revealed.
internal sealed class DeviceSidebar : Box
{
    /// <summary>
    /// Grey used for the status dot of offline devices; online devices get a fixed green in
    /// BuildDeviceRow.
    /// </summary>
    private const string OfflineDotColor = "#6B7280";

    /// <summary>
    /// Holds all device, loading, error and pairing state; the sidebar only reads its flags and
    /// runs its commands, and keeps no device data of its own.
    /// </summary>
    private readonly DeviceListViewModel _vm;
    /// <summary>
    /// Owner for the rename, remove-confirmation and remove-error dialogs opened from the row
    /// menus.
    /// </summary>
    private readonly Window _parent;
    private readonly Label _loading;
    private readonly Button _refresh;
    /// <summary>
    /// The card and its label are kept apart so SyncAll can toggle the card's visibility and set
    /// the message text independently.
    /// </summary>
    private readonly Box _errorCard;
    private readonly Label _errorText;
    private readonly Box _emptyCard;
    /// <summary>
    /// Its children are thrown away and rebuilt on every SyncAll, so rows hold no state that must
    /// survive a resync.
    /// </summary>
    private readonly Box _deviceList;
    /// <summary>
    /// Holds the hint, the entry and the Join button in that order; SyncAll finds the Join button
    /// as the entry's next sibling, so that append order in BuildJoinCard must be kept.
    /// </summary>
    private readonly Box _codeForm;
    private readonly Label _codeHint;
    private readonly Entry _codeEntry;

    public DeviceSidebar(DeviceListViewModel vm, Window parent)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _parent = parent;
        Hexpand = false;
        Vexpand = true;
        // Fixed width so the sidebar keeps a steady size next to its sibling.
        WidthRequest = 260;
        AddCssClass("surface");

        ScrolledWindow scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        Box content = GtkUi.Box(Orientation.Vertical, 16);
        content.MarginStart = 16;
        content.MarginEnd = 16;
        content.MarginTop = 16;
        content.MarginBottom = 16;

        // Header: "Devices" title + Refresh button.
        Box header = GtkUi.Box(Orientation.Horizontal, 10);
        Box titles = GtkUi.Box(Orientation.Vertical, 2);
        titles.Hexpand = true;
        Label title = Label.New("Devices");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        titles.Append(title);
        Label subtitle = Label.New("Pick a machine, or join with a pairing code.");
        subtitle.AddCssClass("muted");
        subtitle.Wrap = true;
        subtitle.Halign = Align.Start;
        titles.Append(subtitle);
        header.Append(titles);

        _refresh = A11y.IconButton("view-refresh-symbolic", "Refresh devices");
        _refresh.AddCssClass("flat");
        _refresh.Valign = Align.Start;
        // While IsLoading is true, SyncAll makes this button insensitive, so further clicks are
        // blocked only for as long as the view model reports a load in progress.
        _refresh.OnClicked += (_, _) => _vm.RefreshCommand.Execute(null);
        header.Append(_refresh);
        content.Append(header);

        // Loading header.
        _loading = Label.New("Loading your computers…");
        _loading.AddCssClass("muted");
        _loading.Halign = Align.Start;
        content.Append(_loading);

        // Error state card + Retry.
        (_errorCard, _errorText) = BuildErrorCard();
        // The error card, empty card, device list and join card all stay in the layout; SyncAll
        // only flips their visibility.
        content.Append(_errorCard);

        _emptyCard = BuildEmptyCard();
        content.Append(_emptyCard);

        // Device list rows.
        _deviceList = GtkUi.Box(Orientation.Vertical, 8);
        content.Append(_deviceList);

        // Join-by-code card under the device list.
        (_codeForm, _codeHint, _codeEntry) = BuildJoinCard();
        // Only the inner form is kept in fields; the outer card and its toggle button are appended
        // here once and never touched again.
        content.Append(BuildJoinCardOuter(_codeForm));
        scroller.SetChild(content);
        Append(scroller);

        // Both handlers pass SyncAll to UiDispatcher.Post instead of running it inline, so each
        // event queues one full resync, including a rebuild of all rows.
        _vm.PropertyChanged += OnVmChanged;
        _vm.Devices.CollectionChanged += (_, _) => UiDispatcher.Post(SyncAll);
        // Runs once now so the widgets match the view model's current state before any event
        // arrives.
        SyncAll();
    }

    /// <summary>
    /// Starts a refresh with no cancellation and does not use the returned task; the widgets update
    /// only through the view model's change events.
    /// </summary>
    public void Refresh() => _vm.RefreshAsync(CancellationToken.None);

    /// Shows the pairing-code field under its hint text.
    public void RevealJoinCodeEntry() => _vm.ShowPairingCodeEntryCommand.Execute(null);

    /// <summary>
    /// The label starts empty; SyncAll fills it whenever ErrorMessage is set, and Retry runs the
    /// same refresh command as the header button.
    /// </summary>
    private (Box Card, Label Text) BuildErrorCard()
    {
        Box card = GtkUi.Box(Orientation.Vertical, 10);
        card.AddCssClass("card");
        Box inner = GtkUi.Box(Orientation.Vertical, 10);
        inner.MarginStart = 14;
        inner.MarginEnd = 14;
        inner.MarginTop = 14;
        inner.MarginBottom = 14;
        Label text = Label.New(string.Empty);
        text.AddCssClass("error-text");
        text.Wrap = true;
        text.Halign = Align.Start;
        inner.Append(text);
        Button retry = Button.NewWithLabel("Retry");
        retry.AddCssClass("flat");
        retry.Halign = Align.Start;
        retry.OnClicked += (_, _) => _vm.RefreshCommand.Execute(null);
        inner.Append(retry);
        card.Append(inner);
        return (card, text);
    }

    /// <summary>
    /// The empty-state card comes from CorridorCard.Build; SyncAll shows it only while
    /// ShowEmptyState is true.
    /// </summary>
    private static Box BuildEmptyCard() => CorridorCard.Build(null);

    /// Join-by-code: a hint label + one entry + a Join button, all hidden until revealed.
    private (Box Form, Label Hint, Entry Entry) BuildJoinCard()
    {
        Box form = GtkUi.Box(Orientation.Vertical, 8);
        Label hint = Label.New(
            "Connect to someone else's machine with a code they share.");
        hint.AddCssClass("muted");
        hint.Wrap = true;
        hint.Halign = Align.Start;
        hint.Visible = false;
        form.Append(hint);
        // The hint, the entry and the Join button all start hidden; from the first SyncAll on,
        // their visibility follows IsPairingCodeEntryVisible.
        Entry entry = new Entry { Visible = false };
        entry.SetPlaceholderText("Enter code (e.g. ABCD-2345)");
        form.Append(entry);
        Button join = Button.NewWithLabel("Join");
        join.AddCssClass("cta-default");
        join.Visible = false;
        join.OnClicked += (_, _) =>
        {
            // The entry text is copied into PairingCodeInput only at click time, just before the
            // submit command runs, so typing is not mirrored into the view model live.
            _vm.PairingCodeInput = entry.GetText();
            _vm.SubmitPairingCodeCommand.Execute(null);
        };
        form.Append(join);
        return (form, hint, entry);
    }

    private Box BuildJoinCardOuter(Box form)
    {
        Box card = GtkUi.Box(Orientation.Vertical, 10);
        card.AddCssClass("card");
        Box inner = GtkUi.Box(Orientation.Vertical, 10);
        inner.MarginStart = 14;
        inner.MarginEnd = 14;
        inner.MarginTop = 14;
        inner.MarginBottom = 14;
        // This button only runs ShowPairingCodeEntryCommand; the form appears when the next
        // SyncAll reads IsPairingCodeEntryVisible.
        Button toggle = Button.NewWithLabel("Join someone with a code…");
        toggle.AddCssClass("flat");
        toggle.AddCssClass("accent");
        toggle.Halign = Align.Start;
        toggle.OnClicked += (_, _) => _vm.ShowPairingCodeEntryCommand.Execute(null);
        inner.Append(toggle);
        inner.Append(form);
        card.Append(inner);
        return card;
    }

    /// <summary>
    /// Any property change, whatever its name, triggers the same full resync.
    /// </summary>
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        UiDispatcher.Post(SyncAll);

    private void SyncAll()
    {
        _loading.Visible = _vm.IsLoading;
        _refresh.SetSensitive(!_vm.IsLoading);

        // When ErrorMessage becomes null, the card hides but the label keeps its old text; that
        // text is overwritten before the card can show again.
        _errorCard.Visible = _vm.ErrorMessage is not null;
        if (_vm.ErrorMessage is { } error)
        {
            _errorText.SetText(error);
        }

        _emptyCard.Visible = _vm.ShowEmptyState;

        foreach (Widget c in new Widget[] { _codeHint, _codeEntry })
        {
            c.Visible = _vm.IsPairingCodeEntryVisible;
        }

        // The Join button is not stored in a field; the null check keeps SyncAll from throwing if
        // the entry has no widget after it.
        Widget? joinButton = _codeEntry.GetNextSibling();
        if (joinButton is not null)
        {
            joinButton.Visible = _vm.IsPairingCodeEntryVisible;
        }

        // Rows are rebuilt even when only the loading or error flags changed.
        RebuildDevices();
    }

    private void RebuildDevices()
    {
        // Each next sibling is read before Remove, because a child that has been removed no longer
        // links to the rest of the list.
        Widget? child = _deviceList.GetFirstChild();
        while (child is not null)
        {
            Widget? next = child.GetNextSibling();
            _deviceList.Remove(child);
            child = next;
        }

        // The list is hidden when HasDevices is false, so an empty box adds no spacing between the
        // cards.
        _deviceList.Visible = _vm.HasDevices;
        foreach (HostDeviceItem item in _vm.Devices)
        {
            _deviceList.Append(BuildDeviceRow(item));
        }
    }

    /// <summary>
    /// Each row is a wide flat button (status dot, name, subtitle, chevron) that joins the device,
    /// plus a separate options button at the end.
    /// </summary>
    private Widget BuildDeviceRow(HostDeviceItem item)
    {
        Box row = GtkUi.Box(Orientation.Horizontal, 0);
        row.AddCssClass("card");
        row.Hexpand = true;

        Button pick = Button.New();
        pick.AddCssClass("flat");
        pick.Hexpand = true;
        Box inner = GtkUi.Box(Orientation.Horizontal, 10);
        inner.MarginStart = 6;
        inner.MarginEnd = 6;
        inner.MarginTop = 8;
        inner.MarginBottom = 8;
        Label dot = Label.New("●");
        // The colour goes into a per-widget CSS rule; for an online device this gives "label {
        // color: #34C759; }".
        GtkUi.AddInlineCss(dot, "label { color: " + (item.IsOnline ? "#34C759" : OfflineDotColor) + "; }");
        dot.Valign = Align.Center;
        inner.Append(dot);

        Box texts = GtkUi.Box(Orientation.Vertical, 2);
        texts.Hexpand = true;
        texts.Halign = Align.Start;
        Label title = Label.New(item.DisplayName);
        title.AddCssClass("value");
        title.Halign = Align.Start;
        texts.Append(title);
        Label subtitle = Label.New(item.Subtitle);
        subtitle.AddCssClass("muted");
        subtitle.Halign = Align.Start;
        texts.Append(subtitle);
        inner.Append(texts);

        Label chevron = Label.New("›");
        chevron.AddCssClass("muted");
        chevron.Valign = Align.Center;
        inner.Append(chevron);
        pick.SetChild(inner);
        // The lambda captures this row's item, so each button joins its own device, and rebuilt
        // rows capture fresh items.
        pick.OnClicked += (_, _) => _vm.JoinDeviceCommand.Execute(item);
        row.Append(pick);

        // Putting the device name in the accessible label gives every row's options button a
        // distinct name, such as "Options for " followed by the display name.
        Button menu = A11y.IconButton("view-more-symbolic", "Options for " + item.DisplayName);
        menu.AddCssClass("flat");
        menu.Valign = Align.Center;
        menu.MarginEnd = 6;
        menu.OnClicked += (_, _) => ShowDeviceMenu(menu, item);
        row.Append(menu);

        return row;
    }

    /// Per-device popover with Rename and Remove actions.
    private void ShowDeviceMenu(Widget anchor, HostDeviceItem item)
    {
        // A new popover is created on each click and parented to the clicked options button.
        Popover popover = Popover.New();
        Box inner = GtkUi.Box(Orientation.Vertical, 2);
        inner.MarginStart = 6;
        inner.MarginEnd = 6;
        inner.MarginTop = 6;
        inner.MarginBottom = 6;

        Button rename = Button.NewWithLabel("Rename…");
        rename.AddCssClass("flat");
        rename.OnClicked += (_, _) =>
        {
            // The popover is closed first, so the menu is gone before the rename dialog opens.
            popover.Popdown();
            OpenRenameDialog(item);
        };
        inner.Append(rename);

        Button remove = Button.NewWithLabel("Remove…");
        remove.AddCssClass("flat");
        remove.AddCssClass("error-text");
        remove.OnClicked += (_, _) =>
        {
            popover.Popdown();
            // The task is discarded; ConfirmAndRemoveAsync reports a returned error message
            // itself.
            _ = ConfirmAndRemoveAsync(item);
        };
        inner.Append(remove);

        popover.SetChild(inner);
        popover.SetParent(anchor);
        popover.Popup();
    }

    private void OpenRenameDialog(HostDeviceItem item)
    {
        // The dialog receives the current hostname and label, plus a callback that renames through
        // the view model; the dialog decides whether and when to call it.
        RenameDeviceDialog dialog = new(
            _parent,
            item.Hostname,
            item.Label,
            newLabel => _vm.RenameDeviceAsync(item, newLabel, CancellationToken.None));
        dialog.Present();
    }

    private async Task ConfirmAndRemoveAsync(HostDeviceItem item)
    {
        // Returns without removing anything unless the user picks the destructive Remove button.
        if (!await ConfirmDialog.ShowAsync(
                _parent,
                DeviceListViewModel.RemoveTitle(item.DisplayName),
                "It won't be reachable from this list until it re-registers.",
                "Remove",
                destructive: true,
                cancelText: "Cancel"))
        {
            return;
        }

        // A null result means the removal succeeded; any other value is an error message, and only
        // that case leads to a second dialog.
        string? error = await _vm.RemoveDeviceAsync(item, CancellationToken.None);
        if (error is not null)
        {
            // The error dialog is posted through UiDispatcher instead of being shown straight from
            // the continuation after the await; it has a single OK button, and its result is
            // ignored.
            UiDispatcher.Post(() => ConfirmDialog.ShowAsync(
                _parent,
                "Remove device",
                error,
                "OK",
                destructive: false));
        }
    }
}

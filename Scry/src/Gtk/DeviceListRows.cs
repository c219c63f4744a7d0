/*
 * Keeps a Box of device rows in step with DeviceListViewModel.Devices, and turns clicks, keys,
 * menus and drags on those rows into calls on the view model. Rebuild compares a signature of the
 * device list: if it matches, the existing widgets are kept and only their items and selection
 * styling are updated; if not, every row is torn down and rebuilt. Row handlers capture only the
 * device id and look the device up again through Find when they fire, so they act on the view
 * model's current item. Reordering goes through the view model's Move methods, and while a drag is
 * in flight any Rebuild is held back until EndDrag runs it.
 */
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Scry.ViewModels;

namespace Scry.Gtk;

/// <summary>
/// The connect screen's device rows: re-orderable rows with keyboard activation, a Connect / Rename /
/// Move Up / Move Down / Remove menu, right-click context menus, and mouse drag-and-drop
/// reordering. The rows are rebuilt only when the presentation identity changes; otherwise the
/// captured items and the selection are refreshed, and a drag in progress just defers the rebuild.
/// </summary>
internal sealed class DeviceListRows
{
    /// <summary>
    /// Keysym values compared with the key event's keyval in OnRowKey.
    /// </summary>
    private const uint KeyReturn = 0xFF0D;
    private const uint KeyKpEnter = 0xFF8D;
    private const uint KeyUp = 0xFF52;
    private const uint KeyDown = 0xFF54;
    private const uint KeyMenu = 0xFF67;
    private const uint KeyF10 = 0xFFC7;

    /// <summary>
    /// One built row: the item it was built from, the outer card appended to _list, and the
    /// focusable button that carries the click, key and drag controllers. After a full rebuild,
    /// _rows[i] matches _vm.Devices[i].
    /// </summary>
    private sealed record RowWidgets(HostDeviceItem Item, Box Card, Button Body);

    /// <summary>
    /// Rebuild removes every child of this box, so it holds only the cards and the drop line.
    /// </summary>
    private readonly Box _list;
    private readonly DeviceListViewModel _vm;

    /// <summary>Action hooks supplied by the connect screen.</summary>
    private readonly Action<HostDeviceItem> _onRename;
    private readonly Action<HostDeviceItem> _onRemove;
    /// <summary>
    /// Optional callback, invoked after Select or Connect has set the view model's selection.
    /// </summary>
    private readonly Action? _onSelected;

    /// <summary>
    /// Drop indicator that stays a child of _list and is moved between cards during drag motion to
    /// mark the target slot.
    /// </summary>
    private readonly Box _dropLine;
    private readonly List<RowWidgets> _rows = [];
    /// <summary>
    /// Holds the last Signature() result, which Rebuild compares against to decide whether the
    /// existing widgets can be kept.
    /// </summary>
    private string _signature = string.Empty;

    /// <summary>
    /// Set at drag begin and cleared in EndDrag. While it is set, Rebuild only records a pending
    /// request and drop motion is accepted.
    /// </summary>
    private bool _dragging;
    private bool _rebuildPending;
    /// <summary>
    /// Id of the row moved by keyboard or menu; the next full rebuild gives that row focus and
    /// announces its new position.
    /// </summary>
    private string? _focusAfterRebuild;

    public DeviceListRows(
        Box list,
        DeviceListViewModel vm,
        Action<HostDeviceItem> onRename,
        Action<HostDeviceItem> onRemove,
        Action? onSelected = null)
    {
        _list = list;
        _vm = vm;
        _onRename = onRename;
        _onRemove = onRemove;
        _onSelected = onSelected;

        _dropLine = GtkUi.Box(Orientation.Horizontal, 0);
        _dropLine.HeightRequest = 2;
        _dropLine.Hexpand = true;
        _dropLine.Visible = false;
        GtkUi.AddInlineCss(_dropLine, "box { background-color: #A78BFA; }");

        // The drop target sits on the whole list rather than on each card, so a single handler can
        // work out the slot from the pointer's y across all rows.
        try
        {
            var drop = DropTarget.New(GObject.Type.String, DragAction.Move);
            drop.OnMotion += OnDropMotion;
            drop.OnLeave += (_, _) => _dropLine.Visible = false;
            drop.OnDrop += OnDrop;
            _list.AddController(drop);
        }
        catch { /* no drag-and-drop on this stack — rows still reorder via the menu */ }
    }

    /// <summary>True while a drag-and-drop reorder is in flight.</summary>
    public bool IsDragging => _dragging;

    public void Rebuild()
    {
        if (_dragging)
        {
            // Let the drop finish; the row arrays must not be torn down under it.
            _rebuildPending = true;
            return;
        }

        var signature = Signature();
        // This path leaves widgets, focus and any open popover in place. The record copy replaces
        // only Item, so Card and Body are still the same widgets.
        if (signature == _signature && _rows.Count == _vm.Devices.Count)
        {
            // Same presentation → refresh the captured items and the selection, without rebuilding.
            for (var i = 0; i < _rows.Count; i++)
                _rows[i] = _rows[i] with { Item = _vm.Devices[i] };
            SyncSelection();
            return;
        }
        _signature = signature;

        // The next sibling is read before Remove, because a detached child no longer links to its
        // sibling. This loop also removes the drop line, which is appended again below.
        for (var child = _list.GetFirstChild(); child != null;)
        {
            var next = child.GetNextSibling();
            _list.Remove(child);
            child = next;
        }
        _rows.Clear();

        _list.Visible = _vm.HasDevices;
        for (var i = 0; i < _vm.Devices.Count; i++)
        {
            var built = BuildRow(_vm.Devices[i]);
            _rows.Add(built);
            _list.Append(built.Card);
        }

        _dropLine.Visible = false;
        // The drop line is appended after the cards so that ReorderChildAfter can place it
        // anywhere among them.
        _list.Append(_dropLine);
        SyncSelection();

        // A move changes the device order and therefore the signature, so focus restoration
        // happens on this full-rebuild path.
        var focusId = _focusAfterRebuild;
        if (focusId is null) return;
        _focusAfterRebuild = null;
        var moved = _rows.FirstOrDefault(r => string.Equals(r.Item.DeviceId, focusId, StringComparison.Ordinal));
        if (moved is not null)
        {
            moved.Body.GrabFocus(); // restore keyboard focus to the row that was moved
            A11y.Announce(moved.Body, _vm.PositionAnnouncement(focusId));
        }
    }

    /// <summary>The presentation identity: changes on add/remove/reorder/display-name/presence.</summary>
    private string Signature()
    {
        // The unit separator divides fields and the record separator divides devices, so field
        // boundaries can't blur. For example, id "a", name "Desk", subtitle "x", online and not
        // this computer gives "a␟Desk␟x␟10␞".
        var sb = new System.Text.StringBuilder();
        foreach (var d in _vm.Devices)
            sb.Append(d.DeviceId).Append('\u001f').Append(d.DisplayName).Append('\u001f')
              .Append(d.Subtitle).Append('\u001f').Append(d.IsOnline ? '1' : '0')
              .Append(d.IsThisComputer ? '1' : '0').Append('\u001e');
        return sb.ToString();
    }

    private void SyncSelection()
    {
        // When nothing is selected, the selected class is removed from every row.
        var selectedId = _vm.SelectedDevice?.DeviceId;
        foreach (var row in _rows)
        {
            if (selectedId is not null && string.Equals(row.Item.DeviceId, selectedId, StringComparison.Ordinal))
                row.Card.AddCssClass(SelectedClass);
            else
                row.Card.RemoveCssClass(SelectedClass);
        }
    }

    // --- Row construction --------------------------------------------------

    private const string SelectedClass = "device-row-selected";

    /// <summary>
    /// Handlers capture only the id string, not the item, so each one resolves the current device
    /// through Find when it fires.
    /// </summary>
    private RowWidgets BuildRow(HostDeviceItem item)
    {
        var id = item.DeviceId;

        var card = GtkUi.Box(Orientation.Horizontal, 0);
        card.Hexpand = true;

        var body = Button.New();
        body.AddCssClass("flat");
        body.Hexpand = true;
        A11y.SetLabel(body, item.AccessibleName);
        if (item.IsThisComputer)
            body.SetTooltipText("You're using this computer.");

        var row = GtkUi.Box(Orientation.Horizontal, 10);
        row.MarginStart = 4;
        row.MarginEnd = 4;
        row.MarginTop = 6;
        row.MarginBottom = 6;
        var icon = Image.NewFromIconName("computer-symbolic");
        icon.Valign = Align.Center;
        GtkUi.AddInlineCss(icon, "image { color: " + item.IconColor + "; }");
        row.Append(icon);
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        text.Halign = Align.Start;
        // Rows reflow with window size rather than forcing it wide, so a long name/ID ellipsizes
        // instead of stretching the window.
        var name = Label.New(item.DisplayName);
        name.AddCssClass("value");
        name.Halign = Align.Start;
        name.Ellipsize = Pango.EllipsizeMode.End;
        text.Append(name);
        var subtitle = Label.New(item.Subtitle);
        subtitle.AddCssClass("muted");
        subtitle.Halign = Align.Start;
        subtitle.Ellipsize = Pango.EllipsizeMode.End;
        text.Append(subtitle);
        row.Append(text);
        var presence = Label.New("●");
        GtkUi.AddInlineCss(presence, "label { color: " + (item.IsOnline ? "#34C759" : "#8E8E93") + "; }");
        presence.Valign = Align.Center;
        presence.SetTooltipText(item.PresenceLabel);
        row.Append(presence);
        body.SetChild(row);

        body.OnClicked += (_, _) => Select(id);

        // Double-click connects.
        var doubleClick = GestureClick.New();
        // The capture phase lets this gesture see the press before the button's own click handling
        // does.
        doubleClick.SetPropagationPhase(PropagationPhase.Capture);
        // The first press of a double-click has already selected the row through OnClicked; the
        // second press connects.
        doubleClick.OnPressed += (_, e) => { if (e.NPress == 2) Connect(id); };
        body.AddController(doubleClick);

        // Right-click menu.
        var rightClick = GestureClick.New();
        // Button 3 is the secondary mouse button; the gesture is attached to the card rather than
        // the body.
        rightClick.SetButton(3);
        rightClick.OnPressed += (_, _) => { Select(id); ShowMenu(body, id, withConnect: true); };
        card.AddController(rightClick);

        // Keyboard: Return connects; Alt+Up/Down reorder; Menu/Shift+F10 opens the menu.
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) => OnRowKey(body, id, e.Keyval, e.State);
        body.AddController(keys);

        // Without CanReorder no drag source is attached; the Move menu items still follow
        // CanMoveUp and CanMoveDown.
        if (_vm.CanReorder)
            AttachDragSource(card, body, id);

        card.Append(body);

        // The visible trailing ⋯ menu button.
        var menu = A11y.IconButton("view-more-symbolic", "Options for " + item.DisplayName);
        menu.AddCssClass("flat");
        menu.Valign = Align.Center;
        menu.OnClicked += (_, _) => ShowMenu(menu, id, withConnect: false);
        card.Append(menu);

        return new RowWidgets(item, card, body);
    }

    /// <summary>
    /// Returns null when no device with this id exists (ordinal match), which every caller treats
    /// as a no-op.
    /// </summary>
    private HostDeviceItem? Find(string deviceId) =>
        _vm.Devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal));

    private void Select(string deviceId)
    {
        var device = Find(deviceId);
        if (device is null) return;
        _vm.SelectedDevice = device;
        _onSelected?.Invoke();
    }

    private void Connect(string deviceId)
    {
        var device = Find(deviceId);
        if (device is null) return;
        // The device is selected before connecting, so the selection matches the device being
        // connected.
        _vm.SelectedDevice = device;
        _onSelected?.Invoke();
        _vm.ConnectAsync(device);
    }

    private bool OnRowKey(Widget anchor, string deviceId, uint keyval, ModifierType state)
    {
        // Compare the COMPLETE modifier state exactly — screen-reader (Orca/AT-SPI) modifiers
        // share the CapsLock/NumLock and virtual bits, so a subset match could reorder a row as
        // a side effect of an Orca shortcut. Only real Shift/Control/Alt/Super are kept.
        var mods = state & (ModifierType.ShiftMask | ModifierType.ControlMask | ModifierType.AltMask | ModifierType.SuperMask);
        if ((keyval == KeyReturn || keyval == KeyKpEnter) && mods == 0)
        {
            Connect(deviceId);
            return true;
        }
        if (mods == ModifierType.AltMask && (keyval == KeyUp || keyval == KeyDown))
        {
            Move(deviceId, up: keyval == KeyUp);
            return true;
        }
        if ((keyval == KeyMenu && mods == 0) || (keyval == KeyF10 && mods == ModifierType.ShiftMask))
        {
            ShowMenu(anchor, deviceId, withConnect: true);
            return true;
        }
        // Returning false lets the key propagate to other handlers.
        return false;
    }

    private void Move(string deviceId, bool up)
    {
        var device = Find(deviceId);
        if (device is null) return;
        // This is set before the move so it is in place whenever the resulting rebuild runs. It is
        // cleared when the view model reports no move, so a later unrelated rebuild doesn't move
        // focus.
        _focusAfterRebuild = deviceId;
        if (!(up ? _vm.MoveUp(device) : _vm.MoveDown(device)))
            _focusAfterRebuild = null;
    }

    /// <summary>The row's context menu, anchored to a widget.</summary>
    private void ShowMenu(Widget anchor, string deviceId, bool withConnect)
    {
        var device = Find(deviceId);
        if (device is null) return;

        var popover = Popover.New();
        var menu = GtkUi.Box(Orientation.Vertical, 2);
        menu.MarginStart = 6;
        menu.MarginEnd = 6;
        menu.MarginTop = 6;
        menu.MarginBottom = 6;

        // The Connect item appears only for right-click and keyboard, and is disabled for this
        // computer.
        if (withConnect)
            AddMenuItem(popover, menu, "Connect", !device.IsThisComputer,
                        () => Connect(deviceId));
        AddMenuItem(popover, menu, "Rename…", true, () =>
        {
            // The device is looked up again at click time, because the list may have changed while
            // the popover was open.
            var latest = Find(deviceId);
            if (latest is not null) _onRename(latest);
        });
        AddMenuItem(popover, menu, "Move Up", _vm.CanMoveUp(device), () => Move(deviceId, true));
        AddMenuItem(popover, menu, "Move Down", _vm.CanMoveDown(device), () => Move(deviceId, false));
        AddMenuItem(popover, menu, "Remove…", true, () =>
        {
            var latest = Find(deviceId);
            if (latest is not null) _onRemove(latest);
        }, destructive: true);

        // The popover is parented to the anchor by hand and unparented when it closes, so closed
        // menus don't stay attached to the widget.
        popover.OnClosed += (_, _) => popover.Unparent();
        popover.SetChild(menu);
        popover.SetParent(anchor);
        popover.Popup();
    }

    private Button AddMenuItem(Popover popover, Box menu, string label, bool enabled,
        Action action, bool destructive = false)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        if (destructive)
            button.AddCssClass("error-text");
        if (button.GetChild() is Label l)
            l.Halign = Align.Start;
        button.SetSensitive(enabled);
        // The popover is hidden before the action runs, so rename and remove handlers start with
        // the menu already closed.
        button.OnClicked += (_, _) => { popover.Popdown(); action(); };
        menu.Append(button);
        return button;
    }

    // --- Drag-and-drop reorder ----------------------------------------------

    private void AttachDragSource(Box card, Button body, string deviceId)
    {
        try
        {
            var drag = DragSource.New();
            drag.SetActions(DragAction.Move);
            drag.SetPropagationPhase(PropagationPhase.Capture);
            // The drag payload is the device id string, which OnDrop reads back.
            drag.OnPrepare += (_, _) => ContentProvider.NewForValue(new GObject.Value(deviceId));
            drag.OnDragBegin += (s, _) =>
            {
                _dragging = true;
                _vm.BeginDrag();
                // Failure to snapshot the card is ignored, leaving the drag with its default icon.
                try { s.SetIcon(WidgetPaintable.New(card), 0, 0); } catch { }
            };
            drag.OnDragEnd += (_, _) => EndDrag();
            body.AddController(drag);
        }
        catch { /* the Move menu items remain for keyboard-free reorder */ }
    }

    private void EndDrag()
    {
        // The guard makes a repeated call a no-op. _dragging is cleared before the deferred
        // Rebuild runs, so that Rebuild doesn't defer itself again.
        if (!_dragging) return;
        _dragging = false;
        _dropLine.Visible = false;
        _vm.EndDrag();
        if (_rebuildPending)
        {
            _rebuildPending = false;
            Rebuild();
        }
    }

    /// <summary>
    /// The slot (0..count) the pointer's y is over: before the row whose vertical midpoint it is
    /// above, else after the last.
    /// </summary>
    private int SlotAt(double y)
    {
        for (var i = 0; i < _rows.Count; i++)
        {
            var card = _rows[i].Card;
            // TranslateCoordinates gives the card's top in _list coordinates; a card whose
            // translation fails is skipped. For example, with tops 0, 50, 100 and height 50, y =
            // 60 is not below 25 but is below 75, so the slot is 1.
            if (card.TranslateCoordinates(_list, 0, 0, out _, out var top)
                && y < top + card.GetHeight() / 2.0)
                return i;
        }
        return _rows.Count;
    }

    /// <summary>The drop model index for @c slot, given the dragged device's current index.</summary>
    internal static int IndexForSlot(int from, int slot) => slot <= from ? slot : slot - 1;

    private DragAction OnDropMotion(DropTarget sender, DropTarget.MotionSignalArgs args)
    {
        // Returning no action refuses drags that didn't start from a row here.
        if (!_dragging) return 0;
        var slot = SlotAt(args.Y);
        // Slot 0 has no preceding card, so the line goes first; otherwise it goes after card slot
        // − 1.
        Widget? after = slot == 0 ? null : _rows[slot - 1].Card;
        _list.ReorderChildAfter(_dropLine, after); // null moves it first
        _dropLine.Visible = true;
        return DragAction.Move;
    }

    private bool OnDrop(DropTarget sender, DropTarget.DropSignalArgs args)
    {
        _dropLine.Visible = false;
        if (!_dragging) return false; // an external drag — not ours to drop
        string? deviceId;
        try { deviceId = args.Value.GetString(); }
        catch { return false; }
        if (string.IsNullOrEmpty(deviceId)) return false;
        // _rows still matches Devices here, because rebuilds are deferred for the whole drag.
        var from = _rows.FindIndex(r => string.Equals(r.Item.DeviceId, deviceId, StringComparison.Ordinal));
        if (from < 0) return false;
        // Any rebuild this move triggers waits until EndDrag.
        _vm.MoveTo(deviceId, IndexForSlot(from, SlotAt(args.Y)));
        return true;
    }
}

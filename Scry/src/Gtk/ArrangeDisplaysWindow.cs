using Gdk;
using Gio;
using Gtk;
using Pango;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GLib;
using Scry.Client;
using Boolean = System.Boolean;
using Window = Gtk.Window;
using Range = System.Range;

namespace Scry.Gtk;

/// <summary>
/// The dialog for arranging the operating-system displays. Each display is drawn as a proportional box with a
/// selection outline, a white bar on the main display and a Showing/Second window tag. Geometry, drafts,
/// applying and undo belong to <see cref="DisplayArrangeSession"/>; this type never computes a scale or a snap.
/// Dragging moves a display, dragging the main display's bar moves the main role, arrow keys nudge the focused
/// display, and a single click, Space or Return selects.
/// </summary>
internal sealed class ArrangeDisplaysWindow : Window
{
	// GDK keyvals this surface reads. The arrow keys only act while a display in the well holds focus.
	private const uint KeyLeft = 0xff51, KeyUp = 0xff52, KeyRight = 0xff53, KeyDown = 0xff54,
		KeyEscape = 0xff1b, KeySpace = 0x020, KeyReturn = 0xff0d, KeyKpEnter = 0xff8d;

	private const int Corner = 6;
	// Height of the strip at the top of the main display that grabs its white bar instead of the display.
	private const int BarZone = 14;
	// Pointer travel before a press turns into a drag.
	private const double DragSlop = 4d;

	private readonly DisplayArrangeSession _session;

	// Every display is a child placed in one GtkFixed, so position and extent are owned here.
	private readonly DrawingArea _canvas;
	private readonly global::Gtk.Fixed _fixed;
	private readonly Box _floatingBar;

	private readonly Spinner _spinner;
	private readonly Label _status;
	private readonly Button _makeMain, _undo, _apply, _done;
	private readonly System.Func<int?> _showingId, _secondWindowId;

	// One well child per operating-system display, created when the display appears and kept until the set of
	// displays changes - never cleared on a redraw, so the pointer's target survives a drag.
	private readonly Dictionary<int, Tile> _tiles = [];
	private uint _tickSource;
	private bool _closed;
	private string _announced = string.Empty;
	private string _scaleKey = string.Empty;

	// Fitted once per shape of the well instead of once per redraw: a layout that fits now must not shrink
	// on the next pointer event.
	private double _scale, _ox, _oy;
	private int _cw, _ch;
	private Tile? _dragTile;
	private bool _dragBar;
	private double _dragStartX, _dragStartY, _tileStartX, _tileStartY;
	private bool _dragMoved;

	private const string Css = """
		.scry-arrange-well { background-color: rgba(0,0,0,0.28); border: 1px solid rgba(255,255,255,0.10); border-radius: 10px; }
		.scry-arrange-display { background-color: #3B3B44; border: 1px solid rgba(255,255,255,0.28); border-radius: 6px; }
		.scry-arrange-display.selected { border: 2px solid #A78BFA; }
		.scry-arrange-display:focus-visible { outline: 2px solid #A78BFA; outline-offset: 1px; }
		.scry-arrange-display.dragging { background-color: #4A4A55; box-shadow: 0 4px 14px rgba(0,0,0,0.45); }
		.scry-arrange-bar { background-color: #FFFFFF; border-radius: 3px; min-height: 5px; }
		.scry-arrange-name { color: #FFFFFF; font-weight: 600; font-size: 0.92em; }
		.scry-arrange-size { color: rgba(255,255,255,0.72); font-size: 0.85em; font-feature-settings: "tnum"; }
		.scry-arrange-tag { color: #FFFFFF; background-color: rgba(167,139,250,0.30); border-radius: 999px; padding: 0 8px; font-size: 0.78em; }
		.scry-arrange-problem { color: #FF9F0A; }
		""";
	private static CssProvider? _css;

	public ArrangeDisplaysWindow(Window parent, DisplayArrangeSession session, System.Func<int?> showingId, System.Func<int?> secondWindowId)
	{
		_session = session;
		_showingId = showingId;
		_secondWindowId = secondWindowId;
		InstallCss();
		Application = parent.Application;
		Title = "Arrange displays";
		SetTransientFor(parent);
		SetModal(true);
		SetDefaultSize(720, 520);
		SetIconName("scry");
		AddCssClass("scry-arrange");

		var page = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 12);
		page.MarginStart = 20; page.MarginEnd = 20; page.MarginTop = 18; page.MarginBottom = 18;
		var title = Label.New("Arrange displays");
		title.AddCssClass("h2"); title.Halign = Align.Start; page.Append(title);
		// Hard sentence break after the drag instruction: one sentence per line, regardless of panel width.
		var help = Label.New("Drag the displays to match how they sit on your desk. The display with the white bar is the main one.".Replace(". ", ".\n", StringComparison.Ordinal));
		help.AddCssClass("muted"); help.Wrap = true; help.Xalign = 0; help.Halign = Align.Start; page.Append(help);

		// The canvas only draws the well and carries no controllers or tiles: those live in the fixed overlaid
		// on it. The floating bar is one more child, hidden unless the main display's bar is being dragged.
		_canvas = DrawingArea.New();
		_canvas.SetSizeRequest(560, 300);
		_canvas.Hexpand = true; _canvas.Vexpand = true;
		// The canvas takes no pointer input, so presses reach the fixed and its drag gesture.
		_canvas.SetCanTarget(false);
		_canvas.OnResize += (_, _) => Relayout();
		_fixed = global::Gtk.Fixed.New();
		_fixed.Halign = Align.Fill; _fixed.Valign = Align.Fill;
		_fixed.SetOverflow(Overflow.Hidden);
		_floatingBar = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 0);
		_floatingBar.AddCssClass("scry-arrange-bar");
		_floatingBar.SetSizeRequest(48, 5); _floatingBar.SetCanTarget(false); _floatingBar.Visible = false;
		var overlay = Overlay.New();
		overlay.AddCssClass("scry-arrange-well");
		overlay.SetOverflow(Overflow.Hidden);
		overlay.SetChild(_canvas);
		overlay.AddOverlay(_fixed);
		page.Append(overlay);

		// One pointer drag for the whole well, hit-tested against the live tiles: picking a tile and moving it
		// are the same gesture, and the snap runs once on release.
		var drag = GestureDrag.New();
		drag.SetButton(1);
		drag.OnDragBegin += (_, e) => DragBegin(e.StartX, e.StartY);
		drag.OnDragUpdate += (_, e) => DragUpdate(e.OffsetX, e.OffsetY);
		drag.OnDragEnd += (_, e) => DragEnd(e.OffsetX, e.OffsetY);
		_fixed.AddController(drag);

		// A fixed-height status row holding the busy spinner and the message.
		var statusRow = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 8);
		statusRow.SetSizeRequest(-1, 20);
		_spinner = Spinner.New(); _spinner.Visible = false; statusRow.Append(_spinner);
		_status = Label.New(string.Empty); _status.Xalign = 0; _status.Wrap = true; _status.Hexpand = true;
		statusRow.Append(_status);
		page.Append(statusRow);

		var actions = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 8);
		_makeMain = Button.NewWithLabel("Make main"); _makeMain.AddCssClass("btn-secondary");
		_makeMain.OnClicked += (_, _) => _session.MakeSelectedMain();
		actions.Append(_makeMain);
		// An expanding spacer between "Make main" and the remaining buttons.
		var gap = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 0); gap.Hexpand = true;
		actions.Append(gap);
		_undo = Button.NewWithLabel("Undo"); _undo.AddCssClass("btn-secondary");
		// Ticks are armed only when the session accepted the undo, since that is when it has
		// deadlines to drive.
		_undo.OnClicked += (_, _) => { if (_session.UndoLast(System.DateTime.UtcNow)) ArmTicks(); };
		actions.Append(_undo);
		_apply = Button.NewWithLabel("Apply"); _apply.AddCssClass("cta-default");
		_apply.OnClicked += (_, _) => { if (_session.ApplyDraft(System.DateTime.UtcNow)) ArmTicks(); };
		actions.Append(_apply);
		_done = Button.NewWithLabel("Done"); _done.AddCssClass("btn-secondary");
		_done.OnClicked += (_, _) => Close();
		actions.Append(_done);
		page.Append(actions);

		SetChild(page);
		SetDefaultWidget(_done);

		var escape = EventControllerKey.New();
		escape.OnKeyPressed += (_, e) => { if (e.Keyval != KeyEscape) return false; Close(); return true; };
		AddController(escape);

		_session.Changed += OnSessionChanged;
		// Returning false lets the window close after the session is released.
		OnCloseRequest += (_, _) => { Finish(); return false; };
		ModalParentGuard.CloseWhenParentHides(this, parent, Finish);
		_session.Open();
		if (_session.NeedsTicks) ArmTicks();
	}

	/// <summary>Tile bounds keyed by display id, for the geometry tests: what is drawn, read back.</summary>
	internal IReadOnlyDictionary<int, (double X, double Y, double W, double H)> TileRectsForTest =>
		_tiles.ToDictionary(t => t.Key, t => (t.Value.X, t.Value.Y, t.Value.W, t.Value.H));

	/// <summary>Test surface for the control row: the buttons themselves, not their labels.</summary>
	internal Button ApplyButton => _apply;
	internal Button UndoButton => _undo;
	internal Button DoneButton => _done;
	internal Button MakeMainButton => _makeMain;
	internal string StatusText => _status.GetText();
	/// <summary>The bounded surface the display boxes live on.</summary>
	internal Widget Well => _fixed;
	/// <summary>One display's visible text in paint order: number, then size, then the Showing/Second window
	/// tag. Read from what stands on the surface.</summary>
	internal string TileTextForTest(int id) => _tiles.TryGetValue(id, out var t)
		? string.Join(" | ", new[] { t.Name, t.Size, t.Tag }.Where(l => l.Visible && l.GetText().Length > 0).Select(l => l.GetText()))
		: string.Empty;
	/// <summary>Whether the display is marked as main, from what stands on the surface rather than bounds.</summary>
	internal bool TileHasBar(int id) => _tiles.TryGetValue(id, out var t) && t.Bar.GetOpacity() > 0;

	private void Finish()
	{
		// Finish can be reached from the close request and from the parent-hide guard. The flag
		// makes the second call do nothing.
		if (_closed) return;
		_closed = true;
		_session.Changed -= OnSessionChanged;
		// Removing the timeout here stops ticks from reaching a closed session. The tick callback
		// also checks _closed in case it is already queued.
		if (_tickSource != 0) GLib.Functions.SourceRemove(_tickSource);
		_tickSource = 0;
		_session.Close();
	}

	private void OnSessionChanged()
	{
		if (_closed) return;
		// A cancel, revert, restart or a display that left the draft closes this page and leaves the
		// operating-system layout untouched (ADR 0060).
		if (!_session.Available && !_session.Applying) { Close(); return; }
		// While a drag is live, a relayout would move the dragged tile back to its draft position
		// under the pointer. Only the controls are refreshed then.
		if (_dragTile is null && !_dragBar) Relayout();
		SyncControls();
	}

	/// <summary>
	/// One slow tick drives the session's deadlines, and only for as long as the session needs it, so an
	/// idle page runs no timers at all.
	/// </summary>
	private void ArmTicks()
	{
		// Only one tick source exists at a time; a second arm while running is a no-op.
		if (_tickSource != 0) return;
		// The tick runs every 250 ms at default priority, and only while the session reports
		// NeedsTicks.
		_tickSource = GLib.Functions.TimeoutAdd(0, 250, () =>
		{
			// Returning false removes the source, so _tickSource is reset to allow a later
			// ArmTicks.
			if (_closed) { _tickSource = 0; return false; }
			_session.Tick(System.DateTime.UtcNow);
			if (_session.NeedsTicks) return true;
			_tickSource = 0;
			return false;
		});
	}

	private void Relayout()
	{
		var layout = _session.Draft;
		_cw = _canvas.GetWidth();
		_ch = _canvas.GetHeight();
		// With no draft or no allocated size yet, there is nothing to place. The controls still
		// reflect the session.
		if (layout is null || _cw <= 0 || _ch <= 0) { SyncControls(); return; }

		var presentIds = layout.Displays.Select(d => d.Id).ToArray();
		// The ids are compared as sorted sets, so a change in draft order alone never rebuilds the
		// tiles.
		if (!presentIds.OrderBy(i => i).SequenceEqual(_tiles.Keys.OrderBy(i => i)))
		{
			// A display went away or came back: rebuild the whole well from the draft. Identity is the id, so
			// this happens only when the set of displays actually changes.
			foreach (var tile in _tiles.Values) _fixed.Remove(tile.Box);
			_tiles.Clear();
			// The floating bar is detached before the rebuild and put back afterwards. That keeps
			// it the last child of the fixed, and therefore painted above every tile.
			if (_floatingBar.GetParent() is not null) _fixed.Remove(_floatingBar);
			foreach (var d in layout.Displays) _tiles[d.Id] = NewTile(d.Id);
			_fixed.Put(_floatingBar, 0, 0);
			// Clearing the key forces a fresh fit for the new set of displays.
			_scaleKey = string.Empty;
		}

		// Fit once per shape of the well, and again only when the draft no longer fits the current scale.
		var key = $"{_cw}x{_ch}:{string.Join(",", presentIds)}";
		var (minX, minY, visW, visH) = DisplayArrange.Bounds(layout);
		// Refit when the well's size or the set of displays changed, when no scale exists yet, or
		// when the draft has outgrown 92% of either side at the current scale. Otherwise the scale
		// is kept, so the boxes do not resize on every pointer event.
		if (key != _scaleKey || _scale <= 0 || visW * _scale > _cw * 0.92 || visH * _scale > _ch * 0.92)
		{
			// Fit the host layout first; fall back to the draft when the draft would not fit that scale.
			_scale = DisplayArrange.Fit(_session.Host ?? layout, _cw, _ch).Scale;
			if (visW * _scale > _cw * 0.92 || visH * _scale > _ch * 0.92)
				_scale = DisplayArrange.Fit(layout, _cw, _ch).Scale;
			_scaleKey = key;
		}
		// The offsets centre the draft's bounding box in the well. Example: _cw 560, visW 4000,
		// _scale 0.1, minX 0 gives _ox = (560 - 400) / 2 = 80.
		_ox = (_cw - visW * _scale) / 2.0 - minX * _scale;
		_oy = (_ch - visH * _scale) / 2.0 - minY * _scale;

		var showing = _showingId();
		var second = _secondWindowId();
		foreach (var d in layout.Displays)
		{
			var t = _tiles[d.Id];
			// A one-pixel inset on every edge keeps touching neighbours visibly apart.
			t.X = Math.Round(_ox + d.X * _scale) + 1;
			t.Y = Math.Round(_oy + d.Y * _scale) + 1;
			t.W = Math.Max(8, Math.Round(_ox + d.Right * _scale) - 1 - t.X);
			t.H = Math.Max(8, Math.Round(_oy + d.Bottom * _scale) - 1 - t.Y);
			var tag = d.Id == showing ? "Showing" : d.Id == second ? "Second window" : string.Empty;
			FillTile(t, d, d.Id == layout.MainId, d.Id == _session.Selected, tag);
			_fixed.Move(t.Box, t.X, t.Y);
		}
		SyncControls();
	}

	/// <summary>
	/// One display's widgets: the main display's white bar, the name, size and tag labels, and a key
	/// controller that selects on Space/Return and nudges on the arrow keys.
	/// </summary>
	private Tile NewTile(int id)
	{
		var box = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 1);
		box.AddCssClass("scry-arrange-display");
		box.SetOverflow(Overflow.Hidden);
		box.Focusable = true;
		box.SetFocusOnClick(true);

		var bar = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 0);
		bar.AddCssClass("scry-arrange-bar");
		bar.SetSizeRequest(-1, 5);
		bar.MarginStart = 5; bar.MarginEnd = 5; bar.MarginTop = 4; bar.MarginBottom = 2;
		box.Append(bar);

		var body = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 1);
		body.Vexpand = true; body.Valign = Align.Center;
		var name = Label.New(string.Empty);
		name.AddCssClass("scry-arrange-name");
		name.Ellipsize = EllipsizeMode.End;
		name.MarginStart = 6; name.MarginEnd = 6;
		body.Append(name);
		var size = Label.New(string.Empty);
		size.AddCssClass("scry-arrange-size");
		size.Ellipsize = EllipsizeMode.End;
		size.MarginStart = 6; size.MarginEnd = 6;
		body.Append(size);
		var tagLabel = Label.New(string.Empty);
		tagLabel.AddCssClass("scry-arrange-tag");
		tagLabel.Halign = Align.Center;
		tagLabel.Ellipsize = EllipsizeMode.End;
		tagLabel.MarginTop = 3;
		body.Append(tagLabel);
		box.Append(body);

		var foot = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 0);
		foot.SetSizeRequest(-1, 11);
		box.Append(foot);

		var keys = EventControllerKey.New();
		keys.OnKeyPressed += (_, e) =>
		{
			// One arrow press nudges by one layout unit in that direction. The session applies the
			// snap reach for the current scale.
			var (dx, dy) = e.Keyval switch
			{
				KeyLeft => (-1, 0),
				KeyRight => (1, 0),
				KeyUp => (0, -1),
				KeyDown => (0, 1),
				_ => (0, 0),
			};
			if (e.Keyval is KeySpace or KeyReturn or KeyKpEnter)
			{
				_session.Select(id);
				return true;
			}
			// Any other key is left unhandled so it can propagate, for example Escape to the
			// window.
			if (dx == 0 && dy == 0) return false;
			_session.Nudge(id, dx, dy, Threshold);
			return true;
		};
		box.AddController(keys);

		_fixed.Put(box, 0, 0);
		return new Tile { Id = id, Box = box, Bar = bar, Name = name, Size = size, Tag = tagLabel };
	}

	/// <summary>
	/// Updates one display's widgets in place - never a rebuild, so a drag in progress keeps its target.
	/// </summary>
	private void FillTile(Tile t, ArrangeDisplay d, bool main, bool selected, string tag)
	{
		// The tile's extent is owned by its size request. Fractions are truncated to whole pixels
		// here.
		t.Box.SetSizeRequest((int)t.W, (int)t.H);
		if (selected) t.Box.AddCssClass("selected"); else t.Box.RemoveCssClass("selected");
		t.Bar.SetOpacity(main ? 1 : 0);

		var name = DisplayArrange.NameOf(d);
		var size = DisplayArrange.SizeText(d);
		t.Name.SetText(name);
		t.Size.SetText(size);
		t.Tag.SetText(tag);
		if (tag.Length > 0) t.Tag.AddCssClass("scry-arrange-tag"); else t.Tag.RemoveCssClass("scry-arrange-tag");

		// What a tile can hold, from its own current height; the full text lives on the tooltip instead.
		t.Name.Visible = t.H >= 40;
		t.Size.Visible = t.H >= 58;
		t.Tag.Visible = t.H >= 84;

		var parts = new List<string> { name, size };
		if (main) parts.Add("main display");
		if (tag.Length > 0) parts.Add(tag.ToLowerInvariant());
		if (selected) parts.Add("selected");
		A11y.SetLabel(t.Box, string.Join(", ", parts));
		// The tooltip carries the name and size only when one of them is hidden.
		t.Box.TooltipText = t.Name.Visible && t.Size.Visible ? null : name + " (" + size + ")";
	}

	/// <summary>The snap reach for the current well size and scale.</summary>
	private int Threshold => DisplayArrange.SnapThreshold(_cw, _ch, _scale);

	private void SyncControls()
	{
		_apply.SetSensitive(_session.CanApply);
		_undo.Visible = _session.UndoLayout is not null;
		_undo.SetSensitive(_session.CanUndo);
		_makeMain.SetSensitive(_session.CanMakeMain);
		var status = _session.Status;
		_status.SetText(status);
		// The busy indicator and the message move together: one widget set, one place that decides.
		_spinner.Visible = _session.Applying;
		_spinner.Spinning = _session.Applying;
		// The warning colour is used only for a non-empty message while no apply is running.
		if (_session.Applying || status.Length == 0) _status.RemoveCssClass("scry-arrange-problem");
		else _status.AddCssClass("scry-arrange-problem");
		// The status is announced only when its text changes, so repeated syncs do not repeat it
		// to screen readers.
		if (status != _announced)
		{
			_announced = status;
			if (status.Length > 0) A11y.Announce(_status, status);
		}
	}

	/// <summary>Topmost display under a live drag point, using the tiles' own current rectangles.</summary>
	private Tile? TileAt(double x, double y)
	{
		var layout = _session.Draft;
		if (layout is null) return null;
		// Later displays in the draft are tested first, so where rectangles overlap, the later one
		// is treated as topmost.
		foreach (var d in Enumerable.Reverse(layout.Displays))
		{
			if (!_tiles.TryGetValue(d.Id, out var t)) continue;
			// The right and bottom edges are exclusive, so a point on a shared border belongs to
			// only one tile.
			if (x >= t.X && x < t.X + t.W && y >= t.Y && y < t.Y + t.H) return t;
		}
		return null;
	}

	private void DragBegin(double x, double y)
	{
		_dragTile = null;
		_dragBar = false;
		_dragMoved = false;
		// While an apply is in flight, no tile is taken, so the whole gesture does nothing until
		// release.
		if (_session.Applying || TileAt(x, y) is not { } tile) return;
		_dragStartX = x;
		_dragStartY = y;
		_tileStartX = tile.X;
		_tileStartY = tile.Y;
		_dragTile = tile;
		// On the main display, a press in the strip at its top grabs the white bar instead of the display.
		_dragBar = _session.Draft?.MainId == tile.Id && y - tile.Y <= BarZone;
	}

	private void DragUpdate(double dx, double dy)
	{
		var tile = _dragTile;
		if (tile is null) return;
		// Until the pointer has travelled DragSlop in either axis, the press still counts as a
		// click. After that it stays a drag even if the pointer comes back.
		if (!_dragMoved && Math.Abs(dx) < DragSlop && Math.Abs(dy) < DragSlop) return;
		_dragMoved = true;
		if (_dragBar)
		{
			// The floating bar follows the pointer while the tile's own bar fades.
			_floatingBar.Visible = true;
			tile.Bar.SetOpacity(0.35);
			// The offsets 24 and 2 are half the floating bar's 48 by 5 size, so the bar is centred
			// on the pointer and kept fully inside the well.
			var bx = Math.Clamp(_dragStartX + dx - 24, 0, Math.Max(0, _cw - 48));
			var by = Math.Clamp(_dragStartY + dy - 2, 0, Math.Max(0, _ch - 5));
			_fixed.Move(_floatingBar, bx, by);
			return;
		}
		// The whole tile follows the pointer. The dragged tile is moved to just before the floating bar so it
		// paints above every other display.
		var x = Math.Clamp(_tileStartX + dx, -tile.W / 2, _cw - tile.W / 2);
		var y = Math.Clamp(_tileStartY + dy, -tile.H / 2, _ch - tile.H / 2);
		tile.Box.AddCssClass("dragging");
		_fixed.Move(tile.Box, x, y);
		// Reordering happens only when the tile is not already directly before the floating bar.
		// The floating bar stays the last child, so it still paints above the dragged tile.
		if (tile.Box.GetNextSibling() is not null && tile.Box.GetNextSibling() != _floatingBar)
			tile.Box.InsertBefore(_fixed, _floatingBar);
	}

	private void DragEnd(double dx, double dy)
	{
		var tile = _dragTile;
		// The drag state is captured and then reset before any session call. Session calls can
		// raise Changed, and OnSessionChanged relays out only while no drag is recorded.
		var bar = _dragBar;
		var moved = _dragMoved;
		_dragTile = null;
		_dragBar = false;
		_dragMoved = false;
		_floatingBar.Visible = false;
		if (tile is null) return;
		tile.Box.RemoveCssClass("dragging");
		if (!moved)
		{
			// A single click selects; it never moves a display (ADR 0064).
			tile.Box.GrabFocus();
			_session.Select(tile.Id);
			// The relayout puts the tile back in place and shows the selection outline.
			Relayout();
			return;
		}
		if (bar)
		{
			// The floating bar is wherever the pointer ended: the display under it is the new main.
			var over = TileAt(_dragStartX + dx, _dragStartY + dy);
			if (over is not null) _session.SetMain(over.Id);
			Relayout();
			return;
		}
		// Without a scale, the drop cannot be converted back to layout units, so the tile only
		// returns to its draft place.
		if (_scale <= 0) { Relayout(); return; }
		// The dropped tile's position converted back to layout coordinates; the session snaps it (ADR 0064).
		var ax = (int)Math.Round((_tileStartX + dx - 1 - _ox) / _scale);
		var ay = (int)Math.Round((_tileStartY + dy - 1 - _oy) / _scale);
		_session.Drop(tile.Id, ax, ay, Threshold);
		Relayout();
		tile.Box.GrabFocus();
	}

	private static void InstallCss()
	{
		// The provider is installed once per process for the default display.
		if (_css is not null) return;
		try
		{
			var display = Gdk.Display.GetDefault();
			if (display is null) return;
			var c = CssProvider.New();
			c.LoadFromData(Css, Encoding.UTF8.GetByteCount(Css));
			// 601 is one above GTK's application priority, so these rules win over
			// application-level styles.
			StyleContext.AddProviderForDisplay(display, c, 600 + 1);
			_css = c;
		}
		catch { /* styling only; the page stays usable unstyled */ }
	}

	/// <summary>One operating-system display as a GTK child of the well.</summary>
	private sealed class Tile
	{
		public required int Id;
		public required Box Box;
		public required Box Bar;
		public required Label Name;
		public required Label Size;
		public required Label Tag;
		/// <summary>Bounds in well coordinates as last laid out.</summary>
		public double X, Y, W, H;
	}
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Scry.Services;
using static Scry.Services.DisplayArrange;

namespace Scry.Views;

/// <summary>
/// Arranges the host's displays by dragging them on a scaled stage, with a keyboard
/// path that nudges the selected display.
///
/// The correction runs when a drop lands, not while a tile is in flight: most of a
/// drag is mid flight, and drawing a seam while a tile is being positioned would make
/// every drag look wrong.
///
/// A drop only edits the draft. Nothing reaches the host until Apply; what is on
/// screen while dragging is the rectangle itself.
/// </summary>
public partial class DisplayArrangeView : UserControl, ISheetContent, IDisposable
{
    private static readonly TimeSpan SnapAnimation = TimeSpan.FromMilliseconds(160);

    private const double StagePad = 28;
    private const double Inset = 1.5;
    private const double BarZone = 18;

    /// <summary>
    /// Movement short of this is a click. Below Windows' drag threshold a press that
    /// moved a few pixels would commit a drop no one meant to make.
    /// </summary>
    private const double DragSlop = 3;

    private readonly DisplayArrangeSession _session;
    private readonly Func<TimeSpan> _clock;
    private readonly Func<int?> _showingId;
    private readonly Func<int?> _secondId;
    private readonly DispatcherTimer _timer;
    private readonly Dictionary<int, Tile> _tiles = new();

    private Window? _window;
    private bool _disposed;

    /// <summary>What is on screen. Never the host's — see <see cref="_lastHost"/>.</summary>
    private Layout? _draft;

    /// <summary>The layout the host reported last refresh, for noticing when it moves.</summary>
    private Layout? _lastHost;
    private bool _wasApplying;

    private int? _selected;

    // ---- The fit: layout units in a sized stage.

    private double _scale = 1;
    private double _offsetX;
    private double _offsetY;
    private int _unitX;
    private int _unitY;

    // ---- The drag in flight.

    private int? _dragId;
    private bool _barDrag;
    private bool _dragMoved;
    private Point _dragStart;
    private Vector _grab;
    private Border? _ghostBar;
    private int? _barTarget;

    public event Action? CloseRequested;   // compatibility path; primary close is Host.Complete

    public ModalOverlayHost? Host { get; set; }

    public Control? InitialFocus => DoneButton;

    public bool OnDefaultAction()
    {
        // Enter applies when there is something to apply and closes otherwise.
        if (ApplyButton.IsEnabled) Apply();
        else Close();
        return true;
    }

    public bool OnCancelRequested()
    {
        // Escape with no drag lets the host close; during a drag it only cancels the drag and
        // keeps the panel open.
        if (_dragId is null) return true;      // host closes
        CancelPointer();                       // in-transient: unwinds a drag
        return false;
    }

    public DisplayArrangeView(
        DisplayArrangeSession session,
        Func<TimeSpan> clock,
        Func<int?> showingId,
        Func<int?> secondId)
    {
        InitializeComponent();
        _session = session;
        _clock = clock;
        _showingId = showingId;
        _secondId = secondId;

        TitleText.Text = "Arrange displays";
        HelpText.Text = "Drag the displays to match how they sit on your desk. The display with the white bar is the main one.";
        MakeMainButton.Content = "Make main";
        UndoButton.Content = "Undo";
        DoneButton.Content = "Done";
        ApplyButton.Content = "Apply";
        AutomationProperties.SetName(this, "Arrange displays");

        // A genuine open starts unannounced. The session is not fresh: it survives the
        // panel closing, so reopening it would announce before the user did anything.
        _session.ClearError();
        // Unsubscribed in Dispose; the session outlives the panel and would otherwise keep it
        // alive.
        _session.Changed += OnSessionChanged;

        _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        // The session is driven forward on this tick at Background priority, which is where an
        // applied layout gets confirmed.
        _timer.Tick += (_, _) => _session.Tick(_clock());
        _timer.Start();

        Stage.SizeChanged += (_, _) => Render(animate: false);
        Loaded += OnLoaded;
        Unloaded += (_, _) => DetachWindow();
        Refresh();
    }

    /// <summary>
    /// Changed can fire on another thread; the refresh is put on the UI thread because it touches
    /// controls.
    /// </summary>
    private void OnSessionChanged() =>
        Dispatcher.BeginInvoke(new Action(Refresh));

    /// <summary>
    /// Takes the host's layout on screen unless a drag is in flight, then redraws.
    /// </summary>
    /// <remarks>
    /// Driven by the session, and BeginInvoked: Changed fires on whatever thread the
    /// host refresh ran on, and this builds controls.
    ///
    /// <para>A manual refresh only retargets what is on screen when its frame differs —
    /// adopting the same frame it already shows must not discard an unsent draft. The
    /// one exception is <b>settlement</b>: after an Apply, the session waits for the
    /// host to report the frame it drove and confirms a tick later, and on a
    /// healthy system that frame is exactly what was sent.</para>
    ///
    /// <para>So the frame is retargeted when the <i>settled</i> host frame — the one
    /// from the refresh after the session went idle — moves while the draft does not.
    /// That is the honest difference between an adoption and the user's own edit, and
    /// it makes the comparison once the session reports Applying = false.</para>
    /// </remarks>
    public void Refresh()
    {
        if (_disposed) return;
        var host = _session.HostLayout;
        bool applying = _session.Applying;

        // The session ends while the panel is still open when the host window is
        // destroyed or its displays cannot be read. There is nothing honest to
        // draw; closing is the clean outcome.
        if (!applying && !_session.Available) { Close(); return; }

        if (applying)
        {
            // Whatever is on screen is what was just applied — keep it. Do NOT adopt
            // the host while applying: the host is reporting a frame the session has
            // not confirmed yet, so taking it now would snap the chosen layout back.
            _draft ??= _session.Sent;
        }
        else if (host is not null)
        {
            // A refresh that reports the same frame as last time leaves the draft alone, so an
            // unapplied edit survives an unchanged host report.
            bool frameMoved = !host.SameAs(_lastHost);
            // The draft counts as the user's own edit only when it differs from the previous host
            // frame; with either side null there is nothing to compare and it counts as unedited.
            bool draftMoved = _draft is not null && _lastHost is not null && !_draft.SameAs(_lastHost);

            // The session goes idle on a tick, which can land in a refresh that reports
            // no change at all — the confirmation itself is the tick. Follow the host's
            // settled frame then as well, not just on the refresh where Applying flips;
            // otherwise Apply can keep drawing the frame it drove after it stopped
            // driving it, on a host too unchanged to refresh before the tick landed.
            if (_wasApplying || _draft is null || !SameDisplays(host, _draft)
                || (frameMoved && !draftMoved))
                _draft = host;
        }
        // Recorded after the adoption check, so the refresh that follows the session going idle
        // still sees the flag as true.
        _wasApplying = applying;
        // Kept even when null, so the next refresh counts any reported frame as a move.
        _lastHost = host;

        // A selection whose display left the layout is dropped, so Make main and the accent border
        // never point at a missing tile.
        if (_draft is not null && _selected is { } s && _draft.Find(s) is null)
            _selected = null;

        // Never yank a display out from under the pointer.
        if (_dragId is null) Render(animate: true);
        UpdateChrome();
    }

    private static bool SameDisplays(Layout a, Layout b) =>
        a.Displays.Count == b.Displays.Count && a.Displays.All(d => b.Find(d.Id) is not null);

    /// <summary>
    /// Apply is offered only when the arrangement actually changed — and not while the
    /// session is between sending a layout and the host reporting it back, since
    /// changing it then would race the in-flight one. Undo is offered for as
    /// long as the session can revert, and removed rather than greyed out otherwise, so
    /// there is no control that looks available and does nothing.
    /// </summary>
    private void UpdateChrome()
    {
        bool applying = _session.Applying;
        var applied = _session.HostLayout;
        // The draft is compared with the host's layout, not the last draft, so dragging back to
        // where it started disables Apply again.
        ApplyButton.IsEnabled = !applying
            && _draft is not null
            && applied is not null
            && !_draft.SameAs(applied);

        UndoButton.Visibility = _session.CanUndo ? Visibility.Visible : Visibility.Collapsed;
        // Undo stays visible while applying but cannot be pressed.
        UndoButton.IsEnabled = !applying;
        MakeMainButton.IsEnabled = !applying && _draft is not null
            && _selected is { } s && s != _draft.MainId;

        // The stage and every tile stop taking mouse and Tab input while a layout is in flight.
        Stage.IsHitTestVisible = !applying;
        foreach (var tile in _tiles.Values) tile.Root.IsTabStop = !applying;

        if (applying)
        {
            StatusText.Text = "Arranging…";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("ScryTextMutedBrush");
            return;
        }
        if (_session.Error is { } error)
        {
            StatusText.Text = error;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("ScryInputErrorBrush");
            return;
        }
        StatusText.Text = string.Empty;
    }

    // ---- Buttons.

    private void Apply_Click(object sender, System.Windows.RoutedEventArgs e) => Apply();

    private void Apply()
    {
        if (_draft is null) return;
        _session.Apply(_draft, _clock());
        // Refreshes at once so the buttons reflect the session straight after the call.
        Refresh();   // disables Apply now, rather than waiting out the next host event
    }

    private void Undo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _session.Undo(_clock());
        Refresh();
    }

    private void Done_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    private void MakeMain_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_draft is null || _selected is not int id) return;
        MakeMain(id);
    }

    /// <remarks>
    /// The main display is also part of the draft, so handing it over is a layout
    /// change and Apply stays meaningful — this is not the immediate monitor action
    /// the settings host also carries. It cannot be one: the arrangement pipeline
    /// holds monitors surgically, and re-running monitor setup closes every other
    /// visible surface.
    /// </remarks>
    private void MakeMain(int id)
    {
        if (_draft is null) return;
        // The draft changes only here; nothing reaches the host until Apply.
        _draft = _draft.WithMain(id);
        _selected = id;
        Render(animate: false);
        UpdateChrome();
    }

    /// <summary>
    /// The host closes the panel when there is one; otherwise CloseRequested does, and with neither
    /// set this does nothing.
    /// </summary>
    private void Close() => (Host is not null ? (Action)(() => Host.Complete(true)) : CloseRequested ?? (() => { }))();

    // ---- Sizing.

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loaded can fire again after Unloaded; detaching first stops the size handler from being
        // added twice.
        DetachWindow();
        _window = System.Windows.Window.GetWindow(this);
        if (_window is not null)
        {
            _window.SizeChanged += OnWindowSizeChanged;
            FitToWindow();
        }
    }

    private void DetachWindow()
    {
        if (_window is not null) _window.SizeChanged -= OnWindowSizeChanged;
        _window = null;
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => FitToWindow();

    /// <summary>The panel grows with the window instead of sitting at 360×175.</summary>
    private void FitToWindow()
    {
        // Before layout the window reports zero width; sizing is skipped until it has a real one.
        if (_window is null || _window.ActualWidth <= 0) return;
        // The panel tracks the window less 112 pixels, between 340 and 600 wide; the stage tracks
        // its height less 340, between 150 and 300.
        Width = Math.Clamp(_window.ActualWidth - 112, 340, 600);
        StageFrame.Height = Math.Clamp(_window.ActualHeight - 340, 150, 300);
    }

    // ---- Fit: layout units → pixels, off the canvas's actual size.

    private void Fit(Layout layout)
    {
        var (x, y, w, h) = layout.Bounds();
        double cw = Stage.ActualWidth, ch = Stage.ActualHeight;
        // A zero scale tells Render and the drag and key paths that nothing is laid out yet; they
        // all return early on it.
        if (cw <= 0 || ch <= 0 || w <= 0 || h <= 0) { _scale = 0; return; }

        // The scale leaves StagePad on every side and keeps the aspect ratio. For example, a
        // 400×175 stage and a 3840×1080 layout give min(344/3840, 119/1080), about 0.0896.
        _scale = Math.Min((cw - StagePad * 2) / w, (ch - StagePad * 2) / h);
        // On a stage narrower than twice the pad the padded scale goes to zero or below; fall back
        // to filling the whole stage with no pad.
        if (_scale <= 0) _scale = Math.Min(cw / w, ch / h);
        _unitX = x;
        _unitY = y;
        // Centres the scaled layout and rounds to whole pixels, so tile edges land on device
        // pixels.
        _offsetX = Math.Round((cw - w * _scale) / 2);
        _offsetY = Math.Round((ch - h * _scale) / 2);
    }

    /// <summary>
    /// Each tile is shrunk by Inset on every side so neighbouring displays show a visible gap, and
    /// it is never narrower or shorter than one pixel.
    /// </summary>
    private Rect TileRect(Box d) => new(
        (d.X - _unitX) * _scale + _offsetX + Inset,
        (d.Y - _unitY) * _scale + _offsetY + Inset,
        Math.Max(1, d.Width * _scale - Inset * 2),
        Math.Max(1, d.Height * _scale - Inset * 2));

    /// <remarks>
    /// The snap distance is a twentieth of the stage's width, in layout units —
    /// measured off the canvas rather than constant, so it stays the same on screen
    /// at any scale.
    /// </remarks>
    private double SnapUnits => _scale > 0 ? 0.05 * Stage.ActualWidth / _scale : 0;

    // ---- Rendering.

    /// <summary>
    /// Rebuilds the tiles from the draft — called on every documented event.
    /// <paramref name="animate"/> is off while dragging, so a frame arriving from the
    /// host mid-drag cannot tween under the pointer; motion follows
    /// <see cref="SystemParameters.ClientAreaAnimation"/>.
    /// </summary>
    private void Render(bool animate)
    {
        if (_draft is null)
        {
            Stage.Children.Clear();
            _tiles.Clear();
            return;
        }
        // Tiles are synced before Fit, so even a stage that cannot be sized yet keeps one tile per
        // display.
        SyncTiles(_draft);
        Fit(_draft);
        // With no usable scale the tiles keep their last positions until a later SizeChanged
        // renders again.
        if (_scale <= 0) return;
        bool motion = animate && SystemParameters.ClientAreaAnimation;
        var showing = _showingId();
        var second = _secondId();

        foreach (var d in _draft.Displays)
        {
            var tile = _tiles[d.Id];
            var r = TileRect(d);
            MoveTile(tile, r.Left, r.Top, motion);
            tile.Root.Width = r.Width;
            tile.Root.Height = r.Height;

            tile.Root.Opacity = 1;
            tile.Root.SetValue(System.Windows.Controls.Panel.ZIndexProperty,
                d.Id == _selected ? 2 : 1);
            bool main = d.Id == _draft.MainId;
            bool selected = d.Id == _selected;

            tile.Bar.Visibility = main ? Visibility.Visible : Visibility.Collapsed;
            tile.Bar.Width = Math.Clamp(r.Width - 16, 8, 120);

            tile.Face.BorderBrush = (System.Windows.Media.Brush)(selected
                ? FindResource("ScryAccentBrush")
                : FindResource("ScryBorderBrush"));
            tile.Face.BorderThickness = new Thickness(selected ? 2 : 1);

            // When one display is both, it is tagged as holding the second window.
            string? tag = d.Id == second ? "Second window" :
                d.Id == showing ? "Showing" : null;
            tile.TagText.Text = tag ?? string.Empty;

            tile.Name.Text = d.Name;
            tile.Size.Text = Strings.Size(d);
            // Each label shows only when the tile has room for it: the size from 50 pixels tall,
            // the tag from 74, the name at 30 tall and 40 wide. Text is measured unconstrained to
            // see whether it fits.
            tile.Size.Visibility = r.Height >= 50 && Fits(tile.Size, r.Width - 16)
                ? Visibility.Visible : Visibility.Collapsed;
            tile.Tag.Visibility = tag is not null && r.Height >= 74 && Fits(tile.TagText, r.Width - 30)
                ? Visibility.Visible : Visibility.Collapsed;
            tile.Name.Visibility = r.Height >= 30 && r.Width >= 40
                ? Visibility.Visible : Visibility.Collapsed;

            string spoken = Strings.Spoken(d, main, tag);
            AutomationProperties.SetName(tile.Root, spoken);
            tile.Root.ToolTip = spoken;
        }
    }

    private static bool Fits(TextBlock text, double width)
    {
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return text.DesiredSize.Width <= width;
    }

    /// <summary>
    /// A remove followed by a re-add reuses the same content, and this is cleared on
    /// every pass — leaving a stale animation in play would pin a tile to a position
    /// its neighbours had left.
    /// </summary>
    private static void MoveTile(Tile tile, double left, double top, bool motion)
    {
        var from = Canvas.GetLeft(tile.Root);
        var fromTop = Canvas.GetTop(tile.Root);
        // Clearing the animations first makes the SetLeft and SetTop values take effect; an active
        // animation would otherwise override them.
        tile.Root.BeginAnimation(Canvas.LeftProperty, null);
        tile.Root.BeginAnimation(Canvas.TopProperty, null);
        Canvas.SetLeft(tile.Root, left);
        Canvas.SetTop(tile.Root, top);
        // A tile that has never been placed reads NaN, and there is nothing to animate from.
        if (!motion || double.IsNaN(from) || double.IsNaN(fromTop)) return;
        // A move under half a pixel is set directly instead of tweened.
        if (Math.Abs(from - left) < 0.5 && Math.Abs(fromTop - top) < 0.5) return;

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        tile.Root.BeginAnimation(Canvas.LeftProperty,
            new DoubleAnimation(from, left, SnapAnimation) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
        tile.Root.BeginAnimation(Canvas.TopProperty,
            new DoubleAnimation(fromTop, top, SnapAnimation) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
    }

    // ---- Tiles track the displays: one tile per display in the layout, removed when
    //      its display leaves and built when a new one arrives.

    private void SyncTiles(Layout layout)
    {
        var ids = layout.Displays.Select(d => d.Id).ToHashSet();

        // Copied with ToArray first, because removing from the dictionary while enumerating its
        // keys would throw.
        foreach (var id in _tiles.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            Stage.Children.Remove(_tiles[id].Root);
            _tiles.Remove(id);
        }
        foreach (var d in layout.Displays)
            if (!_tiles.ContainsKey(d.Id)) _tiles[d.Id] = MakeTile(d.Id);

        // Tab order is not insertion order. Explicit indices, following the canvas as
        // it is laid out: left to right, then top to bottom.
        int tab = 0;
        // Sorted by X, then Y, so displays in one column keep top-to-bottom order.
        foreach (var d in layout.Displays.OrderBy(d => d.X).ThenBy(d => d.Y))
            System.Windows.Input.KeyboardNavigation.SetTabIndex(_tiles[d.Id].Root, tab++);
    }

    private sealed class Tile
    {
        public required int Id { get; init; }
        public required ContentControl Root { get; init; }
        public required Border Face { get; init; }
        public required Border Bar { get; init; }
        public required TextBlock Name { get; init; }
        public required TextBlock Size { get; init; }
        public required Border Tag { get; init; }
        public required TextBlock TagText { get; init; }
    }

    private Tile MakeTile(int id)
    {
        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("ScryTextPrimaryBrush"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var size = new TextBlock
        {
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("ScryTextMutedBrush"),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 1, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var tagText = new TextBlock
        {
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("ScryTextMutedBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var tag = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("ScryGlassSurfaceBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("ScrySoftBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 2),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = tagText,
        };
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8, 10, 8, 6),
        };
        stack.Children.Add(name);
        stack.Children.Add(size);
        stack.Children.Add(tag);

        var bar = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = (System.Windows.Media.Brush)FindResource("ScryTextPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        // The bar rides the tile's top edge as a separate surface — it only ever
        // existed to say "primary", and laid out as a child it ate the title's room.
        var inner = new Grid();
        inner.Children.Add(stack);
        inner.Children.Add(bar);

        var body = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("ScryGlassSurfaceHoverBrush"),
            CornerRadius = new CornerRadius(6),
            SnapsToDevicePixels = true,
            Child = inner,
        };

        var root = new ContentControl
        {
            Content = body,
            Focusable = true,
            IsTabStop = true,
            FocusVisualStyle = null,
            Cursor = System.Windows.Input.Cursors.SizeAll,
        };

        var tile = new Tile
        {
            Id = id,
            Root = root,
            Face = body,
            Bar = bar,
            Name = name,
            Size = size,
            Tag = tag,
            TagText = tagText,
        };

        root.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A press on the bar, or in the top strip of the main display, drags the
            // main-display handoff; anywhere else on the tile moves it.
            BeginPointer(id, e.GetPosition(Stage),
                onBar: e.OriginalSource is System.Windows.DependencyObject src && IsInside(src, bar)
                    || IsInBarZone(id, e.GetPosition(root)));
            // Capture keeps move and release events coming to this tile once the pointer leaves
            // it, so a drag can end over empty stage.
            root.CaptureMouse();
            e.Handled = true;
        };
        root.MouseMove += (_, e) =>
        {
            if (_dragId == id && root.IsMouseCaptured)
                MovePointer(e.GetPosition(Stage));
        };
        root.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragId != id) return;
            var point = e.GetPosition(Stage);
            // The drop ends the drag before the capture is released, because releasing raises
            // LostMouseCapture, which would otherwise cancel this same drag first.
            EndPointer(point);
            root.ReleaseMouseCapture();
            e.Handled = true;
        };
        root.LostMouseCapture += (_, _) =>
        {
            // Capture lost outside a normal release, for example to another window, cancels the
            // drag instead of dropping it.
            if (_dragId == id) CancelPointer();
        };
        root.GotKeyboardFocus += (_, _) =>
        {
            if (_selected == id) return;
            _selected = id;
            Render(animate: false);
            UpdateChrome();
        };
        root.KeyDown += (_, e) => OnTileKey(id, e);

        Stage.Children.Add(root);
        return tile;
    }

    private static bool IsInside(System.Windows.DependencyObject node, System.Windows.DependencyObject container)
    {
        for (var current = node; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            if (current == container) return true;
        return false;
    }

    /// <summary>
    /// What counts as a grab on a main display's bar. The handoff is meant to be
    /// dragged onto the display that should take over; the bar is a thin target
    /// to hit, so the whole top strip of its own tile grabs it too.
    /// </summary>
    private bool IsInBarZone(int id, Point inTile) =>
        _draft?.MainId == id && inTile.Y <= BarZone;

    // ---- Dragging. The mouse handlers and the test seams both route here.

    internal void BeginPointer(int id, Point stagePoint, bool onBar)
    {
        // No drag starts while a layout is in flight, with no draft, or for a tile that no longer
        // exists.
        if (_draft is null || _session.Applying || !_tiles.TryGetValue(id, out var tile)) return;
        _selected = id;
        _dragId = id;
        // A bar drag only counts on the current main display; anywhere else, a press in its top
        // strip is an ordinary move.
        _barDrag = onBar && _draft.MainId == id;
        _dragMoved = false;
        _dragStart = stagePoint;

        // A settling animation would otherwise keep writing the position we are
        // about to own, and snap the tile back from under the pointer.
        tile.Root.BeginAnimation(Canvas.LeftProperty, null);
        tile.Root.BeginAnimation(Canvas.TopProperty, null);
        // Read after the animations are cleared, so the grab offset comes from the tile's resting
        // position and not a mid-tween one.
        _grab = stagePoint - new Point(Canvas.GetLeft(tile.Root), Canvas.GetTop(tile.Root));
        tile.Root.Focus();
        Render(animate: false);
        UpdateChrome();
    }

    internal void MovePointer(Point stagePoint)
    {
        if (_dragId is not int id || !_tiles.TryGetValue(id, out var tile)) return;
        // Once the slop is passed the drag stays live, even if the pointer comes back within it.
        if (!_dragMoved && (stagePoint - _dragStart).Length < DragSlop) return;
        _dragMoved = true;

        if (_barDrag)
        {
            MoveGhostBar(stagePoint);
            return;
        }
        Canvas.SetLeft(tile.Root, stagePoint.X - _grab.X);
        Canvas.SetTop(tile.Root, stagePoint.Y - _grab.Y);
        // Lifted above the selected tile (2) while moving, but kept under the ghost bar (10).
        tile.Root.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 3);
        tile.Root.Opacity = 0.9;
    }

    internal void EndPointer(Point stagePoint)
    {
        if (_dragId is not int id || _draft is null || !_tiles.TryGetValue(id, out var tile))
        {
            ResetPointer();
            return;
        }

        if (_barDrag)
        {
            // The bar hands over only after real movement, and never to its own tile; a drop on
            // empty stage only puts the bar back.
            int? target = _dragMoved ? TileAt(stagePoint, except: id) : null;
            // Reset before MakeMain so its Render sees no drag and removes the ghost bar.
            ResetPointer();
            if (target is int over) MakeMain(over);
            else Render(animate: true);
            return;
        }

        if (_dragMoved && _scale > 0)
        {
            // Pixels → layout units undoes the fit: subtract the inset and the stage
            // offset, divide by the scale, then add back the bounding box's origin.
            double left = stagePoint.X - _grab.X;
            double top = stagePoint.Y - _grab.Y;
            // The reverse of TileRect. For example, left 100 with offset 28 and scale 0.1 gives
            // (100 − 1.5 − 28) / 0.1 = 705 units past the bounding box's left edge.
            double ux = (left - Inset - _offsetX) / _scale + _unitX;
            double uy = (top - Inset - _offsetY) / _scale + _unitY;
            // Only a drag that passed the slop becomes a drop; a plain click leaves the draft
            // unchanged and only selects.
            _draft = DisplayArrange.Drop(_draft, id, ux, uy, SnapUnits);
        }
        ResetPointer();
        Render(animate: true);   // settle, or correct a refused drop
        UpdateChrome();
    }

    internal void CancelPointer()
    {
        if (_dragId is null) return;
        int id = _dragId.Value;
        ResetPointer();
        if (_tiles.TryGetValue(id, out var tile) && tile.Root.IsMouseCaptured)
            tile.Root.ReleaseMouseCapture();
        Render(animate: true);
    }

    private void ResetPointer()
    {
        _dragId = null;
        _barDrag = false;
        _dragMoved = false;
        _barTarget = null;
        if (_ghostBar is not null)
        {
            Stage.Children.Remove(_ghostBar);
            _ghostBar = null;
        }
    }

    private void MoveGhostBar(Point p)
    {
        if (_ghostBar is null)
        {
            _ghostBar = new Border
            {
                Width = 56,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Background = (System.Windows.Media.Brush)FindResource("ScryTextPrimaryBrush"),
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 6,
                    ShadowDepth = 0,
                    Opacity = 0.6,
                },
            };
            System.Windows.Controls.Panel.SetZIndex(_ghostBar, 10);
            Stage.Children.Add(_ghostBar);
        }

        var over = TileAt(p, except: _dragId);
        if (over is int o && _tiles.TryGetValue(o, out var target))
        {
            // It rides the target tile's top edge — that is the tile it would take
            // over from — not the point under the pointer, which is rather lower.
            double tl = Canvas.GetLeft(target.Root), tt = Canvas.GetTop(target.Root);
            Canvas.SetLeft(_ghostBar, tl + (target.Root.Width - _ghostBar.Width) / 2);
            Canvas.SetTop(_ghostBar, tt + 6);
        }
        else
        {
            Canvas.SetLeft(_ghostBar, p.X - _ghostBar.Width / 2);
            Canvas.SetTop(_ghostBar, p.Y - 2);
        }

        // The tile borders are repainted only when the aim changes, not on every mouse move.
        if (over == _barTarget) return;
        _barTarget = over;

        // The drop's aim, shown the way every other aim here is — a tile's border.
        var accent = (System.Windows.Media.Brush)FindResource("ScryAccentBrush");
        var border = (System.Windows.Media.Brush)FindResource("ScryBorderBrush");
        foreach (var (_, tile) in _tiles)
        {
            // The dragged tile keeps its selected border next to the one being aimed at.
            bool isAim = tile.Id == over || tile.Id == _selected;
            tile.Face.BorderBrush = isAim ? accent : border;
            tile.Face.BorderThickness = new Thickness(isAim ? 2 : 1);
        }
    }

    private int? TileAt(Point p, int? except)
    {
        foreach (var (id, tile) in _tiles)
        {
            if (id == except) continue;
            // Hit testing uses the tiles' current canvas positions, including a tile that is being
            // dragged.
            var r = new Rect(Canvas.GetLeft(tile.Root), Canvas.GetTop(tile.Root), tile.Root.Width, tile.Root.Height);
            if (r.Contains(p)) return id;
        }
        return null;
    }

    // ---- The keyboard path: the selected display is movable without a
    //      pointer. The direction keys are spatial — the display under the selection
    //      slides that way — and Nudge corrects the layout, so a move that would have
    //      opened a seam simply stops at the edge of the overlap.

    private void OnTileKey(int id, System.Windows.Input.KeyEventArgs e)
    {
        // Keys do nothing while a layout is in flight or before the stage has a scale, since the
        // snap distance comes from that scale.
        if (_draft is null || _session.Applying || _scale <= 0) return;
        var (dx, dy) = e.Key switch
        {
            System.Windows.Input.Key.Left => (-1, 0),
            System.Windows.Input.Key.Right => (1, 0),
            System.Windows.Input.Key.Up => (0, -1),
            System.Windows.Input.Key.Down => (0, 1),
            _ => (0, 0),
        };
        if (dx == 0 && dy == 0) return;
        // Arrow keys are marked handled so they move the tile instead of moving focus.
        e.Handled = true;

        _draft = Nudge(_draft, id, dx, dy, SnapUnits, SnapUnits);
        Render(animate: true);
        UpdateChrome();
    }

    // ---- Seams for the tests: the panel's own pointer and key paths are the
    //      deterministic route to it.

    internal Layout? DraftForTests => _draft;
    internal int? SelectedForTests => _selected;
    internal string StatusForTests => StatusText.Text;
    internal bool ApplyEnabledForTests => ApplyButton.IsEnabled;
    internal bool UndoShownForTests => UndoButton.Visibility == System.Windows.Visibility.Visible && UndoButton.IsEnabled;
    internal bool MakeMainEnabledForTests => MakeMainButton.IsEnabled;
    internal System.Windows.FrameworkElement StageForTests => Stage;

    internal Rect TileRectForTests(int id)
    {
        var tile = _tiles[id];
        return new Rect(
            (double)tile.Root.GetValue(Canvas.LeftProperty),
            (double)tile.Root.GetValue(Canvas.TopProperty),
            tile.Root.Width, tile.Root.Height);
    }

    internal bool BarShownForTests(int id) => _tiles[id].Bar.Visibility == System.Windows.Visibility.Visible;
    internal string TagForTests(int id) =>
        _tiles[id].Tag.Visibility == System.Windows.Visibility.Visible ? _tiles[id].TagText.Text : string.Empty;
    internal string SpokenForTests(int id) => AutomationProperties.GetName(_tiles[id].Root);

    internal void DragForTests(int id, double dx, double dy)
    {
        var from = TileRectForTests(id);
        var start = new Point(from.Left + from.Width / 2, from.Top + from.Height / 2);
        BeginPointer(id, start, onBar: false);
        // Moving halfway first takes the drag past the slop the way a real drag would, before the
        // drop.
        MovePointer(start + new Vector(dx / 2, dy / 2));
        MovePointer(start + new Vector(dx, dy));
        EndPointer(start + new Vector(dx, dy));
    }

    internal void DragBarForTests(int toId)
    {
        if (_draft is null) return;
        var from = TileRectForTests(_draft.MainId);
        var to = TileRectForTests(toId);
        var start = new Point(from.Left + from.Width / 2, from.Top + 6);
        var end = new Point(to.Left + to.Width / 2, to.Top + to.Height / 2);
        BeginPointer(_draft.MainId, start, onBar: true);
        MovePointer(end);
        EndPointer(end);
    }

    internal void SelectForTests(int id)
    {
        _selected = id;
        Render(animate: false);
        UpdateChrome();
    }

    internal void KeyForTests(int id, System.Windows.Input.Key key)
    {
        var src = System.Windows.PresentationSource.FromVisual(_tiles[id].Root);
        if (src is null) return;
        var args = new System.Windows.Input.KeyEventArgs(
            System.Windows.Input.Keyboard.PrimaryDevice, src, 0, key)
        { RoutedEvent = System.Windows.UIElement.KeyDownEvent };
        OnTileKey(id, args);
    }

    internal void ClickApplyForTests() =>
        Apply_Click(ApplyButton, new System.Windows.RoutedEventArgs());

    internal void ClickUndoForTests() =>
        Undo_Click(UndoButton, new System.Windows.RoutedEventArgs());

    internal void ClickMakeMainForTests() =>
        MakeMain_Click(MakeMainButton, new System.Windows.RoutedEventArgs());

    internal void ClickDoneForTests() =>
        Done_Click(DoneButton, new System.Windows.RoutedEventArgs());

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only the timer, the session subscription and the window hook are released; the tiles
        // stay on the stage.
        _timer.Stop();
        _session.Changed -= OnSessionChanged;
        DetachWindow();
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using ShapesRectangle = System.Windows.Shapes.Rectangle;
using ShapesPath = System.Windows.Shapes.Path;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace GalviRex;

/// <summary>Onboarding overlay laid over the whole window. It dims the window with a scrim. When a step
/// has an anchor frame, it cuts a spotlight hole around that control and places the help card beside it.
/// Without an anchor, it stays a plain blocking scrim with the card placed in the open area.
/// <para>
/// Without an anchor the scrim panes let presses through. With an anchor the panes around the hole are
/// hit-testable, so only the spotlit control stays reachable.
/// </para>
/// <para>
/// Callers drive <see cref="StepIndex"/> and <see cref="AnchorFrame"/> from observed state. The skip
/// link raises <see cref="SkipRequested"/>.
/// </para></summary>
public sealed class BravelyGuidedStepOverlay : UserControl
{
    private const double HolePadding = 6;
    private const double CardWidth = 320;
    private const double EdgeMargin = 12;

    private readonly Canvas _canvas;
    private readonly ShapesRectangle _topPane;
    private readonly ShapesRectangle _leftPane;
    private readonly ShapesRectangle _rightPane;
    private readonly ShapesRectangle _bottomPane;
    private readonly Border _cornerTopLeft;
    private readonly Border _cornerTopRight;
    private readonly Border _cornerBottomLeft;
    private readonly Border _cornerBottomRight;
    private readonly Border _spotlightRing;
    private readonly Border _callout;
    private readonly StackPanel _dotsRow;
    private readonly TextBlock _progressLabel;
    private readonly TextBlock _titleLabel;
    private readonly TextBlock _askLabel;
    private readonly Border _hotkeyPill;
    private readonly TextBlock _hotkeyLabel;
    private readonly TextBlock _skipHost;
    private readonly Hyperlink _skipLink;
    private readonly Border _successBeat;
    private readonly TextBlock _successDetail;
    private readonly TextBlock _successLabel;
    private readonly ShapesPath _successCheck;

    private OfferTheme _appTheme = OfferTheme.For(string.Empty);

    private GuidedCardPalette Palette => GuidedCardPalette.For(_appTheme, IsLightGround);

    private string _title = string.Empty;
    private string _ask = string.Empty;
    private string? _hotkeyText;
    private AnchorRect? _anchorFrame;
    private IReadOnlyList<AnchorRect> _keepClear = Array.Empty<AnchorRect>();
    private string _progressText = string.Empty;
    private int _stepIndex;
    private int _stepCount;
    private bool _showSkip;

    private BravelySurfaceTheme? _surfaceTheme;
    private bool? _hostIsLight;

    public BravelyGuidedStepOverlay()
    {
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI Variable, Segoe UI");
        // A null background keeps the control itself out of hit testing, so only the visible panes
        // and the card can catch presses.
        Background = null;

        _topPane = ScrimPane();
        _leftPane = ScrimPane();
        _rightPane = ScrimPane();
        _bottomPane = ScrimPane();
        _cornerTopLeft = CornerPatch();
        _cornerTopRight = CornerPatch();
        _cornerBottomLeft = CornerPatch();
        _cornerBottomRight = CornerPatch();

        _spotlightRing = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };

        _dotsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = Visibility.Collapsed,
        };

        _progressLabel = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _titleLabel = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
        };

        _askLabel = new TextBlock
        {
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };

        _hotkeyLabel = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, JetBrains Mono"),
        };

        _hotkeyPill = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 3, 7, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
            Child = _hotkeyLabel,
        };

        // Skip is plain themed text, never a filled app button - the exit must read quiet.
        _skipLink = new Hyperlink(new Run("Skip")) { TextDecorations = [] };
        AutomationProperties.SetName(_skipLink, "Skip");
        // The link only raises the event. Ending the walkthrough is left to the host.
        _skipLink.Click += (_, _) => SkipRequested?.Invoke(this, EventArgs.Empty);

        _skipHost = new TextBlock
        {
            FontSize = 12.5,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _skipHost.Inlines.Add(_skipLink);

        // Progress label left, skip link right: the two plain secondary texts share one balanced row.
        var trailingRow = new Grid { Margin = new Thickness(0, EdgeMargin, 0, 0) };
        // The star column lets the progress text wrap while the skip link keeps its natural width
        // on the right.
        trailingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        trailingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_progressLabel, 0);
        Grid.SetColumn(_skipHost, 1);
        trailingRow.Children.Add(_progressLabel);
        trailingRow.Children.Add(_skipHost);

        var stack = new StackPanel();
        stack.Children.Add(_dotsRow);
        stack.Children.Add(_titleLabel);
        stack.Children.Add(_askLabel);
        stack.Children.Add(_hotkeyPill);
        stack.Children.Add(trailingRow);

        _callout = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = stack,
        };

        _canvas = new Canvas();
        _canvas.Children.Add(_topPane);
        _canvas.Children.Add(_leftPane);
        _canvas.Children.Add(_rightPane);
        _canvas.Children.Add(_bottomPane);
        _canvas.Children.Add(_cornerTopLeft);
        _canvas.Children.Add(_cornerTopRight);
        _canvas.Children.Add(_cornerBottomLeft);
        _canvas.Children.Add(_cornerBottomRight);
        // Children added later draw on top. The ring sits above the panes and patches, and the
        // card sits above everything.
        _canvas.Children.Add(_spotlightRing);
        _canvas.Children.Add(_callout);

        _successCheck = new ShapesPath
        {
            Data = Geometry.Parse(
                "M16.7 5.3a1 1 0 0 1 0 1.4l-7.5 7.5a1 1 0 0 1-1.4 0L3.3 9.7a1 1 0 1 1 1.4-1.4l3.1 3.1 6.8-6.8a1 1 0 0 1 1.1-.3z"),
            Width = 26,
            Height = 26,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        _successLabel = new TextBlock
        {
            Text = "Nice.",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };

        _successDetail = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        var successStack = new StackPanel();
        successStack.Children.Add(_successCheck);
        successStack.Children.Add(_successLabel);
        successStack.Children.Add(_successDetail);

        _successBeat = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 22, 28, 22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = successStack,
        };

        var grid = new Grid();
        grid.Children.Add(_canvas);
        // The success card is layered over the canvas and centred in the overlay, independent of
        // the spotlight layout.
        grid.Children.Add(_successBeat);

        Content = grid;

        // Re-layout whenever the overlay's own bounds change: the spotlight hole, the corner patches
        // and the card placement all depend on the overlay's size, not just on the anchor frame.
        SizeChanged += (_, _) => LayoutSpotlight();

        // Re-apply once attached, when the host's ground can be resolved from the visual parent.
        Loaded += (_, _) => ApplyVisuals();

        ApplyVisuals();
    }

    /// <summary>Headline of the step.</summary>
    public string Title
    {
        get => _title;
        set { _title = value ?? string.Empty; ApplyVisuals(); }
    }

    /// <summary>Plain sentence explaining the step.</summary>
    public string Ask
    {
        get => _ask;
        set { _ask = value ?? string.Empty; ApplyVisuals(); }
    }

    /// <summary>The keyboard hotkey gesture to show as its own styled pill under the ask.</summary>
    public string? HotkeyText
    {
        get => _hotkeyText;
        set { _hotkeyText = value; ApplyVisuals(); }
    }

    /// <summary>
    /// Frame of the control to spotlight. When it is null or empty, the overlay stays a plain scrim.
    /// </summary>
    public AnchorRect? AnchorFrame
    {
        get => _anchorFrame;
        // Only the layout depends on the anchor, so colours are not rebuilt here.
        set { _anchorFrame = value; LayoutSpotlight(); }
    }

    /// <summary>
    /// Regions the help card must keep clear.
    /// </summary>
    public IReadOnlyList<AnchorRect> KeepClearRects
    {
        get => _keepClear;
        // A null value becomes an empty list, so placement can always enumerate it.
        set { _keepClear = value ?? Array.Empty<AnchorRect>(); LayoutSpotlight(); }
    }

    /// <summary>Host-supplied progress text shown in the card's bottom row.</summary>
    public string ProgressText
    {
        get => _progressText;
        set { _progressText = value ?? string.Empty; ApplyVisuals(); }
    }

    /// <summary>0-based index of the step in progress; with <see cref="StepCount"/> the dots row.</summary>
    public int StepIndex
    {
        get => _stepIndex;
        // Negative values are raised to 0. StepIndex is not checked against StepCount.
        set { _stepIndex = Math.Max(0, value); ApplyVisuals(); }
    }

    /// <summary>Total steps in the walkthrough; drives how many progress dots render.</summary>
    public int StepCount
    {
        get => _stepCount;
        // Negative values are raised to 0. A count of zero hides the dots row.
        set { _stepCount = Math.Max(0, value); ApplyVisuals(); }
    }

    /// <summary>
    /// Whether the non-filled <see cref="SkipRequested"/> link shows.
    /// </summary>
    public bool ShowSkip
    {
        get => _showSkip;
        set { _showSkip = value; ApplyVisuals(); }
    }

    /// <summary>
    /// The current app's theme, which colours the card palette and the spotlight ring.
    /// </summary>
    public OfferTheme AppTheme
    {
        get => _appTheme;
        // A null theme falls back to the same default the field starts with, so Palette never sees
        // null.
        set { _appTheme = value ?? OfferTheme.For(string.Empty); ApplyVisuals(); }
    }

    /// <summary>
    /// The setup's surface theme, used to resolve whether the card sits on a light ground.
    /// </summary>
    public BravelySurfaceTheme? SurfaceTheme
    {
        get => _surfaceTheme;
        set { _surfaceTheme = value; ApplyVisuals(); }
    }

    /// <summary>Explicit light/dark hint from the host; null leaves it to be resolved.</summary>
    public bool? HostIsLight
    {
        get => _hostIsLight;
        set { _hostIsLight = value; ApplyVisuals(); }
    }

    /// <summary>True while the window wears the light chrome, so the card's fill (and which way its
    /// derived ink leans) follows the setup's own background.</summary>
    private bool IsLightGround =>
        BravelyGuidedCardChrome.Resolve(_hostIsLight, _surfaceTheme, VisualTreeHelper.GetParent(this));

    public event EventHandler? SkipRequested;

    private void ApplyVisuals()
    {
        // Brushes are rebuilt on every call, so a change of theme, ground or palette reaches every
        // element. The call ends by re-running the layout because card text changes alter the
        // measured card height.
        var theme = _appTheme;
        var palette = Palette;
        var titleBrush = Brush(palette.Title);
        var bodyBrush = Brush(palette.Body);
        var scrimBrush = Brush(palette.ScrimArgb);

        _topPane.Fill = scrimBrush;
        _leftPane.Fill = scrimBrush;
        _rightPane.Fill = scrimBrush;
        _bottomPane.Fill = scrimBrush;
        _cornerTopLeft.Background = scrimBrush;
        _cornerTopRight.Background = scrimBrush;
        _cornerBottomLeft.Background = scrimBrush;
        _cornerBottomRight.Background = scrimBrush;

        // The ring stroke depends on the resolved ground, so the ring colour can change once
        // Loaded gives a visual parent.
        _spotlightRing.BorderBrush = BravelyMoneyInk.Stroke(theme, OfferInkRole.Accent, IsLightGround);
        _spotlightRing.Effect = Glow(theme.Accent, opacity: 0.45, blur: 22);

        BuildDots(palette);

        _progressLabel.Text = _progressText;
        _progressLabel.Foreground = bodyBrush;
        // Whitespace-only text collapses its label, so an empty field leaves no blank gap in the
        // card.
        _progressLabel.Visibility = string.IsNullOrWhiteSpace(_progressText) ? Visibility.Collapsed : Visibility.Visible;

        _titleLabel.Text = _title;
        _titleLabel.Foreground = titleBrush;
        _titleLabel.Visibility = string.IsNullOrWhiteSpace(_title) ? Visibility.Collapsed : Visibility.Visible;

        _askLabel.Text = _ask;
        _askLabel.Foreground = bodyBrush;
        _askLabel.Visibility = string.IsNullOrWhiteSpace(_ask) ? Visibility.Collapsed : Visibility.Visible;

        _hotkeyLabel.Text = _hotkeyText ?? string.Empty;
        _hotkeyLabel.Foreground = titleBrush;
        _hotkeyPill.Background = Brush(palette.HotkeyFill);
        _hotkeyPill.BorderBrush = Brush(palette.AccentEdge);
        _hotkeyPill.Visibility = string.IsNullOrWhiteSpace(_hotkeyText) ? Visibility.Collapsed : Visibility.Visible;

        _skipHost.Foreground = bodyBrush;
        _skipLink.Foreground = bodyBrush;
        _skipHost.Visibility = _showSkip ? Visibility.Visible : Visibility.Collapsed;

        _callout.Background = Brush(palette.Fill);
        _callout.BorderBrush = Brush(palette.BorderArgb);
        _callout.Effect = CardShadow();

        _successCheck.Fill = Brush(palette.Success);
        _successLabel.Foreground = titleBrush;
        _successDetail.Foreground = bodyBrush;
        _successBeat.Background = Brush(palette.Fill);
        _successBeat.BorderBrush = Brush(palette.BorderArgb);
        _successBeat.Effect = CardShadow();

        LayoutSpotlight();
    }

    private void BuildDots(GuidedCardPalette palette)
    {
        // Dots are rebuilt from scratch each time. A StepCount of zero hides the row entirely.
        _dotsRow.Children.Clear();
        if (_stepCount <= 0)
        {
            _dotsRow.Visibility = Visibility.Collapsed;
            return;
        }
        _dotsRow.Visibility = Visibility.Visible;

        var active = Brush(palette.DotActive);
        var idle = Brush(palette.DotIdle);
        for (var i = 0; i < _stepCount; i++)
        {
            _dotsRow.Children.Add(new Border
            {
                Width = i == _stepIndex ? 14 : 6,
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 5, 0),
                Background = i <= _stepIndex ? active : idle,
            });
        }
    }

    private static DropShadowEffect CardShadow() => new()
    {
        Color = ParseColor("#000000"),
        Opacity = 0.35,
        BlurRadius = 20,
        ShadowDepth = 8,
        Direction = 270,
    };

    /// <summary>
    /// Re-places the spotlight hole and its surrounding scrim panes against the window dimensions and
    /// current anchor frame. Called from every code path that can change either input.
    /// </summary>
    private void LayoutSpotlight()
    {
        var windowWidth = ActualWidth;
        var windowHeight = ActualHeight;
        // Before the first layout pass the size is zero. Returning early avoids placing panes
        // against a zero area, and SizeChanged re-runs this once the real size arrives.
        if (windowWidth <= 0 || windowHeight <= 0) return;

        // The hole is the anchor grown by HolePadding on every side. An empty frame counts the
        // same as no anchor, so the overlay falls back to the plain scrim.
        AnchorRect? hole = _anchorFrame is { IsEmpty: false } frame ? frame.Inflated(HolePadding) : null;
        var spotlit = hole != null;

        // Panes catch presses only while a hole exists, which blocks everything except the spotlit
        // control. Without a hole the scrim lets presses through.
        _topPane.IsHitTestVisible = spotlit;
        _leftPane.IsHitTestVisible = spotlit;
        _rightPane.IsHitTestVisible = spotlit;
        _bottomPane.IsHitTestVisible = spotlit;
        _cornerTopLeft.IsHitTestVisible = spotlit;
        _cornerTopRight.IsHitTestVisible = spotlit;
        _cornerBottomLeft.IsHitTestVisible = spotlit;
        _cornerBottomRight.IsHitTestVisible = spotlit;

        if (hole == null)
        {
            // With no hole, one pane covers the whole overlay and the other panes and patches are
            // collapsed, so no stale geometry from an earlier anchor is left showing.
            Place(_topPane, 0, 0, windowWidth, windowHeight);
            Hide(_leftPane);
            Hide(_rightPane);
            Hide(_bottomPane);
            Hide(_cornerTopLeft);
            Hide(_cornerTopRight);
            Hide(_cornerBottomLeft);
            Hide(_cornerBottomRight);
            _spotlightRing.Visibility = Visibility.Collapsed;
            PlaceCallout(width: windowWidth, height: windowHeight, anchor: null);
            return;
        }

        var spot = hole.Value;
        // Clamp each edge into the overlay so a partly off-screen anchor still yields non-negative
        // pane sizes; x2 and y2 clamp against x1 and y1, so the hole never inverts. Example: in an
        // 800-wide overlay, X = -10 and Right = 90 give x1 = 0 and x2 = 90.
        var x1 = Clamp(spot.X, 0, windowWidth);
        var y1 = Clamp(spot.Y, 0, windowHeight);
        var x2 = Clamp(spot.Right, x1, windowWidth);
        var y2 = Clamp(spot.Bottom, y1, windowHeight);

        // The top and bottom panes span the full width and the side panes only the hole's height,
        // so the four panes tile the scrim around the hole without overlapping. A pane with zero
        // width or height is collapsed by Place.
        Place(_topPane, 0, 0, windowWidth, y1);
        Place(_bottomPane, 0, y2, windowWidth, windowHeight - y2);
        Place(_leftPane, 0, y1, x1, y2 - y1);
        Place(_rightPane, x2, y1, windowWidth - x2, y2 - y1);

        // The corner patches fill the gap between the square pane edges and the rounded hole. The
        // radius comes from the anchor's own CornerRadius, or 0 when it has none.
        var corners = GuidedSpotlightGeometry.Corners(
            x1, y1, x2, y2,
            arcRadius: _anchorFrame?.CornerRadius ?? 0, touch: HolePadding);
        // Each patch rounds only the corner that faces the hole's centre. The CornerRadius order
        // here is top-left, top-right, bottom-right, bottom-left.
        PlaceCorner(_cornerTopLeft, corners.TopLeft, new CornerRadius(0, 0, corners.Radius, 0));
        PlaceCorner(_cornerTopRight, corners.TopRight, new CornerRadius(0, 0, 0, corners.Radius));
        PlaceCorner(_cornerBottomLeft, corners.BottomLeft, new CornerRadius(0, corners.Radius, 0, 0));
        PlaceCorner(_cornerBottomRight, corners.BottomRight, new CornerRadius(corners.Radius, 0, 0, 0));

        // The ring follows the hole's corner radius when there is one, and otherwise uses the
        // ring's default of 10.
        _spotlightRing.CornerRadius = corners.Radius > 0 ? new CornerRadius(corners.Radius) : new CornerRadius(10);
        Place(_spotlightRing, x1, y1, x2 - x1, y2 - y1);
        // The card is placed against the unpadded anchor frame, not the inflated hole.
        PlaceCallout(width: windowWidth, height: windowHeight, anchor: _anchorFrame);
    }

    /// <summary>
    /// Places the help card in the overlay area, against the anchor and the keep-clear regions.
    /// </summary>
    private void PlaceCallout(double width, double height, AnchorRect? anchor)
    {
        var (panelWidth, panelHeight) = MeasureCallout(width, height);
        var placement = GuidedSpotlightGeometry.PlaceCard(
            areaWidth: width,
            areaHeight: height,
            cardWidth: panelWidth,
            cardHeight: panelHeight,
            hole: anchor,
            keepClear: _keepClear,
            horizontalMargin: EdgeMargin,
            verticalMargin: EdgeMargin);

        Canvas.SetLeft(_callout, placement.X);
        Canvas.SetTop(_callout, placement.Y);
    }

    /// <summary>Measures the live callout inside one known host width before it is placed.</summary>
    private (double Width, double Height) MeasureCallout(double width, double height)
    {
        // The card is normally CardWidth wide and shrinks to fit inside the edge margins, but
        // never below 220. Example: a 300-wide overlay gives max(220, min(320, 276)) = 276. A
        // 200-wide overlay still gets 220, which overflows.
        var panelWidth = Math.Max(220, Math.Min(CardWidth, width - EdgeMargin * 2));
        _callout.Width = panelWidth;
        // Measuring at the fixed width gives the height the wrapped text needs, so placement can
        // use the real card size before the layout pass runs.
        _callout.Measure(new Size(panelWidth, Math.Max(0, height)));
        return (panelWidth, _callout.DesiredSize.Height);
    }

    private static ShapesRectangle ScrimPane() =>
        new() { Width = 0, Height = 0 };

    /// <summary>Rounded patch that fills one corner of the hole's curve gap.</summary>
    private static Border CornerPatch() =>
        new() { Width = 0, Height = 0, Visibility = Visibility.Collapsed };

    private static void Place(FrameworkElement element, double x, double y, double width, double height)
    {
        // A zero or negative size collapses the element instead of leaving a zero-sized visible
        // shape.
        if (width <= 0 || height <= 0)
        {
            Hide(element);
            return;
        }
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        element.Width = width;
        element.Height = height;
        element.Visibility = Visibility.Visible;
    }

    private static void Hide(FrameworkElement element)
    {
        element.Width = 0;
        element.Height = 0;
        element.Visibility = Visibility.Collapsed;
    }

    private static void PlaceCorner(Border patch, AnchorRect rect, CornerRadius radius)
    {
        // An empty corner rect means no curve gap on that side, so the patch is hidden.
        if (rect.IsEmpty) { Hide(patch); return; }
        patch.CornerRadius = radius;
        Place(patch, rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Shows a short, non-blocking success message before the caller moves to the next setup step.
    /// </summary>
    public async Task ShowSuccessBeatAsync(CancellationToken ct)
    {
        // The beat is not hit-testable, so presses pass through while it shows.
        _successBeat.Visibility = Visibility.Visible;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the finally block needs in
            // order to touch the element.
            await Task.Delay(OnboardingCopy.SuccessBeatDuration, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
        finally
        {
            _successBeat.Visibility = Visibility.Collapsed;
        }
    }

    public string? SuccessMessage
    {
        get => _successMessage;
        set
        {
            // Whitespace-only text counts as no message and hides the detail line.
            _successMessage = string.IsNullOrWhiteSpace(value) ? null : value;
            _successDetail.Text = _successMessage ?? string.Empty;
            _successDetail.Visibility = _successMessage == null
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    private string? _successMessage;

    /// <summary>
    /// When max is not above min, min is returned. This keeps the far edge at or past the near edge
    /// instead of throwing as Math.Clamp would.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        max > min ? Math.Min(Math.Max(value, min), max) : min;

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static DropShadowEffect Glow(string hex, double opacity, double blur) => new()
    {
        Color = ParseColor(hex),
        Opacity = opacity,
        BlurRadius = blur,
        ShadowDepth = 0,
        Direction = 0,
    };
}

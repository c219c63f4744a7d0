// Stand-in for the maker's WPF widget library (GalviRex.Environment.Reveal: rounded-field style and activity spinner the
// install-token panel uses), written from this project's calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalviRex.Environment.Reveal;

/// <summary>Attached style values of the account widgets.</summary>
public static class BravelyStyle
{
    /// <summary>The corner radius of a field: applied to the first Border of the element's template once it is loaded.</summary>
    public static readonly DependencyProperty RadiusProperty = DependencyProperty.RegisterAttached(
        "Radius", typeof(CornerRadius), typeof(BravelyStyle), new PropertyMetadata(default(CornerRadius), OnRadiusChanged));

    public static CornerRadius GetRadius(DependencyObject element) => (CornerRadius)element.GetValue(RadiusProperty);

    public static void SetRadius(DependencyObject element, CornerRadius value) => element.SetValue(RadiusProperty, value);

    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        if (!Apply(element)) element.Loaded += (_, _) => Apply(element);
    }

    private static bool Apply(FrameworkElement element)
    {
        if (VisualTreeHelper.GetChildrenCount(element) == 0 || VisualTreeHelper.GetChild(element, 0) is not Border border) return false;
        border.CornerRadius = GetRadius(element);
        return true;
    }
}

/// <summary>A small turning arc drawn in the inherited foreground; it turns while <see cref="State"/> starts with "ON".</summary>
public sealed class BravelyActivitySpinner : FrameworkElement
{
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(string), typeof(BravelyActivitySpinner), new PropertyMetadata(null, (d, _) => ((BravelyActivitySpinner)d).ApplyState()));

    private readonly RotateTransform _turn = new();

    public BravelyActivitySpinner()
    {
        RenderTransform = _turn;
        RenderTransformOrigin = new Point(0.5, 0.5);
    }

    public string? State
    {
        get => (string?)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    private void ApplyState()
    {
        var on = State?.StartsWith("ON", StringComparison.OrdinalIgnoreCase) == true;
        _turn.BeginAnimation(RotateTransform.AngleProperty,
            on ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 2) return;
        var r = size / 2 - 1;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(new Point(c.X, c.Y - r), false, false);
            g.ArcTo(new Point(c.X + r, c.Y), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(null, new Pen(TextElement.GetForeground(this) ?? Brushes.Gray, 1.5), arc);
    }
}

#if WINDOWS
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Scry.Views;

/// <summary>A one-line text that keeps both ends of a long <see cref="FullText"/> (a file name's extension stays visible), trimming the middle to fit.</summary>
public sealed class MiddleTrimmingTextBlock : TextBlock
{
    public MiddleTrimmingTextBlock()
    {
        TextWrapping = TextWrapping.NoWrap;
        SizeChanged += (_, _) => Fit();
    }

    public string FullText
    {
        get;
        set { field = value ?? string.Empty; ToolTip = field; Fit(); }
    } = string.Empty;

    private void Fit()
    {
        var width = ActualWidth > 0 ? ActualWidth : double.PositiveInfinity;
        if (Measure(FullText) <= width) { Text = FullText; return; }
        // Shortest cut that fits: drop characters from the middle one at a time.
        for (var keep = FullText.Length - 1; keep > 1; keep--)
        {
            var head = (keep + 1) / 2;
            var candidate = FullText[..head] + "…" + FullText[^(keep - head)..];
            if (Measure(candidate) <= width) { Text = candidate; return; }
        }
        Text = "…";
    }

    private double Measure(string text)
        => new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
}
#endif

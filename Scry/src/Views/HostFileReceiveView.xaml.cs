/*
 * Renders the host's list of incoming file transfers as cards and turns button clicks into events
 * that carry the affected row. Each call to Render discards every card and builds the list again
 * from the rows given, keeping that list so the parent can read it back through CurrentRows. A
 * card shows an icon, the middle-trimmed file name and a coloured subtitle, plus a progress bar
 * for active rows. Its buttons depend on the row's state: Save and Decline while offered, Cancel
 * while active, otherwise Dismiss. The view only raises events; the host decides what each one
 * does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Scry.Utilities;

namespace Scry.Views;

public partial class HostFileReceiveView : UserControl
{
    public event Action<HostFileReceiveRow>? SaveRequested;
    public event Action<HostFileReceiveRow>? DeclineRequested;
    public event Action<HostFileReceiveRow>? CancelRequested;
    public event Action<HostFileReceiveRow>? DismissRequested;

    /// <summary>
    /// Starts empty rather than null so CurrentRows is safe to enumerate before the first Render.
    /// </summary>
    private IReadOnlyList<HostFileReceiveRow> _rows = Array.Empty<HostFileReceiveRow>();

    public HostFileReceiveView()
    {
        InitializeComponent();
    }

    public IReadOnlyList<HostFileReceiveRow> CurrentRows => _rows;

    public void Render(IReadOnlyList<HostFileReceiveRow> rows)
    {
        // A null argument is treated like an empty list, which leaves no cards and shows the empty
        // label.
        _rows = rows ?? Array.Empty<HostFileReceiveRow>();
        // Cards are never updated in place; every render rebuilds them all, so per-card UI state
        // such as focus does not survive a re-render.
        RowsPanel.Children.Clear();
        foreach (var row in _rows)
        {
            RowsPanel.Children.Add(BuildRow(row));
        }
        EmptyLabel.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Wraps the row content in a themed card, stacking a progress bar under it only while the row
    /// is active.
    /// </summary>
    private FrameworkElement BuildRow(HostFileReceiveRow row)
    {
        var outer = new Border
        {
            Background = ThemeBrushes.Find(this, "ScryCardSurfaceBrush", Scry.Utilities.ThemeBrushes.SubtleRow),
            CornerRadius = (CornerRadius)FindResource("ScryRadiusCardInner"),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6)
        };

        var content = new StackPanel();
        content.Children.Add(BuildRowContent(row));
        if (row.IsActive)
        {
            // The bar's range is 0 to 1, so Progress is read as a fraction: a Progress of 0.25
            // fills a quarter of the bar.
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = row.Progress,
                Margin = new Thickness(0, 8, 0, 0)
            };
            content.Children.Add(bar);
        }
        outer.Child = content;
        return outer;
    }

    private FrameworkElement BuildRowContent(HostFileReceiveRow row)
    {
        // Three columns: the icon and the actions size to their content, and the text column takes
        // the remaining width, so long names shrink instead of pushing the buttons off the card.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = "\uE896",
            FontFamily = (FontFamily)FindResource("ScryIconFont"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = ThemeBrushes.Find(this, "ScryTextSecondaryBrush", Scry.Utilities.ThemeBrushes.TextSecondary)
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameLabel = new MiddleTrimmingTextBlock
        {
            FullText = row.Name,
            Style = (Style)FindResource("ScryCaption"),
            Foreground = ThemeBrushes.Find(this, "ScryTextPrimaryBrush", Scry.Utilities.ThemeBrushes.TextPrimary)
        };
        text.Children.Add(nameLabel);

        var subtitle = new TextBlock
        {
            Text = row.Subtitle,
            Style = (Style)FindResource("ScryCaption2"),
            Foreground = ThemeBrushes.Find(this, row.SubtitleBrushKey, SubtitleFallback(row.SubtitleBrushKey)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Children.Add(subtitle);

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var actions = BuildActions(row);
        if (actions is not null)
        {
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);
        }

        return grid;
    }

    /// <summary>
    /// The checks run in order, so a row that is both offered and active gets Save and Decline, and
    /// any row that is neither falls through to Dismiss.
    /// </summary>
    private FrameworkElement? BuildActions(HostFileReceiveRow row)
    {
        if (row.IsOffered)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var saveBtn = new Button
            {
                Content = "Save…",
                Style = (Style)FindResource("ScryPrimaryButton"),
                Margin = new Thickness(0, 0, 6, 0),
                Tag = row.Id
            };
            // Each handler captures the row object it was built for, so a click reports that row
            // even after the view has rendered a newer list.
            saveBtn.Click += (_, _) => SaveRequested?.Invoke(row);
            panel.Children.Add(saveBtn);

            var declineBtn = new Button
            {
                Content = "Decline",
                Style = (Style)FindResource("ScryCompactSecondaryButton"),
                Tag = row.Id
            };
            declineBtn.Click += (_, _) => DeclineRequested?.Invoke(row);
            panel.Children.Add(declineBtn);

            return panel;
        }

        if (row.IsActive)
        {
            var btn = new Button
            {
                Content = "Cancel",
                Style = (Style)FindResource("ScryCompactSecondaryButton"),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = row.Id
            };
            btn.Click += (_, _) => CancelRequested?.Invoke(row);
            return btn;
        }

        var dismissBtn = new Button
        {
            Content = "Dismiss",
            Style = (Style)FindResource("ScryCompactSecondaryButton"),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = row.Id
        };
        dismissBtn.Click += (_, _) => DismissRequested?.Invoke(row);
        return dismissBtn;
    }

    /// <summary>
    /// Maps the known status brush keys to their built-in colours; any other key, including an
    /// unknown one, falls back to the secondary text colour.
    /// </summary>
    private static Color SubtitleFallback(string key) => key switch
    {
        "ScrySuccessBrush" => ThemeBrushes.Success,
        "ScryWarningBrush" => ThemeBrushes.Warning,
        "ScryErrorBrush" => ThemeBrushes.Error,
        _ => ThemeBrushes.TextSecondary
    };
}

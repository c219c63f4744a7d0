/*
 * Builds data-bound rows in code for the onboarding window. An option row pairs a checkbox bound
 * to `IsSelected` with a text column, and a status row pairs a bullet coloured from `IsReady` with
 * the same text column. The shared text column binds `Title` and `Description`. These bindings
 * name no source, so they resolve against whatever data context each row inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Scry.Views;

/// <summary>
///     Code-behind for <see cref="PayFirstOnboardingWindow" />.
/// </summary>
public partial class PayFirstOnboardingWindow : Window
{
    /// <summary>
    /// Both brushes are static and immutable, so one instance serves every row the window builds.
    /// </summary>
    private static readonly IBrush TitleBrush = new ImmutableSolidColorBrush(0xFFFAFAFA);
    private static readonly IBrush BodyBrush = new ImmutableSolidColorBrush(0xFFA7A1B8);

    public PayFirstOnboardingWindow()
    {
        // This loads the window's markup, including resources such as `ReadyColor` that
        // `BuildStatusRow` looks up.
        InitializeComponent();
    }

    /// <summary>
    ///     Builds a selectable option row: a checkbox beside a title and a description.
    /// </summary>
    private Control BuildOptionRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 6, 0, 6)
        };

        var checkBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        // Column 0 is the `Auto` column, so the checkbox keeps its own width and the text column
        // gets the rest.
        Grid.SetColumn(checkBox, 0);
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        row.Children.Add(checkBox);

        row.Children.Add(BuildTextColumn());
        return row;
    }

    /// <summary>
    ///     Builds a status row: a coloured bullet beside a title and a description.
    /// </summary>
    private Control BuildStatusRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 6, 0, 6)
        };

        var bullet = new TextBlock
        {
            Text = "●",
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(bullet, 0);
        // `FindResource` searches upward from this window. If the resource is missing or is not a
        // converter, `as` yields null and `IsReady` is bound unconverted.
        bullet.Bind(TextBlock.ForegroundProperty, new Binding("IsReady")
        {
            Converter = this.FindResource("ReadyColor") as IValueConverter
        });
        row.Children.Add(bullet);

        row.Children.Add(BuildTextColumn());
        return row;
    }

    private static StackPanel BuildTextColumn()
    {
        var column = new StackPanel
        {
            Spacing = 2
        };
        // This is the `*` column, so in both row grids the text takes the space left after column
        // 0.
        Grid.SetColumn(column, 1);

        var title = new TextBlock
        {
            Foreground = TitleBrush,
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        column.Children.Add(title);

        var description = new TextBlock
        {
            Foreground = BodyBrush
        };
        // The `body` class lets styles target the description text.
        description.Classes.Add("body");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        column.Children.Add(description);

        return column;
    }
}

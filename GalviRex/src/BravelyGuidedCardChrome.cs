/*
 * Builds the WPF pieces of a guided card (the bordered card, title, body, step label, skip link,
 * progress dots and a pill-shaped primary button), coloured from a GuidedCardPalette chosen by the
 * offer theme and by whether the card sits on a light ground. The light or dark answer is worked
 * out again on every Palette read: first the HostIsLight flag, then the first solid background
 * found by walking up from GroundSource, then the surface theme's page background. Each factory
 * returns a new, unparented element and reads the palette when it is called. HostIsLight,
 * SurfaceTheme and GroundSource must therefore be set before building elements, because elements
 * built earlier keep their old colours.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BravelyAccount.Onboarding;

namespace GalviRex;

/// <summary>
/// The visual chrome shared by the WPF-rendered guided-tour overlay and
/// onboarding checklist. Reads <c>GuidedCardPalette</c> from the core
/// library so contrast decisions and colour values come from one place.
/// </summary>
internal sealed class BravelyGuidedCardChrome
{
    private readonly BravelyAccount.Offer.OfferTheme _theme;

    internal BravelyGuidedCardChrome(BravelyAccount.Offer.OfferTheme theme)
    {
        // A null theme is swapped for the theme that OfferTheme.For returns for an empty name, so
        // Palette is never asked to work from a null theme.
        _theme = theme ?? BravelyAccount.Offer.OfferTheme.For(string.Empty);
    }

    internal BravelySurfaceTheme? SurfaceTheme { get; set; }

    internal bool? HostIsLight { get; set; }

    /// <summary>
    /// Visual element whose nearest non-transparent background defines the
    /// card's contrast environment. The walk skips fully-transparent panels
    /// so they can't mask what's actually below them. <c>null</c> falls back
    /// to the surface theme's page background.
    /// </summary>
    internal DependencyObject? GroundSource { get; set; }

    /// <summary>
    /// This is not cached, so each read may walk the visual tree again.
    /// </summary>
    internal bool IsLight => Resolve(HostIsLight, SurfaceTheme, GroundSource);

    internal BravelyAccount.Onboarding.GuidedCardPalette Palette
        => BravelyAccount.Onboarding.GuidedCardPalette.For(_theme, IsLight);

    internal Brush Scrim => Brush(Palette.ScrimArgb);

    /// <summary>
    /// Walk up <paramref name="start"/>'s visual chain and return the first
    /// non-transparent panel background. Used as the contrast reference so
    /// the card palette matches what's actually visible behind it. Panels
    /// whose background alpha is 32 or less are skipped.
    /// </summary>
    internal static Color? GroundBehind(DependencyObject? start)
    {
        // The walk goes from the start node up through its visual parents until the root, where
        // GetParent yields null.
        for (var node = start; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            // Only panels, borders and controls contribute a background. For any other node, or
            // one with no Background set, the walk moves on to its parent.
            Brush? background = node switch
            {
                Panel panel => panel.Background,
                Border border => border.Background,
                Control control => control.Background,
                _ => null,
            };
            if (background is null)
            {
                continue;
            }
            // The fallback colour string is passed to ColorOf together with the brush.
            var resolved = BravelyMoneyInk.ColorOf(background, "#0A0711");
            // For example, a background with alpha 32 is passed over and the walk continues
            // upward, while one with alpha 33 ends the walk and is returned.
            if (resolved.A > 32)
            {
                return resolved;
            }
        }
        // Reached when start is null or no ancestor has a background with alpha above 32.
        return null;
    }

    /// <summary>
    /// The order of precedence is: an explicit flag wins, then the visible ground behind the card,
    /// then the page background. If none of these is available the result is false, which means
    /// dark.
    /// </summary>
    internal static bool Resolve(bool? declared, BravelySurfaceTheme? surfaceTheme, DependencyObject? groundSource)
    {
        if (declared is { } value)
        {
            return value;
        }
        if (GroundBehind(groundSource) is { } ground)
        {
            return BravelyMoneyInk.IsLight(ground);
        }
        var pageBackground = surfaceTheme?.PageBackground;
        // A missing surface theme or a missing page background both count as dark.
        return pageBackground is not null && BravelyMoneyInk.IsLight(pageBackground, "#0A0711");
    }

    internal Border Card(UIElement child)
    {
        // The palette is read once here so the fill and the border both come from the same light
        // or dark decision.
        var palette = Palette;
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Background = Brush(palette.Fill),
            BorderBrush = Brush(palette.BorderArgb),
            Effect = Shadow(),
            Child = child,
        };
        return card;
    }

    internal TextBlock Title(string? text)
    {
        var block = new TextBlock
        {
            Text = text ?? string.Empty,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brush(Palette.Title),
            TextWrapping = TextWrapping.Wrap,
        };
        // Blank or whitespace text collapses the block, so it takes no layout space and leaves no
        // gap in the card.
        block.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        return block;
    }

    internal TextBlock Body(string? text, double topMargin = 0)
    {
        var block = new TextBlock
        {
            Text = text ?? string.Empty,
            FontSize = 13.5,
            Foreground = Brush(Palette.Body),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, topMargin, 0, 0),
        };
        block.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        return block;
    }

    internal TextBlock StepLabel(string? text)
    {
        var block = new TextBlock
        {
            Text = text ?? string.Empty,
            FontSize = 11.5,
            Foreground = Brush(Palette.Step),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        block.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        return block;
    }

    /// <summary>
    /// The onSkip callback runs on every click of the link.
    /// </summary>
    internal TextBlock SkipLink(Action onSkip)
    {
        var brush = Brush(Palette.Skip);
        var link = new Hyperlink(new Run("Skip"))
        {
            TextDecorations = new TextDecorationCollection(),
            Foreground = brush,
        };
        AutomationProperties.SetName(link, "Skip");
        link.Click += (_, _) => onSkip();
        return new TextBlock
        {
            Inlines = { link },
            FontSize = 12.5,
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// One dot per step: reached and current dots brightened (the current one
    /// wider), later dots dim.
    /// </summary>
    internal StackPanel Dots(int index, int count)
    {
        var palette = Palette;
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        for (var i = 0; i < count; i++)
        {
            stack.Children.Add(new Border
            {
                Width = i == index ? 14 : 6,
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 5, 0),
                Background = Brush(i <= index ? palette.DotActive : palette.DotIdle),
            });
        }
        return stack;
    }

    internal Button PrimaryButton(string label)
    {
        var palette = Palette;
        var content = new TextBlock
        {
            Text = label,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = Brush(palette.OnPrimary),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Replacing the default template with the pill template is what makes Background,
        // BorderBrush and BorderThickness show. The template binds those three properties and
        // nothing else.
        var button = new Button
        {
            Content = content,
            MinHeight = 42,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(18, 10, 18, 10),
            Background = Brush(palette.PrimaryFill),
            Template = PillTemplate(),
        };
        // The label is set as the automation name because the visible content is a TextBlock, not
        // plain text.
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// A Direction of 270 with ShadowDepth 8 places the shadow below the card.
    /// </summary>
    internal static DropShadowEffect Shadow() => new()
    {
        Color = Colors.Black,
        Opacity = 0.35,
        BlurRadius = 20,
        ShadowDepth = 8,
        Direction = 270,
    };

    /// <summary>
    /// A rounded (pill) button template.
    /// </summary>
    internal static ControlTemplate PillTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        // Binding to the TemplatedParent ties the border's colours and thickness to the button
        // that uses this template.
        borderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Button.Background))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        borderFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(Button.BorderBrush))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        borderFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding(nameof(Button.BorderThickness))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenterFactory);
        template.VisualTree = borderFactory;
        return template;
    }

    /// <summary>
    /// ColorConverter throws when the string is not a colour format it recognises. A new, unfrozen
    /// brush is created on every call.
    /// </summary>
    internal static SolidColorBrush Brush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));
}

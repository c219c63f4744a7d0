using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravelyAccount.Onboarding;
using Scry.Utilities;

namespace Scry.Views;

/// <summary>
/// The subscription tab's entitlement-driven app hub: the Bravely app portfolio Scry gives
/// access to — entitled rows are marked as in the plan, unentitled rows are invited, and
/// accounts without the bundle get the annual upsell when the host asks for it. Data is
/// fed by the host through <see cref="Bind"/>; this control holds no state of its own beyond
/// the last fed values.
/// </summary>
public partial class ScryAccountHub : UserControl
{
    /// <summary>Fires when the Scry row's manage button is clicked — the host opens the
    /// account management page.</summary>
    public event EventHandler? ManageScryRequested;

    /// <summary>Fires when the annual upsell's button is clicked.</summary>
    public event EventHandler? AnnualUpsellRequested;

    /// <summary>Fires with an app's slug when its page button is clicked — the host opens
    /// that app's Bravely page.</summary>
    public event EventHandler<string>? OpenAppPageRequested;

    public ScryAccountHub()
    {
        InitializeComponent();
        UpsellCopyText.Text = OnboardingCopy.AnnualPitch("Scry");
    }

    /// <summary>
    /// Feeds the hub. <paramref name="accountEntitlements"/> are the account's own tier
    /// tokens (the premium bundle or per-app tokens); <paramref name="scryIsPro"/> is Scry's
    /// own-app pro check so the Scry row never reads invited while the Pro header shows.
    /// <paramref name="accountEmail"/> is the signed-in account's email, shown once in the
    /// hub (blank hides the line). <paramref name="isProForUpsell"/> shows the annual upsell
    /// when the account doesn't own the bundle.
    /// </summary>
    public void Bind(IReadOnlyList<string>? accountEntitlements, bool scryIsPro, string? accountEmail, bool isProForUpsell)
    {
        // A null entitlement list is read as no tokens, so every row shows as available unless
        // scryIsPro marks the Scry row.
        var ents = accountEntitlements ?? Array.Empty<string>();
        // The bundle token marks every row owned and always hides the upsell.
        var ownsBundle = ents.Contains("bravely_premium");

        if (string.IsNullOrWhiteSpace(accountEmail))
        {
            AccountEmailLabel.Visibility = Visibility.Collapsed;
        }
        else
        {
            AccountEmailLabel.Text = accountEmail;
            AccountEmailLabel.Visibility = Visibility.Visible;
        }

        var rows = Portfolio.Select(app =>
        {
            // Per-app tokens are the slug plus "_pro", e.g. "markdly" is owned through
            // "markdly_pro".
            var owned = ownsBundle || ents.Contains(app.Slug + "_pro");
            if (app.Slug == "scry")
            {
                // Scry's own pro check also counts, so the Scry row never shows as available while
                // Pro is shown elsewhere.
                owned = owned || scryIsPro;
            }
            // Brushes are resolved now, against this control's resources, so a theme change shows
            // only after the next Bind.
            return new AppRowVM(this, app.Slug, app.Name, owned);
        }).ToList();

        AppList.ItemsSource = rows;
        // The upsell shows only when isProForUpsell is true and the bundle is not owned.
        UpsellPanel.Visibility = ownsBundle || !isProForUpsell ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ManageScry_Click(object sender, RoutedEventArgs e) =>
        ManageScryRequested?.Invoke(this, EventArgs.Empty);

    private void OpenAppPage_Click(object sender, RoutedEventArgs e)
    {
        // The slug comes from the row button's Tag binding; an empty slug raises nothing.
        if (sender is FrameworkElement { Tag: string slug } && !string.IsNullOrWhiteSpace(slug))
        {
            OpenAppPageRequested?.Invoke(this, slug);
        }
    }

    private void AnnualUpsell_Click(object sender, RoutedEventArgs e) =>
        AnnualUpsellRequested?.Invoke(this, EventArgs.Empty);

    // The public Bravely suite shown in the hub.
    private static readonly (string Slug, string Name)[] Portfolio =
    [
        ("scry", "Scry"),
        ("printscreenly", "PrintScreenly"),
        ("asapdf", "ASAPDF"),
        ("diskaroo", "Diskaroo"),
        ("markdly", "Markdly"),
        ("terminaltags", "Terminal Tags"),
        ("stickily", "Stickily"),
        ("saycopypaste", "SayCopyPaste"),
        ("todoingly", "Todoingly"),
    ];

    /// <summary>One grid row's resolved appearance. WPF style bindings only support property
    /// paths, so the view-model carries the resolved brushes, looked up with the panel's
    /// theme resources in scope.</summary>
    private sealed class AppRowVM
    {
        private readonly bool _owned;
        private readonly Trailing _trailing;

        public string Slug { get; }

        public string DisplayName { get; }

        public AppRowVM(FrameworkElement scope, string slug, string name, bool owned)
        {
            Slug = slug;
            DisplayName = name;
            _owned = owned;
            // Scry's owned row manages the subscription; other owned rows are active;
            // the rest are available.
            _trailing = owned
                ? (slug == "scry" ? Trailing.ManageScry : Trailing.Active)
                : Trailing.Available;

            // Each lookup falls back to a built-in brush when the theme key is not found in scope.
            RowBackground = owned
                ? ThemeBrushes.Find(scope, "ScrySubtleRowBrush", ThemeBrushes.SubtleRow)
                : ThemeBrushes.Find(scope, "ScryCardSurfaceBrush", ThemeBrushes.Surface);
            RowBorder = owned
                ? ThemeBrushes.Find(scope, "ScrySuccessBorderBrush", ThemeBrushes.Success)
                : ThemeBrushes.Find(scope, "ScrySoftBorderBrush", ThemeBrushes.SoftBorder);
            IconBrush = owned
                ? ThemeBrushes.Find(scope, "ScrySuccessBrush", ThemeBrushes.Success)
                : ThemeBrushes.Find(scope, "ScryTextTertiaryBrush", ThemeBrushes.TextSecondary);
            NameBrush = owned
                ? ThemeBrushes.Find(scope, "ScryTextPrimaryBrush", ThemeBrushes.TextPrimary)
                : ThemeBrushes.Find(scope, "ScryTextSecondaryBrush", ThemeBrushes.TextSecondary);
        }

        public string IconGlyph => _owned ? OwnedGlyph : AvailableGlyph;
        public Brush IconBrush { get; }
        public Brush RowBackground { get; }
        public Brush RowBorder { get; }
        public Brush NameBrush { get; }
        public FontWeight NameWeight => _owned ? FontWeights.SemiBold : FontWeights.Normal;
        public Visibility ManageVisibility => _trailing == Trailing.ManageScry ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ActiveVisibility => _trailing == Trailing.Active ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AvailableVisibility => _trailing == Trailing.Available ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Gives the repeated "Learn more" buttons distinct names for screen readers, e.g.
        /// "Markdly, available".
        /// </summary>
        public string AvailableAccessibleName => DisplayName + ", available";

        // Icon-font glyphs as escapes, so the source file holds no raw private-use characters.
        private static readonly string OwnedGlyph = char.ConvertFromUtf32(0xE73E);
        private static readonly string AvailableGlyph = char.ConvertFromUtf32(0xEA3A);
    }

    private enum Trailing { ManageScry, Active, Available }
}

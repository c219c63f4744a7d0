using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace GalviRex;

/// <summary>
/// Start offers, drawn natively: one destination door for the offers, at equal weight with a
/// no-card 24-hour trial beside it.
/// <para>
/// The destination door paints from the offer theme's <c>Accent</c> -> <c>AccentStrong</c>
/// gradient; the trial door is transparent with an accent stroke.
/// </para>
/// </summary>
public sealed partial class BravelyTrialChooser : UserControl
{
    private readonly Grid _pageRoot;
    private readonly Border _iconHost;
    private readonly Image _iconImage;
    private readonly TextBlock _nameText;
    private readonly TextBlock _bodyText;
    private readonly TextBlock _errorText;
    private readonly Button _seeOffersButton;
    private readonly TextBlock _seeOffersLabel;
    private readonly Button _tryNowButton;
    private readonly TextBlock _tryNowLabel;
    private readonly Border _tryNowTag;
    private readonly TextBlock _tryNowTagText;
    private readonly TextBlock _footerText;
    private readonly ManualReportAction _report = WpfManualReport.NewAction();
    private ManualReportPalette _reportPalette;
    private string _appName = string.Empty;
    private BravelyAccount.Offer.OfferTheme _appTheme = BravelyAccount.Offer.OfferTheme.For(string.Empty);
    private ImageSource? _appIcon;
    private BravelySurfaceTheme? _surfaceTheme;
    private string? _signedInEmail;
    private bool _isBusy;
    private bool? _isSignedIn;
    private bool _tryNowAvailable = true;
    private bool _showQuit = true;
    private bool _signInRouted;
    private bool _shown;
    private string? _errorMessage;
    private readonly BravelySurfaceImpression _impression = new();
    private ResolvedOfferScreens? _screens;
    private StackPanel _column;

    /// <summary>
    /// The doors as the server resolved them. Null when there is no screens controller.
    /// </summary>
    public ResolvedOfferScreens? Screens
    {
        get => _screens;
        // Screens supply the doors and footer labels, so a change here repaints both.
        set { _screens = value; ApplyVisuals(); }
    }

    /// <summary>The offers door. Null when the screens name none.</summary>
    private ResolvedOfferScreens.ChooserDoor? OffersDoor =>
        _screens?.Chooser.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.DoorKind.Offers);

    /// <summary>
    /// The no-card trial door — null when the screens did not name one.
    /// </summary>
    private ResolvedOfferScreens.ChooserDoor? NoCardDoor =>
        _screens?.Chooser.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.DoorKind.NoCard);

    /// <summary>Whether the second door is shown: the app allows it AND, when screens are
    /// resolved, they name a <see cref="NoCardDoor"/>.</summary>
    private bool TryNowShown => _tryNowAvailable && (_screens is null || NoCardDoor is not null);

    public BravelyTrialChooser()
    {
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI Variable, Segoe UI");
        _pageRoot = new Grid();
        _pageRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _pageRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var column = new StackPanel { Width = 460, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // UniformToFill crops a non-square icon to fill the 56x56 host rather than leaving bands.
        _iconImage = new Image { Stretch = Stretch.UniformToFill };
        // 13/56: the app-mark corner ratio; the icon stays collapsed until one is set.
        _iconHost = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(13),
            HorizontalAlignment = HorizontalAlignment.Center, SnapsToDevicePixels = true,
            Visibility = Visibility.Collapsed, Child = _iconImage
        };
        // The clip repeats the 13-unit radius because the Border's CornerRadius rounds only its
        // own background and border, not the Image child; without it the icon's square corners
        // show.
        _iconHost.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 56, 56), 13, 13);
        column.Children.Add(_iconHost);

        _nameText = new TextBlock
        {
            FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        };
        column.Children.Add(_nameText);
        _bodyText = new TextBlock
        {
            FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0)
        };
        column.Children.Add(_bodyText);

        _seeOffersLabel = new TextBlock { Text = "See Offers Now", FontSize = 16, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _seeOffersButton = new Button
        {
            Content = _seeOffersLabel, MinHeight = 48, Margin = new Thickness(0, 26, 0, 0),
            Cursor = Cursors.Hand, BorderThickness = new Thickness(0), Padding = new Thickness(18, 13, 18, 13),
            Template = PillTemplate()
        };
        AutomationProperties.SetName(_seeOffersButton, "See Offers Now");
        _seeOffersButton.Click += (_, _) =>
        {
            // Both doors are gated by the same busy policy, so a purchase or trial cannot start
            // while another operation is still running.
            if (!TrialChooserPolicy.CanStartPurchase(_isBusy)) return;
            Journey?.EmitTrialChooserChoice(TrialChooserChoice.SeeOffers);
            SeeOffersRequested?.Invoke(this, EventArgs.Empty);
        };
        column.Children.Add(_seeOffersButton);

        _tryNowLabel = new TextBlock
        {
            Text = "Try Now, No Card Required", FontSize = 16, FontWeight = FontWeights.ExtraBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        _tryNowTagText = new TextBlock { Text = "24 HOURS", FontSize = 11, FontWeight = FontWeights.ExtraBold };
        _tryNowTag = new Border
        {
            CornerRadius = new CornerRadius(999), Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = _tryNowTagText
        };
        var tryContent = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        tryContent.Children.Add(_tryNowLabel);
        tryContent.Children.Add(_tryNowTag);
        _tryNowButton = new Button
        {
            Content = tryContent, MinHeight = 48, Margin = new Thickness(0, 12, 0, 0),
            Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(1.5),
            Padding = new Thickness(18, 13, 18, 13), Template = PillTemplate()
        };
        AutomationProperties.SetName(_tryNowButton, "Try Now, No Card Required");
        _tryNowButton.Click += (_, _) =>
        {
            // TryNowShown is checked again here because Visibility alone does not stop a click
            // raised by automation or an in-flight input when the door is hidden by a later
            // Screens or TryNowAvailable change.
            if (!TrialChooserPolicy.CanStartPurchase(_isBusy) || !TryNowShown) { return; }
            Journey?.EmitTrialChooserChoice(TrialChooserChoice.TryNow);
            TryNowRequested?.Invoke(this, EventArgs.Empty);
        };
        column.Children.Add(_tryNowButton);

        _errorText = new TextBlock { FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        column.Children.Add(_errorText);

        Grid.SetRow(column, 0);
        _pageRoot.Children.Add(column);

        _footerText = new TextBlock
        {
            FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 680, Margin = new Thickness(24, 16, 24, 20)
        };
        Grid.SetRow(_footerText, 1);
        _pageRoot.Children.Add(_footerText);
        _column = column;

        Content = _pageRoot;
        // Called once here so the control has content before any property is set.
        ApplyVisuals();
        // ApplyVisuals is passed as the callback, so changes to the report state repaint the whole
        // control.
        WpfManualReport.Follow(this, _report, ApplyVisuals);
        Loaded += (_, _) =>
        {
            // Set before RouteWhenSignedOut so the signed-out check below is allowed to route.
            _shown = true;
            // The impression object decides whether this fires; the shown flag sent to the journey
            // is TryNowShown as it stands at load time, not after later changes.
            _impression.Fire(Journey, OnShown, journey => journey.EmitTrialChooserShown(TryNowShown));
            RouteWhenSignedOut();
        };
    }

    public BravelyJourney? Journey { get; set; }
    /// <summary>Fire-once hook for the chooser impression, raised when the chooser is loaded.</summary>
    public Action? OnShown { get; set; }
    public event EventHandler? SeeOffersRequested;
    public event EventHandler? TryNowRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? RestorePurchasesRequested;
    public event EventHandler? TermsRequested;
    public event EventHandler? PrivacyRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? SignOutRequested;
    /// <summary>Raised once when the chooser is shown with no account. Without a handler,
    /// <see cref="UseDifferentAccountRequested"/> is raised instead.</summary>
    public event EventHandler? SignInRequired;

    public string AppName
    {
        get => _appName;
        // Null is stored as empty so the rest of the control never sees a null name.
        set { _appName = value ?? string.Empty; ApplyVisuals(); }
    }

    /// <summary>
    /// The app's own offer theme; null resets it to the default theme.
    /// </summary>
    public OfferTheme AppTheme
    {
        get => _appTheme;
        // Null falls back to the same default theme the field starts with.
        set { _appTheme = value ?? OfferTheme.For(string.Empty); ApplyVisuals(); }
    }

    /// <summary>The resolved surface colours; null when none were resolved.</summary>
    public BravelySurfaceTheme? SurfaceTheme
    {
        get => _surfaceTheme;
        set { _surfaceTheme = value; ApplyVisuals(); }
    }

    /// <summary>Whether the app offers the no-card trial door at all.</summary>
    public bool TryNowAvailable
    {
        get => _tryNowAvailable;
        set { _tryNowAvailable = value; ApplyVisuals(); }
    }

    /// <summary>The app's icon, shown above the name.</summary>
    public ImageSource? AppIcon
    {
        get => _appIcon;
        set { _appIcon = value; ApplyVisuals(); }
    }

    /// <summary>The signed-in account's email, named in the footer.</summary>
    public string? SignedInEmail
    {
        get => _signedInEmail;
        // Each account change re-runs routing, so an email cleared after load can still send the
        // visitor to sign in, unless routing already happened.
        set { _signedInEmail = value; ApplyVisuals(); RouteWhenSignedOut(); }
    }

    /// <summary>The token/session truth for the account; null while it is being read.</summary>
    public bool? IsSignedIn
    {
        get => _isSignedIn;
        // Null means the session is still being read; HasAccount combines it with the email, so
        // routing waits on that policy rather than on null alone.
        set { _isSignedIn = value; ApplyVisuals(); RouteWhenSignedOut(); }
    }

    /// <summary>
    /// Whether an account is known, as decided by
    /// <see cref="BravelyAccount.Onboarding.TrialChooserPolicy.HasAccount"/>.
    /// </summary>
    private bool HasAccount => TrialChooserPolicy.HasAccount(_isSignedIn, _signedInEmail);

    private void RouteWhenSignedOut()
    {
        // Routing happens at most once per control, and only after Loaded; an IsSignedIn or
        // SignedInEmail change before Loaded is picked up by the Loaded handler, which calls this
        // again.
        if (_signInRouted || HasAccount || !_shown) { return; }
        // Latched before the handlers are raised, so a handler that sets IsSignedIn or
        // SignedInEmail re-enters this method and returns at once instead of routing twice.
        _signInRouted = true;
        // SignInRequired takes precedence; UseDifferentAccountRequested is the fallback only when
        // nobody subscribes to it.
        if (SignInRequired is { } route) { route(this, EventArgs.Empty); return; }
        UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether the footer offers "Quit" — the app exits without buying anything.</summary>
    public bool ShowQuit
    {
        get => _showQuit;
        set { _showQuit = value; ApplyVisuals(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; ApplyVisuals(); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; ApplyVisuals(); }
    }

    /// <summary>Whether the page background is light, falling back to a dark default.</summary>
    private bool IsLightGround => BravelyMoneyInk.IsLight(_surfaceTheme?.PageBackground, "#0A0711");

    private void StyleDoor(Button button, TextBlock label, bool primary,
                           OfferTheme theme, Brush foreground, Brush onAccent)
    {
        if (primary)
        {
            // The destination: accent -> accent-strong with a glow; the label sits on the
            // accent ink.
            button.Background = HorizontalGradient(theme.Accent, theme.AccentStrong);
            button.Effect = Glow(theme.AccentStrong, 0.35, 28);
            // Zeroed explicitly because StyleDoor may be called again on the same button, and a
            // stroke set for the other style would remain.
            button.BorderThickness = new Thickness(0);
            button.BorderBrush = null;
            label.Foreground = onAccent;
        }
        else
        {
            // The trial door: transparent, with an accent stroke tuned to the page's lightness.
            button.Background = Brushes.Transparent;
            // Cleared so a glow from an earlier primary styling does not stay on the trial door.
            button.Effect = null;
            button.BorderThickness = new Thickness(1.5);
            // The stroke depends on IsLightGround, so the trial door stays visible on both light
            // and dark page backgrounds.
            button.BorderBrush = BravelyMoneyInk.Stroke(theme, OfferInkRole.Secondary, IsLightGround);
            label.Foreground = foreground;
        }
    }

    /// <summary>
    /// The footer, in reading order: signed-in state, switch account, restore, terms, privacy,
    /// quit, sign out, then the report link.
    /// </summary>
    private void BuildFooter(Brush muted)
    {
        // The footer is rebuilt from scratch on every ApplyVisuals call; clearing first keeps
        // links from piling up.
        _footerText.Inlines.Clear();
        _footerText.Foreground = muted;
        var first = true;
        void Separator()
        {
            // No separator before the first item, so the footer never starts with a dot, whichever
            // items are present.
            if (first) { first = false; return; }
            _footerText.Inlines.Add(new Run("   ·   "));
        }
        void Link(string text, Action raise)
        {
            Separator();
            var hyperlink = new Hyperlink(new Run(text))
            {
                TextDecorations = new TextDecorationCollection(),
                Foreground = muted,
                IsEnabled = TrialChooserPolicy.CanLeave(_isBusy)
            };
            hyperlink.Click += (_, _) => raise();
            _footerText.Inlines.Add(hyperlink);
        }

        // Footer strings come from the screens' chrome labels, with built-in fallbacks.
        var labels = _screens?.Labels ?? OfferChromeLabels.Builtin;
        // The account state is part of this same neutral footer, never product marketing.
        if (!string.IsNullOrWhiteSpace(_signedInEmail))
        {
            Separator();
            _footerText.Inlines.Add(new Run(labels.SignedIn(_signedInEmail)));
        }
        // Switching or signing out only makes sense with an account, so both links are left out
        // when HasAccount is false.
        if (HasAccount) { Link(labels.UseAnotherAccount, () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)); }
        Link(labels.SyncPurchases, () => RestorePurchasesRequested?.Invoke(this, EventArgs.Empty));
        Link(labels.Terms, () => TermsRequested?.Invoke(this, EventArgs.Empty));
        Link(labels.Privacy, () => PrivacyRequested?.Invoke(this, EventArgs.Empty));
        // Quit: the app exits without opening a payment sheet.
        if (_showQuit) { Link(labels.Quit, () => QuitRequested?.Invoke(this, EventArgs.Empty)); }
        if (HasAccount) { Link(labels.SignOut, () => SignOutRequested?.Invoke(this, EventArgs.Empty)); }
        // The report link may be null, and then it gets no separator.
        var report = WpfManualReport.Link(this, _report, muted, () => _reportPalette);
        if (report is not null)
        {
            Separator();
            _footerText.Inlines.Add(report);
        }
    }

    /// <summary>
    /// The pill: a rounded border bound to the button's background, border brush and
    /// thickness, with its content centred.
    /// </summary>
    private static ControlTemplate PillTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        // 13 matches the icon's corner radius, so the pills and the app mark share one rounding.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        // Background, border brush and thickness are bound to the templated button, so StyleDoor
        // can restyle a door just by setting the button's properties.
        border.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding(nameof(Background)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty,
            new System.Windows.Data.Binding(nameof(BorderBrush)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty,
            new System.Windows.Data.Binding(nameof(BorderThickness)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // The presenter is centred here because this template ignores the button's own content
        // alignment properties.
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    private static SolidColorBrush Brush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex)!);

    private static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex)!;

    private static LinearGradientBrush HorizontalGradient(string from, string to) =>
        new(ParseColor(from), ParseColor(to), 0);

    private static DropShadowEffect Glow(string hex, double opacity, double blur) =>
        new()
        {
            Color = ParseColor(hex), Opacity = opacity, BlurRadius = blur, ShadowDepth = 0,
            Direction = 0
        };
}

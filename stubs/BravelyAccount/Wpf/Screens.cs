// Stand-in for the maker's WPF widget library (GalviRex screens: welcome, sign-in, offers, final paywall, trial nudge,
// activation overlay), written from this project's calls. Plain working WPF controls; buying goes through the host's
// SlotPurchaseRequested handler (the billing stand-in answers unpaid).
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravelyAccount;
using BravelyAccount.OAuthClient;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace GalviRex;

/// <summary>The sign-in buttons' look.</summary>
public sealed record BravelyProviderButtonStyle(bool IsDark, Color Accent)
{
    public static BravelyProviderButtonStyle Dark(Color accent) => new(true, accent);
}

/// <summary>The provider buttons of the sign-in screen.</summary>
public sealed class BravelyProviderButtons : StackPanel
{
    public event EventHandler<ProviderHint>? ProviderTapped;

    private readonly TextBox _email = new() { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 12, 0, 0) };

    public BravelyProviderButtons()
    {
        foreach (var (hint, text) in new[] { (ProviderHint.Google, "Continue with Google"), (ProviderHint.Apple, "Continue with Apple") })
            Add(text, () => ProviderTapped?.Invoke(this, hint));
        Children.Add(_email);
        // The typed address goes to the account library's email sign-in (EmailSignIn) just before the tap is raised.
        Add("Continue with email", () =>
        {
            if (!EmailSignIn.IsPlausible(_email.Text)) { _email.Focus(); return; }
            EmailSignIn.Offer(_email.Text);
            ProviderTapped?.Invoke(this, ProviderHint.Email);
        });
    }

    private void Add(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 6, 0, 0) };
        button.Click += (_, _) => click();
        Children.Add(button);
    }
}

/// <summary>Common part of the account screens: a centred column with the app's name, a line, an error line and actions.</summary>
public abstract class BravelyWpfScreen : UserControl
{
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(BravelyWpfScreen),
        new PropertyMetadata(false, (d, _) => ((BravelyWpfScreen)d).Refresh()));

    protected readonly StackPanel Column = new() { MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    protected BravelyWpfScreen() => Content = Column;

    public string AppName { get; set { field = value; Refresh(); } } = string.Empty;
    public ImageSource? AppIcon { get; set { field = value; Refresh(); } }
    public OfferTheme AppTheme { get; set { field = value; Refresh(); } } = OfferTheme.For(string.Empty);
    public BravelySurfaceTheme? SurfaceTheme { get; set { field = value; Refresh(); } }
    public BravelyJourney? Journey { get; set; }
    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    public string? ErrorMessage { get; set { field = value; Refresh(); } }

    /// <summary>Rebuilds the column from the current state.</summary>
    protected void Refresh()
    {
        Column.Children.Clear();
        Background = SurfaceTheme?.PageBackground ?? new SolidColorBrush(Color.FromRgb(10, 7, 17));
        var fg = SurfaceTheme?.Foreground ?? Brushes.White;
        if (AppIcon is not null) Column.Children.Add(new Image { Source = AppIcon, Width = 56, Height = 56 });
        Column.Children.Add(new TextBlock { Text = AppName, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = fg, TextAlignment = TextAlignment.Center });
        Build(fg, SurfaceTheme?.Muted ?? Brushes.Gray);
        if (!string.IsNullOrWhiteSpace(ErrorMessage))
            Column.Children.Add(new TextBlock { Text = ErrorMessage, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 0) });
    }

    protected abstract void Build(Brush fg, Brush muted);

    protected void Line(string? text, Brush brush)
    {
        if (!string.IsNullOrWhiteSpace(text))
            Column.Children.Add(new TextBlock { Text = text, Foreground = brush, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
    }

    protected Button Action(string text, Action click, bool enabled = true)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 10, 0, 0), IsEnabled = enabled };
        button.Click += (_, _) => click();
        Column.Children.Add(button);
        return button;
    }

    protected static void Open(Uri? uri)
    {
        if (uri is not null) Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
}

public sealed class BravelyWelcomeScreen : BravelyWpfScreen
{
    public string Promise { get; set { field = value; Refresh(); } } = string.Empty;
    public Uri? PrivacyUri { get; set; }
    public Uri? TermsUri { get; set; }
    public event EventHandler? GetStartedRequested;

    protected override void Build(Brush fg, Brush muted)
    {
        Line(Promise, muted);
        Action("Get started", () => GetStartedRequested?.Invoke(this, EventArgs.Empty), !IsBusy);
        Action("Privacy", () => Open(PrivacyUri));
        Action("Terms", () => Open(TermsUri));
    }
}

public sealed class BravelySignInScreen : BravelyWpfScreen
{
    private readonly BravelyProviderButtons _providers = new();

    public BravelySignInScreen() => _providers.ProviderTapped += (_, hint) => ProviderTapped?.Invoke(this, hint);

    public string ValueLine { get; set { field = value; Refresh(); } } = string.Empty;
    public BravelyProviderButtonStyle? ProviderStyle { get; set; }
    public Uri? PrivacyUri { get; set; }
    public Uri? TermsUri { get; set; }
    public string? BusyText { get; set { field = value; Refresh(); } }
    public bool IsOffline { get; set { field = value; Refresh(); } }
    public string? SignedInEmail { get; set { field = value; Refresh(); } }

    public event EventHandler<ProviderHint>? ProviderTapped;
    public event EventHandler? SignInCancelRequested;
    public event EventHandler? RetryRequested;
    public event EventHandler? ContinueToPlansRequested;
    public event EventHandler? UseDifferentAccountRequested;

    protected override void Build(Brush fg, Brush muted)
    {
        Line(ValueLine, muted);
        (_providers.Parent as Panel)?.Children.Remove(_providers);
        if (IsBusy)
        {
            Line(BusyText ?? "Signing in…", fg);
            if (SignInCancelRequested is not null) Action("Cancel", () => SignInCancelRequested?.Invoke(this, EventArgs.Empty));
        }
        else if (!string.IsNullOrWhiteSpace(SignedInEmail))
        {
            Line("Signed in as " + SignedInEmail, fg);
            Action("Continue to plans", () => ContinueToPlansRequested?.Invoke(this, EventArgs.Empty));
            Action("Use a different account", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty));
        }
        _providers.Visibility = IsBusy || !string.IsNullOrWhiteSpace(SignedInEmail) ? Visibility.Collapsed : Visibility.Visible;
        Column.Children.Add(_providers);
        if (IsOffline) Action("Try again", () => RetryRequested?.Invoke(this, EventArgs.Empty));
        Action("Privacy", () => Open(PrivacyUri));
        Action("Terms", () => Open(TermsUri));
    }
}

/// <summary>Common part of the pages that sell a plan: a card per offer, then restore, sign out and quit.</summary>
public abstract class BravelyOfferScreen : BravelyWpfScreen
{
    private IReadOnlyList<OfferSlotCopy> _copies = [];

    public ResolvedOfferScreens? Screens { get; private set; }
    public string? StatusMessage { get; set { field = value; Refresh(); } }

    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested;
    public event EventHandler? SyncPurchasesRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? ContinueInBackgroundRequested;

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> cards)
    {
        Screens = screens;
        _copies = OfferCardSet.Copies(cards);
        Refresh();
    }

    protected virtual bool ShowsQuit => true;

    protected override void Build(Brush fg, Brush muted)
    {
        foreach (var copy in _copies)
            Action($"{copy.Title} · {copy.Price}", () => SlotPurchaseRequested?.Invoke(this, new OfferSlotEventArgs(copy)), !IsBusy);
        Line(StatusMessage, fg);
        if (IsBusy) Action("Continue in background", () => ContinueInBackgroundRequested?.Invoke(this, EventArgs.Empty));
        var labels = Screens?.Labels ?? OfferChromeLabels.Builtin;
        Action(labels.SyncPurchases, () => SyncPurchasesRequested?.Invoke(this, EventArgs.Empty), !IsBusy);
        Action(labels.SignOut, () => SignOutRequested?.Invoke(this, EventArgs.Empty), !IsBusy);
        if (ShowsQuit) Action(labels.Quit, () => QuitRequested?.Invoke(this, EventArgs.Empty));
    }
}

public sealed class BravelyOffersPage : BravelyOfferScreen
{
    public bool ShowQuit { get; set { field = value; Refresh(); } }
    public OffersOrigin Origin { get; set; }
    public event EventHandler? BackRequested;

    protected override bool ShowsQuit => ShowQuit;

    protected override void Build(Brush fg, Brush muted)
    {
        base.Build(fg, muted);
        Action("Back", () => BackRequested?.Invoke(this, EventArgs.Empty));
    }
}

public sealed class BravelyFinalPaywall : BravelyOfferScreen;

/// <summary>The reminder during a trial: the time left and the offers, or keep trying.</summary>
public sealed class BravelyTrialNudge : BravelyWpfScreen
{
    private IReadOnlyList<OfferSlotCopy> _copies = [];

    public TimeSpan TrialAge { get; set; }
    public TimeSpan Remaining { get; set { field = value; Refresh(); } }
    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested;
    public event EventHandler? KeepTryingRequested;

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> cards)
    {
        _copies = OfferCardSet.Copies(cards);
        Refresh();
    }

    protected override void Build(Brush fg, Brush muted)
    {
        Line(OnboardingCopy.ChipText(Remaining), fg);
        foreach (var copy in _copies)
            Action($"{copy.Title} · {copy.Price}", () => SlotPurchaseRequested?.Invoke(this, new OfferSlotEventArgs(copy)), !IsBusy);
        Action("Keep trying", () => KeepTryingRequested?.Invoke(this, EventArgs.Empty));
    }
}

/// <summary>The scrim shown while a purchase or restore is being confirmed.</summary>
public sealed class BravelyActivationOverlay : UserControl
{
    private readonly TextBlock _header = new() { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center };
    private readonly TextBlock _detail = new() { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };

    public BravelyActivationOverlay()
    {
        var later = new Button { Content = "Continue in background", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        later.Click += (_, _) => ContinueInBackgroundRequested?.Invoke(this, EventArgs.Empty);
        var column = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(_header);
        column.Children.Add(_detail);
        column.Children.Add(later);
        Content = column;
        Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0));
        Visibility = Visibility.Collapsed;
    }

    public OfferTheme Theme { get; set; } = OfferTheme.For(string.Empty);
    public BravelySurfaceTheme? SurfaceTheme { get; set; }
    public string Header { get => _header.Text; set => _header.Text = value; }
    public string Detail { get => _detail.Text; set => _detail.Text = value; }

    /// <summary>Whether the overlay is showing.</summary>
    public bool IsBusy => Visibility == Visibility.Visible;

    public event EventHandler? ContinueInBackgroundRequested;

    public void Show() => Visibility = Visibility.Visible;

    public void Hide() => Visibility = Visibility.Collapsed;
}

// Stand-in for the maker's GTK widget library (BravelyAccountGtk): the account, trial and offer screens as plain GTK widgets,
// written from this project's calls. They show the words and buttons the app hooks up; what a button does is the app's part.
using BravelyAccount;
using BravelyAccount.OAuthClient;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>The offer card a slot button stands for, raised when the user asks to buy it.</summary>
public sealed class OfferSlotCopyEventArgs(OfferSlotCopy copy) : EventArgs
{
    public OfferSlotCopy Copy { get; } = copy;
}

/// <summary>
/// Common frame of the screens: a centred column (the first child, a <see cref="Box"/>) holding the title, the body, a busy
/// line, an error line, the actions and, last, the footer.
/// </summary>
public abstract class BravelyScreen : Box
{
    private readonly Label _title = Label.New(null);
    private readonly Label _body = Label.New(null);
    private readonly Label _busy = Label.New(null);
    private readonly Label _error = Label.New(null);
    private readonly Picture _icon = Picture.New();
    private bool _isBusy;

    protected BravelyScreen() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        AddCssClass("bravely-screen");
        Content = GtkUi.Box(Orientation.Vertical, 12);
        Content.Halign = Align.Center;
        Content.Valign = Align.Center;
        Content.Vexpand = true;
        Content.MarginTop = Content.MarginBottom = 32;
        Content.MarginStart = Content.MarginEnd = 32;
        _icon.SetSizeRequest(72, 72);
        _icon.Visible = false;
        _title.AddCssClass("bravely-title");
        _body.AddCssClass("bravely-body");
        _error.AddCssClass("bravely-error");
        _busy.AddCssClass("muted");
        foreach (var label in new[] { _title, _body, _busy, _error })
        {
            label.Wrap = true;
            label.Justify = Justification.Center;
            label.MaxWidthChars = 60;
        }
        _busy.Visible = _error.Visible = false;
        Actions = GtkUi.Box(Orientation.Vertical, 8);
        Actions.Halign = Align.Center;
        Footer = GtkUi.Box(Orientation.Horizontal, 12);
        Footer.Halign = Align.Center;
        Content.Append(_icon);
        Content.Append(_title);
        Content.Append(_body);
        Content.Append(Actions);
        Content.Append(_busy);
        Content.Append(_error);
        Content.Append(Footer);
        Append(Content);
    }

    protected Box Content { get; }
    protected Box Actions { get; }
    protected Box Footer { get; }

    public string AppName { get; set { field = value; Refresh(); } } = string.Empty;
    public BravelyJourney? Journey { get; set; }

    public Gdk.Texture? AppIcon
    {
        get => field;
        set { field = value; _icon.SetPaintable(value); _icon.Visible = value is not null; }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; Actions.Sensitive = !value; Refresh(); }
    }

    public string? ErrorMessage
    {
        get => field;
        set { field = value; _error.SetText(value ?? string.Empty); _error.Visible = !string.IsNullOrEmpty(value); }
    }

    /// <summary>Shows or hides the busy line with <paramref name="text"/> while <see cref="IsBusy"/>.</summary>
    protected void ShowBusy(string? text)
    {
        _busy.SetText(text ?? string.Empty);
        _busy.Visible = _isBusy && !string.IsNullOrEmpty(text);
    }

    protected void SetTexts(string title, string? body)
    {
        _title.SetText(title);
        _body.SetText(body ?? string.Empty);
        _body.Visible = !string.IsNullOrEmpty(body);
    }

    /// <summary>Brings the words and states in line with the properties.</summary>
    protected abstract void Refresh();

    protected static Button ActionButton(Box into, string label, EventHandler? handler, bool primary = false, string? tooltip = null)
    {
        var button = Button.NewWithLabel(label);
        if (primary) button.AddCssClass("bravely-primary");
        if (tooltip is not null) button.SetTooltipText(tooltip);
        button.OnClicked += (sender, _) => handler?.Invoke(sender, EventArgs.Empty);
        into.Append(button);
        return button;
    }

    protected static Button LinkButton(Box into, string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.OnClicked += (_, _) => onClick();
        into.Append(button);
        return button;
    }

    protected static void OpenUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", uri) { UseShellExecute = false }); }
        catch (Exception ex) { Console.Error.WriteLine("BravelyAccountGtk: could not open " + uri + ": " + ex.Message); }
    }

    internal static string Countdown(TimeSpan remaining) =>
        remaining.TotalDays >= 1 ? $"{(int)remaining.TotalDays}d {remaining.Hours}h" :
        remaining.TotalHours >= 1 ? $"{(int)remaining.TotalHours}h {remaining.Minutes}m" : $"{Math.Max(0, (int)remaining.TotalMinutes)}m";
}

/// <summary>The first screen: the app's promise and one Get Started button.</summary>
public sealed class BravelyWelcomeScreen : BravelyScreen
{
    public BravelyWelcomeScreen(OfferTheme theme)
    {
        Theme = theme;
        ActionButton(Actions, "Get Started", (s, e) => GetStartedRequested?.Invoke(s, e), primary: true);
        LinkButton(Footer, "Privacy", () => OpenUri(PrivacyUri));
        LinkButton(Footer, "Terms", () => OpenUri(TermsUri));
        Refresh();
    }

    public OfferTheme Theme { get; }
    public string Promise { get; set { field = value; Refresh(); } } = string.Empty;
    public string? PrivacyUri { get; set; }
    public string? TermsUri { get; set; }

    public event EventHandler? GetStartedRequested;

    protected override void Refresh() => SetTexts("Welcome to " + AppName, Promise);
}

/// <summary>The look of the provider buttons on the sign-in screen.</summary>
public sealed record BravelyProviderButtonStyle(bool IsDark, string Accent)
{
    public static BravelyProviderButtonStyle Dark(string accent) => new(true, accent);
}

/// <summary>
/// The sign-in screen: a button per provider and, for email, an address entry. Signed in, it shows the account with
/// Continue and Use a Different Account; offline, a Try Again sheet.
/// </summary>
public sealed class BravelySignInScreen : BravelyScreen
{
    private readonly Box _providers = GtkUi.Box(Orientation.Vertical, 8);
    private readonly Box _signedIn = GtkUi.Box(Orientation.Vertical, 8);
    private readonly Box _offline = GtkUi.Box(Orientation.Vertical, 8);
    private readonly Entry _email = Entry.New();
    private readonly Button _cancel;

    public BravelySignInScreen(BravelyProviderButtonStyle style)
    {
        Style = style;
        foreach (var (label, hint) in new[] { ("Continue with Apple", ProviderHint.Apple), ("Continue with Google", ProviderHint.Google) })
        {
            var provider = ActionButton(_providers, label, (s, _) => ProviderTapped?.Invoke(s, hint));
            if (style.IsDark) provider.AddCssClass("bravely-provider");
        }
        _email.SetPlaceholderText("you@example.com");
        _email.InputPurpose = InputPurpose.Email;
        _email.OnActivate += (s, _) => TapEmail(s);
        _providers.Append(_email);
        ActionButton(_providers, "Continue with Email", (s, _) => TapEmail(s), primary: true);
        ActionButton(_signedIn, "Continue to Plans", (s, e) => ContinueToPlansRequested?.Invoke(s, e), primary: true);
        ActionButton(_signedIn, "Use a Different Account", (s, e) => UseDifferentAccountRequested?.Invoke(s, e));
        ActionButton(_offline, "Try Again", (s, e) => RetryRequested?.Invoke(s, e), primary: true);
        Actions.Append(_providers);
        Actions.Append(_signedIn);
        Actions.Append(_offline);
        // Cancel sits outside the actions so it stays usable while the screen is busy.
        _cancel = ActionButton(Content, "Cancel", (s, e) => CancelRequested?.Invoke(s, e));
        Content.ReorderChildAfter(_cancel, Actions);
        LinkButton(Footer, "Privacy", () => OpenUri(PrivacyUri));
        LinkButton(Footer, "Terms", () => OpenUri(TermsUri));
        Refresh();
    }

    public BravelyProviderButtonStyle Style { get; }
    public string ValueLine { get; set { field = value; Refresh(); } } = string.Empty;
    public string? PrivacyUri { get; set; }
    public string? TermsUri { get; set; }
    public string? BusyText { get; set { field = value; Refresh(); } }
    public bool IsOffline { get; set { field = value; Refresh(); } }
    public string? SignedInEmail { get; set { field = value; Refresh(); } }

    /// <summary>The address typed into the email entry (trimmed), read by the account library's email sign-in.</summary>
    public string EnteredEmail => _email.GetText().Trim();

    public event EventHandler<ProviderHint>? ProviderTapped;
    public event EventHandler? CancelRequested;
    public event EventHandler? RetryRequested;
    public event EventHandler? ContinueToPlansRequested;
    public event EventHandler? UseDifferentAccountRequested;

    private void TapEmail(object? sender)
    {
        if (!EmailSignIn.IsPlausible(EnteredEmail))
        {
            ErrorMessage = "Enter your email address.";
            return;
        }
        EmailSignIn.Offer(EnteredEmail);
        ProviderTapped?.Invoke(sender, ProviderHint.Email);
    }

    protected override void Refresh()
    {
        bool signedIn = !string.IsNullOrWhiteSpace(SignedInEmail);
        if (IsOffline) SetTexts("You're offline", "Check your connection, then try again.");
        else if (signedIn) SetTexts("Signed in to " + AppName, SignedInEmail);
        else SetTexts("Sign in to " + AppName, ValueLine);
        _offline.Visible = IsOffline;
        _signedIn.Visible = !IsOffline && signedIn;
        _providers.Visible = !IsOffline && !signedIn;
        _cancel.Visible = IsBusy;
        ShowBusy(BusyText);
    }
}

/// <summary>The trial chooser: start the no-card trial, see the offers, restore, or leave.</summary>
public sealed class BravelyTrialChooser : BravelyScreen
{
    private readonly Button _tryNow;
    private readonly Button _otherAccount;

    public BravelyTrialChooser(OfferTheme theme)
    {
        Theme = theme;
        _tryNow = ActionButton(Actions, "Try Now, No Card Required", (s, e) => TryNowRequested?.Invoke(s, e), primary: true,
            tooltip: "Try Now, No Card Required");
        ActionButton(Actions, "See Offers", (s, e) => SeeOffersRequested?.Invoke(s, e));
        ActionButton(Actions, "Restore Purchases", (s, e) => RestorePurchasesRequested?.Invoke(s, e));
        _otherAccount = ActionButton(Actions, "Use a Different Account", (s, e) => UseDifferentAccountRequested?.Invoke(s, e));
        ActionButton(Actions, "Sign Out", (s, e) => SignOutRequested?.Invoke(s, e));
        QuitButton = ActionButton(Actions, "Quit", (s, e) => QuitRequested?.Invoke(s, e));
        LinkButton(Footer, "Terms", () => TermsRequested?.Invoke(this, EventArgs.Empty));
        LinkButton(Footer, "Privacy", () => PrivacyRequested?.Invoke(this, EventArgs.Empty));
        Refresh();
    }

    private Button QuitButton { get; }
    public OfferTheme Theme { get; }
    public ResolvedOfferScreens? Screens { get; set; }
    public bool ShowQuit { get; set { field = value; Refresh(); } }
    public string? SignedInEmail { get; set { field = value; Refresh(); } }
    public bool TryNowAvailable { get; set { field = value; Refresh(); } } = true;

    public event EventHandler? TryNowRequested;
    public event EventHandler? SeeOffersRequested;
    public event EventHandler? RestorePurchasesRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? TermsRequested;
    public event EventHandler? PrivacyRequested;

    protected override void Refresh()
    {
        SetTexts("Try " + AppName, string.IsNullOrEmpty(SignedInEmail) ? "Start a free trial, or pick a plan." : "Signed in as " + SignedInEmail);
        _tryNow.Visible = TryNowAvailable;
        _otherAccount.Visible = !string.IsNullOrEmpty(SignedInEmail);
        if (QuitButton is not null) QuitButton.Visible = ShowQuit;
    }
}

/// <summary>The chooser shown when the trial has run out: one more day, the offers, or leave.</summary>
public sealed class BravelyTrialExpiryChooser : BravelyScreen
{
    private readonly Button _extend;
    private readonly Button _quit;

    public BravelyTrialExpiryChooser(OfferTheme theme)
    {
        Theme = theme;
        _extend = ActionButton(Actions, "+24 Hours", (s, e) => ExtendRequested?.Invoke(s, e), primary: true, tooltip: "+24 Hours");
        ActionButton(Actions, "See Offers", (s, e) => SeeOffersRequested?.Invoke(s, e));
        _quit = ActionButton(Actions, "Quit", (s, e) => QuitRequested?.Invoke(s, e));
        Refresh();
    }

    public OfferTheme Theme { get; }
    public ResolvedOfferScreens? Screens { get; set; }
    public bool ShowQuit { get; set { field = value; Refresh(); } }
    public bool ExtensionAvailable { get; set { field = value; Refresh(); } }

    public event EventHandler? ExtendRequested;
    public event EventHandler? SeeOffersRequested;
    public event EventHandler? QuitRequested;

    protected override void Refresh()
    {
        SetTexts("Your " + AppName + " trial has ended", ExtensionAvailable ? "Take one more day, or pick a plan." : "Pick a plan to keep going.");
        if (_extend is not null) _extend.Visible = ExtensionAvailable;
        if (_quit is not null) _quit.Visible = ShowQuit;
    }
}

/// <summary>The "activating your purchase" overlay of an offer view.</summary>
public sealed class BravelyActivationOverlay : Box
{
    private readonly Label _header = Label.New("Activating your purchase…");
    private readonly Label _detail = Label.New("This takes a moment after checkout.");

    public BravelyActivationOverlay() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 6);
        Halign = Align.Center;
        _header.AddCssClass("h2");
        _detail.AddCssClass("muted");
        _detail.Wrap = true;
        var spinner = Spinner.New();
        spinner.Spinning = true;
        Append(spinner);
        Append(_header);
        Append(_detail);
        Visible = false;
    }

    public string Header { get => _header.GetText(); set => _header.SetText(value); }
    public string Detail { get => _detail.GetText(); set => _detail.SetText(value); }
}

/// <summary>The list of offer cards with its activation overlay.</summary>
public sealed class BravelyOfferView : Box
{
    private readonly Box _cards = GtkUi.Box(Orientation.Vertical, 8);
    private readonly List<(Button Button, OfferSlotCopy Copy)> _buttons = [];

    public BravelyOfferView() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 8);
        Append(_cards);
        Append(ActivationOverlay);
    }

    public BravelyActivationOverlay ActivationOverlay { get; } = new();

    public event EventHandler<OfferSlotCopyEventArgs>? SlotPurchaseRequested;

    public void SetCards(IEnumerable<ResolvedOfferCard> cards)
    {
        foreach (var (button, _) in _buttons) _cards.Remove(button);
        _buttons.Clear();
        foreach (var copy in OfferCardSet.Copies(cards.ToList()))
        {
            var button = Button.NewWithLabel(OfferSlotLabel(copy));
            button.AddCssClass("bravely-card");
            button.OnClicked += (_, _) => SlotPurchaseRequested?.Invoke(this, new OfferSlotCopyEventArgs(copy));
            _cards.Append(button);
            _buttons.Add((button, copy));
        }
    }

    /// <summary>While busy, every card is held; the busy slot's card says so.</summary>
    public void SetBusy(bool busy, OfferSlot? busySlot)
    {
        foreach (var (button, copy) in _buttons)
        {
            bool isBusySlot = busy && EqualityComparer<OfferSlot?>.Default.Equals(copy.Slot, busySlot);
            button.Sensitive = !busy;
            button.SetLabel(isBusySlot ? "Opening checkout…" : OfferSlotLabel(copy));
        }
    }

    private static string OfferSlotLabel(OfferSlotCopy copy) => copy.Title;
}

/// <summary>Common part of the pages that sell a plan: offer cards, restore, sign out, quit.</summary>
public abstract class BravelyOfferScreen : BravelyScreen
{
    protected BravelyOfferScreen(OfferTheme theme)
    {
        Theme = theme;
        Actions.Append(OfferView);
        OfferView.SlotPurchaseRequested += (s, e) => SlotPurchaseRequested?.Invoke(s, e);
    }

    public OfferTheme Theme { get; }
    public BravelyOfferView OfferView { get; } = new();
    public ResolvedOfferScreens? Screens { get; private set; }
    public OfferSlot? BusySlot { get; set { field = value; Refresh(); } }
    public string? StatusMessage { get; set { field = value; Refresh(); } }
    public bool Activating { get => OfferView.ActivationOverlay.Visible; set => OfferView.ActivationOverlay.Visible = value; }

    public event EventHandler<OfferSlotCopyEventArgs>? SlotPurchaseRequested;

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IEnumerable<ResolvedOfferCard> cards)
    {
        Screens = screens;
        OfferView.SetCards(cards);
        Refresh();
    }

    protected void RefreshOffers(string title, string? body)
    {
        SetTexts(title, string.IsNullOrEmpty(StatusMessage) ? body : StatusMessage);
        OfferView.SetBusy(IsBusy, BusySlot);
    }
}

/// <summary>The offers page: the plans, with back, restore, sign out and quit.</summary>
public sealed class BravelyOffersPage : BravelyOfferScreen
{
    private readonly Button _quit;

    public BravelyOffersPage(OfferTheme theme) : base(theme)
    {
        ActionButton(Actions, "Back", (s, e) => BackRequested?.Invoke(s, e));
        ActionButton(Actions, "Restore Purchases", (s, e) => SyncPurchasesRequested?.Invoke(s, e));
        ActionButton(Actions, "Continue in Background", (_, _) => ContinueInBackgroundRequested?.Invoke());
        ActionButton(Actions, "Sign Out", (s, e) => SignOutRequested?.Invoke(s, e));
        _quit = ActionButton(Actions, "Quit", (s, e) => QuitRequested?.Invoke(s, e));
        Refresh();
    }

    public bool ShowQuit { get; set { field = value; Refresh(); } }
    public OffersOrigin Origin { get; set; }

    public event EventHandler? BackRequested;
    public event EventHandler? SyncPurchasesRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;
    public event Action? ContinueInBackgroundRequested;

    protected override void Refresh()
    {
        RefreshOffers("Choose your " + AppName + " plan", "Pick the plan that suits you.");
        if (_quit is not null) _quit.Visible = ShowQuit;
    }
}

/// <summary>The last offer before the app closes: buy, restore, sign out or quit.</summary>
public sealed class BravelyFinalPaywall : BravelyOfferScreen
{
    public BravelyFinalPaywall(OfferTheme theme) : base(theme)
    {
        ActionButton(Actions, "Restore Purchases", (s, e) => SyncPurchasesRequested?.Invoke(s, e));
        ActionButton(Actions, "Continue in Background", (_, _) => ContinueInBackgroundRequested?.Invoke());
        ActionButton(Actions, "Sign Out", (s, e) => SignOutRequested?.Invoke(s, e));
        ActionButton(Actions, "Quit", (s, e) => QuitRequested?.Invoke(s, e));
        Refresh();
    }

    public event EventHandler? SyncPurchasesRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;
    public event Action? ContinueInBackgroundRequested;

    protected override void Refresh() => RefreshOffers("Keep using " + AppName, "A plan is needed to keep going.");
}

/// <summary>The in-trial upsell: the plans and Keep Trying.</summary>
public sealed class BravelyTrialNudge : BravelyOfferScreen
{
    public BravelyTrialNudge(OfferTheme theme) : base(theme)
    {
        ActionButton(Actions, "Keep Trying", (s, e) => KeepTryingRequested?.Invoke(s, e));
        Refresh();
    }

    public TimeSpan Remaining { get; set { field = value; Refresh(); } }
    public TimeSpan TrialAge { get; set; }

    public event EventHandler? KeepTryingRequested;

    protected override void Refresh() => RefreshOffers("Enjoying " + AppName + "?", "Your trial has " + Countdown(Remaining) + " left.");
}

/// <summary>The small trial countdown with a See Offers link.</summary>
public sealed class BravelyTrialChip : Box
{
    private readonly Label _label = Label.New("Trial");

    public BravelyTrialChip(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 8);
        Theme = theme;
        _label.Hexpand = true;
        _label.Xalign = 0;
        Append(_label);
        var offers = Button.NewWithLabel("See Offers");
        offers.AddCssClass("flat");
        offers.OnClicked += (_, _) => SeeOffersRequested?.Invoke();
        Append(offers);
    }

    public OfferTheme Theme { get; }
    public ResolvedOfferScreens? Screens { get; set; }

    public event Action? SeeOffersRequested;

    public void UpdateRemaining(TimeSpan remaining) =>
        _label.SetText(remaining > TimeSpan.Zero ? "Trial: " + BravelyScreen.Countdown(remaining) + " left" : "Trial ended");
}

/// <summary>Hosts the guided onboarding cards over <c>container</c> in <c>window</c>.</summary>
public sealed class BravelyGtkOnboardingHost(Overlay container, Gtk.Window window, OfferTheme theme)
{
    public Overlay Container { get; } = container;
    public Gtk.Window Window { get; } = window;
    public OfferTheme Theme { get; } = theme;
    public bool HostIsLight { get; set; }
}

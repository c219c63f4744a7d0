/*
 * Wraps the shared account widgets in Scry's wording for the welcome, trial, offers, expiry,
 * paywall and nudge screens, all driven by one MoneySurfaceViewModel. Each view's constructor sets
 * up its widget, turns the widget's events into view-model calls or its own events, and subscribes
 * to PropertyChanged. Refresh then copies view-model state onto the widget. Changes are posted
 * through UiDispatcher, and a change to Screens first reapplies the screen copy. The two trial
 * choosers also hold back their main button until the view-model arms it, using a redraw timed to
 * that moment. Two simpler hold views show a waiting message or an unreadable-sign-in message.
 */
using System;
using System.ComponentModel;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Scry.ViewModels;
using Gio = global::Gio;

namespace Scry.Gtk;

/// <summary>
/// The welcome screen: edge-to-edge shared chrome with Scry's words driven off the shared
/// view-model. The shared <c>BravelyWelcomeScreen</c> owns all the layout,
/// typography, stats and action hierarchy; Scry supplies only its copy.
/// </summary>
internal sealed class ScryWelcomeView : Box
{
    /// <summary>
    /// Raised when the welcome screen's own get-started event fires; the host decides what comes
    /// next.
    /// </summary>
    public event Action? GetStartedRequested;

    public ScryWelcomeView(MoneySurfaceViewModel vm, BravelyJourney journey) : base(GtkUi.NoArgs)
    {
        // Only the view-model is checked; a null journey is passed to the screen as it is.
        ArgumentNullException.ThrowIfNull(vm);
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var screen = new BravelyWelcomeScreen(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = "Your computers, from anywhere.",
            AppIcon = ScryUi.LoadLogoMark(),
            PrivacyUri = "https://publisher.example/privacy/scry",
            TermsUri = "https://publisher.example/terms/scry",
            Journey = journey,
        };
        screen.GetStartedRequested += (_, _) => GetStartedRequested?.Invoke();
        Append(screen);
    }
}

/// <summary>
/// The trial chooser in Scry's voice, driven off the shared view-model.
/// </summary>
internal sealed class ScryTrialChooserView : Box
{
    private readonly MoneySurfaceViewModel _vm;
    private readonly BravelyTrialChooser _chooser;
    /// <summary>
    /// The chooser's "Try Now, No Card Required" button, found by its label. It is null when
    /// TrialDoorHold.Find does not locate it, and Refresh then falls back to holding the whole
    /// chooser.
    /// </summary>
    private readonly Button? _tryNowDoor;
    /// <summary>
    /// Schedules a later Refresh for when the doors become armed, so the held button is released
    /// without waiting for a view-model change.
    /// </summary>
    private readonly DoorArmRedraw _armRedraw = new();

    public ScryTrialChooserView(MoneySurfaceViewModel vm, BravelyJourney journey) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new BravelyTrialChooser(vm.AppTheme)
        {
            Hexpand = true, Vexpand = true,
            AppName = vm.AppName,
            AppIcon = ScryUi.LoadLogoMark(),
            ShowQuit = true,
            Journey = journey,
            Screens = vm.Screens,
        };
        _tryNowDoor = TrialDoorHold.Find(_chooser, "Try Now, No Card Required");
        _chooser.SeeOffersRequested += (_, _) =>
        {
            // Clicks on "see offers" are ignored while the view-model is busy.
            if (!_vm.IsBusy) SeeOffersRequested?.Invoke();
        };
        _chooser.TryNowRequested += (_, _) => _vm.StartNoCardTrial();
        _chooser.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        _chooser.SignOutRequested += (_, _) => _vm.SignOut();
        _chooser.RestorePurchasesRequested += (_, _) => _vm.SyncPurchases();
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        _chooser.TermsRequested += (_, _) => _vm.OpenUrl("https://publisher.example/terms/scry");
        _chooser.PrivacyRequested += (_, _) => _vm.OpenUrl("https://publisher.example/privacy/scry");
        Append(_chooser);
        // Each time the view is mapped, the view-model is told the doors were shown before
        // anything else. The state is redrawn at once, and a redraw is scheduled using the
        // DoorsArmed check and the UntilDoorsArmed delay.
        OnMap += (_, _) =>
        {
            _vm.DoorsShown();
            Refresh();
            _armRedraw.Schedule(() => _vm.DoorsArmed, () => _vm.UntilDoorsArmed, Refresh);
        };
        _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }
    public event Action? SeeOffersRequested;

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            // Only a Screens change replaces the chooser's screen copy; every property change
            // triggers a Refresh.
            if (e.PropertyName == nameof(_vm.Screens)) _chooser.Screens = _vm.Screens;
            Refresh();
        });
    }

    private void Refresh()
    {
        // Busy when the view-model is busy. Also busy when the door button was not found and the
        // doors are not yet armed. For example, IsBusy false, _tryNowDoor null and DoorsArmed
        // false gives true. Once the button is found, this part is false and TrialDoorHold.Apply
        // holds that single button instead.
        _chooser.IsBusy = _vm.IsBusy || (_tryNowDoor is null && !_vm.DoorsArmed);
        _chooser.SignedInEmail = _vm.SignedInEmail;
        _chooser.TryNowAvailable = _vm.TryNowAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
        TrialDoorHold.Apply(_tryNowDoor, _vm.IsBusy, _vm.DoorsArmed);
    }
}

/// <summary>
/// The offers page in Scry's voice, driven off the shared view-model.
/// </summary>
internal sealed class ScryOffersView : Box
{
    private readonly MoneySurfaceViewModel _vm;
    private readonly BravelyOffersPage _page;

    public ScryOffersView(MoneySurfaceViewModel vm, BravelyJourney journey) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _page = new BravelyOffersPage(vm.AppTheme)
        {
            Hexpand = true, Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Journey = journey,
        };
        // Applies the offers cards together with the current screens. OnVmChanged repeats this
        // whenever Screens changes.
        _page.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);
        // The slot's copy is passed to RequestPurchase, which purchases directly from this page.
        _page.SlotPurchaseRequested += (_, e) => _vm.RequestPurchase(e.Copy);
        _page.BackRequested += (_, _) => _vm.OffersBack();
        _page.SyncPurchasesRequested += (_, _) => _vm.SyncPurchases();
        _page.SignOutRequested += (_, _) => _vm.SignOut();
        _page.QuitRequested += (_, _) => _vm.Quit();
        _page.ContinueInBackgroundRequested += () => _vm.ContinueInBackground();
        Append(_page);

        _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(_vm.Screens)) _page.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
            Refresh();
        });
    }

    private void Refresh()
    {
        _page.IsBusy = _vm.IsBusy;
        _page.BusySlot = _vm.BusySlot;
        _page.StatusMessage = _vm.StatusMessage;
        // Runs before Activating is set, so the overlay already has the view-model's words when
        // activation shows.
        ActivationCopy.Apply(_page.OfferView.ActivationOverlay, _vm);
        _page.Activating = _vm.IsActivating;
        _page.Origin = _vm.OffersOrigin;
    }
}

/// <summary>
/// Carries the view-model's activation header and detail onto an activation overlay, leaving
/// the overlay's own words in place while the view-model has none.
/// </summary>
internal static class ActivationCopy
{
    public static void Apply(BravelyActivationOverlay overlay, MoneySurfaceViewModel vm)
    {
        // Adapts the overlay's Header and Detail properties to the setter overload, which can also
        // be called without an overlay.
        Apply(header => overlay.Header = header, detail => overlay.Detail = detail, vm);
    }

    internal static void Apply(Action<string> setHeader, Action<string> setDetail, MoneySurfaceViewModel vm)
    {
        // An empty or null header means the view-model has no copy, so the overlay keeps its own
        // words. With a non-empty header, both lines are set, even if the detail is empty.
        if (string.IsNullOrEmpty(vm.ActivationHeader)) return;
        setHeader(vm.ActivationHeader);
        setDetail(vm.ActivationDetail);
    }
}

/// <summary>
/// The trial-expiry chooser in Scry's voice, driven off the shared view-model — extend, Buy or leave.
/// </summary>
internal sealed class ScryTrialExpiryView : Box
{
    private readonly MoneySurfaceViewModel _vm;
    private readonly BravelyTrialExpiryChooser _chooser;
    private readonly Button? _extendDoor;
    private readonly DoorArmRedraw _armRedraw = new();

    public ScryTrialExpiryView(MoneySurfaceViewModel vm, BravelyJourney journey) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new BravelyTrialExpiryChooser(vm.AppTheme)
        {
            Hexpand = true, Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Journey = journey,
            Screens = vm.Screens,
        };
        // Same fallback as the trial chooser, keyed on the "+24 Hours" button label.
        _extendDoor = TrialDoorHold.Find(_chooser, "+24 Hours");
        _chooser.SeeOffersRequested += (_, _) =>
        {
            if (!_vm.IsBusy) SeeOffersRequested?.Invoke();
        };
        _chooser.ExtendRequested += (_, _) => _vm.ExtendTrial();
        _chooser.QuitRequested += (_, _) => _vm.Quit();

        Append(_chooser);
        OnMap += (_, _) =>
        {
            _vm.DoorsShown();
            Refresh();
            _armRedraw.Schedule(() => _vm.DoorsArmed, () => _vm.UntilDoorsArmed, Refresh);
        };
        _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }
    public event Action? SeeOffersRequested;

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(_vm.Screens)) _chooser.Screens = _vm.Screens;
            Refresh();
        });
    }

    private void Refresh()
    {
        // The same hold rule as ScryTrialChooserView.Refresh, applied to the extend button.
        _chooser.IsBusy = _vm.IsBusy || (_extendDoor is null && !_vm.DoorsArmed);
        _chooser.ExtensionAvailable = _vm.ExtensionAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
        TrialDoorHold.Apply(_extendDoor, _vm.IsBusy, _vm.DoorsArmed);
    }
}

/// <summary>The final offer: subscribe, restore purchases, sign out or quit.</summary>
internal sealed class ScryFinalPaywallView : Box
{
    private readonly MoneySurfaceViewModel _vm;
    private readonly BravelyFinalPaywall _wall;

    public ScryFinalPaywallView(MoneySurfaceViewModel vm, BravelyJourney journey) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _wall = new BravelyFinalPaywall(vm.AppTheme)
        {
            Hexpand = true, Vexpand = true,
            AppName = vm.AppName,
            Journey = journey,
        };
        // Uses the Final cards; the offers page uses Offers and the nudge uses Nudge.
        _wall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);
        _wall.SlotPurchaseRequested += (_, e) => _vm.RequestPurchase(e.Copy);
        _wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchases();
        _wall.SignOutRequested += (_, _) => _vm.SignOut();
        _wall.QuitRequested += (_, _) => _vm.Quit();
        _wall.ContinueInBackgroundRequested += () => _vm.ContinueInBackground();
        Append(_wall);

        _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(_vm.Screens)) _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
            Refresh();
        });
    }

    private void Refresh()
    {
        _wall.IsBusy = _vm.IsBusy;
        _wall.BusySlot = _vm.BusySlot;
        _wall.StatusMessage = _vm.StatusMessage;
        ActivationCopy.Apply(_wall.OfferView.ActivationOverlay, _vm);
        _wall.Activating = _vm.IsActivating;
    }
}

/// <summary>The in-trial upsell.</summary>
internal sealed class ScryTrialNudgeView : Box
{
    private readonly MoneySurfaceViewModel _vm;
    private readonly BravelyTrialNudge _nudge;

    public ScryTrialNudgeView(MoneySurfaceViewModel vm, BravelyJourney journey) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _nudge = new BravelyTrialNudge(vm.AppTheme)
        {
            Hexpand = true, Vexpand = true,
            AppName = vm.AppName,
            Journey = journey,
        };
        _nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);
        // Purchases are not started here. The chosen slot's copy is raised to the host so the
        // purchase happens on the offers page.
        _nudge.SlotPurchaseRequested += (_, e) => PurchaseOnTheOffersPage?.Invoke(e.Copy);
        _nudge.KeepTryingRequested += (_, _) => _vm.KeepTrying();
        Append(_nudge);

        _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }
    public event Action<OfferSlotCopy>? PurchaseOnTheOffersPage;

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(_vm.Screens)) _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
            Refresh();
        });
    }

    private void Refresh()
    {
        _nudge.IsBusy = _vm.IsBusy;
        _nudge.BusySlot = _vm.BusySlot;
        _nudge.Remaining = _vm.TrialRemaining;
        _nudge.TrialAge = _vm.TrialAge;
    }
}

/// <summary>
/// Scry's hold face.
///
/// Quiet at first. If the wait lasts longer than <see cref="SlowRevealAfter"/>,
/// a second line appears to say the app is still checking and will keep trying
/// on its own.
/// </summary>
internal sealed class ScryHoldView : Box
{
    /// <summary>
    /// How long before <i>a slow wait</i> is named. Short enough that someone who came back
    /// to a quiet app isn't left wondering; long enough that an ordinary check never flashes it.
    /// </summary>
    internal static readonly TimeSpan SlowRevealAfter = TimeSpan.FromSeconds(10);

    private readonly Label _slow;
    private readonly Label _title;
    /// <summary>
    /// True from mapping until unmapping. The timer checks it so that a hold view hidden before the
    /// delay ends never reveals the slow line.
    /// </summary>
    private bool _armed;

    public ScryHoldView() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        Hexpand = true;
        Vexpand = true;
        Halign = Align.Center;
        Valign = Align.Center;

        if (ScryUi.LoadLogoMark() is { } mark)
        {
            var logo = Picture.NewForPaintable(mark);
            logo.SetSizeRequest(56, 56);
            logo.Halign = Align.Center;
            logo.Opacity = 0.85;
            Append(logo);
        }

        _title = Label.New("Checking your subscription…");
        _title.AddCssClass("muted");
        _title.Halign = Align.Center;
        Append(_title);

        _slow = Label.New("Still checking. We'll keep trying automatically.");
        _slow.AddCssClass("muted");
        _slow.Halign = Align.Center;
        _slow.Wrap = true;
        _slow.Visible = false;
        Append(_slow);

        OnMap += (_, _) => Arm();
        OnUnmap += (_, _) => Reset();
    }

    /// <summary>
    /// Replaces both lines; whether the slow line is visible does not change.
    /// </summary>
    internal void SetWords(string title, string slowLine)
    {
        _title.SetText(title);
        _slow.SetText(slowLine);
    }

    /// <summary>The title currently shown.</summary>
    internal string Title => _title.GetText();

    /// <summary>Whether the slow line would be visible right now.</summary>
    internal bool SlowLineVisible => _slow.Visible;

    /// <summary>
    /// Shows the slow line at once, without waiting for the timer.
    /// </summary>
    internal void RevealSlowLine() => _slow.Visible = true;

    private void Arm()
    {
        // Repeat map signals while already armed do not add a second timer.
        if (_armed) return;
        _armed = true;
        // Priority 0 is GLib's default priority. Returning false makes the timeout fire once.
        GLib.Functions.TimeoutAdd(0, (uint)SlowRevealAfter.TotalMilliseconds, () =>
        {
            if (_armed) _slow.Visible = true;
            return false;
        });
    }

    private void Reset()
    {
        // Clearing the flag makes any pending timer do nothing, and hiding the line means the next
        // map starts quiet again.
        _armed = false;
        _slow.Visible = false;
    }
}

/// <summary>
/// The unreadable-sign-in hold face: brand mark, title, the app's plain-English detail,
/// a sign-in button and a retry button, nothing else.
/// </summary>
internal sealed class ScryUnreadableHoldView : Box
{
    /// <summary>
    /// These strings are internal constants, so the same wording is available to other code in the
    /// assembly.
    /// </summary>
    internal const string TitleText = "We can't read your saved sign-in on this computer.";
    internal const string DetailText = "Sign in again to keep using Scry.";
    internal const string SignInLabel = "Sign In";
    internal const string RetryLabel = "Try Again";

    public event Action? SignInRequested;
    public event Action? RetryRequested;

    public ScryUnreadableHoldView() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        Hexpand = true;
        Vexpand = true;
        Halign = Align.Center;
        Valign = Align.Center;

        if (ScryUi.LoadLogoMark() is { } mark)
        {
            var logo = Picture.NewForPaintable(mark);
            logo.SetSizeRequest(56, 56);
            logo.Halign = Align.Center;
            logo.Opacity = 0.85;
            Append(logo);
        }

        var title = Label.New(TitleText);
        title.AddCssClass("h2");
        title.Halign = Align.Center;
        title.Justify = Justification.Center;
        title.Wrap = true;
        Append(title);

        var detail = Label.New(DetailText);
        detail.AddCssClass("muted");
        detail.Halign = Align.Center;
        detail.Wrap = true;
        Append(detail);

        var signIn = Button.NewWithLabel(SignInLabel);
        signIn.AddCssClass("cta-loud");
        // Both buttons only raise events; this view does not act on sign-in or retry itself.
        signIn.OnClicked += (_, _) => SignInRequested?.Invoke();
        Append(signIn);

        var retry = Button.NewWithLabel(RetryLabel);
        retry.AddCssClass("cta-ghost");
        retry.OnClicked += (_, _) => RetryRequested?.Invoke();
        Append(retry);
    }
}

using Gtk;
using Scry.Onboarding;
using Scry.Services;
using Scry.ViewModels;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace Scry.Gtk;

/// <summary>
/// The onboarding and money-surface window. Every surface is a page of one window,
/// swapped by a <see cref="Stack"/>, so navigating between surfaces never opens or
/// closes a window.
/// </summary>
internal sealed class OnboardingFlowWindow : Window
{
  /// <summary>
  /// The page currently shown.
  /// </summary>
  public enum Surface
  {
    Welcome,
    SignIn,
    TrialChooser,
    Offers,
    TrialExpiry,
    FinalPaywall,
    Nudge,
    Hold,
    HoldUnreadable,
  }

  readonly IOnboardingBackend _backend;
  readonly MoneySurfaceViewModel _money;
  readonly Stack _stack;
  readonly ScrySignInView _signIn;
  ScrySiwaConsentView? _consentView;
  readonly WindowReturn _return = new();

  /// <summary>Raised when the welcome page's "Get started" is chosen.</summary>
  public event Action? GetStartedRequested;

  /// <summary>Sign-in succeeded (after any consent step was confirmed).</summary>
  public event Action<bool /*interactive*/, string /*provider*/>? SignedIn;

  public event Action? ContinueToPlansRequested;
  public event Action? Entitled;
  public event Action? SignedOut;
  public event Action? KeepTryingRequested;
  public event Action? QuitRequested;
  public event Action? RerouteRequested;
  public event Action? InstallTokenCancelRequested;
  public event Action? HoldSignInRequested;
  public event Action? HoldRetryRequested;

  Surface _surface = Surface.SignIn;

  /// <summary>
  /// The last <see cref="Surface"/> the window size was applied for, so a call that
  /// doesn't change the surface skips a needless resize.
  /// </summary>
  Surface? _appliedSizeFor;

  public OnboardingFlowWindow(
    Application app,
    IOnboardingBackend backend,
    MoneySurfaceViewModel money,
    BravelyJourney? journey)
  {
    ArgumentNullException.ThrowIfNull(money);

    Application = app;
    _backend = backend;
    _money = money;

    Title = "Scry";
    // Closing hides the window instead of destroying it, so it can be presented again with its
    // pages intact.
    SetHideOnClose(true);
    SetIconName("scry");

    _stack = new Stack
    {
      Hexpand = true,
      Vexpand = true,
    };
    _stack.SetTransitionType(StackTransitionType.Crossfade);

    var welcome = new ScryWelcomeView(money, journey);
    welcome.GetStartedRequested += () => GetStartedRequested?.Invoke();
    _stack.AddNamed(welcome, "welcome");

    _signIn = new ScrySignInView(backend)
    {
      EmitLoginScreenShown = () => journey?.EmitLoginScreenShown(),
    };
    _signIn.SignedIn += OnViewSignedIn;
    _signIn.SignedOut += () => SignedOut?.Invoke();
    _signIn.ContinueToPlansRequested += () => ContinueToPlansRequested?.Invoke();
    _signIn.InstallTokenCancelRequested += () => InstallTokenCancelRequested?.Invoke();
    _stack.AddNamed(_signIn, "signin");

    var chooser = new ScryTrialChooserView(money, journey);
    chooser.SeeOffersRequested += () => ShowSurface(Surface.Offers);
    _stack.AddNamed(chooser, "chooser");

    var offers = new ScryOffersView(money, journey);
    _stack.AddNamed(offers, "offers");

    var expiry = new ScryTrialExpiryView(money, journey);
    expiry.SeeOffersRequested += () => ShowSurface(Surface.Offers, OffersOrigin.Expiry);
    _stack.AddNamed(expiry, "expiry");

    _stack.AddNamed(new ScryFinalPaywallView(money, journey), "finalwall");

    var nudge = new ScryTrialNudgeView(money, journey);
    nudge.PurchaseOnTheOffersPage += slot =>
      {
        // The nudge's purchase goes straight through the offers page; the origin is set
        // so that a back from there returns to the nudge.
        if (money.IsBusy) { return; }
        // The origin is stored before the purchase starts, so the purchase's outcome and a back
        // carry the nudge origin.
        ShowSurface(Surface.Offers, OffersOrigin.Nudge);
        money.RequestPurchase(slot);
      };
    _stack.AddNamed(nudge, "nudge");

    _stack.AddNamed(new ScryHoldView(), "hold");

    var unreadable = new ScryUnreadableHoldView();
    unreadable.SignInRequested += () => HoldSignInRequested?.Invoke();
    unreadable.RetryRequested += () => HoldRetryRequested?.Invoke();
    _stack.AddNamed(unreadable, "hold-unreadable");

    SetChild(_stack);

    // View-model callbacks may arrive off the UI thread; bounce them onto it here so
    // the handlers never need their own fence.
    money.Entitled += () => BravelyAccountGtk.UiDispatcher.Post(() => Entitled?.Invoke());
    money.SignedOut += () => BravelyAccountGtk.UiDispatcher.Post(() => SignedOut?.Invoke());
    money.QuitRequested += () => BravelyAccountGtk.UiDispatcher.Post(() => QuitRequested?.Invoke());
    money.KeepTryingRequested += () => BravelyAccountGtk.UiDispatcher.Post(() => KeepTryingRequested?.Invoke());
    money.RerouteRequested += () => BravelyAccountGtk.UiDispatcher.Post(() => RerouteRequested?.Invoke());

    // Back from an offers page returns to the surface it was opened from.
    money.OffersBackRequested += origin =>
      BravelyAccountGtk.UiDispatcher.Post(() => OnOffersBack(origin));

    OnNotify += (_, e) =>
    {
      // The window becoming active again means the person came back to it.
      if (e.Pspec.GetName() == "is-active" && IsActive)
      {
        PersonReturned();
      }
    };
    var focus = EventControllerFocus.New();
    focus.OnEnter += (_, _) => PersonReturned();
    AddController(focus);

    // The constructor sizes for sign-in directly, matching the initial _surface value.
    ApplySize(Surface.SignIn);
    SyncStack();
  }

  /// <summary>The surface shown now.</summary>
  public Surface Current => _surface;

  /// <summary>
  /// Show one of the onboarding surfaces and present the window.
  /// </summary>
  public void ShowSurface(Surface surface, OffersOrigin origin = OffersOrigin.Launch)
  {
    if (surface == Surface.Offers)
    {
      // Set before anything on the offers page runs, so its outcome carries the right origin.
      _money.OffersOrigin = origin;
    }
    _surface = surface;
    ApplySize(surface);

    // A consent page belongs to the sign-in surface; showing any other surface
    // supersedes it, so release it fully and drop its page from the stack.
    var supersedesConsent = _consentView is not null && surface != Surface.SignIn;
    // The field is cleared before SyncStack so the stack switches to the surface's page instead of
    // staying on the consent page.
    if (supersedesConsent)
    {
      _consentView = null;
    }
    SyncStack();
    if (supersedesConsent)
    {
      // The page is removed only after another child is made visible, so the stack never drops the
      // child it is showing.
      DropConsentPage();
    }

    // OnSurfaceShown returns early while a consent page is open, which is why the field had to be
    // cleared first.
    OnSurfaceShown();

    // Every surface but sign-in rearms the activation poll.
    if (surface != Surface.SignIn)
    {
      _money.RearmActivationPollOnFocus();
    }
    _return.Presented();
    Present();
  }

  /// <summary>
  /// An account is now signed in (or none is); pass it on to the sign-in page.
  /// </summary>
  public void SetAccountAware(string? signedInEmail)
  {
    // An account change makes any open sign-in consent stale.
    if (_consentView is not null)
    {
      // Same order as in ShowSurface: clear the field, switch the visible page, then remove the
      // consent page.
      _consentView = null;
      SyncStack();
      DropConsentPage();
    }
    _signIn.SetAccountAware(signedInEmail);
  }

  /// <summary>The install-token link is working (disable its button).</summary>
  public void SetInstallTokenBusy(bool busy) => _signIn.SetInstallTokenBusy(busy);

  /// <summary>The install-token account proved signed in; show the in-page routing state.</summary>
  public void ShowInstallTokenSignedIn() => _signIn.ShowSignedInRouting();

  /// <summary>
  /// Show a message on the sign-in page.
  /// </summary>
  public void ShowSignInMessage(string message) => _signIn.ShowMessage(message);

  void DropConsentPage()
  {
    var child = _stack.GetChildByName("consent");
    if (child is not null) { _stack.Remove(child); }
  }

  /// <summary>
  /// Called by <see cref="ScrySignInView"/> after a successful sign-in: either shows the
  /// consent step first or raises <see cref="SignedIn"/> right away.
  /// </summary>
  void OnViewSignedIn(bool interactive, string provider)
  {
    // Only an interactive Apple sign-in by an account not seen before gets the
    // one-time consent step; everything else routes immediately.
    if (interactive
      && _backend.MarkAccountSeenReturningWasNew(_backend.SignedInBravelyAccountId)
      && string.Equals(provider, "apple", StringComparison.Ordinal))
    {
      // SignedIn is held back here and raised only from the consent page's continue handler.
      ShowConsentStep(interactive, provider);
      return;
    }

    SignedIn?.Invoke(interactive, provider);
  }

  /// <summary>
  /// Present the sign-in consent step and hold back <see cref="SignedIn"/> until the user
  /// continues. It is a page of the stack, like every other surface.
  /// </summary>
  void ShowConsentStep(bool interactive, string provider)
  {
    var consent = new ScrySiwaConsentView(_backend);
    consent.ContinueRequested += (_, _) =>
    {
      // Clearing the field before SyncStack lets the stack leave the consent page before it is
      // removed.
      _consentView = null;
      SyncStack();
      DropConsentPage();
      SignedIn?.Invoke(interactive, provider);
    };
    _consentView = consent;
    // A second ShowConsentStep while one is open would add another child under the same name; the
    // field only tracks the newest.
    _stack.AddNamed(consent, "consent");
    // _surface is left as SignIn, so after consent SyncStack returns to the sign-in page.
    _stack.SetVisibleChildName("consent");
  }

  /// <summary>
  /// Back from an offers page: the expiry and nudge origins return there, the
  /// sign-in and hold origins ask to keep trying, and everything else returns to
  /// the trial chooser.
  /// </summary>
  void OnOffersBack(OffersOrigin origin)
  {
    switch (origin)
    {
      case OffersOrigin.Expiry:
        ShowSurface(Surface.TrialExpiry);
        break;
      case OffersOrigin.Nudge:
        ShowSurface(Surface.Nudge);
        break;
      case OffersOrigin.EntitledWithoutPlan
        or OffersOrigin.UnactHold:
        // There is no chooser to return to for these origins; keep trying instead.
        KeepTryingRequested?.Invoke();
        break;
      default:
        ShowSurface(Surface.TrialChooser);
        break;
    }
  }

  /// <summary>
  /// Confirm the state on opening a money surface (<see cref="MoneySurfaceViewModel.ConfirmOnOpen"/>)
  /// and resume a pending purchase; the sign-in surface is told it was shown.
  /// </summary>
  void OnSurfaceShown()
  {
    // While consent owns the stack no surface callbacks run; they resume when ShowSurface is next
    // called.
    if (_consentView is not null) { return; }

    switch (_surface)
    {
      case Surface.SignIn:
        _signIn.OnShown();
        break;
      case Surface.TrialChooser:
      case Surface.Offers:
      case Surface.TrialExpiry:
      case Surface.FinalPaywall:
      case Surface.Nudge:
        _money.ConfirmOnOpen(OpenSurfaceKind());
        // A pending purchase is resumed on every money surface, after its state has been
        // confirmed.
        if (_backend.HasPendingPurchase)
        {
          _money.ResumePendingPurchase();
        }
        break;
    }
  }

  /// <summary>
  /// The person came back to the window. <see cref="WindowReturn"/> decides whether this
  /// counts as a return; if so the activation poll is rearmed and the state confirmed.
  /// </summary>
  void PersonReturned()
  {
    // WindowReturn filters activation and focus-enter, which both fire on one return, so one
    // return rearms only once.
    if (!_return.Admit()) { return; }

    _money.RearmActivationPollOnFocus();
    ConfirmOnResume();
  }

  /// <summary>
  /// Confirm the state on coming back, only while a money surface is shown.
  /// </summary>
  void ConfirmOnResume()
  {
    // A return while consent is shown confirms nothing, but the poll was still rearmed by the
    // caller.
    if (_consentView is not null) { return; }

    switch (_surface)
    {
      case Surface.TrialChooser:
      case Surface.Offers:
      case Surface.TrialExpiry:
      case Surface.FinalPaywall:
      case Surface.Nudge:
        _money.ConfirmOnOpen(OpenSurfaceKind());
        break;
    }
  }

  /// <summary>
  /// The kind of money surface being opened: the offers page depends on where it was
  /// entered from, the nudge is a sheet over the app, and everything else is a wall.
  /// </summary>
  OpenMoneySurfaceKind OpenSurfaceKind()
  {
    return _surface switch
    {
      Surface.Offers => ConfirmOnOpenRule.KindFor(_money.OffersOrigin),
      Surface.Nudge => OpenMoneySurfaceKind.SheetOverTheApp,
      _ => OpenMoneySurfaceKind.Wall,
    };
  }

  void SyncStack()
  {
    // The consent page, while open, owns the stack.
    if (_consentView is not null)
    {
      _stack.SetVisibleChildName("consent");
      return;
    }

    _stack.SetVisibleChildName(_surface switch
    {
      Surface.Welcome => "welcome",
      Surface.SignIn => "signin",
      Surface.TrialChooser => "chooser",
      Surface.Offers => "offers",
      Surface.TrialExpiry => "expiry",
      Surface.FinalPaywall => "finalwall",
      Surface.Nudge => "nudge",
      Surface.Hold => "hold",
      Surface.HoldUnreadable => "hold-unreadable",
      _ => "signin",
    });
  }

  void ApplySize(Surface surface)
  {
    // No-op when the surface didn't change (see _appliedSizeFor).
    if (_appliedSizeFor == surface) { return; }
    _appliedSizeFor = surface;

    // Welcome has its own size; sign-in and the holds use the normal form; the
    // chooser and expiry pages share one size; every other surface uses the plan form.
    var step = surface switch
    {
      Surface.Welcome => OfferWindowStep.WelcomePersuasion,
      Surface.SignIn => OfferWindowStep.NormalForm,
      Surface.TrialChooser or Surface.TrialExpiry => OfferWindowStep.ChooserForm,
      Surface.Hold => OfferWindowStep.NormalForm,
      Surface.HoldUnreadable => OfferWindowStep.NormalForm,
      _ => OfferWindowStep.PlanForm,
    };

    // The size is derived from the current work area but only recomputed on a surface change, so a
    // work-area change alone doesn't resize.
    var (workWidth, workHeight) = WindowGeometry.WorkArea(this);
    var size = BravelyOfferWindowSizer.Preferred(workWidth, workHeight, step);

    SetDefaultSize(
      (int)Math.Round(size.Width),
      (int)Math.Round(size.Height));
  }
}

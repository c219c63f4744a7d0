/*
 * Hosts the sign-in view in a window and forwards its events. After an interactive Apple sign-in
 * for an account the backend reports as new, a consent view is shown first, and SignedIn is raised
 * only after the user continues.
 */
using System;
using BravelyAccount.Offer;
using Gtk;
using Scry.Onboarding;

namespace Scry.Gtk;

internal sealed class LoginFirstWindow : Window
{
    private readonly IOnboardingBackend _backend;
    private readonly ScrySignInView _view;
    /// <summary>
    /// Non-null only while the consent step replaces the sign-in view.
    /// </summary>
    private ScrySiwaConsentView? _consentView;

    public event Action<bool, string>? SignedIn;
    public event Action? ContinueToPlansRequested;

    public LoginFirstWindow(Application app, IOnboardingBackend backend)
    {
        Application = app;
        _backend = backend;
        Title = "Scry";
        // Closing hides the window instead of destroying it, so the same instance can be shown
        // again.
        SetHideOnClose(true);
        SetIconName("scry");
        ApplyPreferredSize();
        _view = new ScrySignInView(backend);
        _view.SignedIn += OnViewSignedIn;
        _view.ContinueToPlansRequested += () => ContinueToPlansRequested?.Invoke();
        SetChild(_view);
        OnShow += (_, _) => _view.OnShown();
    }

    public void SetAccountAware(string? signedInEmail)
    {
        // An open consent step is dropped and the sign-in view is shown again.
        if (_consentView != null)
        {
            _consentView = null;
            SetChild(_view);
        }
        _view.SetAccountAware(signedInEmail);
    }

    private void OnViewSignedIn(bool interactive, string? provider)
    {
        // MarkAccountSeenReturningWasNew runs on every interactive sign-in before the provider
        // check, so the account is marked as seen even for non-Apple providers.
        if (interactive && _backend.MarkAccountSeenReturningWasNew(_backend.SignedInBravelyAccountId)
            && string.Equals(provider, "apple", StringComparison.Ordinal))
        {
            ShowConsentStep(interactive, provider);
            return;
        }
        SignedIn?.Invoke(interactive, provider);
    }

    private void ShowConsentStep(bool interactive, string? provider)
    {
        var consent = new ScrySiwaConsentView(_backend);
        consent.ContinueRequested += (_, _) =>
        {
            _consentView = null;
            // The sign-in view is restored before SignedIn is raised, so the window is back in its
            // normal state if it is reused.
            SetChild(_view);
            SignedIn?.Invoke(interactive, provider);
        };
        _consentView = consent;
        SetChild(consent);
    }

    private void ApplyPreferredSize()
    {
        // The default size comes from the screen's work area and the sign-in step's preferred
        // size, rounded to whole pixels.
        var (sw, sh) = WindowGeometry.WorkArea(this);
        var size = BravelyOfferWindowSizer.Preferred(sw, sh, OfferWindowStep.SignIn);
        SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));
    }
}

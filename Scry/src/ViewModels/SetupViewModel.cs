using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scry.Onboarding;
using ScryLinuxHost.Services;

namespace Scry.ViewModels;

/// <summary>
/// View model of the post-account setup page: marketing consent (app + studio rows)
/// and the required-permissions checklist.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly IOnboardingBackend backend;
    private readonly bool isUsRegion;
    private readonly Action onDone;

    /// <summary>
    /// Only assignments through the generated properties set these flags, so the constructor's
    /// direct field writes leave both false until the user toggles a box.
    /// </summary>
    private bool appTouched;
    private bool studioTouched;

    [ObservableProperty]
    private bool _appOptIn;

    [ObservableProperty]
    private bool _studioOptIn;

    [ObservableProperty]
    private CaptureReadiness? _readiness;

    public SetupViewModel(IOnboardingBackend backend, bool isUsRegion, Action onDone)
    {
        this.backend = backend;
        this.isUsRegion = isUsRegion;
        this.onDone = onDone;

        // Region default: US starts checked; elsewhere starts unchecked.
        // The fields are set directly so the defaults do not count as a user toggle.
        _appOptIn = isUsRegion;
        _studioOptIn = isUsRegion;

        RefreshReadiness();
    }

    // ------ labels ------
    public string AppConsentLabel => "Email me Scry tips and updates.";

    public string StudioConsentLabel => "Email me about other Northwind Labs products.";

    public bool CaptureGranted => Readiness?.CaptureReady == true;

    public bool InputGranted => Readiness?.InputReady == true;

    [RelayCommand]
    private void RefreshReadiness()
    {
        Readiness = backend.ProbeCaptureReadiness();
    }

    [RelayCommand]
    private void Finish()
    {
        // Fire-and-forget upsert. Recorded methods: default_checked for untouched
        // US defaults, explicit_checkbox otherwise.
        backend.CaptureMarketingConsentAsync(
            new ConsentChoice(AppOptIn, ConsentMethodFor(AppOptIn, appTouched)),
            new ConsentChoice(StudioOptIn, ConsentMethodFor(StudioOptIn, studioTouched)));

        // Consent is sent first, then onboarding is marked complete, then the page is closed.
        backend.MarkOnboardingComplete();
        onDone();
    }

    private string ConsentMethodFor(bool optIn, bool touched)
    {
        // Only a US box still at its checked default counts as default_checked. A US user who
        // unchecks and then rechecks is recorded as explicit_checkbox.
        if (optIn && isUsRegion && !touched)
        {
            return "default_checked";
        }

        return "explicit_checkbox";
    }

    partial void OnAppOptInChanged(bool value)
    {
        appTouched = true;
    }

    partial void OnStudioOptInChanged(bool value)
    {
        studioTouched = true;
    }

    partial void OnReadinessChanged(CaptureReadiness? value)
    {
        // CaptureGranted and InputGranted are computed from Readiness and would not refresh on
        // their own. A null Readiness reads as not granted.
        OnPropertyChanged(nameof(CaptureGranted));
        OnPropertyChanged(nameof(InputGranted));
    }
}

/*
 * Drives the overlay shown while a purchase is being activated: the state enum picks the look,
 * Title and Detail carry the text, and the derived flags follow State. BeginAsync cancels any
 * earlier run, shows the activating text, then either finishes at once if the backend already
 * reports Pro or polls it, ending in Activated, Pending or Failed. A run cancelled while polling
 * returns the ownership result without touching the overlay. BeginExternal and FinishExternal let
 * a caller do the check itself and report the outcome afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Scry.Onboarding;

using ScryLinuxHost.Services;

namespace Scry.ViewModels;

public sealed partial class ActivationOverlayViewModel : ObservableObject
{
    private readonly IOnboardingBackend backend;
    /// <summary>
    /// Token source of the latest BeginAsync run. Each new run, BeginExternal and Dismiss cancel
    /// it, so only the newest run may change the overlay.
    /// </summary>
    private CancellationTokenSource? cts;

    public ActivationOverlayViewModel(IOnboardingBackend backend) => this.backend = backend;

    public enum OverlayState
    {
        Hidden,
        Activating,
        Activated,
        Pending,
        Failed,
    }

    [ObservableProperty]
    private OverlayState _state = OverlayState.Hidden;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _detail = string.Empty;

    public bool IsVisible => State != OverlayState.Hidden;

    public bool IsBusy => State == OverlayState.Activating;

    public bool CanRetry =>
        State == OverlayState.Pending || State == OverlayState.Failed;

    public async Task<bool> BeginAsync(CancellationToken external = default)
    {
        cts?.Cancel();
        // Linking lets either the caller's token or a later cancel of cts stop this poll.
        var run = CancellationTokenSource.CreateLinkedTokenSource(external);
        cts = run;

        State = OverlayState.Activating;
        Title = "Activating Pro access…";
        Detail = "Lanvabex Studios is confirming your purchase. This usually only takes a moment.";

        try
        {
            if (backend.IsPro)
            {
                MarkActivated();
                return true;
            }

            var ok = await backend.PollActivationAsync(run.Token).ConfigureAwait(true);
            // Another run, BeginExternal or Dismiss cancelled this one while it awaited. Returning
            // here keeps it from overwriting the newer text or a Hidden overlay, though the result
            // is still reported.
            if (run.IsCancellationRequested)
            {
                return ok || backend.IsPro;
            }

            if (ok || backend.IsPro)
            {
                MarkActivated();
                return true;
            }

            State = OverlayState.Pending;
            Title = "Still finishing up…";
            Detail = "Your purchase is being processed. It can take a few minutes to show up here. Nothing was lost.";
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown from the poll leaves the state alone for the same reason.
            return backend.IsPro;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "commerce",
                "ActivationOverlayViewModel.BeginAsync: unexpected fault during activation poll (showing failed state)",
                ex);
            // A fault that arrives after cancellation is only logged and does not show Failed.
            if (run.IsCancellationRequested)
            {
                return backend.IsPro;
            }

            State = OverlayState.Failed;
            Title = "We couldn't confirm your purchase yet";
            Detail = "Check your connection and try again. If you were charged, your access will appear shortly.";
            return false;
        }
    }

    public Task<bool> RetryAsync(CancellationToken external = default) => BeginAsync(external);

    public void BeginExternal()
    {
        cts?.Cancel();
        // The external flow has no token. Cancelling stops a pending BeginAsync from replacing
        // this overlay when its poll ends.
        cts = null;

        State = OverlayState.Activating;
        Title = "Activating Pro access…";
        Detail = "Lanvabex Studios is confirming your purchase. This usually only takes a moment.";
    }

    public void FinishExternal(bool owned)
    {
        // Drops a late result once the overlay was dismissed or already settled.
        if (State != OverlayState.Activating)
        {
            return;
        }

        if (owned)
        {
            MarkActivated();
            return;
        }

        State = OverlayState.Pending;
        Title = "Still finishing up…";
        Detail = "Your purchase is being processed. It can take a few minutes to show up here. Nothing was lost.";
    }

    private void MarkActivated()
    {
        State = OverlayState.Activated;
        Title = "You're all set. Pro is active.";
        Detail = "Every Pro feature is unlocked on this machine.";
    }

    public void Dismiss()
    {
        cts?.Cancel();
        State = OverlayState.Hidden;
    }

    /// <summary>
    /// The three computed properties raise no notifications of their own, so each State change
    /// announces them here.
    /// </summary>
    partial void OnStateChanged(OverlayState value)
    {
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanRetry));
    }
}

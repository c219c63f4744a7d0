/*
 * Shows a three-slot purchase offer with an activation overlay on top, and raises Entitled or
 * SignedOut so the caller can switch screens. A slot click goes to SelectSlotAsync, which asks the
 * backend for a checkout URL, opens it in the system browser, and then hands off to
 * BeginActivationAsync. BeginActivationAsync waits on the overlay view model and also accepts
 * backend.IsPro as proof of entitlement. When the window opens and the backend reports a pending
 * purchase, the pay-first claim is consumed and the same activation path runs. The isWorking flag
 * is shared by checkout creation, restore and sign-out, and activationCompleted limits completion
 * to once per window instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BravelyAccount.Offer;
using BravelyAccountAvalonia;
using Scry.Onboarding;
using Scry.ViewModels;

namespace Scry.Views;

/// <summary>The post-auth 3-slot paywall + the live activation overlay.</summary>
public partial class OfferWindow : Window
{
    /// <summary>
    /// Assigned from the constructor argument with the null-forgiving operator, so the
    /// parameterless constructor leaves it null.
    /// </summary>
    private readonly IOnboardingBackend backend;
    private readonly ActivationOverlayViewModel activation;
    private readonly BravelyOfferView offerView;
    private readonly Button syncButton;
    private readonly Button signOutButton;
    private readonly Button activationRetryButton;
    private readonly TextBlock statusText;
    /// <summary>
    /// Built once in the constructor. The same list feeds the offer view and the per-slot
    /// slot_viewed events in OnOpened.
    /// </summary>
    private readonly IReadOnlyList<OfferSlotCopy> slots;

    /// <summary>
    /// Set only after a checkout URL was opened in the browser from this window. CompleteActivation
    /// prefers it over any other slot source.
    /// </summary>
    private OfferSlot? selectedSlot;
    /// <summary>
    /// Slot passed to the latest activation run. It can be null when a stored pending slot did not
    /// map to a known value.
    /// </summary>
    private OfferSlot? activationSlot;
    private bool didTrackShown;
    /// <summary>
    /// Shared guard for SelectSlotAsync, SyncPurchasesAsync and SignOutAsync: while one of them
    /// runs, a call to any of the three returns at once.
    /// </summary>
    private bool isWorking;
    /// <summary>
    /// Never reset, so the completion telemetry and Entitled fire at most once per window instance.
    /// </summary>
    private bool activationCompleted;

    /// <summary>Scry is entitled (a selected tier reads through) → enter the app shell.</summary>
    public event Action? Entitled;

    public event Action? SignedOut;

    /// <summary>
    /// Chains to the main constructor with a null backend.
    /// </summary>
    public OfferWindow()
        : this(null)
    {
    }

    public OfferWindow(IOnboardingBackend? backend)
    {
        this.backend = backend!;
        // Receives the raw argument, which may be null, rather than the field.
        this.activation = new ActivationOverlayViewModel(backend);

        // Must run before the FindControl lookups below, because the named controls only exist
        // once the XAML is loaded.
        this.InitializeComponent();
        this.MinWidth = 640;
        this.MinHeight = 480;
        this.ApplyPreferredSize();

        // The null-forgiving lookups rely on the XAML declaring each of these names.
        this.syncButton = this.FindControl<Button>("SyncButton")!;
        this.signOutButton = this.FindControl<Button>("SignOutButton")!;
        this.activationRetryButton = this.FindControl<Button>("ActivationRetryButton")!;
        this.statusText = this.FindControl<TextBlock>("StatusText")!;
        // Binds the overlay's Border to the activation view model so its state drives the overlay.
        this.FindControl<Border>("Activation")!.DataContext = this.activation;

        // ConfigureAwait(true) keeps each continuation on the UI thread, where the handlers update
        // controls.
        this.syncButton.Click += async (_, _) => await this.SyncPurchasesAsync().ConfigureAwait(true);
        this.signOutButton.Click += async (_, _) => await this.SignOutAsync().ConfigureAwait(true);
        this.activationRetryButton.Click +=
            async (_, _) => await this.RetryActivationAsync().ConfigureAwait(true);

        this.slots = BravelyOffer.Slots("Scry", "scry", AppValueType.Productivity, true, null);
        this.offerView = new BravelyOfferView
        {
            Slots = this.slots,
            AppTheme = OfferTheme.For("scry"),
            Eyebrow = "Scry · Remote Desktop",
            Headline = "One app to control every computer you own.",
            Subhead =
                "Mac, Windows, iOS, Android, Linux — fast, secure, and always in sync. " +
                "Premium remote desktop that follows you to every device.",
        };
        // The offer view only reports which slot was requested; all purchase logic starts in
        // OnSlotPurchaseRequested.
        this.offerView.SlotPurchaseRequested += this.OnSlotPurchaseRequested;
        this.FindControl<ContentControl>("OfferHost")!.Content = this.offerView;

        // Tracking and the pending-purchase resume are deferred until the window is actually
        // shown.
        this.Opened += this.OnOpened;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Sizes the window from the primary screen's working area.</summary>
    private void ApplyPreferredSize()
    {
        var screen = this.Screens.Primary;
        var width = 1280d;
        // These 1280×800 defaults are used when there is no primary screen.
        var height = 800d;
        if (screen != null)
        {
            // Converts physical pixels to logical units. For example, a 2560×1600 working area at
            // scaling 2 gives 1280×800. A non-positive scaling is treated as 1 so the division can
            // neither fail nor flip sign.
            var scaling = screen.Scaling <= 0 ? 1d : screen.Scaling;
            width = screen.WorkingArea.Width / scaling;
            height = screen.WorkingArea.Height / scaling;
        }

        // The sizer derives the final size from the available area for the Offer step.
        var size = BravelyOfferWindowSizer.Preferred(width, height, OfferWindowStep.Offer);
        this.Width = size.Width;
        this.Height = size.Height;
    }

    /// <summary>
    /// Tracks <c>paywall_shown</c> once per window open and resumes a payment that finished in
    /// the system browser (via <c>pendingPurchase</c>: consume pay-first → activate). Runs on
    /// first show — including when returning from the browser.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // The flag keeps paywall_shown and slot_viewed to one send each, even if Opened fires
        // again.
        if (!this.didTrackShown)
        {
            this.didTrackShown = true;
            this.backend.Track("paywall_shown", new Dictionary<string, object?>
            {
                ["app_slug"] = "scry",
                ["app_type"] = "rva",
                ["slots_shown"] = 3,
                ["surface"] = "post_auth_offer",
            });
            // Sends one slot_viewed event per slot in the list, with the same fields each time.
            foreach (var s in this.slots)
            {
                this.backend.Track("slot_viewed", new Dictionary<string, object?>
                {
                    ["slot"] = s.Slot.WireValue(),
                    ["app_slug"] = "scry",
                    ["model"] = "3slot",
                });
            }
        }

        // Checked on every Opened event, outside the once-only tracking block.
        if (this.backend.HasPendingPurchase)
        {
            await this.ResumePendingPurchaseAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Resumes a payment that finished in the system browser.</summary>
    private async Task ResumePendingPurchaseAsync()
    {
        // The stored value is trimmed and upper-cased before matching. For example, " gso "
        // becomes "GSO" and maps to Gso, while null or an unknown value gives a null slot, and
        // activation still runs.
        var slot = ResolvePendingSlot(this.backend.PendingOfferSlot);
        // An empty string is passed when no claim token is stored.
        var claim = await this.backend.ConsumePayFirstClaimAsync(this.backend.PendingClaimToken ?? "")
            .ConfigureAwait(true);
        var properties = new Dictionary<string, object?>
        {
            ["app_slug"] = "scry",
        };
        if (!claim.Bound)
        {
            // Falls back to "recoverable" when the claim gives no reason.
            properties["reason"] = claim.NotBoundReason ?? "recoverable";
        }

        this.backend.Track(claim.Bound ? "account_linked" : "account_link_pending", properties);
        // Activation begins whether or not the claim was bound to the account.
        await this.BeginActivationAsync(slot).ConfigureAwait(true);
    }

    // ---- purchase request (BravelyOfferView contract) --------------------

    private async void OnSlotPurchaseRequested(object? sender, OfferSlotEventArgs e)
    {
        // Purchase requests are forwarded unchanged; the busy check lives in SelectSlotAsync.
        await this.SelectSlotAsync(e.Slot).ConfigureAwait(true);
    }

    /// <summary>Creates the pay-first session and opens Paddle checkout for the chosen tier.</summary>
    private async Task SelectSlotAsync(OfferSlot slot)
    {
        if (this.isWorking)
        {
            return;
        }

        this.isWorking = true;
        this.statusText.Text = "";
        // Marks the chosen slot as in progress in the offer view until the finally block clears
        // it.
        this.offerView.BusySlot = slot;
        this.offerView.IsBusy = true;

        this.backend.Track("slot_selected", new Dictionary<string, object?>
        {
            ["slot"] = slot.WireValue(),
            ["app_slug"] = "scry",
            ["model"] = "3slot",
        });
        this.backend.Track("checkout_started", new Dictionary<string, object?>
        {
            ["slot"] = slot.WireValue(),
            ["app_slug"] = "scry",
            ["offer_slot"] = slot.TelemetryValue(),
            ["plan"] = slot.PlanToken(),
            ["sku"] = slot.WireValue(),
        });

        // Set only after the browser launch. Activation starts below the finally block, so
        // isWorking is already cleared while the poll runs.
        var opened = false;
        try
        {
            ScryLinuxHost.Services.CheckoutResult result;
            try
            {
                result = await this.backend.OpenSlotCheckoutAsync(slot).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // An exception here is logged, shown as a generic message, and the method returns;
                // the finally block still resets the busy state.
                ScryLinuxHost.Services.DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce",
                    "OfferWindow.OpenSlotCheckoutAsync: unexpected fault during checkout session creation",
                    ex);
                this.statusText.Text = "We couldn't start your purchase. Please try again.";
                return;
            }

            // A failed result and a blank URL get the same user-facing message.
            if (!result.Succeeded || string.IsNullOrWhiteSpace(result.CheckoutUrl))
            {
                this.statusText.Text = "We couldn't start your purchase. Please try again.";
                return;
            }

            this.backend.OpenSystemBrowser(result.CheckoutUrl!);
            this.selectedSlot = slot;
            opened = true;
        }
        finally
        {
            this.isWorking = false;
            this.offerView.BusySlot = null;
            this.offerView.IsBusy = false;
        }

        if (opened)
        {
            await this.BeginActivationAsync(slot).ConfigureAwait(true);
        }
    }

    // ---- activation (paid → poll entitlement) ----------------------------

    /// <summary>Starts then runs the activation poll; completes on confirm or offers retry on timeout.</summary>
    private async Task BeginActivationAsync(OfferSlot? slot)
    {
        this.activationSlot = slot;
        // Entitled if the overlay's poll confirms, or if backend.IsPro is true once it returns.
        // Otherwise nothing further happens here, and the retry button re-enters through
        // RetryActivationAsync.
        if (await this.activation.BeginAsync() || this.backend.IsPro)
        {
            this.CompleteActivation(slot);
        }
    }

    private async Task RetryActivationAsync()
    {
        // Falls back to the checkout slot when the last activation ran without one.
        var slot = this.activationSlot ?? this.selectedSlot;
        if (await this.activation.RetryAsync() || this.backend.IsPro)
        {
            this.CompleteActivation(slot);
        }
    }

    private void CompleteActivation(OfferSlot? slot)
    {
        if (this.activationCompleted)
        {
            return;
        }

        this.activationCompleted = true;
        // selectedSlot comes first, so a checkout started in this window outranks a resumed
        // pending slot.
        var resolved = this.selectedSlot ?? slot ?? this.activationSlot;
        // purchase_completed is sent only when some slot is known, while subscription_activated
        // below is always sent.
        if (resolved is { } s)
        {
            this.backend.Track("purchase_completed", new Dictionary<string, object?>
            {
                ["slot"] = s.WireValue(),
                ["app_slug"] = "scry",
                ["offer_slot"] = s.TelemetryValue(),
                ["sku"] = s.WireValue(),
                ["plan"] = s.PlanToken(),
                ["channel"] = "paddle",
            });
        }

        this.backend.Track("subscription_activated", new Dictionary<string, object?>
        {
            ["source"] = "login_first_offer",
        });
        // Cleared so a later Opened event does not resume the same purchase again.
        this.backend.ClearPendingPurchase();
        this.activation.Dismiss();
        // Posted to the UI dispatcher rather than invoked directly, so subscribers run after the
        // current continuation finishes.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => this.Entitled?.Invoke());
    }

    // ---- restore / sign-out ----------------------------------------------

    private async Task SyncPurchasesAsync()
    {
        if (this.isWorking)
        {
            return;
        }

        this.isWorking = true;
        this.syncButton.IsEnabled = false;
        this.statusText.Text = "";
        this.backend.Track("restore_started", new Dictionary<string, object?> { ["source"] = "offer_offramp" });
        try
        {
            // The entitlement flag is refreshed from the backend before it is read on the next
            // line.
            await this.backend.RefreshIsProAsync().ConfigureAwait(true);
            if (this.backend.IsPro)
            {
                this.backend.Track("subscription_restored", new Dictionary<string, object?> { ["source"] = "offer_offramp" });
                // Unlike CompleteActivation, this invokes Entitled directly and does not set
                // activationCompleted.
                this.Entitled?.Invoke();
            }
            else
            {
                this.statusText.Text = "No active purchase found on this account.";
            }
        }
        catch (Exception ex)
        {
            ScryLinuxHost.Services.DiagnosticLogBuffer.Shared.Add(
                "warn", "commerce",
                "OfferWindow.SyncPurchasesAsync: unexpected fault during restore / entitlement sync",
                ex);
            // A fault shows the same message as simply finding no purchase, after being logged.
            this.statusText.Text = "No active purchase found on this account.";
        }
        finally
        {
            this.syncButton.IsEnabled = true;
            this.isWorking = false;
        }
    }

    private async Task SignOutAsync()
    {
        if (this.isWorking)
        {
            return;
        }

        this.isWorking = true;
        this.signOutButton.IsEnabled = false;
        try
        {
            // If this throws, SignedOut is not raised, but the finally block still re-enables the
            // button and clears the guard.
            await this.backend.SignOutAsync().ConfigureAwait(true);
            this.SignedOut?.Invoke();
        }
        finally
        {
            this.signOutButton.IsEnabled = true;
            this.isWorking = false;
        }
    }

    /// <summary>Maps a persisted pendingPurchase ("hook"/"gso"/"front_ltv") back to its slot.</summary>
    private static OfferSlot? ResolvePendingSlot(string? pending) => (pending ?? "").Trim().ToUpperInvariant() switch
    {
        "HOOK" => OfferSlot.Hook,
        "GSO" => OfferSlot.Gso,
        "FRONT_LTV" => OfferSlot.FrontLtv,
        _ => null,
    };
}

using BravelyAccount;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using ScryLinuxHost.Services;

namespace Scry.Onboarding;

/// <summary>
/// Keeps the trial chip's end time in step with the entitlement underneath. The door calls
/// this when it resumes and on its tick, and each call may ask the service again.
/// </summary>
/// <remarks>
/// Each read is bounded by <see cref="DefaultReadBudget"/>. A read that outlives its budget
/// keeps running in the background. It holds the at-most-one guard until it completes or
/// until the read interval has passed since it began.
///
/// <para>A purchase counts as pending while its checkout was opened less than
/// <see cref="PurchaseWatchWindow"/> ago. During that time reads may come as often as
/// <see cref="PendingReadInterval"/>. A resumed check whose answer is missing or still shows
/// a trial running starts a burst of re-checks, spaced by <see cref="FollowUps"/>. The burst
/// stops at the first answer showing the trial ended. One checkout gets at most
/// <see cref="MaxLaddersPerCheckout"/> bursts.</para>
/// </remarks>
public sealed class TrialChipPresenter
{
    /// <summary>The floor between two reads.</summary>
    internal static readonly TimeSpan DefaultReadInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a check waits for its confirming service read. After that the check lets the
    /// read finish in the background.
    /// </summary>
    internal static readonly TimeSpan DefaultReadBudget = TimeSpan.FromSeconds(20);

    /// <summary>How long after a checkout is opened a purchase counts as pending.</summary>
    internal static readonly TimeSpan PurchaseWatchWindow = TimeSpan.FromMinutes(10);

    /// <summary>The floor between two reads while a purchase is pending.</summary>
    internal static readonly TimeSpan PendingReadInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The waits before each re-check of a follow-up burst (3, 6, 12 and 24 seconds).
    /// </summary>
    internal static readonly TimeSpan[] FollowUps =
        [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(24)];

    /// <summary>The most follow-up bursts one checkout gets.</summary>
    internal const int MaxLaddersPerCheckout = 3;

    private readonly IOnboardingBackend _backend;
    private readonly TimeSpan _readInterval;
    private readonly TimeSpan _readBudget;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, Task> _delay;
    private readonly object _gate = new();

    // Everything below is guarded by _gate.
    private DateTimeOffset _lastRead = DateTimeOffset.MinValue;
    private bool _reading;
    private Task? _abandoned;
    private bool _following;
    private DateTimeOffset? _laddersFor;
    private int _laddersRun;

    public TrialChipPresenter(IOnboardingBackend backend)
        : this(backend, DefaultReadInterval, DefaultReadBudget, () => DateTimeOffset.UtcNow) { }

    internal TrialChipPresenter(
        IOnboardingBackend backend,
        TimeSpan readInterval,
        TimeSpan readBudget,
        Func<DateTimeOffset> now,
        Func<TimeSpan, Task>? delay = null)
    {
        _backend = backend;
        _readInterval = readInterval;
        _readBudget = readBudget;
        _now = now;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// The trial's end as the chip should show it. It is set while a trial is running and
    /// cleared once none is. <see cref="Changed"/> announces each new value.
    /// </summary>
    public DateTimeOffset? Expiry { get; private set; }

    public event Action<DateTimeOffset?>? Changed;

    /// <summary>
    /// Applies the cached answer, then asks again while a trial is shown. It does not ask
    /// when the last read is younger than the floor or a read is already in flight. This is
    /// fire and forget: a failed read keeps the last resolved answer.
    /// </summary>
    public void Check(TrialChipCheck reason) => _ = CheckAsync(reason);

    internal async Task CheckAsync(TrialChipCheck reason)
    {
        // The cached access snapshot is applied first, without asking the service.
        Apply(_backend.Access);

        // With no trial shown there is nothing to keep in step.
        if (Expiry is null) return;

        var kind = ReadKind(reason);
        // A wake with no read kind applies the cache and stops without asking.
        if (kind is not { } readKind) return;

        var now = _now();
        var pending = PurchasePending(now);
        // While a purchase is pending, reads may come as often as the pending floor.
        var floor = pending && _readInterval > PendingReadInterval ? PendingReadInterval : _readInterval;

        // Whether this check asked decides the follow-up below. A check that could not ask,
        // because of the floor or a held guard, always follows up.
        AccessState? answer = null;
        var asked = TryBeginRead(now, floor);
        if (asked)
        {
            answer = await ReadAsync(readKind).ConfigureAwait(false);
        }

        // During a pending purchase, a resumed check keeps asking while the answer is missing
        // or still shows a trial running.
        if (reason == TrialChipCheck.Resumed && pending && (!asked || answer is null or { Kind: AccessStateKind.Entitled }))
        {
            await FollowUpAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Claims the read, but only when enough time has passed since the last read and no
    /// read is in flight. The claim is taken under the gate.
    /// </summary>
    private bool TryBeginRead(DateTimeOffset now, TimeSpan floor)
    {
        lock (_gate)
        {
            if (_reading) return false;
            if (now - _lastRead < floor) return false;

            // A read the budget walked away from still holds the guard. It releases the
            // guard when it completes or when the read interval has passed since it began.
            var abandoned = _abandoned;
            // Past the read interval since it began, a hung read no longer blocks. With the 30
            // second default, a read stuck at 20 seconds still blocks, and at 30 seconds it is
            // passed over.
            if (abandoned is { IsCompleted: false } && now - _lastRead < _readInterval) return false;
            _abandoned = null;

            _reading = true;
            // The stamp is taken when the read is claimed, not when it finishes, so a slow read
            // still counts toward the floor.
            _lastRead = now;
            return true;
        }
    }

    /// <summary>
    /// A checkout that has been opened and is still inside the watch window. A checkout time
    /// that lies in the future does not count.
    /// </summary>
    private bool PurchasePending(DateTimeOffset now)
    {
        return _backend.CheckoutOpenedAt is { } opened
            && now >= opened
            && now - opened < PurchaseWatchWindow;
    }

    /// <summary>
    /// Reads access within the read budget. On success the fresh snapshot is posted to the
    /// UI thread to be applied, and it is returned. On failure the cached snapshot stays and
    /// <c>null</c> is returned.
    /// </summary>
    private async Task<AccessState?> ReadAsync(BravelyEntitlementReadKind kind)
    {
        Task<AccessState>? request = null;
        try
        {
            request = _backend.ReadAccessAsync(kind);
            var access = await request.WaitAsync(_readBudget).ConfigureAwait(false);
            // The fresh answer is applied on the UI thread, so Expiry and Changed are only touched
            // there; the caller still gets the answer straight away.
            UiDispatcher.Post(() => Apply(access));
            return access;
        }
        catch (Exception failure)
        {
            // A budget that ran out while the call is still running leaves that call holding
            // the guard as the abandoned read.
            if (failure is TimeoutException && request is { IsCompleted: false })
            {
                lock (_gate)
                {
                    // Only a timeout with the call still running is recorded; a call that faulted
                    // on its own has nothing left to wait for.
                    _abandoned = request;
                }
            }

            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "commerce",
                "TrialChipPresenter: the trial chip's confirming read failed; the last resolved answer stands",
                failure);
            return null;
        }
        finally
        {
            lock (_gate)
            {
                // The in-flight flag drops on every path, including an abandoned read, which from
                // then on blocks only through _abandoned.
                _reading = false;
            }
        }
    }

    /// <summary>
    /// Re-checks while a checkout is pending, so the chip catches up when the answer that
    /// followed the purchase was not yet settled. Only one burst runs at a time, and one
    /// checkout gets at most <see cref="MaxLaddersPerCheckout"/> bursts.
    /// </summary>
    private async Task FollowUpAsync()
    {
        lock (_gate)
        {
            if (_following) return;

            // A different checkout starts a fresh count of bursts.
            var opened = _backend.CheckoutOpenedAt;
            // Bursts are counted per checkout time, so a new checkout, or a cleared one, resets
            // the count to zero.
            if (_laddersFor != opened)
            {
                _laddersFor = opened;
                _laddersRun = 0;
            }

            if (_laddersRun >= MaxLaddersPerCheckout) return;
            // The count goes up when a burst starts, not when it finishes, so a burst that ends
            // early still uses one of the three.
            _laddersRun++;

            // Claimed under the same lock as the count, so two resumed checks can never start two
            // bursts at once.
            _following = true;
        }

        try
        {
            foreach (var wait in FollowUps)
            {
                // With the default waits a full burst spans 3 + 6 + 12 + 24 = 45 seconds, plus the
                // time its reads take.
                await _delay(wait).ConfigureAwait(false);

                // The cached snapshot is applied on the UI thread before the Expiry test below, so
                // the test sees the latest cached answer.
                await UiDispatcher.InvokeAsync(() => Apply(_backend.Access)).ConfigureAwait(false);

                // No trial shown any more ends the burst.
                if (Expiry is null) return;

                // A purchase that is no longer pending ends the burst too.
                var now = _now();
                if (!PurchasePending(now)) return;

                // A forced read that shows the trial ended also ends the burst.
                if (TryBeginRead(now, TimeSpan.Zero)
                    && await ReadAsync(BravelyEntitlementReadKind.Forced).ConfigureAwait(false)
                         is { Kind: not AccessStateKind.Entitled })
                {
                    return;
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                _following = false;
            }
        }
    }

    /// <summary>
    /// Applies the expiry that the backend's access snapshot stands for, and announces it
    /// only when it changes. Only a running trial has an expiry the chip counts down to.
    /// </summary>
    private void Apply(AccessState access)
    {
        var expiry = access.Kind == AccessStateKind.Entitled ? access.ExpiresAt : (DateTimeOffset?)null;
        // Equal values are not announced again, so repeated checks with an unchanged answer raise
        // no Changed.
        if (expiry == Expiry) return;

        Expiry = expiry;
        Changed?.Invoke(expiry);
    }

    /// <summary>A wake the chip has reason to ask about, and the freshness each of them needs.</summary>
    private static BravelyEntitlementReadKind? ReadKind(TrialChipCheck reason) => reason switch
    {
        TrialChipCheck.Resumed => BravelyEntitlementReadKind.Forced,
        TrialChipCheck.Ticked => BravelyEntitlementReadKind.Current,
        _ => null,
    };
}

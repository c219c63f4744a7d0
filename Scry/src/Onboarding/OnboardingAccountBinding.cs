using System;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount.Onboarding;
using ScryLinuxHost.Services;

namespace Scry.Onboarding;

/// <summary>
/// Binds the foundation's native per-account onboarding state to the signed-in
/// account.
///
/// <para>Signed out the foundation uses its own singleton; signed in it uses a per
/// (app, account) store, and a later switch to another account MUST rebind. Scry's
/// pre-V2 finished setup is mirrored into the account's `FirstRunCompleted` when
/// the state is loaded, so a returning user with setup already done never relives
/// onboarding.</para>
/// </summary>
internal sealed class OnboardingAccountBinding
{
    /// <summary>
    /// Onboarding's default storage bound: a timed-out binding leaves the
    /// signed-out onboarding store bound, exactly what the launch would have done
    /// without an account.
    /// </summary>
    public static readonly TimeSpan DefaultStorageBound = TimeSpan.FromSeconds(10);

    private readonly IOnboardingStateStore _store;
    private readonly Func<string?> _signedInAccountId;
    private readonly Func<bool> _preV2SetupFinished;
    private readonly TimeSpan _storageBound;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private bool _hasBound;
    private string? _boundAccountId;

    public OnboardingAccountBinding(
        IOnboardingStateStore store,
        Func<string?> signedInAccountId,
        Func<bool> preV2SetupFinished,
        TimeSpan? storageBound = null)
    {
        // All three inputs are required; the storage bound alone may be omitted and then defaults
        // to ten seconds.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _signedInAccountId = signedInAccountId ?? throw new ArgumentNullException(nameof(signedInAccountId));
        _preV2SetupFinished = preV2SetupFinished ?? throw new ArgumentNullException(nameof(preV2SetupFinished));
        _storageBound = storageBound ?? DefaultStorageBound;
    }

    public IOnboardingStateStore Store => _store;

    public async Task BindAsync(CancellationToken ct = default)
    {
        // One gate serialises binding and loading, so a load never reads between SetAccountAsync
        // and the bound id being recorded.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await BindLockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// <see cref="BindAsync"/> capped at the storage bound: a timed-out bind simply
    /// leaves the signed-out onboarding store bound.
    /// </summary>
    public async Task BindWithinBoundAsync(CancellationToken ct = default)
    {
        try
        {
            // WaitAsync stops waiting at the bound but does not cancel the bind itself; it keeps
            // running and still holds the gate until it finishes.
            await BindAsync(ct).WaitAsync(_storageBound, ct).ConfigureAwait(false);
        }
        catch (TimeoutException timeout)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "onboarding",
                "Binding the signed-in account to onboarding state did not finish in time",
                timeout);
        }
    }

    /// <summary>
    /// The onboarding state loaded AFTER binding, so its answer belongs to the
    /// signed-in account rather than to a signed-out read. Bounded: a stalled store
    /// yields <c>null</c> instead of holding the launch.
    /// </summary>
    public async Task<OnboardingState?> LoadForRoutingAsync(CancellationToken ct = default)
    {
        try
        {
            // A timeout returns null so the caller holds rather than routing; cancellation through
            // ct still throws.
            return await LoadCoreAsync(ct).WaitAsync(_storageBound, ct).ConfigureAwait(false);
        }
        catch (TimeoutException timeout)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "onboarding",
                "Onboarding state did not answer in time; holding rather than routing on a guess",
                timeout);
            return null;
        }
    }

    private async Task<OnboardingState?> LoadCoreAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Binding again inside the same gate makes the load follow whichever account is signed
            // in right now, including a switch since the last bind.
            await BindLockedAsync(ct).ConfigureAwait(false);
            var state = await _store.LoadAsync(ct).ConfigureAwait(false);
            return await AdoptPreV2SetupLockedAsync(state, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task BindLockedAsync(CancellationToken ct)
    {
        var id = _signedInAccountId();
        // Whitespace ids are folded to null so that blank and signed-out bind to the same
        // signed-out store.
        if (string.IsNullOrWhiteSpace(id))
            id = null;

        // The first call always binds, even for a null id, because _hasBound starts false; later
        // calls skip when the id is unchanged.
        if (_hasBound && string.Equals(id, _boundAccountId, StringComparison.Ordinal))
            return;

        await _store.SetAccountAsync(id, ct).ConfigureAwait(false);
        // The id is recorded only after SetAccountAsync succeeds, so a failed switch is retried on
        // the next call.
        _boundAccountId = id;
        _hasBound = true;
    }

    private async Task<OnboardingState> AdoptPreV2SetupLockedAsync(OnboardingState state, CancellationToken ct)
    {
        // Already finished in either flag: the legacy check is skipped and nothing is written.
        if (state.FirstRunCompleted || state.OnboardingCompleted)
            return state;

        bool legacy;
        try
        {
            // A throwing legacy check counts as not finished, so the user sees onboarding rather
            // than a failed load.
            legacy = _preV2SetupFinished();
        }
        catch
        {
            legacy = false;
        }

        if (!legacy)
            return state;

        if (_boundAccountId is null)
            return state with { FirstRunCompleted = true };

        // Signed in, both flags are set and persisted under the bound account.
        var adopted = state with { FirstRunCompleted = true, OnboardingCompleted = true };
        try
        {
            await _store.SaveAsync(adopted, ct).ConfigureAwait(false);
        }
        catch (Exception saveFault) when (!ct.IsCancellationRequested)
        {
            // Best-effort persist: the adoption still stands for THIS launch; the
            // next launch re-adopts.
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "onboarding",
                "Could not record the pre-v2 setup for this account; this launch still routes as finished",
                saveFault);
        }

        // The adopted state is returned even when the save failed, so this launch routes as
        // finished either way.
        return adopted;
    }
}

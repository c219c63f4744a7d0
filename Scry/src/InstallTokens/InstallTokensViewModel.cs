namespace Scry.InstallTokens;

using BravelyAccount;

/// <summary>
/// One row's worth of text and state.
/// </summary>
internal sealed record InstallTokenRow(string Id, string Name, string Hint, string Status, bool CanRevoke);

/// <summary>
/// Created null with Error null means nothing to report: a busy click or a discarded token.
/// </summary>
internal sealed record InstallTokenCreateResult(BravelyCreatedInstallToken Created, string Error)
{
    public bool Succeeded => Created is not null;

    // The pane was closed before the server answered, so the token was
    // revoked instead of shown — neither success nor a user-facing failure.
    public bool Discarded { get; init; }

    public override string ToString() => Succeeded ? "Created " + Created.Id : "Failed: " + Error;
}

/// <summary>
/// The Install Tokens pane's state and actions, with none of the widgets.
///
/// Actions return their outcome instead of writing a banner, and refresh on
/// the way out.
/// </summary>
internal sealed class InstallTokensViewModel
{
    readonly IInstallTokenService _service;
    readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Replaced whole on each successful list; on failure the previous tokens stay shown next to
    /// the error.
    /// </summary>
    IReadOnlyList<BravelyInstallTokenSummary> _tokens = [];
    string _listError;
    string _actionError;

    // One enumeration at a time: a caller that lands while a refresh is
    // already running asks it to go around again instead of starting another.
    int _refreshing;
    bool _refreshAgain;

    public InstallTokensViewModel(IInstallTokenService service, Func<DateTimeOffset> now = null) {
        _service = service;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Fires after anything a bound widget would read has changed.</summary>
    public event Action Changed;

    public bool IsLoading { get; private set; } = true;

    /// <summary>
    /// Built fresh on every read with the current time, so status and revocability can change
    /// between reads without a refresh.
    /// </summary>
    public IReadOnlyList<InstallTokenRow> Rows {
        get {
            var now = _now();
            return [..
                _tokens
                .OrderByDescending(t => t.CreatedAt)
                .Select(t => new InstallTokenRow(t.Id, InstallTokenText.Name(t), InstallTokenText.Hint(t), InstallTokenText.Status(t, now), InstallTokenText.IsActive(t, now)))
            ];
        }
    }

    public bool IsBusy { get; private set; }

    /// <summary>Something for the bottom of the pane — load or action failure.</summary>
    public string Error => _actionError ?? _listError;

    /// <summary>
    /// Needs at least two revocable tokens; with one, the single-row revoke covers it.
    /// </summary>
    public bool CanRevokeAll => Rows.Count(r => r.CanRevoke) > 1;

    public async Task RefreshAsync(CancellationToken ct = default) {
        // 0 means idle and 1 means running; a caller that loses the swap only sets the flag and
        // returns before the running loop has finished.
        if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) {
            _refreshAgain = true;
            return;
        }

        try {
            do {
                // Cleared before the await, so a request that lands during this list triggers one
                // more pass.
                _refreshAgain = false;
                try {
                    _tokens = await _service.ListAsync(ct);
                    _listError = null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    throw;
                }
                catch (Exception ex) {
                    _listError = InstallTokenText.ForException(ex);
                }

                // Set even on failure, so the pane stops showing loading once any answer arrives.
                IsLoading = false;
                Changed?.Invoke();
            } while (_refreshAgain && !ct.IsCancellationRequested);
        }
        finally {
            // Released last; a request arriving after the loop's final check but before this line
            // is dropped.
            Volatile.Write(ref _refreshing, 0);
        }
    }

    public async Task<InstallTokenCreateResult> CreateAsync(
        int expiryIndex, int uses, string label, CancellationToken ct = default,
        Func<bool> stillShown = null)
    {
        // Checked before the busy test, so bad input is reported even while another action runs.
        if (expiryIndex < 0 || expiryIndex >= InstallTokenText.ExpiryChoices.Count)
            return new(null, "Choose an expiry between 10 minutes and 7 days.");
        if (uses is < InstallTokenText.MinUses or > InstallTokenText.MaxUses)
            return new(null, "Choose between 1 and 25 uses.");

        var trimmed = label?.Trim();
        if (trimmed is not null && trimmed.Length > InstallTokenText.MaxLabelLength)
            return new(null, "That label can't be used. Keep it to 64 characters.");
        if (IsBusy)
            return new(null, null);

        IsBusy = true;
        Changed?.Invoke();
        try {
            var created = await _service.CreateAsync(
                InstallTokenText.ExpiryChoices[expiryIndex].Minutes, uses,
                string.IsNullOrEmpty(trimmed) ? null : trimmed, ct);

            // The pane can be closed while the call is in flight; revoke the
            // token rather than leave one behind that was never shown.
            if (stillShown is not null && !stillShown()) {
                // Not cancellable, so the revoke still goes out if the caller's token was
                // cancelled meanwhile; its failure is ignored.
                try { await _service.RevokeAsync(created.Id, CancellationToken.None); }
                catch { }
                return new(null, null) { Discarded = true };
            }

            return new(created, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        }
        catch (Exception ex) {
            return new(null, InstallTokenText.ForException(ex));
        }
        finally {
            IsBusy = false;
            Changed?.Invoke();
            // Fire-and-forget refresh so the list shows the new or revoked token; its failures are
            // recorded in the list error, not here.
            _ = RefreshAsync(CancellationToken.None);
        }
    }

    public Task RevokeAsync(string id) =>
        RunActionAsync(ct => _service.RevokeAsync(id, ct));

    public Task RevokeAllAsync() =>
        RunActionAsync(ct => _service.RevokeAllAsync(ct));

    async Task RunActionAsync(Func<CancellationToken, Task> action) {
        if (IsBusy)
            return;

        IsBusy = true;
        // Only action errors are cleared; a list error stays until the next successful list.
        _actionError = null;
        Changed?.Invoke();
        try {
            // Deliberately uncancelled once a user clicks.
            await action(CancellationToken.None);
        }
        catch (Exception ex) {
            _actionError = InstallTokenText.ForException(ex);
        }
        finally {
            IsBusy = false;
            Changed?.Invoke();
        }

        // Outside the finally, so it also runs after a failed action.
        await RefreshAsync();
    }
}

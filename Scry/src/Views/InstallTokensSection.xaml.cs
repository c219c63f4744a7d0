/*
 * Lists the attached account's install tokens and lets a person create them, revoke one, or revoke
 * all. Nothing loads until Attach supplies an account. After that, RefreshAsync fetches the list,
 * records when it did, and hands the tokens to ShowTokens, which builds the rows and sets the
 * buttons. Revokes run through ActAsync, which uses _acting and disabled rows to keep a second
 * action from starting, and then refreshes. _refreshing stops loads from overlapping.
 */
using System.Windows;
using System.Windows.Controls;
using BravelyAccount;

namespace Scry.Views;

public partial class InstallTokensSection
{
    /// <summary>
    /// Refreshes triggered by visibility are skipped within this window of the last successful
    /// load. For example, a load at t=0 followed by the section reappearing at t=1.5s gives 1.5s
    /// &lt; 2s, so no call is made.
    /// </summary>
    private static readonly TimeSpan RefreshFloor = TimeSpan.FromSeconds(2);

    private IInstallTokenAccount? _account;
    /// <summary>
    /// Attach can replace this clock. It drives both the staleness check and the status text from
    /// InstallTokenCopy.Status.
    /// </summary>
    private Func<DateTimeOffset> _now = static () => DateTimeOffset.UtcNow;
    /// <summary>
    /// MinValue makes the first staleness check always pass.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// A 0/1 flag swapped atomically, so a RefreshAsync started while another is in flight returns
    /// at once.
    /// </summary>
    private int _refreshing;
    /// <summary>
    /// ShowTokens reads this, so rows rebuilt during a revoke keep CanAct false.
    /// </summary>
    private bool _acting;

    public InstallTokensSection()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) _ = RefreshIfStaleAsync();
        };
    }

    internal void Attach(IInstallTokenAccount account, Func<DateTimeOffset>? now = null)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        if (now != null) _now = now;
        if (IsVisible) _ = RefreshAsync();
    }

    internal async Task RefreshAsync()
    {
        var account = _account;
        // Exchange sets the flag and returns its previous value. A previous value of 1 means
        // another refresh owns the load.
        if (account == null || Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        try
        {
            // The spinner appears only when the list is empty; later refreshes keep the existing
            // rows visible.
            if (TokenList.Items.Count == 0)
                ShowStatus("Loading your install tokens…", busy: true);

            // After 20 seconds the token cancels, the cancellation surfaces as an exception, and
            // the catch path shows the error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Resuming on the captured context keeps ShowTokens on the UI thread that owns the
            // controls.
            var tokens = await account.ListAsync(cts.Token).ConfigureAwait(true);
            // This is set only on success, so after a failure the next visibility change still
            // counts as stale.
            _lastRefresh = _now();
            ShowTokens(tokens);
        }
        catch (Exception ex)
        {
            Shared.Logging.DiagnosticLogBuffer.Shared.Warn("InstallTokens", $"Listing install tokens failed ({ex.GetType().Name})");
            ShowStatus(InstallTokenCopy.WithoutTryAgain(InstallTokenCopy.ForException(ex)), busy: false, retry: true);
        }
        finally
        {
            Volatile.Write(ref _refreshing, 0);
        }
    }

    private Task RefreshIfStaleAsync() =>
        _now() - _lastRefresh >= RefreshFloor ? RefreshAsync() : Task.CompletedTask;

    internal void ShowTokens(IReadOnlyList<BravelyInstallTokenSummary> tokens)
    {
        var now = _now();
        // Rows are ordered newest first. The hint gets a leading ellipsis, which RevokeName strips
        // again.
        var rows = tokens
            .OrderByDescending(static t => t.CreatedAt)
            .Select(t => new Row(
                t.Id,
                string.IsNullOrWhiteSpace(t.Label) ? "Install token" : t.Label,
                "…" + t.Hint,
                InstallTokenCopy.Status(t, now),
                t.Status == "active",
                CanAct: !_acting))
            .ToList();
        TokenList.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Revoke all appears only with at least two active tokens.
        RevokeAllButton.Visibility = rows.Count(static r => r.Active) > 1 ? Visibility.Visible : Visibility.Collapsed;
        RevokeAllButton.IsEnabled = !_acting;
        CreateButton.IsEnabled = !_acting;
        ShowStatus(null, false);
    }

    /// <summary>One token row, flattened for <see cref="TokenList"/>'s <c>ItemsSource</c>.</summary>
    internal sealed record Row(string Id, string Title, string Hint, string Status, bool Active, bool CanAct)
    {
        /// <summary>Only an active token can be revoked again.</summary>
        public Visibility RevokeVisibility => Active ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// With Title "Laptop" and Hint "…ab12", this gives "Revoke Laptop ending ab12".
        /// </summary>
        public string RevokeName => $"Revoke {Title} ending {Hint.TrimStart('…')}";
    }

    internal void ShowStatus(string? message, bool busy, bool retry = false)
    {
        // A null or blank message hides the whole row, so ShowStatus(null, false) resets it.
        StatusRow.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = message ?? string.Empty;
        StatusSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (_account == null) return;
        InstallTokenDialog.Show(Window.GetWindow(this)!, _account);
        _ = RefreshAsync();
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the token id; anything else is ignored.
        if ((sender as Button)?.Tag is not string id) return;
        await RevokeAsync(id);
    }

    /// <summary>Revoking a single token asks nothing first.</summary>
    internal async Task RevokeAsync(string id)
    {
        var account = _account;
        if (account == null || _acting) return;
        await ActAsync(ct => account.RevokeAsync(id, ct));
    }

    private async void RevokeAll_Click(object sender, RoutedEventArgs e)
    {
        var account = _account;
        if (account == null || _acting) return;
        // Only revoke all asks for confirmation. Choosing Cancel leaves everything unchanged.
        if (!ScryDialog.Confirm(Window.GetWindow(this)!, "Revoke all install tokens?",
                "Unused tokens stop working right away. Computers they already signed in stay signed in.",
                "Revoke all", "Cancel", true))
            return;
        await ActAsync(ct => account.RevokeAllAsync(ct));
    }

    private async Task ActAsync(Func<CancellationToken, Task> action)
    {
        _acting = true;
        SetRowsEnabled(false);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await action(cts.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Shared.Logging.DiagnosticLogBuffer.Shared.Warn("InstallTokens", $"Revoking install tokens failed ({ex.GetType().Name})");
            // On failure, the rows are re-enabled and the error is shown without a retry button.
            // The list is not reloaded.
            _acting = false;
            SetRowsEnabled(true);
            ShowStatus(InstallTokenCopy.ForException(ex), false);
            return;
        }
        // The flag is cleared before refreshing so ShowTokens builds rows with CanAct true.
        _acting = false;
        await RefreshAsync();
    }

    /// <summary>
    /// A revoke in flight must not let a second one start: the list stays put (it goes stale, and the
    /// refresh at its end fixes it) until the call comes back.
    /// </summary>
    private void SetRowsEnabled(bool enabled)
    {
        if (TokenList.ItemsSource is IEnumerable<Row> rows)
            TokenList.ItemsSource = rows.Select(r => r with { CanAct = enabled }).ToList();
        RevokeAllButton.IsEnabled = enabled;
        CreateButton.IsEnabled = enabled;
    }
}

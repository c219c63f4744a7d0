using System.Text.Json;

namespace ScryLinuxHost.Services;

/// <summary>A marketing-consent answer and how it was given ("default_checked", "explicit_checkbox", ...).</summary>
public sealed record ConsentChoice(bool OptIn, string Method);

/// <summary>
/// The client's onboarding memory: whether onboarding finished, whether sharing was chosen, a pay-first purchase
/// waiting to be bound, and the accounts seen on this computer. One JSON file per user
/// (<c>$XDG_CONFIG_HOME/scry/onboarding.json</c>), written on each change.
/// </summary>
public sealed class OnboardingPreferences
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Data _data;

    public OnboardingPreferences(string? path = null)
    {
        _path = path ?? Path.Combine(Path.GetDirectoryName(GuiSettingsStore.DefaultPath())!, "onboarding.json");
        try { _data = File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new() : new(); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "OnboardingPreferences: " + _path + " unreadable; starting fresh", ex);
            _data = new();
        }
    }

    public bool OnboardingCompleted => _data.OnboardingCompleted;
    public bool ShareEnabled { get => _data.ShareEnabled; set => Change(d => d.ShareEnabled = value); }
    public string? PendingClaimToken => _data.PendingClaimToken;
    public string? PendingProvisionalId => _data.PendingProvisionalId;
    public string? PendingOfferSlot => _data.PendingOfferSlot;
    public bool HasPendingPurchase => !string.IsNullOrWhiteSpace(_data.PendingClaimToken);

    public void MarkCompleted() => Change(d => d.OnboardingCompleted = true);

    public void ClearPendingPurchase() => Change(d => d.PendingClaimToken = d.PendingProvisionalId = d.PendingOfferSlot = null);

    /// <summary>Records that <paramref name="accountId"/> signed in here; true when it had not before.</summary>
    public bool MarkAccountSeenReturningWasNew(string accountId)
    {
        lock (_gate)
        {
            if (_data.SeenAccounts.Contains(accountId)) return false;
            Change(d => d.SeenAccounts.Add(accountId));
            return true;
        }
    }

    private void Change(Action<Data> change)
    {
        lock (_gate)
        {
            change(_data);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_data));
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "OnboardingPreferences: saving " + _path + " failed", ex);
            }
        }
    }

    private sealed class Data
    {
        public bool OnboardingCompleted { get; set; }
        public bool ShareEnabled { get; set; }
        public string? PendingClaimToken { get; set; }
        public string? PendingProvisionalId { get; set; }
        public string? PendingOfferSlot { get; set; }
        public List<string> SeenAccounts { get; set; } = [];
    }
}

/// <summary>Hands the welcome screen's marketing-consent answers on; recorded as analytics events.</summary>
public sealed class MarketingConsentService(AnalyticsService analytics)
{
    public Task CaptureAsync(ConsentChoice app, ConsentChoice studio, string surface, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        analytics.Track("marketing_consent_captured", new Dictionary<string, object?>
        {
            ["surface"] = surface,
            ["app_opt_in"] = app.OptIn,
            ["app_method"] = app.Method,
            ["studio_opt_in"] = studio.OptIn,
            ["studio_method"] = studio.Method,
        });
        return Task.CompletedTask;
    }
}

/// <summary>Hands the sign-up consent box's answer on; recorded as an analytics event.</summary>
public sealed class SignupConsentService(AnalyticsService analytics)
{
    public Task SubmitAsync(bool marketingOptIn, bool defaultChecked, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        analytics.Track("signup_consent_submitted", new Dictionary<string, object?>
        {
            ["marketing_opt_in"] = marketingOptIn,
            ["default_checked"] = defaultChecked,
        });
        return Task.CompletedTask;
    }
}

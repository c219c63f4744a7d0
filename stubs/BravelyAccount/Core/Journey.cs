// Stand-in for the maker's account library (onboarding journey analytics), written from this project's calls.
// Nothing is sent anywhere: the journey keeps the events it emitted in memory.
using System.Text;

namespace BravelyAccount.Onboarding;

/// <summary>The app's onboarding analytics trail.</summary>
public sealed class BravelyJourney(HttpClient? httpClient, string appSlug, string platform, object? appVersion, string libVersion)
{
    private readonly List<(string Name, string? Value)> _events = [];

    public string AppSlug { get; } = appSlug;

    public string Platform { get; } = platform;

    public string AppVersion { get; } = appVersion?.ToString() ?? "";

    public string LibVersion { get; } = libVersion;

    /// <summary>The events emitted so far, oldest first.</summary>
    public IReadOnlyList<(string Name, string? Value)> Events { get { lock (_events) { return _events.ToList(); } } }

    public void EmitLoginScreenShown() => Emit("login_screen_shown");

    public void EmitTrialChooserShown(bool tryNowShown) => Emit("trial_chooser_shown", tryNowShown ? "try_now" : "offers_only");

    public void EmitTrialExpiryChooserShown() => Emit("trial_expiry_chooser_shown");

    public void EmitTrialChooserChoice(TrialChooserChoice choice) => Emit("trial_chooser_choice", choice.ToString());

    public void EmitTrialExpiryChoice(TrialExpiryChoice choice) => Emit("trial_expiry_choice", choice.ToString());

    /// <summary>
    /// Emits the durable first-value event once per install: true the first time
    /// <paramref name="action"/> is delivered, false once <paramref name="storage"/> records it.
    /// </summary>
    public async Task<bool> TryEmitFirstValueAsync(string action, IBravelyStorage storage, CancellationToken ct = default)
    {
        var key = "journey.first_value.v1." + action;
        if (await storage.GetSecretAsync(key, ct).ConfigureAwait(false) is not null)
            return false;
        await storage.SetSecretAsync(key, Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("o")), ct).ConfigureAwait(false);
        Emit("first_value", action);
        return true;
    }

    internal void Emit(string name, string? value = null)
    {
        lock (_events) { _events.Add((name, value)); }
    }
}

public enum TrialChooserChoice
{
    TryNow,
    SeeOffers,
}

public enum TrialExpiryChoice
{
    ExtendByOneFullDay,
    SeeOffers,
}

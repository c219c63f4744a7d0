// Stand-in for the maker's account library (the onboarding experience: config, steps, state, flow), written
// from this project's calls. The flow presents each declared step through the app's IOnboardingHost.
using System.Text.Json;
using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

public enum CrossDeviceTarget
{
    SecondDevice,
    Desktop,
    Mac,
    Windows,
}

public enum CrossDeviceEmailState
{
    Idle,
    Sending,
    Sent,
    Unavailable,
}

public enum DesktopPlatform
{
    Unknown,
    Windows,
    Mac,
    Linux,
}

public static class DesktopPlatformExtensions
{
    /// <summary>The platforms a download link can be sent for, in picker order.</summary>
    public static IReadOnlyList<DesktopPlatform> All { get; } = [DesktopPlatform.Windows, DesktopPlatform.Mac, DesktopPlatform.Linux];

    public static string Label(this DesktopPlatform platform) => platform switch
    {
        DesktopPlatform.Windows => "Windows",
        DesktopPlatform.Mac => "Mac",
        DesktopPlatform.Linux => "Linux",
        _ => "Other",
    };
}

/// <summary>A plan row was tapped on a money screen.</summary>
public sealed class OfferSlotEventArgs(OfferSlotCopy copy) : EventArgs
{
    public OfferSlotCopy Copy { get; } = copy;

    public OfferSlot Slot => Copy.Slot;
}

/// <summary>Names a control of the app a guided step points at.</summary>
public sealed record AnchorRef(string Id);

public enum ExperienceStepKind
{
    CrossDevice,
    Permission,
    Guided,
}

/// <summary>One step of the onboarding experience.</summary>
public sealed record ExperienceStep(string Id, ExperienceStepKind Kind, string Title)
{
    public string? Ask { get; init; }
    public CrossDeviceTarget Target { get; init; }
    public string? Context { get; init; }
    public AnchorRef? Spotlight { get; init; }
    /// <summary>The signal (<see cref="OnboardingSignals.Fire"/>) that completes a guided step.</summary>
    public string? Action { get; init; }
    public bool Required { get; init; }

    public static ExperienceStep CrossDevice(string id, string title, CrossDeviceTarget target, string context,
        bool autoCompleteOnDownload = true)
        => new(id, ExperienceStepKind.CrossDevice, title) { Target = target, Context = context };

    public static ExperienceStep Permission(string id, string title, string permission)
        => new(id, ExperienceStepKind.Permission, title);

    public static ExperienceStep Guided(string id, string title, string ask, AnchorRef spotlight, string action, bool required = true)
        => new(id, ExperienceStepKind.Guided, title) { Ask = ask, Spotlight = spotlight, Action = action, Required = required };
}

/// <summary>The app's onboarding declaration.</summary>
public sealed class OnboardingConfig
{
    public string AppSlug { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Promise { get; set; } = "";
    public AppValueType ValueType { get; set; } = AppValueType.App;
    public IReadOnlyList<ExperienceStep> Steps { get; set; } = [];
    /// <summary>The app's mark, in whatever image form the host draws.</summary>
    public object? Lockup { get; set; }
    public bool ShowGuarantee { get; set; }
    public bool OfferSetupsOnDesktop { get; set; }
}

/// <summary>What onboarding recorded for the bound account.</summary>
public sealed record OnboardingState
{
    public static OnboardingState Empty { get; } = new();

    public bool FirstRunCompleted { get; init; }
    public bool OnboardingCompleted { get; init; }
    public DateTimeOffset? LastNudgeAt { get; init; }
    public bool AppLandedEmitted { get; init; }
}

public interface IOnboardingStateStore
{
    Task<OnboardingState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(OnboardingState state, CancellationToken ct = default);
    /// <summary>Binds the store to an account (null: the signed-out state).</summary>
    Task SetAccountAsync(string? accountId, CancellationToken ct = default);
}

/// <summary>Onboarding state kept per account in memory only.</summary>
public class InMemoryOnboardingStateStore : IOnboardingStateStore
{
    private readonly Dictionary<string, OnboardingState> _states = [];
    private string _account = "";

    public virtual Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        lock (_states) return Task.FromResult(_states.GetValueOrDefault(_account) ?? OnboardingState.Empty);
    }

    public virtual Task SaveAsync(OnboardingState state, CancellationToken ct = default)
    {
        lock (_states) _states[_account] = state;
        return Task.CompletedTask;
    }

    public Task SetAccountAsync(string? accountId, CancellationToken ct = default)
    {
        lock (_states) _account = accountId ?? "";
        return Task.CompletedTask;
    }
}

/// <summary>Onboarding state kept per account in the app's <see cref="IBravelyStorage"/>.</summary>
public sealed class StorageOnboardingStateStore(IBravelyStorage storage) : IOnboardingStateStore
{
    private string _account = "";

    private string Key => "onboarding.v1." + (_account.Length == 0 ? "signed_out" : _account);

    public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
    {
        var raw = await storage.GetSecretAsync(Key, ct).ConfigureAwait(false);
        return raw is { Length: > 0 } ? JsonSerializer.Deserialize<OnboardingState>(raw) ?? OnboardingState.Empty : OnboardingState.Empty;
    }

    public Task SaveAsync(OnboardingState state, CancellationToken ct = default)
        => storage.SetSecretAsync(Key, JsonSerializer.SerializeToUtf8Bytes(state), ct);

    public Task SetAccountAsync(string? accountId, CancellationToken ct = default)
    {
        _account = accountId ?? "";
        return Task.CompletedTask;
    }
}

/// <summary>The app's named signals (e.g. <c>first_connection</c>); a guided step completes on its action.</summary>
public sealed class OnboardingSignals
{
    public event EventHandler<string>? Fired;

    public void Fire(string action) => Fired?.Invoke(this, action);
}

/// <summary>A step handed to the host, with its place in the run.</summary>
public sealed record ExperienceStepContext(ExperienceStep Step, int Index, int Count, OnboardingConfig Config);

/// <summary>How the host ended a step.</summary>
public enum ExperienceStepOutcome
{
    Completed,
    Skipped,
    Dismissed,
}

/// <summary>The size the host gives the step card.</summary>
public enum OnboardingStepSize
{
    Compact,
    Regular,
    Large,
}

/// <summary>A window-system rectangle of an anchored control.</summary>
public readonly record struct AnchorRect(double X, double Y, double Width, double Height, int? CornerRadius = null)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public AnchorRect Inflated(double by) => this with { X = X - by, Y = Y - by, Width = Width + 2 * by, Height = Height + 2 * by };

    internal bool Intersects(AnchorRect other)
        => !IsEmpty && !other.IsEmpty && X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
}

/// <summary>The app side of the experience: it draws the step cards.</summary>
public interface IOnboardingHost
{
    /// <summary>Shows <paramref name="context"/>'s step and completes when the user ends it.</summary>
    Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct);

    Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct);

    AnchorRect? AnchorFrame(AnchorRef anchor);

    void Resize(OnboardingStepSize size);

    void SetSuppressed(bool suppressed);

    void Dismiss();
}

public enum OnboardingRunOutcome
{
    Completed,
    Dismissed,
}

public sealed record OnboardingRunResult(OnboardingRunOutcome Outcome, int StepsCompleted);

/// <summary>Runs the declared experience through the host and records progress in the state store.</summary>
public sealed class OnboardingFlow
{
    private readonly OnboardingConfig _config;
    private readonly IOnboardingHost _host;
    private readonly OnboardingSignals _signals;
    private readonly BravelyJourney? _journey;
    private readonly IOnboardingStateStore _store;
    private readonly IBravelyStorage? _storage;
    private Func<ExperienceStep, bool> _optional = step => !step.Required;
    private CancellationTokenSource? _stepCts;

    public OnboardingFlow(OnboardingConfig config, IOnboardingHost host, OnboardingSignals signals, BravelyJourney? journey,
        IOnboardingStateStore store, IBravelyStorage? storage = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _journey = journey;
        _storage = storage;
    }

    /// <summary>The flow over the manager's journey, with state bound to the signed-in account.</summary>
    public static async Task<OnboardingFlow> CreateAsync(OnboardingConfig config, IOnboardingHost host, OnboardingSignals signals,
        BravelyAccountManager manager, IBravelyStorage storage, CancellationToken ct = default)
    {
        var store = new StorageOnboardingStateStore(storage);
        await store.SetAccountAsync(manager.Account?.BravelyAccountId, ct).ConfigureAwait(false);
        return new OnboardingFlow(config, host, signals, manager.Journey, store, storage);
    }

    public void StepsOptionalWhen(Func<ExperienceStep, bool> optional) => _optional = optional ?? throw new ArgumentNullException(nameof(optional));

    public Task<OnboardingState> LoadStateAsync(CancellationToken ct = default) => _store.LoadAsync(ct);

    /// <summary>Ends the step on screen as completed; false when no step is showing.</summary>
    public bool Advance()
    {
        var cts = Volatile.Read(ref _stepCts);
        if (cts is null || cts.IsCancellationRequested) return false;
        cts.Cancel();
        return true;
    }

    /// <summary>Presents every step in order; a guided step also completes when its action's signal fires.</summary>
    public async Task<OnboardingRunResult> RunAsync(CancellationToken ct = default)
    {
        var steps = _config.Steps;
        var completed = 0;
        try
        {
            for (var i = 0; i < steps.Count; i++)
            {
                var context = new ExperienceStepContext(steps[i], i, steps.Count, _config);
                var outcome = await PresentStepAsync(context, ct).ConfigureAwait(false);
                if (outcome == ExperienceStepOutcome.Dismissed && !_optional(steps[i]))
                    return new OnboardingRunResult(OnboardingRunOutcome.Dismissed, completed);
                if (outcome == ExperienceStepOutcome.Completed)
                {
                    completed++;
                    await _host.ShowSuccessBeatAsync(context, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _host.Dismiss();
        }

        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        await _store.SaveAsync(state with { FirstRunCompleted = true, OnboardingCompleted = true }, ct).ConfigureAwait(false);
        return new OnboardingRunResult(OnboardingRunOutcome.Completed, completed);
    }

    public async Task MarkFirstRunCompletedAsync(CancellationToken ct = default)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (!state.FirstRunCompleted)
            await _store.SaveAsync(state with { FirstRunCompleted = true }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the trial nudge is due: the trial has run <see cref="ResolvedOfferScreens.NudgeCadence.FirstAfter"/>
    /// and the last nudge is at least <see cref="ResolvedOfferScreens.NudgeCadence.Every"/> old. A due answer is recorded.
    /// </summary>
    public async Task<bool> ShouldShowTrialNudgeAsync(DateTimeOffset? trialStartedAt, ResolvedOfferScreens.NudgeCadence cadence,
        CancellationToken ct = default)
    {
        if (trialStartedAt is not { } started) return false;
        var now = DateTimeOffset.UtcNow;
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (now - started < cadence.FirstAfter || state.LastNudgeAt is { } last && now - last < cadence.Every)
            return false;
        await _store.SaveAsync(state with { LastNudgeAt = now }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Emits the app-landed event once per account; false when already emitted.</summary>
    public async Task<bool> TryEmitAppLandedAsync(AccessState access, CancellationToken ct = default)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (state.AppLandedEmitted) return false;
        await _store.SaveAsync(state with { AppLandedEmitted = true }, ct).ConfigureAwait(false);
        _journey?.Emit("app_landed", access.Kind.ToString());
        return true;
    }

    public void EmitLoginScreenShown() => _journey?.EmitLoginScreenShown();

    public void EmitDownloadEmailRequested(CrossDeviceTarget target, string context, DesktopPlatform platform)
        => _journey?.Emit("download_email_requested", $"{target}/{context}/{platform}");

    private async Task<ExperienceStepOutcome> PresentStepAsync(ExperienceStepContext context, CancellationToken ct)
    {
        using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var action = context.Step.Action;
        EventHandler<string> onSignal = (_, fired) =>
        {
            if (action is not null && string.Equals(fired, action, StringComparison.Ordinal))
                stepCts.Cancel();
        };
        _signals.Fired += onSignal;
        Volatile.Write(ref _stepCts, stepCts);
        try
        {
            return await _host.PresentAsync(context, stepCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Advanced by the app or by the step's signal.
            return ExperienceStepOutcome.Completed;
        }
        finally
        {
            _signals.Fired -= onSignal;
            Interlocked.CompareExchange(ref _stepCts, null, stepCts);
        }
    }
}

using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// Scry's hosted onboarding vocabulary: the one place that says what Scry's onboarding is
/// called, which steps it declares, and the configuration handed to the SDK.
/// </summary>
public static class ScryOnboarding
{
    /// <summary>Product slug — Scry commerce/catalogue key.</summary>
    public const string AppSlug = "scry";

    /// <summary>Display name.</summary>
    public const string AppName = "Scry";

    /// <summary>Promise headline — shown during preparation and install.</summary>
    public const string Promise = "Your computers, from anywhere.";

    public const string SecondDeviceStepId = "second_device";

    public const string ConnectStepId = "connect";

    public const string SecondDeviceTitle = "Scry needs a second device";

    public const string ConnectTitle = "Connect";

    public const string ConnectAsk = "Pick your computer to see its screen right here.";

    public const string DownloadContext = "corridor";

    public const string DeviceListAnchorId = "device_list";

    /// <summary>Every declared step is optional.</summary>
    public static bool StepIsOptional(ExperienceStep step)
    {
        // The step's content is never read; only null is rejected.
        ArgumentNullException.ThrowIfNull(step);
        // Every step is optional, so no step can block the rail.
        return true;
    }

    /// <summary>The onboarding configuration for the SDK, with an optional lockup.</summary>
    public static OnboardingConfig BuildConfig(object? lockup = null) => new()
    {
        AppSlug = AppSlug,
        AppName = AppName,
        Promise = Promise,
        ValueType = AppValueType.Gain,
        Steps = Steps,
        Lockup = lockup,
        ShowGuarantee = ScryPlanScreens.ShowGuarantee,
        OfferSetupsOnDesktop = ScryPlanScreens.OfferSetupsOnDesktop,
    };

    /// <summary>
    /// Scry's declared step rail as the SDK's values: the second-device step, then the
    /// optional connect step whose action is the first-connection signal.
    /// </summary>
    public static IReadOnlyList<ExperienceStep> Steps { get; } =
    [
        ExperienceStep.CrossDevice(
            SecondDeviceStepId,
            title: SecondDeviceTitle,
            target: CrossDeviceTarget.SecondDevice,
            context: DownloadContext,
            autoCompleteOnDownload: false),

        // The connect step is the CONFIRMATION-ONLY surface: the device list IS Scry's own
        // device picker, so the step is not required.
        ExperienceStep.Guided(
            ConnectStepId,
            title: ConnectTitle,
            ask: ConnectAsk,
            spotlight: new AnchorRef(DeviceListAnchorId),
            action: ScryFirstValue.Action,
            required: false),
    ];
}

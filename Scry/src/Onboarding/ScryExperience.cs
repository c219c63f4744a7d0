using System;
using System.Collections.Generic;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// Scry's 3-step first-run experience: the second-device question; the
/// linux-readiness step; and the GUIDED first connection, whose body is the
/// pick-here tour over the connectable-machine list.
/// </summary>
internal static class ScryExperience
{
    /// <summary>Scry's shipped first-run promise.</summary>
    public const string Promise = "Your computers, from anywhere.";

    /// <summary>The second-device step's id.</summary>
    public const string CorridorStepId = "second-device";

    /// <summary>The linux-readiness step's id.</summary>
    public const string ReadinessStepId = "linux-readiness";

    /// <summary>The GUIDED first-connection step's id — the pick-here tour is its body.</summary>
    public const string ConnectStepId = "first-connection";

    /// <summary>The connectable-machine list's anchor id — the pick-here tour's target.</summary>
    public const string DeviceListAnchorId = "device_list";

    /// <summary>The second-device step's context.</summary>
    public const string CorridorContext = "corridor";

    /// <summary>Product name as onboarding copy uses it.</summary>
    public const string AppName = "Scry";

    /// <summary>The guided connection ask body — one sentence naming the anchored action.</summary>
    public const string ConnectAsk =
        "Pick your other machine from the list, then press Connect. The step finishes the "
        + "moment its screen appears here.";

    /// <summary>The shared onboarding config for Scry.</summary>
    /// <param name="lockup">The app's single mark.</param>
    public static OnboardingConfig Config(object? lockup = null)
        => new()
        {
            AppSlug = "scry",
            AppName = AppName,
            Promise = Promise,
            ValueType = AppValueType.Desktop,
            Lockup = lockup,
            // Lab offer setup is on: the paywall cards build from OfferScreensNow.
            ShowGuarantee = true,
            OfferSetupsOnDesktop = true,
            Steps = Steps(),
        };

    /// <summary>The 3-step experience (indexable by restart-to-step).</summary>
    public static IReadOnlyList<ExperienceStep> Steps()
        => new[]
        {
            ExperienceStep.CrossDevice(
                CorridorStepId,
                "Scry needs a second device",
                CrossDeviceTarget.Mac,
                CorridorContext),
            ExperienceStep.Permission(
                ReadinessStepId,
                "What Scry needs on this machine",
                "linux_readiness"),
            // The guided first connection — the final screen; its body is the pick-here tour.
            ExperienceStep.Guided(
                ConnectStepId,
                "Connect",
                ConnectAsk,
                new AnchorRef(DeviceListAnchorId),
                "first_connection"),
        };

    /// <summary>Every step is optional.</summary>
    public static bool StepIsOptional(ExperienceStep step)
    {
        // Null is rejected, while any real step, including all three built here, is optional.
        ArgumentNullException.ThrowIfNull(step);
        return true;
    }
}

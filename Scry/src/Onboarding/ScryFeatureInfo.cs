namespace Scry.Onboarding;

/// <summary>
/// Consumer-voice presentation — copy lives here, not in ViewModels,
/// so any surface (Settings page, onboarding, a future Linux Client)
/// resolves the SAME strings from the SAME feature identity without duplicating them.
/// <para>
/// Every <see cref="ScryFeature"/> member needs a deliberately ADDED case in each
/// switch below — a missing member compiles to the controlled
/// <see cref="ScryFeature.ToString"/> fallback, which is a defect, not a default.
/// </para>
/// </summary>
public static class ScryFeatureInfo
{
    /// <summary>Every consumer feature, for iterating in declaration order. Centralized
    /// here (PERM-1) so <c>MachineFeatureStore.Default</c> and tests don't each carry a
    /// <c>(ScryFeature[])Enum.GetValues</c> — the "no duplicated/hardcoded enumeration"
    /// rule. Callers that need only readiness-gated features filter with
    /// <see cref="RequiresReadiness"/>.</summary>
    public static IReadOnlyList<ScryFeature> All { get; } =
        [.. ((ScryFeature[])System.Enum.GetValues(typeof(ScryFeature)))];

    /// <summary>The stable consumer-protocol wire value — what travels to hosts so a
    /// host can match by identity rather than by member-NAME spelling.
    /// These strings ARE the wire contract: changing one is a protocol-version break.</summary>
    public static string RawValue(this ScryFeature feature) => feature switch
    {
        ScryFeature.ScreenCapture => "screen_capture",
        ScryFeature.RemoteInput => "remote_input",
        ScryFeature.Audio => "audio",
        ScryFeature.FileTransfer => "file_transfer",
        _ => feature.ToString(),
    };

    /// <summary>Inverse of <see cref="RawValue"/> — resolves a wire value back to its
    /// <see cref="ScryFeature"/>, or null for an unknown string (a newer host's feature
    /// this build doesn't know — resolve-and-drop, like the external-open security rule).</summary>
    public static ScryFeature? FromRaw(string raw) =>
        All.Select(f => (ScryFeature?)f).FirstOrDefault(f => f!.Value.RawValue() == raw);

    /// <summary>
    /// Every member's <see cref="RawValue"/> — the consent list to present when a host
    /// sends `all` (CONTRACT.md), instead of enumerating member names at each site.
    /// </summary>
    public static IReadOnlyList<string> AllRawValues { get; } = [.. All.Select(f => f.RawValue())];

    /// <summary>Action-oriented title — what the feature lets the host do.</summary>
    public static string Title(this ScryFeature feature) => feature switch
    {
        ScryFeature.ScreenCapture => "Share this machine's screen",
        ScryFeature.RemoteInput => "Let remote devices control this machine",
        ScryFeature.Audio => "Stream this machine's audio",
        ScryFeature.FileTransfer => "Transfer files between devices",
        _ => feature.ToString(),
    };

    /// <summary>Supporting detail (shown under the title).</summary>
    public static string Detail(this ScryFeature feature) => feature switch
    {
        ScryFeature.ScreenCapture => "Uses screen capture (PipeWire portal or X11).",
        ScryFeature.RemoteInput => "Uses remote input forwarding (libei or XTEST).",
        ScryFeature.Audio => "Optional — host audio over the session.",
        ScryFeature.FileTransfer => "Optional — send files over the session.",
        _ => "",
    };

    /// <summary>Features whose value/consent tracks live system readiness (a granted OS
    /// permission) rather than a freely-toggled grant alone. Screen share and remote input
    /// only.</summary>
    public static bool RequiresReadiness(this ScryFeature feature) => feature
        is ScryFeature.ScreenCapture
        or ScryFeature.RemoteInput;
}

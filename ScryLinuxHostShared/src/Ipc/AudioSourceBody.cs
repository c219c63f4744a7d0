namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Wire body for <see cref="LinuxProtocol.MessageTypes.CapabilityReport"/> and
/// <see cref="LinuxProtocol.MessageTypes.AudioSourceChanged"/> per PROTOCOL.md v0.9:
/// <c>{ "source": "system"|"microphone", "microphoneFallback"?: ... }</c>.
///
/// <para>
/// <b>Value domain (advisory, closed):</b> <c>source</c> MUST be one of
/// <see cref="AudioSourceValues.System"/> (system output loopback / tool reference)
/// or <see cref="AudioSourceValues.Microphone"/> (capture path). When
/// <c>source == "microphone"</c>, <c>microphoneFallback</c> MAY be present with one
/// of <see cref="AudioSourceValues.MicrophoneNoAudio"/> or
/// <see cref="AudioSourceValues.MicrophoneNoTool"/>. Unknown values degrade the
/// loopback features (UI MAY disable system loopback) but do NOT close the session
/// — matches the v0.9 <i>"Unknown values = forward-compatible domain (add-only)"</i>
/// rule. The Linux host emits <c>microphoneFallback</c> on
/// <c>AudioSourceChanged</c> exclusively and leaves it always absent from
/// <c>CapabilityReport</c> to keep the advertised capability surface a clean
/// closed set.
/// </para>
/// </summary>
/// <remarks>
/// Validators ship as separate <see cref="AudioSourceValues.IsKnown"/> helpers so
/// the record itself stays free-form and can round-trip the body verbatim.
/// </remarks>
public sealed record AudioSourceBody(string Source, string? MicrophoneFallback = null);

/// <summary>
/// Closed enum of advisory values for <see cref="AudioSourceBody.Source"/> and
/// <see cref="AudioSourceBody.MicrophoneFallback"/> per PROTOCOL.md v0.9. Exposed
/// as bare <c>const string</c> fields (not an enum) so the JSON round-trip stays
/// trivially symmetric.
/// </summary>
public static class AudioSourceValues
{
    /// <summary>Normal Scry system loop: capture system output / tool reference.</summary>
    public const string System = "system";

    /// <summary>Producer fell back to a microphone input device.</summary>
    public const string Microphone = "microphone";

    /// <summary>
    /// Microphone fallback fired with no usable input device.
    /// </summary>
    public const string MicrophoneNoAudio = "microphone_no_audio";

    /// <summary>
    /// Microphone fallback fired because no loopback tool was installed (distinct
    /// from <see cref="MicrophoneNoAudio"/>).
    /// </summary>
    public const string MicrophoneNoTool = "microphone_no_tool";

    /// <summary>
    /// Validates the pair per PROTOCOL.md v0.9: <c>source ∈ {system, microphone}</c>
    /// and <c>microphoneFallback</c> (if present) ∈ {<c>microphone_no_audio</c>,
    /// <c>microphone_no_tool</c>}. Never throws.
    /// </summary>
    public static bool IsKnown(string source, string? microphoneFallback) => source switch
    {
        System => microphoneFallback is null,
        Microphone => microphoneFallback is null or MicrophoneNoAudio or MicrophoneNoTool,
        _ => false,
    };
}

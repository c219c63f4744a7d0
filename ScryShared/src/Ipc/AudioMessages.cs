using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Which audio source the host captures and whether the microphone capture also asks for system
/// audio. Record equality compares all three fields, which ChangeCommands relies on.
/// </summary>
public readonly record struct HostAudioPlan(bool SendsAudio, string Source, bool FallBackToSystemAudio = false)
{
    /// <summary>
    /// Microphone wins when both are enabled; system audio then becomes the fallback flag. With
    /// neither enabled the plan is ("system", SendsAudio false), so it sends nothing.
    /// </summary>
    public static HostAudioPlan Decide(bool systemAudioEnabled, bool microphoneEnabled)
    {
        if (microphoneEnabled)
            return new(true, "microphone", systemAudioEnabled);
        return new(systemAudioEnabled, "system");
    }

    /// <summary>True when the plan captures the microphone.</summary>
    public bool IsMicrophone => Source == "microphone";

    /// <summary>
    /// The <c>audio.start</c> this plan makes the agent begin: the plan's source and its
    /// system fallback flag.
    /// </summary>
    public AudioStartBody ToStartBody() => new(Source, FallBackToSystemAudio);

    /// <summary>
    /// The IPC commands that carry <paramref name="running"/> to <paramref name="next"/> — nothing at
    /// all when they are equal. Stopping comes before starting, so only one source is ever
    /// captured; a plan that sends nothing only stops.
    /// </summary>
    public static IReadOnlyList<object> ChangeCommands(HostAudioPlan running, HostAudioPlan next, string stopReason)
    {
        // Equal plans need no commands, so re-applying the same settings never restarts capture.
        if (running == next)
            return [];

        // At most one stop and one start.
        var commands = new List<object>(2);
        // A stop is sent only if something is running; a plan that sends nothing has no capture to
        // stop.
        if (running.SendsAudio)
            commands.Add(new AudioStopBody(stopReason));
        // Changing only the fallback flag still yields a stop then a start.
        if (next.SendsAudio)
            commands.Add(next.ToStartBody());
        return commands;
    }
}

/// <summary><c>audio.stop</c>.</summary>
public sealed record AudioStopBody([property: JsonPropertyName("reason")] string Reason);

/// <summary><c>audio.frame</c> header.</summary>
public sealed record AudioFrameBody(
    [property: JsonPropertyName("sampleRate")] int SampleRate,
    [property: JsonPropertyName("channels")] int Channels,
    [property: JsonPropertyName("sampleCount")] int SampleCount);

/// <summary><c>audio.started</c>: the device and format of the capture that began.</summary>
public sealed record AudioStartedBody(
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("format")] string Format);

/// <summary><c>audio.stopped</c>: why the capture ended.</summary>
public sealed record AudioStoppedBody([property: JsonPropertyName("reason")] string Reason);

/// <summary><c>audio.captureFailed</c>: why the capture could not be started.</summary>
public sealed record AudioCaptureFailedBody([property: JsonPropertyName("reason")] string Reason);

/// <summary>The host's toggle for streaming the session's audio.</summary>
public sealed record SetHostAudioStreamingBody([property: JsonPropertyName("enabled")] bool Enabled);

/// <summary>The host's toggle for sharing microphone input.</summary>
public sealed record SetHostMicrophoneSharingBody([property: JsonPropertyName("enabled")] bool Enabled);

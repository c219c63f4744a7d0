namespace Scry.Shared.Ipc;

/// <summary>
/// The helper-side, mutable record of the service's AUDIO switches — the single
/// source the capture plan derives from. Construction starts "system audio" on
/// and the microphone off unless told otherwise.
/// </summary>
/// <remarks>
/// Plain volatile fields: every reader tolerates a momentarily stale value.
/// </remarks>
public sealed class HostAudioSwitchState
{
    /// <summary>Whether system audio is switched on.</summary>
    public bool SystemAudio { get => _systemAudio; set => _systemAudio = value; }

    /// <summary>Whether the microphone is switched on.</summary>
    public bool Microphone { get => _microphone; set => _microphone = value; }

    /// <summary>The plan the current switches decide.</summary>
    public HostAudioPlan Plan => HostAudioPlan.Decide(_systemAudio, _microphone);

    /// <summary>
    /// Each switch is read separately when Plan is computed, so a change between the two reads can
    /// yield a plan mixing old and new values.
    /// </summary>
    private volatile bool _systemAudio;
    private volatile bool _microphone;

    /// <summary>
    /// Defaults give system audio on and microphone off.
    /// </summary>
    public HostAudioSwitchState(bool systemAudio = true, bool microphone = false)
    {
        _systemAudio = systemAudio;
        _microphone = microphone;
    }
}

namespace Scry.HostAgent.Input;

/// <summary>
/// Result of an input injection call. Sent is the count returned by the
/// underlying Win32 entry point; Gle is the last error code captured
/// immediately after the call; GleName is the human-decoded label
/// (e.g. "ACCESS_DENIED (5)") for log readability.
///
/// A result is "failed" when Sent == 0 AND Gle != 0.
/// </summary>
public readonly record struct InputInjectionResult(int Sent, int Gle, string GleName)
{
    /// <summary>
    /// A zero count with a zero error code is not counted as failed.
    /// </summary>
    public bool Failed => Sent == 0 && Gle != 0;
}

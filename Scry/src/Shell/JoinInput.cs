namespace Scry.Shell;

/// <summary>
/// The Join Link panel's raw input, parsed into one of three kinds.
/// </summary>
public abstract record JoinInput
{
    /// <summary>An eight-hex-digit code the user typed.</summary>
    public sealed record Code(string Value) : JoinInput;

    /// <summary>A pairing session identifier plus its secret value.</summary>
    public sealed record SessionLink(string SessionId, string Value) : JoinInput;

    /// <summary>Neither a valid code nor a pairing link.</summary>
    public sealed record Invalid : JoinInput;
}

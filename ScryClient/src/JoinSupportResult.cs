namespace Scry.Client;

/// <summary>The outcome of joining a support session, with a message to show.</summary>
public sealed class JoinSupportResult
{
    public JoinSupportOutcome Outcome { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Message is always set through this factory, so callers may show it without a null check.
    /// </summary>
    public static JoinSupportResult Of(JoinSupportOutcome outcome, string message) =>
        new() { Outcome = outcome, Message = message };
}

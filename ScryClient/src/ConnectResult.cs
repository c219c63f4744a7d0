namespace Scry.Client;

/// <summary>The outcome of a connect attempt: the session it opened, or why it failed.</summary>
public sealed class ConnectResult
{
    /// <summary>
    /// Only a true result carries a SessionId and only a false one an ErrorMessage; the other stays
    /// null when built through Success or Failure.
    /// </summary>
    public bool Succeeded { get; init; }

    public string? SessionId { get; init; }

    public string? ErrorMessage { get; init; }

    public static ConnectResult Success(string id) => new() { Succeeded = true, SessionId = id };

    public static ConnectResult Failure(string message) => new() { Succeeded = false, ErrorMessage = message };
}

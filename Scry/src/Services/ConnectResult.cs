/*
 * Reports a connect attempt's outcome; the factories set Succeeded together with either a session
 * id or an error message.
 */
namespace Scry.Services;

public class ConnectResult
{
    public bool Succeeded { get; set; }
    public string? SessionId { get; set; }
    public string? ErrorMessage { get; set; }

    public static ConnectResult Success(string id) => new() { Succeeded = true, SessionId = id };
    public static ConnectResult Failure(string message) => new() { Succeeded = false, ErrorMessage = message };

    internal SessionLifecycle.SetupFailure? Setup { get; init; }

    /// <summary>
    /// The message is the failure's ToString text, while internal callers can still read the
    /// structured failure through Setup.
    /// </summary>
    internal static ConnectResult SetupFailure(SessionLifecycle.SetupFailure failure) =>
        new() { Succeeded = false, ErrorMessage = failure.ToString(), Setup = failure };
}

using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Unrecoverable agent error — worker is about to write an error response and exit. Distinct from
/// in-band error responses, which refer to a specific request. Useful for UI to tell the
/// user "the engine is wedged — please quit and relaunch" without waiting for a dropped pipe.
/// </summary>
public sealed record AgentErrorBody
{
    /// <summary>
    /// Fatal is still sent explicitly, so receivers can read it rather than assume every
    /// AgentErrorBody ends the worker.
    /// </summary>
    public AgentErrorBody(string Code, string Message, bool Fatal)
    {
        this.Code = Code;
        this.Message = Message;
        this.Fatal = Fatal;
    }

    public void Deconstruct(out string Code, out string Message, out bool Fatal)
    {
        Code = this.Code;
        Message = this.Message;
        Fatal = this.Fatal;
    }

    /// <summary>
    /// A stable code for matching in the UI; Message holds the text meant for people.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("fatal")]
    public bool Fatal { get; init; }
}

using System.Text.RegularExpressions;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Canonical stable tokens for the <c>terminate_reason</c> diagnostics field.
/// These are value-tokens, not
/// English prose — every emitter must use the constants below.
///
/// Back-compat: code paths that only have a free-text message ("Bye" /
/// "Agent disconnected" / "Remote viewer" / "Negotiation failed") map through
/// <see cref="FromFailureMessage"/>. Prefer passing a typed token
/// (ErrorState.AgentLost, RelayConnect.FailureReason, capture-stall) when one
/// is available.
/// </summary>
public static class TerminateReasons
{
    public const string FrameStall = "frame_stall";
    public const string IceFailed = "ice_failed";
    public const string PeerClosedUnexpectedly = "peer_closed_unexpectedly";
    public const string SignalFailed = "signal_failed";
    public const string Replaced = "replaced";
    public const string RelayError = "relay_error";
    public const string UserDisconnect = "user_disconnect";
    public const string SessionFailed = "session_failed";

    /// <summary>
    /// Compose the per-backend capture-stall token (e.g. <c>capture_stall_dxgi</c>).
    /// Falls back to "frame_stall" is the caller's job when no backend is known.
    /// </summary>
    public static string CaptureStall(string backend) => $"capture_stall_{backend}";

    /// <summary>
    /// Map a free-text failure message from a known Scry.Core path to a canonical
    /// token. Unknown messages collapse to <see cref="SessionFailed"/> so the
    /// field remains a closed-set value rather than free prose.
    /// </summary>
    public static string FromFailureMessage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return SessionFailed;
        }

        string lower = raw.ToLowerInvariant();
        if (Regex.IsMatch(lower, "(?<![a-z])ice(?![a-z])"))
        {
            return IceFailed;
        }

        // The order of these checks decides the token. A message with both "signal" and "closed"
        // maps to PeerClosedUnexpectedly, and any text containing the word "ice" wins before all later
        // checks.
        if (lower.Contains("bye") || lower.Contains("peer left") || lower.Contains("peer_left") || lower.Contains("signal closed") || lower.Contains("closed"))
        {
            return PeerClosedUnexpectedly;
        }

        // This only runs when the closed-peer phrases above did not match, so "signal closed"
        // never reaches it.
        if (lower.Contains("signal"))
        {
            return SignalFailed;
        }

        if (lower.Contains("relay") || lower.Contains("credential") || lower.Contains("auth"))
        {
            return RelayError;
        }

        // A message mentioning capture maps to the generic FrameStall, because no backend name is
        // known here to build a CaptureStall token.
        if (lower.Contains("capture"))
        {
            return FrameStall;
        }

        if (lower.Contains("negotiation") || lower.Contains("offer"))
        {
            return SignalFailed;
        }

        // This is checked last, so "user disconnected by relay" maps to RelayError and not to
        // UserDisconnect.
        if (lower.Contains("user disconnect") || lower.Contains(UserDisconnect))
        {
            return UserDisconnect;
        }

        return SessionFailed;
    }
}

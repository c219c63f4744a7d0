namespace Scry.Shared.Net;

/// <summary>
/// Wire normalisation for ICE candidates crossing the mirror boundary: peers differ on whether an
/// outbound candidate carries the SDP "candidate:" prefix (a native viewer sent candidates without
/// it while the TS viewer expected them with it). Normalising at the boundary keeps one side
/// ignorant of the other side's peer.
/// </summary>
public static class IceCandidateWire
{
    /// <summary>The SDP single-colon form per RFC 5245.</summary>
    public const string Prefix = "candidate:";

    /// <summary>Ensures the candidate line starts with the SDP "candidate:" prefix (single colon per RFC 5245).</summary>
    public static string ToWire(string candidate)
    {
        if (string.IsNullOrEmpty(candidate))
        {
            // Null or empty comes back unchanged.
            return candidate;
        }

        var trimmed = candidate.TrimStart();

        // An a=-style line from m-line centric peers gets the same treatment.
        if (trimmed.StartsWith("a=", StringComparison.Ordinal))
        {
            // The a= prefix is dropped before the check, so "a=candidate:..." becomes
            // "candidate:..." and is not double-prefixed.
            trimmed = trimmed[2..];
        }

        return trimmed.StartsWith(Prefix, StringComparison.Ordinal) ? trimmed : Prefix + trimmed;
    }
}

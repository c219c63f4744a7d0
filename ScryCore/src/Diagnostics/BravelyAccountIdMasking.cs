namespace Scry.Core.Diagnostics;

/// <summary>
/// Masks a Bravely Account id (<c>ba_…</c>) for any server-bound diagnostic field (OPS P2,
/// Story 4.1 AC2): the first 7 chars + <c>****</c>. Ids that don't start with <c>ba_</c>,
/// or are 7 chars or shorter, are returned unchanged.
/// </summary>
public static class BravelyAccountIdMasking
{
    public static string Mask(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            // A placeholder instead of null so log lines always show a value.
            return "(unknown)";
        }

        if (!id.StartsWith("ba_", StringComparison.Ordinal))
        {
            // Non-account ids pass through unmasked; only the "ba_" form is masked.
            return id;
        }

        // Ids of 7 chars or fewer are returned in full, since masking would hide nothing past the
        // prefix.
        if (id.Length <= 7)
        {
            return id;
        }

        // Keeps "ba_" plus the next 4 chars; e.g. "ba_1a2b3c4d" → "ba_1a2b****".
        return id[..7] + "****";
    }

    /// <summary>
    /// Transport-layer variant (OPS P2) — for any field sent to the diagnostics upload that
    /// itself identifies an account. Null for a missing id, otherwise <see cref="Mask"/>.
    /// </summary>
    public static string? MaskForTransport(string? id) => string.IsNullOrWhiteSpace(id) ? null : Mask(id);
}

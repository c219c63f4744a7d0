namespace Scry.Core.Protocol;
/// <summary>
/// Size-cap gate. Direct path: no cap. Relayed path (TURN): receiver MUST
/// refuse sends of 2 GB or more BEFORE issuing an
/// <c>accept</c>, so the sender gets <c>size_exceeded</c> without a wasted transfer.
/// </summary>
public static class FileSizeCap
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Relayed", null or any other value counts
    /// as direct and is not capped. On relay, 2147483647 bytes is allowed and 2147483648 is
    /// refused.
    /// </summary>
    public static bool IsRelayed(string pathType) => string.Equals(pathType, "relayed", StringComparison.Ordinal);

    /// <summary>True iff the receiver should accept a file of this size at this path. Strictly less than 2 GB on relay.</summary>
    public static bool IsAllowed(string pathType, long sizeBytes)
        => !IsRelayed(pathType) || sizeBytes < 2147483648L;

    /// <summary>Most-conservative path_type of two endpoints' path_types. Any "relayed" → "relayed".</summary>
    public static string Stricter(string a, string b)
        => IsRelayed(a) || IsRelayed(b) ? "relayed" : "direct";
}

namespace Scry.Core.Diagnostics;

/// <summary>
/// Email masking for diagnostic log redaction — first-char + <c>****</c> + <c>@domain</c>.
/// </summary>
public static class EmailMasking
{
    /// <summary>
    /// Masks an email as <c>{first char}****@domain</c>. Null or empty input returns
    /// <c>"(unknown)"</c>; an input without a valid <c>local@domain</c> shape returns
    /// <c>"****"</c>.
    /// </summary>
    public static string Mask(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "(unknown)";

        var trimmed = email.Trim();
        var atIndex = trimmed.IndexOf('@');
        // A leading '@' (index 0), no '@' at all (-1), or a trailing '@' all count as malformed.
        if (atIndex <= 0 || atIndex == trimmed.Length - 1) return "****";

        // Splitting at the first '@' means a second '@' stays in the domain part.
        var local = trimmed[..atIndex];
        var domain = trimmed[(atIndex + 1)..];
        return $"{local[0]}****@{domain}";
    }

    /// <summary>
    /// Masks <paramref name="email"/> only when it's non-empty; null or whitespace stays null on
    /// the wire.
    /// </summary>
    public static string? MaskForTransport(string? email)
        => string.IsNullOrWhiteSpace(email) ? null : Mask(email);
}

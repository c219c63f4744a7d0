namespace Scry.Core.Diagnostics;

/// <summary>
/// Client-side scrubbing of log lines before they reach a diagnostic bundle or a crash report.
///
/// <see cref="Redact"/> runs a regex sweep that masks keyed secrets, JSON Web Tokens, email
/// addresses, IP addresses, long opaque blobs and absolute file-system paths — the leak surfaces
/// found in exception <c>ToString()</c> output and third-party log messages.
///
/// Keyed-secret detection happens <i>before</i> the loose JWT / opaque-blob rules, because those
/// rules would otherwise match base64 token bodies and mask the bearer prefix first.
/// </summary>
public static partial class LogRedaction
{
    /// <summary>Sanitizes a single log line. Safe to call from any thread.</summary>
    public static string Redact(string? line)
    {
        // Null and empty input both return an empty string, never null.
        if (string.IsNullOrEmpty(line)) return string.Empty;

        var redacted = line;

        // (1) Keyed secrets: "Authorization: Bearer <jwt>", "refresh_token=abc", "password: hunter2".
        //     Why: the value following a known sensitive key is always secret (catches schemes
        //     the JWT rule misses). Preserves the key so an operator still sees WHICH secret
        //     appeared.
        redacted = KeyedSecretRegex().Replace(redacted, m => m.Value.Split(new[] { ':', '=' }, 2)[0] + "=<redacted>");

        // (2) JSON Web Tokens: three dot-separated base64ish segments.
        redacted = JwtRegex().Replace(redacted, "<redacted-token>");

        // (3) Email addresses → first-char + "****" + "@<domain>".
        redacted = EmailRegex().Replace(redacted, m => EmailMasking.Mask(m.Value));

        // (4) IPv4.
        redacted = Ipv4Regex().Replace(redacted, "<redacted-ip>");

        // (5) IPv6 (at least three colon-separated hex segments).
        redacted = Ipv6Regex().Replace(redacted, "<redacted-ip>");

        // (6) Long opaque base64-ish blobs (>= 24 chars of [A-Za-z0-9+/_-]). Catches the bearer
        //     value left behind after (1) replaced only the key and scheme.
        redacted = OpaqueBlobRegex().Replace(redacted, "<redacted>");

        // (7) POSIX absolute paths rooted at a well-known top-level directory.
        redacted = AbsPathRegex().Replace(redacted, "<redacted>");

        // (8) Windows absolute paths (drive letter + colon + backslash).
        redacted = WindowsPathRegex().Replace(redacted, "<redacted>");

        return redacted;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)\b(bearer|authorization|token|cookie|secret|password|apikey|api_key|refresh_token|access_token|set-cookie)\b\s*[:=]\s*\S+")]
    private static partial System.Text.RegularExpressions.Regex KeyedSecretRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b")]
    private static partial System.Text.RegularExpressions.Regex JwtRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b[A-Za-z0-9+/_-]{24,}={0,2}\b")]
    private static partial System.Text.RegularExpressions.Regex OpaqueBlobRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial System.Text.RegularExpressions.Regex EmailRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d{1,5})?\b")]
    private static partial System.Text.RegularExpressions.Regex Ipv4Regex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?!\d{1,2}:\d{2}:\d{2}\b(?!:))(?:[A-Fa-f0-9]{1,4}:){2,}[A-Fa-f0-9]{1,4}\b")]
    private static partial System.Text.RegularExpressions.Regex Ipv6Regex();

    /// <summary>
    /// The lookbehind skips paths preceded by a word character, '.' or '/', so "/var" inside
    /// "a/var" or a URL path is not matched.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![\w./])/(?:home|Users|root|var|tmp|mnt|media|opt|srv)(?:/[^\s:""']*)?")]
    private static partial System.Text.RegularExpressions.Regex AbsPathRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b[A-Za-z]:\\[^\s:""'<>|]*")]
    private static partial System.Text.RegularExpressions.Regex WindowsPathRegex();
}

using System;
using System.Collections.Generic;
using System.Text;

namespace Scry.Client;

/// <summary>
/// What the Quick Connect field holds once its text is turned from whatever the
/// person typed into something the app can act on: an eight-character support
/// code, or a session id and support code read out of a Scry link.
/// </summary>
/// <param name="Kind">Which of the two appliable shapes this is.</param>
/// <param name="SessionId">The session id, read out of a Scry link; <c>null</c> for a bare code.</param>
/// <param name="Code">The eight-character support code, normalized; <c>null</c> when <see cref="Kind"/> is <see cref="JoinInputKind.Invalid"/>.</param>
public readonly record struct JoinInput(
    JoinInputKind Kind,
    string? SessionId,
    string? Code)
{
    /// <summary>The invalid value — text that is neither a complete code nor a complete link.</summary>
    public static JoinInput Invalid => new(JoinInputKind.Invalid, null, null);

    public bool IsValid => Kind != JoinInputKind.Invalid;
}

/// <summary>
/// What kind of thing the entry field holds once its text is turned into a
/// <see cref="JoinInput"/>.
/// </summary>
public enum JoinInputKind
{
    /// <summary>It is neither a complete code nor a complete link.</summary>
    Invalid,
    /// <summary>A bare eight-character support code.</summary>
    Code,
    /// <summary>A session id and that session's support code.</summary>
    SessionLink
}

/// <summary>
/// Reads the Quick Connect field's text: formatting it as one types, and deciding
/// whether it is a complete support code or a complete Scry link.
///
/// Everything below is a pure function over text, so the rules are testable
/// without a window.
/// </summary>
public static class JoinInputParser
{
    /// <summary>A support code is eight characters.</summary>
    public const int CodeLength = 8;

    /// <summary>
    /// The one host web links are accepted from. Links addressed to any other host are
    /// refused rather than joined blind.
    /// </summary>
    public const string WebHost = "remote-support.example";

    /// <summary>
    /// Hosts of a <c>scry://</c> link that name the app's own routes rather than sessions.
    /// </summary>
    private static readonly HashSet<string> ReservedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "auth",
        "auth-callback",
        "signed-in",
        "open-client",
        "open",
        "client",
        "settings",
        "onboarding",
        "setup",
        "checkout-return",
        "checkout-complete",
        "join"
    };

    /// <summary>
    /// Normalizes text to Scry's support-code shape: the ASCII letters and digits it
    /// contains, in order, lowercase letters uppercased and every other character
    /// dropped. This is what makes <c>ab3f-9k2q</c>, <c>AB3F 9K2Q</c>, and
    /// <c>AB3F9K2Q</c> the same identifier.
    /// </summary>
    public static string Norm(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var b = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Only ASCII ranges count; non-ASCII letters and digits are dropped, not uppercased.
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                b.Append(c);
            }
            else if (c is >= 'a' and <= 'z')
            {
                // Subtracting 32 maps ASCII 'a'..'z' onto 'A'..'Z', e.g. 'k' (107) becomes 'K'
                // (75).
                b.Append((char)(c - 32));
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// Reads the entry's text into something the app can act on.
    ///
    /// Accepted forms: a bare code; a <c>SESSION:SUPPORT_CODE</c> pair; a custom
    /// <c>scry://support/SUPPORT_CODE</c>; a custom <c>scry://session/SESSION?code=SUPPORT_CODE</c>
    /// or <c>scry://SESSION?code=SUPPORT_CODE</c>; and the web support-code page
    /// <c>https://<see cref="WebHost"/>/support/SUPPORT_CODE</c>.
    /// </summary>
    public static JoinInput Parse(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0) return JoinInput.Invalid;
        if (trimmed.StartsWith("scry://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseSchemeLink(trimmed["scry://".Length..]);
        }
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseWebLink(trimmed["https://".Length..]);
        }
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseWebLink(trimmed["http://".Length..]);
        }
        // A legacy <sessionId>:<CODE> pair remains accepted for compatibility.
        var separator = trimmed.IndexOf(':');
        if (separator >= 0)
        {
            var sessionIdLiteral = trimmed[..separator];
            // The session id is taken as typed, not decoded or normalized, and must be non-empty
            // letters, digits, '_' or '-'.
            return IsSessionId(sessionIdLiteral)
                ? SessionLink(sessionIdLiteral, trimmed[(separator + 1)..])
                : JoinInput.Invalid;
        }
        // Anything else is a bare code, valid only if it normalizes to exactly eight characters,
        // e.g. "ab3f 9k2q" gives "AB3F9K2Q".
        return Code(trimmed);
    }

    /// <summary>
    /// What should be shown while the person is typing: a code typed in any of its
    /// shapes shows as <c>AB3F-9K2Q</c>, a link that parses to a bare code shows as
    /// that code, and anything else shows as it was typed.
    /// </summary>
    public static string FormatForField(string? text)
    {
        var raw = text ?? string.Empty;
        // Any character outside a code's letters, digits, spaces and hyphens means the
        // text may be a link, so it is parsed rather than normalized.
        foreach (var c in raw)
        {
            // Spaces and hyphens are the separators a code may be typed with, so they alone keep
            // the text on the normalize path.
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or ' ' or '-'))
            {
                var parsed = Parse(raw);
                // Only a bare code is reformatted; a session link or invalid text keeps the exact
                // characters typed.
                return parsed.Kind == JoinInputKind.Code && parsed.Code is { } code
                    ? InGroups(code)
                    : raw;
            }
        }
        var normalized = Norm(raw);
        // Empty text, or more letters and digits than a code holds, is left as typed so overlong
        // input is not truncated or regrouped.
        if (normalized.Length == 0 || normalized.Length > CodeLength) return raw;
        return InGroups(normalized);
    }

    /// <summary>
    /// The text the field should be set to after an edit, or <c>null</c> to leave it
    /// where the edit put it. Text other than a link is rewritten only while the caret
    /// is at the end, since rewriting under the caret would move it.
    /// </summary>
    public static string? FieldRewrite(string? text, bool caretAtEnd)
    {
        var raw = text ?? string.Empty;
        var formatted = FormatForField(raw);
        // Null means no change, so an unchanged field is never reassigned.
        if (string.Equals(formatted, raw, StringComparison.Ordinal)) return null;
        // Links are rewritten even with the caret mid-text, since a link that parses to a code is
        // replaced whole.
        if (!caretAtEnd && !IsLink(raw.Trim())) return null;
        return formatted;
    }

    private static bool IsLink(string input) =>
        input.StartsWith("scry://", StringComparison.OrdinalIgnoreCase) ||
        input.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        input.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits after the fourth character: "AB3F9K2Q" becomes "AB3F-9K2Q"; four or fewer characters
    /// stay ungrouped.
    /// </summary>
    private static string InGroups(string normalized) =>
        normalized.Length > 4 ? normalized[..4] + "-" + normalized[4..] : normalized;

    private static JoinInput ParseSchemeLink(string rest)
    {
        var (target, query) = SplitQuery(rest);
        var slashAt = target.IndexOf('/');
        var host = slashAt < 0 ? target : target[..slashAt];
        var firstSegment = slashAt < 0 ? string.Empty : FirstSegment(target[(slashAt + 1)..]);
        if (host.Length == 0) return JoinInput.Invalid;

        // These two hosts are checked before the reserved set and the session-id fallback, so they
        // never reach the host-as-session form.
        if (string.Equals(host, "session", StringComparison.OrdinalIgnoreCase))
        {
            // scry://session/<SESSION_ID>?code= – the host as a route segment is
            // reserved for the explicit session form.
            var sessionCode = QueryValue(query, "code");
            return firstSegment.Length == 0 || sessionCode is null
                ? JoinInput.Invalid
                : SessionLink(Decode(firstSegment), sessionCode);
        }
        if (string.Equals(host, "support", StringComparison.OrdinalIgnoreCase))
        {
            return firstSegment.Length == 0 ? JoinInput.Invalid : Code(Decode(firstSegment));
        }
        if (ReservedHosts.Contains(host))
        {
            return JoinInput.Invalid;
        }
        // scry://<SESSION_ID>?code=<SUPPORT_CODE> with the host as the session id.
        var code = QueryValue(query, "code");
        // The host is not decoded here, so an escaped session id fails the session-id character
        // check.
        return code is null ? JoinInput.Invalid : SessionLink(host, code);
    }

    private static JoinInput ParseWebLink(string rest)
    {
        var (target, _) = SplitQuery(rest);
        var slashAt = target.IndexOf('/');
        // A bare host with no path has no support route and is refused.
        if (slashAt < 0) return JoinInput.Invalid;
        if (!string.Equals(target[..slashAt], WebHost, StringComparison.OrdinalIgnoreCase))
        {
            return JoinInput.Invalid;
        }
        var segments = target[(slashAt + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The route segment matches "support" case-sensitively, unlike the host and the "new"
        // check; a trailing slash is tolerated because empty segments are dropped.
        if (segments.Length != 2 || !string.Equals(segments[0], "support", StringComparison.Ordinal))
        {
            // Other routes carry no extractable support code.
            return JoinInput.Invalid;
        }
        // "new" is a page route, not a code, and is refused even though it could never normalize
        // to eight characters anyway.
        return string.Equals(segments[1], "new", StringComparison.OrdinalIgnoreCase)
            ? JoinInput.Invalid
            : Code(Decode(segments[1]));
    }

    private static (string Target, string Query) SplitQuery(string rest)
    {
        // The fragment is cut before the query is split, so a '?' after '#' is never read as a
        // query.
        var fragmentAt = rest.IndexOf('#');
        if (fragmentAt >= 0) rest = rest[..fragmentAt];
        var queryAt = rest.IndexOf('?');
        return queryAt < 0
            ? (rest, string.Empty)
            : (rest[..queryAt], rest[(queryAt + 1)..]);
    }

    /// <summary>The first segment of a path, allowing for a leading slash.</summary>
    private static string FirstSegment(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries) is [var segment, ..] ? segment : string.Empty;

    /// <summary>The decoded value of one query parameter, or <c>null</c> when absent.</summary>
    private static string? QueryValue(string query, string key)
    {
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals < 0) continue;
            // Keys compare case-insensitively after decoding; the first matching pair wins, and
            // pairs without '=' are skipped.
            if (string.Equals(Decode(pair[..equals]), key, StringComparison.OrdinalIgnoreCase))
            {
                return Decode(pair[(equals + 1)..]);
            }
        }
        return null;
    }

    private static string Decode(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            return value;
        }
    }

    private static bool IsSessionId(string value)
    {
        if (value.Length == 0) return false;
        foreach (var c in value)
        {
            // Only ASCII letters, digits, '_' and '-'; this is what keeps a pasted link or URL out
            // of the session-id slot.
            if (!(c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '_' || c == '-'))
            {
                return false;
            }
        }
        return true;
    }

    private static JoinInput Code(string raw)
    {
        var normalized = Norm(raw);
        return normalized.Length == CodeLength
            ? new JoinInput(JoinInputKind.Code, null, normalized)
            : JoinInput.Invalid;
    }

    private static JoinInput SessionLink(string sessionId, string rawCode)
    {
        if (!IsSessionId(sessionId)) return JoinInput.Invalid;
        var normalized = Norm(rawCode);
        return normalized.Length == CodeLength
            ? new JoinInput(JoinInputKind.SessionLink, sessionId, normalized)
            : JoinInput.Invalid;
    }
}

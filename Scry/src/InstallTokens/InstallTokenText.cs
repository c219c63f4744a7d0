/*
 * Holds the user-facing text, client-side limits, formatting and error translation for install
 * tokens. The formatting helpers turn a BravelyInstallTokenSummary into a display name, a hint
 * suffix and a status line. Status returns a fixed word for finished tokens and otherwise combines
 * UsedBy, a remaining-use count and In. Error translation runs from ForException to
 * ForServerError, which checks the server's error code before the HTTP status, or to IsNetwork.
 * Every member is static, and the time-dependent helpers take the current time as an argument, so
 * their output depends only on what they are given.
 */
using System.Net.Http;
using System.Net.Sockets;
using BravelyAccount;

namespace Scry.InstallTokens;

/// <summary>Pure copy, validation, and formatting for the install-token UI.</summary>
///
/// <remarks>
/// Kept free of GTK and of the network so it stays unit-testable. The server owns
/// the real limits; these only mirror them so the form can give instant feedback
/// before a round trip.
/// </remarks>
internal static class InstallTokenText
{
    // ------------------------------------------------------------ copy

    public const string HaveAToken = "Have an install token?";
    public const string FieldLabel = "Install token";
    public const string FieldPlaceholder = "bit_…";
    public const string SignIn = "Sign in";
    public const string SigningIn = "Signing in…";
    public const string SigningInWithToken = "Signing in with your install token…";
    public const string StillSigningIn =
        "Still signing in. If it takes much longer, Scry will keep trying.";
    public const string Cancelling = "Cancelling…";
    public const string SignedInRouting = "Signed in. One moment…";

    public const string SectionTitle = "Add another computer";
    public const string SectionHint = "Sign in to Scry on a new computer without a browser.";
    public const string CreateButton = "Create install token…";
    public const string DialogTitle = "Create install token";
    public const string DialogHint = "Choose how long it lasts and how many computers can use it.";
    public const string ExpiresLabel = "Expires";
    public const string UsesLabel = "Uses";
    public const string LabelLabel = "Label (optional)";
    public const string LabelPlaceholder = "The computer's name";
    public const string Create = "Create";
    public const string Creating = "Creating…";
    public const string Cancel = "Cancel";
    public const string Done = "Done";
    public const string Copy = "Copy";
    public const string Copied = "Copied";

    public const string CreatedTitle = "Install token created";
    public const string TokenCaption = "Install token";
    public const string UnixCaption = "macOS and Linux";
    public const string WindowsCaption = "Windows (PowerShell)";
    public const string OrPaste = "Or install Scry and paste the token on the sign-in screen.";

    public const string Revoke = "Revoke";
    public const string RevokeAll = "Revoke all";
    public const string Refresh = "Refresh";

    public const string Loading = "Loading install tokens…";
    public const string Empty = "No install tokens yet.";
    /// <summary>Placeholder shown when a token has no label.</summary>
    public const string DefaultTokenName = "Install token";

    // -------------------------------------------------------- limits

    public const int MaxLabelLength = 64;
    /// <summary>
    /// Uses must fall between 1 and 25, and expiry between 10 and 10,080 minutes; BadUses and
    /// BadExpiry quote these bounds, so change them together.
    /// </summary>
    public const int MinUses = 1;
    public const int MaxUses = 25;
    public const int MinExpiresMinutes = 10;
    /// <summary>
    /// The expiry choices of 60, 1,440 and 10,080 minutes all lie within this range, and the last
    /// equals the maximum.
    /// </summary>
    public const int MaxExpiresMinutes = 10_080; // 7 days

    /// <summary>The expiry options the dialog offers.</summary>
    public static readonly IReadOnlyList<(string Label, int Minutes)> ExpiryChoices =
        [("1 hour", 60), ("24 hours", 24 * 60), ("7 days", 7 * 24 * 60)];

    /// <summary>Index of the default expiry choice.</summary>
    public const int DefaultExpiryIndex = 1; // 24 hours

    // -------------------------------------------------- error messages

    public const string TooManyTokens =
        "You already have 20 unused tokens. Revoke some first.";
    /// <summary>
    /// Returned by ForException when IsNetwork matches the exception or any of its inner
    /// exceptions.
    /// </summary>
    public const string NetworkError = "Couldn't reach Scry. Try again.";
    public const string NotAvailable = "Install tokens aren't available for this account.";
    public const string RateLimited = "Too many tries. Wait a minute, then try again.";
    /// <summary>
    /// Used for a not-signed-in exception, an InvalidOperationException and HTTP 401.
    /// </summary>
    public const string SignInNeedsRefresh =
        "Scry couldn't confirm your sign-in. Try again.";
    public const string BadExpiry =
        "Choose an expiry between 10 minutes and 7 days.";
    public const string BadUses = "Choose between 1 and 25 uses.";
    public const string BadLabel = "That label can't be used. Keep it to 64 characters.";
    public const string NotFound = "That install token is gone. It may have been revoked already.";
    public const string Unavailable = "Install tokens aren't available right now. Try again later.";
    public const string Generic = "Something went wrong. Try again.";

    /// <summary>The "shown once" note beneath the created token.</summary>
    public static string ShownOnceNote(int maxUses)
    {
        // A value of 1 or less, including 0 or a negative number, gets the singular wording; 3
        // gives "on up to 3 computers".
        if (maxUses > 1)
        {
            return "This token is shown once. Anyone with it can sign in to your " +
                $"account on up to {maxUses} computers until it expires.";
        }

        return "This token is shown once. Anyone with it can sign in to your " +
               "account on one computer until it expires.";
    }

    /// <summary>The one-liner for Unix-likes, token embedded.</summary>
    public static string UnixInstallCommand(string token)
        => "curl -fsSL https://lumenfold.example/scry/install.sh | SCRY_INSTALL_TOKEN=" +
           token + " sh";

    /// <summary>The one-liner for Windows, token embedded.</summary>
    public static string WindowsInstallCommand(string token)
        => "$env:SCRY_INSTALL_TOKEN='" + token +
           "'; irm https://lumenfold.example/scry/install.ps1 | iex";

    // -------------------------------------------------- formatting

    public static string Name(BravelyInstallTokenSummary token)
    {
        // A whitespace-only label falls back to the default name, and a real label is trimmed.
        return !string.IsNullOrWhiteSpace(token.Label)
            ? token.Label.Trim()
            : "Install token";
    }

    public static string Hint(BravelyInstallTokenSummary token)
    {
        // For example, the hint "ab12" is shown as "…ab12", and a blank hint gives an empty
        // string.
        return !string.IsNullOrWhiteSpace(token.Hint) ? "…" + token.Hint : string.Empty;
    }

    /// <summary>The "used on macOS · 2 hours ago · 1 of 3" style line.</summary>
    public static string Status(BravelyInstallTokenSummary token, DateTimeOffset now)
    {
        // Any status not listed here, including "active", reaches the default branch, where a
        // passed ExpiresAt still reads "Expired".
        switch (token.Status)
        {
            case "revoked": return "Revoked";
            case "expired": return "Expired";
            // A used-up token shows only its usage, with no remaining count and no expiry.
            case "used_up": return UsedBy(token, now);
            default:
                if (token.ExpiresAt <= now) return "Expired";
                break;
        }

        // For example, a token that is unused and expires 3 hours from now reads "Unused · expires
        // in 3 h".
        var expires = "expires " + In(token.ExpiresAt - now);
        if (token.UseCount <= 0) return "Unused · " + expires;

        // A use count above MaxUses is clamped to 0 left. With MaxUses 3, UseCount 1, last use on
        // Linux 2 h ago and expiry in 30 h, the line reads "Used on Linux 2 h ago · 2 uses left ·
        // expires in 30 h".
        var left = System.Math.Max(0, token.MaxUses - token.UseCount);
        var remaining = left == 1 ? "1 use left" : left + " uses left";
        return UsedBy(token, now) + " · " + remaining + " · " + expires;
    }

    public static bool IsActive(BravelyInstallTokenSummary token, DateTimeOffset now)
    {
        // Stricter than Status: the status must be exactly "active" and the expiry still in the
        // future.
        return token.Status == "active" && token.ExpiresAt > now;
    }

    private static string UsedBy(BravelyInstallTokenSummary token, DateTimeOffset now)
    {
        var platform = Platform(token.LastUsedPlatform);
        // A null LastUsedAt drops the time part, leaving "Used on Windows" or just "Used".
        var ago = token.LastUsedAt is { } at ? " " + Ago(now - at) : string.Empty;
        return platform is null ? "Used" + ago : "Used on " + platform + ago;
    }

    public static string? Platform(string? wire)
    {
        // Matching ignores case; a null or unknown value returns null, and UsedBy then omits the
        // platform.
        return wire?.ToLowerInvariant() switch
        {
            "macos" => "macOS",
            "windows" => "Windows",
            "linux" => "Linux",
            _ => null,
        };
    }

    /// <summary>
    /// Values are truncated, not rounded, so 90 minutes gives "in 1 h", 47.9 hours gives "in 47 h"
    /// and 48 hours gives "in 2 days"; a negative span reads "in less than a minute".
    /// </summary>
    public static string In(TimeSpan span)
    {
        if (span < TimeSpan.FromMinutes(1)) return "in less than a minute";
        if (span < TimeSpan.FromHours(1)) return "in " + (int)span.TotalMinutes + " min";
        if (span < TimeSpan.FromHours(48)) return "in " + (int)span.TotalHours + " h";
        var days = (int)span.TotalDays;
        return days == 1 ? "in 1 day" : "in " + days + " days";
    }

    public static string Ago(TimeSpan span)
    {
        // Uses the same truncating bands as In; a negative span, such as a last-use time in the
        // future, reads "just now".
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return (int)span.TotalMinutes + " min ago";
        if (span < TimeSpan.FromHours(48)) return (int)span.TotalHours + " h ago";
        var days = (int)span.TotalDays;
        return days == 1 ? "1 day ago" : days + " days ago";
    }

    // -------------------------------------------------- error translation

    /// <summary>Map a failure to the copy the user sees. Never names the account service.</summary>
    public static string ForException(System.Exception ex)
    {
        // API failures are mapped from their HTTP status and the server's error code.
        if (ex is BravelyApiException api)
        {
            return ForServerError(api.StatusCode, api.ServerError);
        }

        // A not-signed-in exception and an InvalidOperationException both show the sign-in retry
        // copy.
        if (ex is BravelyNotSignedInException or InvalidOperationException)
        {
            return SignInNeedsRefresh;
        }

        // IsNetwork also checks the inner exceptions, so a wrapped socket error still counts as a
        // network failure.
        return IsNetwork(ex) ? NetworkError : Generic;
    }

    /// <summary>The copy without its closing "Try again…" sentence, for a place that shows its own retry.</summary>
    public static string WithoutTryAgain(string text)
    {
        // Searches with ordinal comparison for the last match. "Couldn't reach Scry. Try again."
        // becomes "Couldn't reach Scry.", while RateLimited's lowercase "then try again" does not
        // match and comes back unchanged.
        var at = text.LastIndexOf(" Try again", StringComparison.Ordinal);
        return at > 0 ? text[..at] : text;
    }

    /// <summary>A message longer than <paramref name="maxChars"/> with each sentence on its own line.</summary>
    public static string SentencePerLine(string text, int maxChars)
        => text.Length <= maxChars ? text : text.Replace(". ", ".\n", StringComparison.Ordinal);

    /// <summary>
    /// A known code beats the status: a 404 carrying "invalid_label" gives BadLabel, and an unknown
    /// code falls through to the status mapping.
    /// </summary>
    public static string ForServerError(int status, string code)
    {
        switch (code)
        {
            case "too_many_install_tokens":
                return TooManyTokens;
            case "install_tokens_not_available":
                return NotAvailable;
            case "invalid_expires_in_minutes":
                return BadExpiry;
            case "invalid_max_uses":
                return BadUses;
            case "invalid_label":
                return BadLabel;
            case "install_token_not_found":
                return NotFound;
            case "not_configured":
                return Unavailable;
        }

        // Any status of 500 or higher reads as Unavailable, and any status not listed, such as
        // 400, gets Generic.
        return status switch
        {
            409 => TooManyTokens,
            429 => RateLimited,
            401 => SignInNeedsRefresh,
            403 => NotAvailable,
            404 => NotFound,
            >= 500 => Unavailable,
            _ => Generic,
        };
    }

    /// <summary>
    /// Recursion walks the whole InnerException chain. TaskCanceledException, which HttpClient
    /// raises on timeout, also counts as a network failure.
    /// </summary>
    public static bool IsNetwork(System.Exception ex)
    {
        return ex is HttpRequestException or SocketException or IOException
            or TaskCanceledException or TimeoutException ||
               ex.InnerException is { } inner && IsNetwork(inner);
    }
}

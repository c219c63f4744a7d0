using System.Text.RegularExpressions;

namespace Scry.InstallTokens;

/// <summary>
/// What the extractor removed from the arguments. It records whether the flag was present,
/// the token it carried (or <c>null</c> when none was given), whether the value came through
/// the <c>-</c> stdin contract, and the arguments that are left.
/// </summary>
internal sealed record InstallTokenArgs(
    bool Present,
    string? Token,
    bool FromStdin,
    IReadOnlyList<string> Remaining)
{
    /// <summary>
    /// The token itself is left out, so logging the record shows only whether one was found.
    /// </summary>
    public override string ToString()
        => $"InstallTokenArgs {{ Present = {Present}, HasToken = {Token is not null}, FromStdin = {FromStdin}, Remaining = [{string.Join(", ", Remaining)}] }}";
}

/// <summary>
/// Finds <c>--install-token</c> in the process arguments. The accepted spellings are:
/// <list type="bullet">
///   <item><c>--install-token T</c>: the token as the next argument;</item>
///   <item><c>--install-token -</c>: the token from the first stdin line;</item>
///   <item>a next argument that starts with <c>--</c> is not consumed, so the flag then
///     carries no value and the other flag stays intact;</item>
///   <item><c>--install-token=T</c>: the joined spelling.</item>
/// </list>
/// </summary>
internal static partial class InstallTokenArguments
{
    public const string Flag = "--install-token";
    public const string CheckNowFlag = "--install-token-check";
    public const string StdinValue = "-";

    private const string Redacted = "<redacted>";

    // The shape of an issued token: "bit_" followed by 32 base32 characters.
    [GeneratedRegex(@"(?<![A-Za-z0-9_])bit_[a-z2-7]{32}(?![A-Za-z0-9_])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TokenShape();

    public static InstallTokenArgs Extract(
        IReadOnlyList<string> args,
        Func<string?> readStdinLine)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(readStdinLine);

        var remaining = new List<string>(args.Count);
        var present = false;
        string? raw = null;
        var valueGiven = false;

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i] ?? string.Empty;

            if (string.Equals(arg, Flag, StringComparison.Ordinal))
            {
                present = true;
                // A next argument starting with two dashes is treated as another flag and left in
                // place, so the flag carries no value.
                if (i + 1 < args.Count && !LooksLikeSwitch(args[i + 1]))
                {
                    raw = args[i + 1];
                    valueGiven = true;
                    i++;
                }
                else
                {
                    // When the flag appears more than once the last spelling wins, including a
                    // bare one that clears an earlier value.
                    raw = null;
                    valueGiven = false;
                }
            }
            else if (arg.StartsWith(Flag + "=", StringComparison.Ordinal))
            {
                present = true;
                raw = arg[(Flag.Length + 1)..];
                valueGiven = true;
            }
            else
            {
                remaining.Add(arg);
            }
        }

        if (!present)
        {
            return new InstallTokenArgs(false, null, false, remaining);
        }

        // The stdin marker is matched after trimming, so " - " also reads stdin; a joined
        // "--install-token=-" counts too.
        var stdin = valueGiven && string.Equals(raw?.Trim(), StdinValue, StringComparison.Ordinal);
        string? token = null;
        if (stdin)
        {
            string? line;
            try
            {
                line = readStdinLine();
            }
            catch
            {
                // A failing stdin read is treated as no line, so the flag stays present with a
                // null token rather than throwing.
                line = null;
            }

            // An empty or blank first line leaves the token null.
            token = Normalize(line);
        }
        else if (valueGiven)
        {
            token = Normalize(raw);
        }

        return new InstallTokenArgs(true, token, stdin, remaining);
    }

    /// <summary>
    /// Returns a copy of the arguments with every install-token value masked. That covers the
    /// value after the flag, the joined <c>--install-token=T</c> spelling, and anything shaped
    /// like a token inside any other argument. The stdin marker stays visible.
    /// </summary>
    public static IReadOnlyList<string> Redact(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var redacted = new List<string>(args.Count);
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i] ?? string.Empty;

            if (string.Equals(arg, Flag, StringComparison.Ordinal))
            {
                redacted.Add(arg);
                if (i + 1 < args.Count && !LooksLikeSwitch(args[i + 1]))
                {
                    var value = args[i + 1] ?? string.Empty;
                    // The value after the flag is masked whatever its shape, because it is
                    // consumed as a token even when it does not match the pattern.
                    redacted.Add(
                        string.Equals(value.Trim(), StdinValue, StringComparison.Ordinal)
                            ? value
                            : Redacted);
                    i++;
                }
            }
            else if (arg.StartsWith(Flag + "=", StringComparison.Ordinal))
            {
                var value = arg[(Flag.Length + 1)..];
                redacted.Add(
                    string.Equals(value.Trim(), StdinValue, StringComparison.Ordinal)
                        ? arg
                        : Flag + "=" + Redacted);
            }
            else
            {
                // Other arguments are masked only where text matches the token shape, so a token
                // inside a longer argument is hidden too.
                redacted.Add(TokenShape().Replace(arg, Redacted));
            }
        }

        return redacted;
    }

    /// <summary>A single line for the diagnostic log.</summary>
    public static string RedactForLog(IReadOnlyList<string> args)
        => string.Join(' ', Redact(args));

    private static bool LooksLikeSwitch(string? arg)
        => arg != null && arg.Length > 1 && arg.StartsWith("--", StringComparison.Ordinal);

    private static string? Normalize(string? value)
    {
        if (value is null)
        {
            return null;
        }

        var first = InstallTokenFile.FirstLine(value);
        // Only the first line is kept, and an empty line becomes null, so a blank value reads as
        // no token given.
        return first.Length > 0 ? first : null;
    }
}

/// <summary>
/// A parsed <c>install-token</c> command and its options.
/// </summary>
internal sealed record InstallTokenCommand(
    string Verb,
    int? ExpiresInMinutes = null,
    int? Uses = null,
    string? Label = null,
    bool Json = false,
    string? RevokeId = null,
    bool RevokeAll = false);

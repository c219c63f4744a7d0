using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravelyAccount;

namespace Scry.InstallTokens;

/// <summary>
/// <c>scry install-token create|list|revoke</c>: install tokens from a terminal.
///
/// <para>
/// A token is a credential a person pastes to get into an account, hands to a
/// family member, or writes into a unit file, so <c>list</c> never prints one.
/// </para>
/// </summary>
internal static partial class InstallTokenCli
{
    public const string Command = "install-token";

    /// <summary>0: done.</summary>
    public const int ExitOk = 0;

    /// <summary>1: bad arguments.</summary>
    public const int ExitUsage = 1;

    /// <summary>2: not signed in.</summary>
    public const int ExitNotSignedIn = 2;

    /// <summary>3: refused.</summary>
    public const int ExitRefused = 3;

    /// <summary>4: Scry could not be reached.</summary>
    public const int ExitNetwork = 4;

    // The codes are the contract for shell use; the words say what to do next and
    // never say "session", "refresh token" or "endpoint".
    public const string NotSignedInMessage =
        "Scry isn't signed in on this computer, or its sign-in needs refreshing. Open Scry, then try again.";

    public const string NetworkMessage =
        "Couldn't reach Scry. Check your connection, then try again.";

    // One line a person can act on. Naming the file path, or a secret-store word
    // such as "peek", sends them to the manual instead of a fix.
    public const string StoreUnreadableMessage =
        "Scry couldn't read its sign-in on this computer. Open Scry, then try again.";

    public const string Usage =
        "Usage:\n" +
        "  scry install-token create [--expires 1h|24h|7d|<minutes>m] [--uses N] [--label TEXT] [--json]\n" +
        "  scry install-token list [--json]\n" +
        "  scry install-token revoke <id> | --all\n" +
        "\n" +
        "Creates a token that signs Scry in on another computer without a browser.\n" +
        "Tokens last 24 hours and work once unless you say otherwise (10 minutes to 7 days, 1 to 25 uses).\n" +
        "This uses the sign-in Scry already has on this computer. If Scry isn't signed in, open it first.\n" +
        "\n" +
        "Exit codes: 0 done, 1 usage, 2 not signed in, 3 refused, 4 couldn't reach Scry.\n";

    /// <summary>
    /// Indented output is for people reading --json in a terminal; a JSON parser reads it the same
    /// way either way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>True when Scry was started as <c>scry install-token …</c>.</summary>
    public static bool IsInvocation(IReadOnlyList<string> args) =>
        args.Count > 0 && string.Equals(args[0], Command, StringComparison.Ordinal);

    /// <summary>
    /// Parses the arguments after <c>install-token</c>.
    ///
    /// <para>
    /// Returns null with <paramref name="help"/> set when help was asked for, and
    /// otherwise null with <paramref name="error"/> set. A value that is wrong is
    /// refused rather than clamped: a 1-year expiry asked for would otherwise be
    /// quietly handed back as 7 days.
    /// </para>
    /// </summary>
    public static InstallTokenCommand? Parse(
        IReadOnlyList<string> args, out string? error, out bool help)
    {
        error = null;
        help = false;
        if (args.Count == 0)
        {
            error = "Say what to do: create, list or revoke.";
            return null;
        }

        string verb = args[0];
        if (verb == "--help" || verb == "-h" || verb == "help")
        {
            help = true;
            return null;
        }

        // An unknown verb is refused before the options are read, so its message names the verb
        // rather than an option.
        if (verb is not ("create" or "list" or "revoke"))
        {
            error = $"Unknown command \"{verb}\". Use create, list or revoke.";
            return null;
        }

        int? expiresMinutes = null;
        int? uses = null;
        string? label = null;
        bool json = false;
        bool all = false;
        string? id = null;

        for (int i = 1; i < args.Count; i++)
        {
            string arg = args[i];
            // Help inside the options wins over any error that a later argument would cause, since
            // it returns before those arguments are read.
            if (arg == "--help" || arg == "-h")
            {
                help = true;
                return null;
            }

            if (TryOption(args, ref i, "--expires", out string? expiresText, out bool missingExpires))
            {
                if (verb != "create")
                {
                    return Fail("--expires works only with create.", out error);
                }

                if (missingExpires)
                {
                    return Fail("--expires needs a value, like 1h, 24h, 7d or 90m.", out error);
                }

                if (!TryParseExpiry(expiresText!, out int minutes))
                {
                    return Fail("Give --expires as 1h, 24h, 7d, or a number of minutes like 90m.", out error);
                }

                // The bounds are 10 minutes and 7 days in minutes: 7 * 24 * 60 = 10080. A value
                // outside them is refused, never clamped, matching the range in Usage.
                if (minutes is < 10 or > 10080)
                {
                    return Fail("--expires must be between 10 minutes and 7 days.", out error);
                }

                expiresMinutes = minutes;
            }
            else if (TryOption(args, ref i, "--uses", out string? usesText, out bool missingUses))
            {
                if (verb != "create")
                {
                    return Fail("--uses works only with create.", out error);
                }

                // A missing value, a value with a sign or separator, and a count outside 1 to 25
                // all give the same message, so usesText is only read once missing is false.
                if (missingUses || !int.TryParse(usesText, NumberStyles.None, CultureInfo.InvariantCulture, out int count)
                    || count is < InstallTokenText.MinUses or > InstallTokenText.MaxUses)
                {
                    return Fail("--uses must be a number from 1 to 25.", out error);
                }

                uses = count;
            }
            else if (TryOption(args, ref i, "--label", out string? labelText, out bool missingLabel))
            {
                if (verb != "create")
                {
                    return Fail("--label works only with create.", out error);
                }

                if (missingLabel)
                {
                    return Fail("--label needs a value, like --label \"Work laptop\".", out error);
                }

                string trimmed = labelText!.Trim();
                if (trimmed.Length > InstallTokenText.MaxLabelLength)
                {
                    return Fail("--label can be at most 64 characters.", out error);
                }

                // A label that is empty after trimming becomes null, so "--label ''" is the same
                // as giving no label; the 64-character limit applies to the trimmed text.
                label = trimmed.Length == 0 ? null : trimmed;
            }
            else if (arg == "--json")
            {
                if (verb == "revoke")
                {
                    return Fail("--json works with create and list.", out error);
                }

                json = true;
            }
            else if (arg == "--all")
            {
                if (verb != "revoke")
                {
                    return Fail("--all works only with revoke.", out error);
                }

                all = true;
            }
            else if (verb == "revoke" && !arg.StartsWith("-", StringComparison.Ordinal) && id is null)
            {
                id = arg.Trim();
            }
            else
            {
                return Fail($"Unexpected \"{arg}\".", out error);
            }
        }

        // Revoke needs exactly one of an id or --all; these checks run after the loop because
        // either may come in any position.
        if (verb == "revoke")
        {
            if (all && id is not null)
            {
                return Fail("Give a token id or --all, not both.", out error);
            }

            if (!all && id is null)
            {
                return Fail("Give the id of the token to revoke, or --all. `scry install-token list` shows the ids.", out error);
            }

            // The id prefix is checked here so a pasted token or a typo is refused before anything
            // is sent; the match is ordinal, so "ITK_" is refused.
            if (id is not null && !id.StartsWith("itk_", StringComparison.Ordinal))
            {
                return Fail("That isn't an install token id. Ids start with itk_; `scry install-token list` shows them.", out error);
            }
        }

        return new InstallTokenCommand(verb, expiresMinutes, uses, label, json, id, all);
    }

    private static InstallTokenCommand? Fail(string message, out string? error)
    {
        error = message;
        return null;
    }

    /// <summary>
    /// Takes an option's value in either <c>--name value</c> or <c>--name=value</c>
    /// form. A value that begins with <c>--</c> reads as a missing one rather than
    /// being swallowed as the value.
    /// </summary>
    private static bool TryOption(
        IReadOnlyList<string> args, ref int i, string name, out string? value, out bool missing)
    {
        value = null;
        missing = false;
        string arg = args[i];
        // The "=" form can never be missing: "--label=" yields an empty value, which the label
        // branch then treats as no label.
        if (arg.StartsWith(name + "=", StringComparison.Ordinal))
        {
            value = arg[(name.Length + 1)..];
            return true;
        }

        if (!string.Equals(arg, name, StringComparison.Ordinal))
        {
            return false;
        }

        // A next argument that starts with "--" and is longer than two counts as a missing value,
        // so "--label --json" is refused instead of labelled "--json"; a bare "--" is still taken
        // as the value.
        if (i + 1 >= args.Count || (args[i + 1].StartsWith("--", StringComparison.Ordinal) && args[i + 1].Length > 2))
        {
            missing = true;
            return true;
        }

        // The index is advanced past the value so the caller's loop does not read the value again
        // as an argument.
        value = args[++i];
        return true;
    }

    /// <summary>
    /// Parses a lifetime: a count of hours (<c>24h</c>), days (<c>1d</c>, <c>7d</c>)
    /// or minutes (<c>90m</c>). Returns the minutes. The bounds are the caller's.
    /// </summary>
    public static bool TryParseExpiry(string text, out int minutes)
    {
        minutes = 0;
        // Lower-casing lets "24H" and "7D" parse; a value shorter than two characters cannot hold
        // both a number and a suffix.
        string value = text.Trim().ToLowerInvariant();
        if (value.Length < 2)
        {
            return false;
        }

        char suffix = value[^1];
        // NumberStyles.None refuses signs, spaces and separators, so "-5m", "+5m" and "1,000m"
        // fail; a zero count is refused too, so "0h" never reaches the range check.
        if (!int.TryParse(value.AsSpan(0, value.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int count)
            || count <= 0)
        {
            return false;
        }

        // Multiplying in long keeps a large count from wrapping: 2000000d is 2,880,000,000
        // minutes, past int.MaxValue, and is refused here rather than turning negative.
        long total = suffix switch
        {
            'h' => (long)count * 60,
            'd' => (long)count * 24 * 60,
            'm' => count,
            _ => -1,
        };
        // An unknown suffix maps to -1, so it fails here together with the overflow case.
        if (total <= 0 || total > int.MaxValue)
        {
            return false;
        }

        minutes = (int)total;
        return true;
    }

    /// <summary>The create output.</summary>
    internal static string DescribeCreated(BravelyCreatedInstallToken created, TimeZoneInfo zone)
    {
        // A zero or negative MaxUses is shown as a single use, so the wording and the shown-once
        // note never say "up to 0 computers".
        int max = created.MaxUses <= 0 ? 1 : created.MaxUses;
        // The expiry is converted to the caller's zone before formatting; the invariant culture
        // keeps day and month names in English on any system locale.
        DateTimeOffset expires = TimeZoneInfo.ConvertTime(created.ExpiresAt, zone);
        string uses = max == 1 ? "Works on one computer." : $"Works on up to {max} computers.";

        // A fixed "\n" line ending keeps the output the same on every platform, for shell scripts
        // that read it.
        StringWriter text = new() { NewLine = "\n" };
        // The token goes on its own first line so a script can take it with a single head -n 1.
        text.WriteLine(created.Token);
        text.WriteLine();
        text.WriteLine($"Expires {expires.ToString("ddd MMM d, h:mm tt", CultureInfo.InvariantCulture)}. {uses} ({created.Id})");
        text.WriteLine();
        text.WriteLine("Install Scry and sign in on another computer:");
        text.WriteLine();
        text.WriteLine("  macOS and Linux:");
        text.WriteLine("    " + InstallTokenText.UnixInstallCommand(created.Token));
        text.WriteLine();
        text.WriteLine("  Windows (PowerShell):");
        text.WriteLine("    " + InstallTokenText.WindowsInstallCommand(created.Token));
        text.WriteLine();
        text.WriteLine("Or install Scry and paste the token on the sign-in screen.");
        text.WriteLine(InstallTokenText.ShownOnceNote(max));
        return text.ToString();
    }

    /// <summary>
    /// The list output: a line per token, never the token itself.
    /// </summary>
    internal static string DescribeList(
        IReadOnlyList<BravelyInstallTokenSummary> tokens, DateTimeOffset now, TimeZoneInfo zone)
    {
        // An empty list prints one readable line rather than nothing, so a person can tell the
        // command ran.
        if (tokens.Count == 0)
        {
            return "No install tokens.\n";
        }

        // Each row holds the id and descriptive fields but never the token, since list output may
        // end up in logs or shared screens.
        List<string[]> rows = tokens.Select(t => new[]
        {
            t.Id,
            InstallTokenText.Name(t),
            InstallTokenText.Hint(t),
            InstallTokenText.Status(t, now),
            "expires " + TimeZoneInfo.ConvertTime(t.ExpiresAt, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            $"uses {t.UseCount}/{t.MaxUses}",
        }).ToList();

        // Pad every column but the last, so ragged status or date widths do not move
        // the uses column between rows.
        int[] widths = Enumerable.Range(0, 6)
            .Select(c => rows.Max(r => r[c].Length))
            .ToArray();

        StringWriter text = new() { NewLine = "\n" };
        foreach (string[] row in rows)
        {
            // The last column is left unpadded and each line is trimmed, so no row ends with
            // trailing spaces.
            string line = string.Join("  ", row.Select((cell, c) => c == row.Length - 1 ? cell : cell.PadRight(widths[c])));
            text.WriteLine(line.TrimEnd());
        }

        return text.ToString();
    }

    // Wire shape for `--json`: `{ "tokens": [ … ] }`.
    private sealed record ListJson(
        [property: JsonPropertyName("tokens")] IReadOnlyList<BravelyInstallTokenSummary> Tokens);
}

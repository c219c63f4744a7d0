namespace ScryLinuxHost.Service.Services;

/// <summary>
/// A session the user can always reach, regardless of logind's active-pick: their
/// user, display, and XAUTHORITY cookie (docs/research/desktop-handling). Resolved
/// once at startup from configuration + <c>/etc/passwd</c>.
/// </summary>
public sealed record PinnedSession(string User, uint Uid, uint Gid, string Home,
                                   string Display, string? XauthPath)
{
    /// <summary>The synthetic id scry-server buckets it under: <c>pin-{uid}</c>,
    /// which never collides with a real <c>{ls}c{n}</c>/<c>{ls}u{n}</c> id.</summary>
    public string SessionId => $"pin-{Uid}";

    /// <summary>The same session expressed as a display-bearing <see cref="ActiveSessionInfo"/>,
    /// so the pinned entry flows through the display machinery and AgentManager untouched.</summary>
    public ActiveSessionInfo ToActiveSessionInfo() => new(
        SessionId,
        Uid.ToString(),
        "user",
        "x11",
        Display,
        XauthPath,
        true,
        0u,
        false);
}

/// <summary>
/// Reads the pinned-session knobs from the service environment
/// (<c>SCRY_HOST_PIN_*</c>, set in the systemd unit).
/// </summary>
public static class PinnedSessionConfig
{
    public const string EnvPinUser = "SCRY_HOST_PIN_USER";
    public const string EnvPinDisplay = "SCRY_HOST_PIN_DISPLAY";
    public const string EnvPinXauthority = "SCRY_HOST_PIN_XAUTHORITY";

    /// <summary>
    /// Resolution of the three knobs into exactly one outcome:
    /// <list type="bullet">
    /// <item><description><see cref="State.Disabled"/>: none of the three is set,
    /// and /etc/passwd is not consulted: pinned mode is opt-in and an unconfigured
    /// host must stay unchanged.</description></item>
    /// <item><description><see cref="State.Pinned"/>: both set, display valid,
    /// and the user found in passwd.</description></item>
    /// <item><description><see cref="State.Invalid"/>: anything partial or wrong.
    /// Callers treat this as a fatal, operator-visible misconfiguration.</description></item>
    /// </list>
    /// </summary>
    public enum State { Disabled, Pinned, Invalid }

    public sealed record Result(State State, PinnedSession? Session, string? Error);

    // The FQ seam: tests can drive every Invalid case (the user IS found on a
    // real dev host) pointwise without shelling out.
    public static Result Resolve(Func<string, string?> env,
                                 IEnumerable<string> passwdLines,
                                 Func<string, bool>? fileExists = null)
    {
        // Empty or whitespace-only values count as unset, so a blank line in the unit file behaves
        // like an absent one.
        var user = Trimmed(env(EnvPinUser));
        var display = Trimmed(env(EnvPinDisplay));
        var xauth = Trimmed(env(EnvPinXauthority));

        // Disabled needs all three unset: a stray XAUTHORITY without user and
        // display is reported as a misconfiguration.
        if (user is null && display is null)
            return xauth is null
                ? new Result(State.Disabled, null, null)
                : new Result(State.Invalid, null,
                    $"{EnvPinXauthority} is set but {EnvPinUser}/{EnvPinDisplay} are not");

        // Exactly one of user and display is set here; the earlier check already handled the case
        // where both are missing.
        if (user is null || display is null)
            return new Result(State.Invalid, null,
                $"both {EnvPinUser} and {EnvPinDisplay} are required (got user='{user ?? ""}', display='{display ?? ""}')");

        // The display is checked before the passwd lookup, so a bad display is reported even for
        // an unknown user.
        if (!IsValidDisplay(display))
            return new Result(State.Invalid, null,
                $"{EnvPinDisplay}='{display}' is not a local X display (expected ':N' or ':N.M')");

        if (AgentLaunchSpec.FindPasswdByName(passwdLines, user) is not { } entry)
            return new Result(State.Invalid, null,
                $"{EnvPinUser}='{user}' not found in /etc/passwd");

        // XAUTHORITY stays optional: when it is unset the session carries a null cookie path and
        // no file check is made.
        var exists = fileExists ?? File.Exists;
        if (xauth is not null && !exists(xauth))
            return new Result(State.Invalid, null,
                $"{EnvPinXauthority}='{xauth}' does not exist");

        return new Result(State.Pinned,
            new PinnedSession(entry.Name, entry.Uid, entry.Gid, entry.Home, display, xauth),
            null);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, otherwise the value with surrounding
    /// whitespace removed.
    /// </summary>
    private static string? Trimmed(string? raw)
    {
        var t = raw?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>":0" or ":12.1": the only display shape X11 injection supports
    /// (the local Unix socket). Anything else is a config error, not a guess.</summary>
    private static bool IsValidDisplay(string display)
    {
        // Parsing works like this: ":0" gives number "0" and no screen; ":12.1" gives "12" and
        // "1". ":" and "0" fail here, and ":1." fails because the empty screen does not parse.
        if (display.Length < 2 || display[0] != ':')
            return false;
        var body = display[1..];
        var dot = body.IndexOf('.');
        var number = dot < 0 ? body : body[..dot];
        var screen = dot < 0 ? null : body[(dot + 1)..];
        // Both parts must parse as unsigned integers, so a host prefix such as "host:0" or a
        // signed value such as ":-1" is rejected.
        return uint.TryParse(number, out _)
            && (screen is null || uint.TryParse(screen, out _));
    }
}

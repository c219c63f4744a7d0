using System.IO;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// Pure sanity for WEB32: the desktop app's path and the scope argv that spawns it.
/// Kept free of process-spawning so the parity-critical shape can be tested directly.
/// </summary>
public static class AppBackgroundLaunch
{
    /// <summary>The app's background flag — starts it closed-to-tray (no window drawn).</summary>
    public const string BackgroundFlag = "--background";

    /// <summary>
    /// The package-installed launcher. Preferred over the AppImage location when
    /// no autostart entry yields a usable command.
    /// </summary>
    public const string PackageLauncher = "/opt/scry/scry-launcher";

    /// <summary>
    /// How the service starts the app as the user — the exec argv (first entry is the
    /// binary, launched directly with no shell), or null when no launch intent is on
    /// record. The user's autostart entry is tried first; a stale entry whose rooted
    /// target has vanished falls back to the package launcher and then the known
    /// AppImage location. Seams injected, not touched, so this is tested directly.
    /// </summary>
    public static IReadOnlyList<string>? ResolveAppCommand(
        string? home, Func<string, bool> fileExists, Func<string, string?> readFile)
    {
        if (!string.IsNullOrWhiteSpace(home))
        {
            var entry = Path.Combine(home, ".config", "autostart", "scry.desktop");
            if (fileExists(entry))
            {
                var text = readFile(entry);
                // Malformed ⇒ null here, exactly like an absent keyword: a path
                // trimmed out of a broken Exec is not a launch intent.
                if (text is not null && ParseExec(text) is [var desktopBin, ..] exec
                    && (!Path.IsPathRooted(desktopBin) || fileExists(desktopBin)))
                {
                    return WithBackground(exec);
                }
            }
        }
        // The package launcher is tried before the AppImage and does not depend on home, so it
        // still works when home is null or blank.
        if (fileExists(PackageLauncher))
        {
            return [PackageLauncher, BackgroundFlag];
        }
        if (!string.IsNullOrWhiteSpace(home))
        {
            var installed = Path.Combine(home, "Applications", "Scry.AppImage");
            if (fileExists(installed))
            {
                return [installed, BackgroundFlag];
            }
        }
        return null;
    }

    /// <summary>
    /// The app's <c>Exec=</c>, tokenized: the key is read from the <c>[Desktop Entry]</c>
    /// group, quoted words and backslash escapes inside quotes honored, then the
    /// field-code placeholders (<c>%u</c>, <c>%F</c>, …) dropped — they stand for launch
    /// arguments this background launch does not forward.
    /// </summary>
    public static IReadOnlyList<string>? ParseExec(string desktopEntry)
    {
        string? raw = null;
        var inEntry = false;
        foreach (var line in desktopEntry.Split('\n'))
        {
            var t = line.Trim();
            // Any section header switches the state, so an Exec= line in a later group such as
            // [Desktop Action ...] is never picked up.
            if (t.StartsWith('['))
            {
                inEntry = t == "[Desktop Entry]";
            }
            else if (inEntry && t.StartsWith("Exec=", StringComparison.Ordinal))
            {
                // Only the first Exec= line in [Desktop Entry] is used; break stops later
                // duplicates from overriding it.
                raw = t[5..];
                break;
            }
        }
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var tokens = new List<string>();
        var cur = new System.Text.StringBuilder();
        var inQuote = false;
        // hadQuote keeps an explicit empty quoted word ("") as an empty token instead of dropping
        // it like a run of spaces.
        var hadQuote = false;
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c == '"')
            {
                inQuote = !inQuote;
                hadQuote = true;
            }
            else if (c == '\\' && inQuote && i + 1 < raw.Length)
            {
                cur.Append(raw[++i]);
            }
            else if (c == ' ' && !inQuote)
            {
                // Consecutive unquoted spaces produce no empty tokens.
                if (hadQuote || cur.Length > 0)
                {
                    tokens.Add(cur.ToString());
                }
                cur.Clear();
                hadQuote = false;
            }
            else
            {
                cur.Append(c);
            }
        }
        if (hadQuote || cur.Length > 0)
        {
            tokens.Add(cur.ToString());
        }

        // Drops exactly two-character tokens that start with '%', such as %u and %F. "%%" and a
        // bare two-character argument like "%x" are dropped as well.
        tokens.RemoveAll(a => a.Length == 2 && a[0] == '%');
        // An Exec made only of field codes yields null, treated the same as a missing Exec.
        return tokens.Count > 0 ? tokens : null;
    }

    /// <summary>
    /// Appends the background flag unless the command already carries it.
    /// </summary>
    static IReadOnlyList<string> WithBackground(IReadOnlyList<string> exec)
        => exec.Contains(BackgroundFlag) ? exec : [.. exec, BackgroundFlag];

    /// <summary>Session env the desktop app needs: where to draw and the user bus.</summary>
    /// <param name="sessionType"><c>x11</c> or <c>wayland</c>, matching the captured
    /// login session — <c>wayland</c> sets <c>XDG_SESSION_TYPE=wayland</c>, anything
    /// else <c>x11</c>.</param>
    public static IReadOnlyList<KeyValuePair<string, string>> BuildAppEnv(uint uid, string display, string? xauth, string? sessionType)
    {
        // Built from the uid, NOT read from process env: this may run as the worker
        // whose own XDG_RUNTIME_DIR/DBUS are root's, which would hand the user's
        // bus off to root-owned paths. The login session's captured DISPLAY wins —
        // a stale display in the launch environment must not override it.
        var runtimeDir = $"/run/user/{uid}";
        var env = new List<KeyValuePair<string, string>>
        {
            new("DISPLAY", display),
            new("XDG_RUNTIME_DIR", runtimeDir),
            new("DBUS_SESSION_BUS_ADDRESS", $"unix:path={runtimeDir}/bus"),
        };
        if (!string.IsNullOrEmpty(xauth))
        {
            env.Add(new("XAUTHORITY", xauth));
        }
        // A null or unrecognized session type defaults to x11; the wayland match ignores case.
        env.Add(new("XDG_SESSION_TYPE", string.Equals(sessionType, "wayland", StringComparison.OrdinalIgnoreCase) ? "wayland" : "x11"));
        return env;
    }

    /// <summary>
    /// The systemd-run argv that spawns the app as a transient user scope.
    /// </summary>
    public static IReadOnlyList<string> SystemdRunArgs(
        string userName, IReadOnlyList<KeyValuePair<string, string>> env, IReadOnlyList<string> appCommand)
    {
        // --machine=<user>@.host with --user runs the command in that user's service manager.
        // --collect lets the transient unit be garbage-collected even if it fails.
        var args = new List<string> { $"--machine={userName}@.host", "--user", "--collect", "--quiet" };
        foreach (var (k, v) in env)
        {
            args.Add($"--setenv={k}={v}");
        }
        // "--" ends the systemd-run options, so app arguments that begin with dashes are passed
        // through to the app.
        args.Add("--");
        args.AddRange(appCommand);
        return args;
    }
}

namespace ScryLinuxHost.Service.Services;

/// <summary>Parsed passwd entry (the fields the broker needs).</summary>
public readonly record struct PasswdEntry(string Name, uint Uid, uint Gid, string Home);

/// <summary>
/// Pure argv/env construction for the per-login agents. Kept free of process-spawning
/// and I/O so the parity-critical shape can be unit-tested (exact shape,
/// not just "looks right").
/// </summary>
public static class AgentLaunchSpec
{
    /// <summary>
    /// The socket + boot secret + session id handed to every agent via env (never
    /// argv — argv is world-readable via /proc/&lt;pid&gt;/cmdline). DISPLAY /
    /// XDG_RUNTIME_DIR so a spawned X app lands on the active session.
    /// </summary>
    public static string[] BuildUserEnv(uint uid, string userName, string home, string display, string xauth,
        string xdgRuntime, string bootSecretHex, string socketPath, string sessionId, string? lang = null)
    {
        // An empty user name falls back to the numeric uid, so USER and LOGNAME are never empty,
        // e.g. uid 1001 gives USER=1001 and HOME=/home/1001.
        var u = string.IsNullOrEmpty(userName) ? uid.ToString() : userName;
        // The home fallback is built from the resolved name, so a missing name and home together
        // yield /home/<uid>.
        var h = string.IsNullOrEmpty(home) ? $"/home/{u}" : home;
        var env = new List<string>
        {
            "PATH=/usr/local/bin:/usr/bin:/bin",
            $"HOME={h}",
            $"USER={u}",
            $"LOGNAME={u}",
            $"DISPLAY={display}",
            $"XDG_RUNTIME_DIR={xdgRuntime}",
            $"SCRY_AGENT_BOOT_SECRET={bootSecretHex}",
            $"SCRY_AGENT_SOCKET={socketPath}",
            $"SCRY_AGENT_SESSION_ID={sessionId}",
        };
        // XAUTHORITY is added only when known; an empty value would point X clients at a file that
        // does not exist.
        if (!string.IsNullOrEmpty(xauth))
        {
            env.Add($"XAUTHORITY={xauth}");
        }
        // Locale (WEB10): mirror the service's system locale so the agent renders
        // dates/numbers in the right format. Omitted (not defaulted) when unset.
        if (!string.IsNullOrEmpty(lang))
        {
            env.Add($"LANG={lang}");
        }
        return env.ToArray();
    }

    /// <summary>
    /// Greeter agent env: root's own PATH/HOME/USER — NOT the target user's. it
    /// must not carry a regular user's paths (the prior bug: root spawned with the
    /// created user's PATH/HOME from the User pipeline, mislabeling the worker as the
    /// user). Credential-neutral: no XDG_RUNTIME_DIR, no DBUS_SESSION_BUS_ADDRESS.
    /// XAUTHORITY is the greeter's display manager authentication (GreeterAuthResolver),
    /// omitted when unresolvable. Socket/secret/session env lets the agent reach the broker.
    /// </summary>
    public static string[] BuildGreeterEnv(string display, string xauth,
        string bootSecretHex, string socketPath, string sessionId, string? lang = null)
    {
        // The PATH includes the sbin directories because this env is for a root-run agent, unlike
        // the user env.
        var env = new List<string>
        {
            "PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin",
            "HOME=/root",
            "USER=root",
            "LOGNAME=root",
            $"DISPLAY={display}",
            $"SCRY_AGENT_BOOT_SECRET={bootSecretHex}",
            $"SCRY_AGENT_SOCKET={socketPath}",
            $"SCRY_AGENT_SESSION_ID={sessionId}",
        };
        if (!string.IsNullOrEmpty(xauth))
        {
            env.Add($"XAUTHORITY={xauth}");
        }
        // Locale (WEB10): the GDM greeter login manager performs username
        // canonicalization, and C canonicalization folds case into the GECOS /
        // display name — the greeter shows 'JDOE' instead of 'Jdoe' despite
        // passwd = Jdoe. The service's locale fixes the fold without touching the
        // admin's GECOS. Omitted (not defaulted) when unset — a wrong guess
        // would be worse than inheriting the locale we already pass.
        if (!string.IsNullOrEmpty(lang))
        {
            env.Add($"LANG={lang}");
        }
        return env.ToArray();
    }

    /// <summary>
    /// Argv for an agent of the given posture. The worker takes posture and
    /// session as CLI args; the per-desktop small agents take only the session id
    /// (their posture is fixed, flag-free).
    /// </summary>
    public static string[] Argv(string argv0, string sessionId, string posture)
        => new[] { argv0, "--session", sessionId, "--posture", posture };

    /// <summary>
    /// Launch argv when the agent is the in-process .NET app itself — the
    /// single-file bundle under <c>dotnet exec</c>: the runtime, the app file, then
    /// the agent flags, e.g. <c>dotnet &lt;bundle&gt; --session &lt;id&gt; --posture
    /// greeter</c>.
    /// </summary>
    public static string[] SpliceDotnetDll(string[] argv, string dllPath)
    {
        // The runtime stays first, the bundle path is inserted second and the remaining flags
        // shift by one, e.g. [dotnet, --session, 7] becomes [dotnet, app.dll, --session, 7]. The
        // argv must hold at least one entry, or argv[0] throws.
        var spliced = new string[argv.Length + 1];
        spliced[0] = argv[0];
        spliced[1] = dllPath;
        // Copies argv.Length - 1 entries starting at index 1, so every flag after argv0 is kept in
        // order.
        System.Array.Copy(argv, 1, spliced, 2, argv.Length - 1);
        return spliced;
    }

    /// <summary>Passwd-format parser: name:x:uid:gid:gecos:home:shell.</summary>
    public static PasswdEntry? ParsePasswdLine(string line, uint wantUid)
    {
        var f = line.Split(':');
        // Fewer than six fields means no home field at index 5, so the line is skipped rather than
        // indexed out of range.
        if (f.Length < 6)
        {
            return null;
        }
        // The uid is compared before the gid is parsed, so a line for another uid never needs a
        // valid gid. A line for the wanted uid with a non-numeric gid is rejected.
        if (uint.TryParse(f[2], out var uid) && uid == wantUid
            && uint.TryParse(f[3], out var gid))
        {
            return new PasswdEntry(f[0], uid, gid, f[5]);
        }
        return null;
    }

    /// <summary>First parseable entry for <paramref name="uid"/> across passwd lines.</summary>
    public static PasswdEntry? FindPasswd(IEnumerable<string> passwdLines, uint uid)
    {
        foreach (var line in passwdLines)
        {
            // The first matching line wins; later duplicates for the same uid are ignored.
            if (ParsePasswdLine(line, uid) is { } entry)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Passwd-entry lookup by display login name. The name analog of
    /// <see cref="FindPasswd"/> — used when the greeter's user-switch for a
    /// launched session arrives as a NAME (WEB17): the launch then runs as the user,
    /// same as the native UserSwitch button, which passes a name too and works.
    /// </summary>
    public static PasswdEntry? FindPasswdByName(IEnumerable<string> passwdLines, string name)
    {
        foreach (var line in passwdLines)
        {
            var f = line.Split(':');
            if (f.Length < 6)
            {
                continue;
            }
            // Matching is ordinal and case-sensitive, so 'jdoe' does not match 'Jdoe'. Lines with
            // a non-numeric uid or gid are skipped, and the search continues.
            if (string.Equals(f[0], name, StringComparison.Ordinal)
                && uint.TryParse(f[2], out var uid) && uint.TryParse(f[3], out var gid))
            {
                return new PasswdEntry(f[0], uid, gid, f[5]);
            }
        }
        return null;
    }
}

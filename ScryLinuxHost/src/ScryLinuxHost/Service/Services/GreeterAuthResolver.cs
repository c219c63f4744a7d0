namespace ScryLinuxHost.Service.Services;

/// <summary>
/// The greeter agent's X display-manager authentication, resolved. Pins
/// WorkerProbeSpec.DmCredentialCandidates: the probe found the credential
/// gate matters exactly when the greeter X server is up, so the candidate paths must
/// be resolved and their readability PROVEN, not assumed — this is that proof, in
/// pure testable form. Resolution accepts, in order:
///   1. the logind launcher's advertised Xauthority (logind sessions, e.g. GDM in usage)
///   2. LightDM greeter   - /var/run/lightdm/root/:N
///   3. GDM greeter       - /run/user/&lt;uid of gdm&gt;/gdm/Xauthority
///   4. SDDM greeter      - supplied by the caller (its randomized x11-* dirs are not
///      a fixed path), prefixed by WorkerProbeSpec.SddmCredentialRoot.
/// This service never synthesizes a credential; absence yields the unset sentinel the
/// agent reads as "no DM grant yet" (polling and retry continue).
/// </summary>
public readonly record struct GreeterAuth(string? Path, GreeterAuthSource Source);

/// <summary>
/// Resolution is pure. The exists predicate is the only filesystem access, so tests can inject it.
/// </summary>
public static class GreeterAuthResolver
{
    /// <summary>All known greeter-credential locations for the launch site, in probe
    /// order: LightDM, GDM, then the caller-supplied SDDM matches.</summary>
    public static IReadOnlyList<(string Path, GreeterAuthSource Source)> Candidates(
        string display, uint? gdmUid, IEnumerable<string>? sddmCandidates = null)
    {
        var list = new List<(string, GreeterAuthSource)>();
        // An empty display skips both LightDM paths, since each path is suffixed with the display
        // name.
        if (!string.IsNullOrEmpty(display))
        {
            // Both /var/run and /run are probed, with /var/run first.
            list.Add(("/var/run/lightdm/root/" + display, GreeterAuthSource.LightDm));
            list.Add(("/run/lightdm/root/" + display, GreeterAuthSource.LightDm));
        }
        if (gdmUid is { } uid)
        {
            list.Add(($"/run/user/{uid}/gdm/Xauthority", GreeterAuthSource.Gdm));
        }
        if (sddmCandidates is not null)
        {
            foreach (var c in sddmCandidates)
            {
                if (!string.IsNullOrEmpty(c))
                {
                    list.Add((c, GreeterAuthSource.Sddm));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// THE DECISION: the creds path given the firmed display, the caller's
    /// advertised path (Xauthority over logind in practice), and a readability
    /// predicate. A readable advertised path wins outright - the logind launcher owns
    /// the greeter and publishes its open credential. LightDM greeter -> GDM greeter
    /// -> caller SDDM candidates follow; when none of them resolves, an advertised
    /// path still stands; with none advertised the result is the unset sentinel
    /// (loud log at the launch site, never a synthesized credential).
    /// </summary>
    public static GreeterAuth Resolve(string? display, string? logindXauth, uint? gdmUid,
        IEnumerable<string>? sddmCandidates, Func<string, bool> exists)
    {
        // An advertised path is trusted first only when it actually exists.
        if (!string.IsNullOrEmpty(logindXauth) && exists(logindXauth))
        {
            return new GreeterAuth(logindXauth, GreeterAuthSource.Logind);
        }
        foreach (var (path, source) in Candidates(display ?? "", gdmUid, sddmCandidates))
        {
            if (exists(path))
            {
                return new GreeterAuth(path, source);
            }
        }
        // An advertised path that is not readable is still returned after every candidate fails.
        // It is preferred over reporting no credential, so Source is Logind even though the file
        // was not found.
        if (!string.IsNullOrEmpty(logindXauth))
        {
            return new GreeterAuth(logindXauth, GreeterAuthSource.Logind);
        }
        return new GreeterAuth(null, GreeterAuthSource.None);
    }
}


namespace Scry.Services;

/// <summary>
/// Tracks the modifier keys the user has physically held, by their JavaScript <c>KeyboardEvent.code</c>
/// names. It reconciles that set against the modifier bitmask the platform reports on local events, so
/// that <b>no modifier is ever left stuck down on the host</b>.
///
/// <para><b>Why a ledger and not the reported mask alone.</b> A bitmask is <i>collapsed</i>. Holding
/// both Shift keys, or releasing one while the other is down, leaves the mask unchanged, so "release
/// every modifier the mask names" cannot tell which physical key to stop sending. The ledger resolves
/// that. A cleared modifier flag releases only the keys of that family that are actually held. A set
/// flag with no key of its family held adds the family's left-hand key.</para>
/// </summary>
public sealed class ModifierLedger {
    /// <summary>
    /// The order here is the order reconciliation emits changes and the order of AllKeys. Send is
    /// the key pressed when a flag is set but no key of that family is held, and it must also
    /// appear in Keys, or it would never count as held or be released.
    /// </summary>
    private static readonly FamilyKeys[] Families = new[] {
        new FamilyKeys(KeyTable.Family.Shift,   ScryModifiers.Shift,   "ShiftLeft",   new[] { "ShiftLeft",   "ShiftRight" }),
        new FamilyKeys(KeyTable.Family.Control, ScryModifiers.Control, "ControlLeft", new[] { "ControlLeft", "ControlRight" }),
        new FamilyKeys(KeyTable.Family.Alt,     ScryModifiers.Alt,     "AltLeft",     new[] { "AltLeft",     "AltRight" }),
        new FamilyKeys(KeyTable.Family.Meta,    ScryModifiers.Meta,    "MetaLeft",    new[] { "MetaLeft",    "MetaRight" }),
    };

    // Every tracked code, across all four families.
    private static readonly string[] AllKeys =
        Families.SelectMany(static f => f.Keys).ToArray();

    /// <summary>
    /// A set change to send in one batch. <b>Release</b> holds the key-ups and <b>Press</b> holds the
    /// key-downs.
    /// </summary>
    public sealed record Change(IReadOnlyList<string> Release, IReadOnlyList<string> Press)
    {
        /// <summary>No transition.</summary>
        public static readonly Change None = new(new List<string>(), new List<string>());

        /// <summary>True when nothing is to be sent.</summary>
        public bool IsEmpty => Release.Count == 0 && Press.Count == 0;
    }

    private readonly record struct FamilyKeys(
        KeyTable.Family Family,
        ScryModifiers Flag,
        string Send,
        string[] Keys);

    /// <summary>
    /// The set holds only codes that were pressed through this ledger and not yet released. Flags,
    /// Mask and every Change are derived from it.
    /// </summary>
    private readonly HashSet<string> _held = new();

    /// <summary>The modifier keys currently held, by their <c>KeyboardEvent.code</c> names.</summary>
    public IReadOnlyCollection<string> Held => _held;

    /// <summary>The held keys as a packed <see cref="ScryModifiers"/> flag set.</summary>
    public ScryModifiers Flags
    {
        get
        {
            ScryModifiers flags = ScryModifiers.None;
            foreach (var family in Families)
            {
                // A family counts as held if either of its keys is held. Holding only ShiftRight
                // yields ScryModifiers.Shift.
                if (family.Keys.Any(_held.Contains)) flags |= family.Flag;
            }
            return flags;
        }
    }

    /// <summary>
    /// The held modifiers as a <see cref="KeyTable"/> family mask, derived from the same held set as
    /// <see cref="Flags"/>.
    /// </summary>
    public int Mask => MaskOf(Flags);

    /// <summary>The packed <see cref="ScryModifiers"/> flag set as a <see cref="KeyTable"/> family mask.</summary>
    public static int MaskOf(ScryModifiers flags)
    {
        int mask = 0;
        if ((flags & ScryModifiers.Shift)   != 0) mask |= KeyTable.Bit(KeyTable.Family.Shift);
        if ((flags & ScryModifiers.Control) != 0) mask |= KeyTable.Bit(KeyTable.Family.Control);
        if ((flags & ScryModifiers.Alt)     != 0) mask |= KeyTable.Bit(KeyTable.Family.Alt);
        if ((flags & ScryModifiers.Meta)    != 0) mask |= KeyTable.Bit(KeyTable.Family.Meta);
        return mask;
    }

    /// <summary>
    /// Folds one local key transition into the ledger, then reconciles every other family against
    /// <paramref name="flags"/>.
    /// </summary>
    public Change Apply(string code, bool down, ScryModifiers flags)
    {
        var release = new List<string>();
        var press = new List<string>();

        var family = KeyTable.FamilyOf(code);
        // A non-modifier key changes nothing here, but it still reconciles all four families,
        // because its event still carries the current mask.
        if (family != KeyTable.Family.None)
        {
            if (down)
            {
                // The press is only sent if the code was not already held, so auto-repeat
                // key-downs add nothing. A release is only sent for a code the ledger held, so an
                // unmatched key-up sends nothing.
                if (_held.Add(code)) press.Add(code);
            }
            else if (_held.Remove(code))
            {
                release.Add(code);
            }
        }

        // Presses and releases from reconciliation are appended after the key's own entry, so the
        // triggering key comes first in each list.
        var reconciled = Reconcile(flags, family);
        release.AddRange(reconciled.Release);
        press.AddRange(reconciled.Press);
        return new Change(release, press);
    }

    /// <summary>
    /// Reconciles the ledger against <paramref name="flags"/> without a key event.
    /// </summary>
    public Change Reconcile(ScryModifiers flags) => Reconcile(flags, KeyTable.Family.None);

    private Change Reconcile(ScryModifiers flags, KeyTable.Family except)
    {
        var release = new List<string>();
        var press = new List<string>();

        foreach (var family in Families)
        {
            // The family of the key just applied is skipped. The key event is fresher than the
            // mask that came with it, so reconciling that family could undo the key's own press or
            // release.
            if (family.Family == except) continue;

            var held = family.Keys.Where(_held.Contains).ToList();
            if ((flags & family.Flag) != 0)
            {
                // This press happens only when no key of the family is held. With ShiftRight held
                // and the Shift flag set, nothing is sent, because the flag cannot say which hand.
                if (held.Count == 0)
                {
                    _held.Add(family.Send);
                    press.Add(family.Send);
                }
            }
            else
            {
                // A cleared flag releases every held key of the family. With both Shift keys held
                // and the Shift flag clear, both ShiftLeft and ShiftRight are released.
                foreach (var code in held)
                {
                    _held.Remove(code);
                    release.Add(code);
                }
            }
        }

        return new Change(release, press);
    }

    /// <summary>Releases and clears every tracked held key.</summary>
    public IReadOnlyList<string> ReleaseAll()
    {
        // The codes are copied before clearing, so the returned list stays valid after the set is
        // emptied. It comes back in set order, with no family grouping.
        var codes = _held.ToList();
        _held.Clear();
        return codes;
    }

    /// <summary>
    /// Makes the ledger hold exactly <paramref name="target"/>, without assuming anything was held before.
    /// Returns what had to be released and what was added to reach it.
    ///
    /// <para>Release lists the tracked modifier keys held but not in the target. Press lists the target
    /// keys not yet held, without duplicates.</para>
    /// </summary>
    public Change SyncTo(IReadOnlyList<string> target)
    {
        // Only codes in AllKeys can be released, so a held code outside the four families stays
        // held. A target code that is not a modifier is still pressed and tracked.
        var release = AllKeys.Where(k => _held.Contains(k) && !target.Contains(k)).ToList();
        // Press keeps the target's order; Distinct stops a code listed twice in the target from
        // being pressed twice.
        var press   = target.Where(k => !_held.Contains(k)).Distinct().ToList();

        foreach (var code in release) _held.Remove(code);
        foreach (var code in press) _held.Add(code);

        return new Change(release, press);
    }
}

/// <summary>
/// Parses a local clipboard payload into the list of existing local file paths it advertises.
/// </summary>
public static class PastedFiles
{
    /// <summary>
    /// Parses a file clipboard, keeping only paths that exist on disk. Ill-formed lines are skipped
    /// rather than failing the whole paste; duplicates are collapsed preserving first-seen order;
    /// anything that is not a <c>file://</c> URI or absolute path is ignored.
    /// </summary>
    /// <param name="clipboardText">
    /// The newline-separated payload, i.e. a list of <c>file://</c> URIs or absolute paths.
    /// </param>
    /// <param name="exists">
    /// Existence check — <see cref="File.Exists(string)"/> OR <see cref="Directory.Exists(string)"/> by
    /// default; injected by tests.
    /// </param>
    public static IReadOnlyList<string> Parse(string? clipboardText, Func<string, bool>? exists = null)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(clipboardText)) return paths;
        // The default counts directories as well as files, so a pasted folder is kept.
        exists ??= static path => File.Exists(path) || Directory.Exists(path);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Splitting on both '\r' and '\n' turns CRLF line endings into an empty line, which the
        // length check then drops.
        foreach (var raw in clipboardText.Split('\n', '\r'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // Linux file-manager clipboards prepend a control line — `copy` or `cut` — before the URIs.
            if (line == "copy" || line == "cut") continue;

            // File-manager MIME type lines such as `x-special/gnome-copied-files` are not paths.
            if (line.StartsWith("x-special/", StringComparison.Ordinal)) continue;

            string path;
            if (line.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(line, UriKind.Absolute, out var uri) || !uri.IsFile) continue;
                path = uri.LocalPath;
            }
            else if (line.StartsWith('/'))
            {
                path = line;
            }
            else continue;

            // The existence check comes before deduplication, so only paths that exist are
            // recorded as seen. Comparison is ordinal, so paths differing only in case are both
            // kept.
            if (exists(path) && seen.Add(path)) paths.Add(path);
        }
        return paths;
    }
}

/// <summary>
/// User-facing copy for the secure-desktop banner shown on the remote view when the host's active
/// window is the Windows lock screen, UAC consent or sign-in.
/// </summary>
internal static class SecureDesktopBannerCopy
{
    /// <summary>Tooltip on the banner's Ctrl+Alt+Del button.</summary>
    internal const string ButtonHint =
        "Send Ctrl+Alt+Del to the host. Requires SoftwareSASGeneration policy on the host.";

    /// <summary>
    /// The disclosure sentence shown with the banner: the locked desktop still accepts keyboard input.
    /// </summary>
    internal const string Detail =
        "The video freezes here, but your keyboard is still reaching the host. "
        + "Type your password — your input IS going through. "
        + "Press Ctrl+Alt+Del if you need to bring up the credential prompt.";

    /// <summary>Short headline for <paramref name="kind"/>, given in <c>snake_case</c>.</summary>
    internal static string TitleFor(string kind) => kind switch
    {
        "uac" or "uac_consent" => "Windows is showing a UAC prompt",
        "logon_prompt"         => "Windows is at the sign-in screen",
        "lock_screen"          => "Windows is locked",
        _                      => "Windows is at the lock or sign-in screen",
    };

    /// <summary>
    /// Whether the banner should be visible for the active desktop kind. False when inactive and for
    /// <c>screensaver</c> and <c>default</c>.
    /// </summary>
    internal static bool ShowsBanner(bool active, string kind)
        => active && kind is not "screensaver" and not "default";
}

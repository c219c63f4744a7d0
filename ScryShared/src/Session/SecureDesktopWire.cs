using System.Text.Json;

namespace Scry.Shared.Session;

/// <summary>
/// Wire constants for the remote secure-desktop feature (UAC / Ctrl+Alt+Del lock screen).
///
/// These strings ride a protocol mirror shared with the public browser viewer and native hosts:
/// renaming any outside their wire role desyncs peers. They co-evolve additively — new messages and
/// new optional fields, old readers ignore unknown ones.
/// </summary>
public static class SecureDesktopWire
{
    /// <summary>JSON message type riding the existing control data channel + IPC relay
    /// unchanged.</summary>
    public const string MessageType = "secure-desktop-state";

    /// <summary>Mirror type string for a generic lock-screen presence ("user left" / locked).</summary>
    public const string LockScreen = "lock_screen";

    /// <summary>Mirror type string for the interactive logon / password prompt desktop.</summary>
    public const string LogonPrompt = "logon_prompt";

    /// <summary>Mirror type string for an elevation (UAC consent) desktop.</summary>
    public const string UacConsent = "uac_consent";

    /// <summary>Agent-side kind: Winlogon base desktop. The Windows-only legacy kind; while the
    /// workstation is locked it maps to a lock screen on the wire.</summary>
    public const string AgentWinlogon = "winlogon";

    /// <summary>Agent-side kind: UAC consent desktop.</summary>
    public const string AgentUac = "uac";

    /// <summary>Agent-side kind: the screen saver. NOT a lock screen on the wire — it passes
    /// through unchanged.</summary>
    public const string AgentScreensaver = "screensaver";

    /// <summary>Agent-side kind: ordinary desktop.</summary>
    public const string AgentDefault = "default";

    /// <summary>Agent-side kind used by some macOS wire paths.</summary>
    public const string AgentUnknown = "unknown";

    /// <summary>
    /// Agent content → wire presence over the event seam, which emits the agent's machine-readable
    /// kind: "uac" maps to <see cref="UacConsent"/>; "winlogon" while windows_locked maps to
    /// <see cref="LockScreen"/>; a "default" content that is active while windows_locked maps to
    /// <see cref="LockScreen"/> (the macOS lock). Any other kind — including "winlogon" or "default"
    /// outside those conditions — passes through lower-cased; a blank kind is "unknown".
    /// Exported for pure tests.
    /// </summary>
    public static string WireKind(string agentKind, bool active, bool windowsLocked)
    {
        // Trimmed and lower-cased so "UAC" or " Winlogon " match the agent constants; null or
        // blank becomes "unknown".
        var kind = string.IsNullOrWhiteSpace(agentKind)
            ? AgentUnknown
            : agentKind.Trim().ToLowerInvariant();

        // Case guards matter: winlogon maps to a lock screen only when locked, and default needs
        // both active and locked; otherwise the normalised kind passes through, so screensaver is
        // never a lock screen.
        return kind switch
        {
            AgentUac => UacConsent,
            AgentWinlogon when windowsLocked => LockScreen,
            AgentDefault when active && windowsLocked => LockScreen,
            _ => kind,
        };
    }
}

#if WINDOWS
using Microsoft.Win32;
using Scry.Shared.Logging;
using Scry.Views;

namespace Scry.Services;

/// <summary>Whether Scry starts when the user signs in to Windows (the per-user Run key).</summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Scry";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    /// <summary>Writes or removes the Run value (started in the background, to the tray).</summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}

/// <summary>The user's launch-at-login choice, remembered and applied.</summary>
public static class LaunchAtLoginSetup
{
    public static void Set(bool enabled)
    {
        HostSettingsStore.LaunchAtLogin = enabled;
        Apply(enabled);
    }

    /// <summary>After onboarding: on, unless the user already chose.</summary>
    public static void ApplyDefault() => Apply(HostSettingsStore.LaunchAtLogin ?? true);

    private static void Apply(bool enabled)
    {
        try { StartupManager.SetEnabled(enabled); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            DiagnosticLogBuffer.Shared.Warn("Startup", "Launch at login could not be " + (enabled ? "turned on" : "turned off"), ex);
        }
    }
}

/// <summary>Whether system shortcuts (Alt+Tab, Win …) go to the remote computer during a session.</summary>
public static class SystemShortcutPreference
{
    public static bool Stored => HostSettingsStore.SendSystemShortcuts;

    public static void Save(bool enabled) => HostSettingsStore.SendSystemShortcuts = enabled;

    public static void Track(AnalyticsService? analytics, bool enabled, string source)
        => analytics?.Capture("system_shortcuts_toggled", new Dictionary<string, object?> { ["enabled"] = enabled, ["source"] = source });
}

/// <summary>The sign-out confirmation.</summary>
public static class SignOutCopy
{
    public static bool Confirm(System.Windows.Window? owner = null)
        => ScryDialog.Confirm(owner, "Sign out of Scry?",
            "Any session ends and this PC stops sharing until you sign in again.", "Sign out", "Cancel", destructive: true);
}
#endif

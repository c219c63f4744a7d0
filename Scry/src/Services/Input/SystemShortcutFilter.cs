namespace Scry.Services.Input;

/// <summary>
/// The per-key decisions of the system-shortcut capture path. Pure — the caller applies
/// its own engagement conditions (window focus, capture switch).
/// </summary>
public static class SystemShortcutFilter
{
    public const int VkTab = 0x09;
    public const int VkEscape = 0x1B;
    public const int VkSpace = 0x20;
    public const int VkF4 = 0x73;
    public const int VkLWin = 0x5B;
    public const int VkRWin = 0x5C;
    public const int VkApps = 0x5D;
    public const int VkSnapshot = 0x2C;
    public const int VkL = 0x4C;

    /// <summary>ESC with Ctrl, Alt and Shift all held — the capture escape chord.</summary>
    public static bool IsEscapeChord(int vk, bool ctrl, bool alt, bool shift) =>
        vk == VkEscape && ctrl && alt && shift;

    /// <summary>
    /// Keys capture must never hold: the browser, volume, media and launch keys
    /// (VK_BROWSER_BACK … VK_LAUNCH_APP2). WIN+L stays with Windows while any Win key is
    /// held — the workstation lock is never captured.
    /// </summary>
    public static bool IsNeverCaptured(int vk, bool winDown) =>
        vk is >= 0xA6 and <= 0xB7 || (winDown && vk == VkL);

    /// <summary>
    /// Both Win keys; any key while a Win key is held; Alt+Tab/Esc/Space/F4; Ctrl+Esc;
    /// Print Screen and Context Menu. Whether capture currently engages — window focus,
    /// surface focus, capture switch — is the caller's condition to apply.
    /// </summary>
    public static bool ShouldCapture(int vk, bool ctrl, bool alt, bool winDown)
    {
        // This check runs first, so Win+L and the media keys get through even though a held Win
        // key would capture them.
        if (IsNeverCaptured(vk, winDown))
        {
            return false;
        }
        // A Win key is captured by itself, before winDown is set for it.
        if (vk is VkLWin or VkRWin)
        {
            return true;
        }
        // Any key pressed while Win is held is captured, including letters, so Windows never sees
        // a Win combination other than Win+L.
        if (winDown)
        {
            return true;
        }
        if (alt && vk is VkTab or VkEscape or VkSpace or VkF4)
        {
            return true;
        }
        // Ctrl+Esc is captured even without Alt.
        if (ctrl && vk == VkEscape)
        {
            return true;
        }
        // Print Screen and the Context Menu key are captured with no modifier held.
        if (vk is VkSnapshot or VkApps)
        {
            return true;
        }
        return false;
    }
}

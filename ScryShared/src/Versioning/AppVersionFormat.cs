namespace Scry.Shared.Versioning;

/// <summary>
/// Shapes the app version label for the UI. SemVer 2.0 build metadata (the <c>+&lt;sha&gt;</c> tail) is stripped only
/// for display; machine-read surfaces keep the full string.
/// </summary>
public static class AppVersionFormat
{
    /// <summary>
    /// Returns <paramref name="rawVersion"/> with any SemVer build-metadata suffix (everything from the first '+') removed, then
    /// trimmed. Returns the trimmed input when there is no '+' (a stable tag like "0.22.4" renders unchanged) and
    /// <see cref="string.Empty"/> for null/empty/whitespace input.
    /// </summary>
    public static string ForDisplay(string rawVersion)
    {
        var trimmed = rawVersion?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return string.Empty;
        var plusIndex = trimmed.IndexOf('+');
        return plusIndex >= 0 ? trimmed[..plusIndex].TrimEnd() : trimmed;
    }
}

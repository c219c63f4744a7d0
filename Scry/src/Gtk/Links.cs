namespace Scry.Gtk;

/// <summary>
/// The two policy pages the app links to. One definition, so every window opens the same URLs.
/// </summary>
internal static class Links
{
    /// <summary>
    /// Changing a URL here changes it for every window that links to the policy.
    /// </summary>
    public const string Privacy = "https://vendor.example/privacy/scry";
    public const string Terms = "https://vendor.example/terms/scry";
}

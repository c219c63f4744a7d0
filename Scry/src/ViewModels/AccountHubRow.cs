namespace Scry.ViewModels;

/// <summary>
/// One row in the desktop RC-5 My Account Hub — an application as
/// <c>GET /me</c> reports it. Owned rows surface "Manage", Available
/// rows are informational (Scry's Entitlements enum has no FreeTrial member).
/// </summary>
public sealed class AccountHubRow
{
    public AccountHubRow(string slug, string name, bool owned, bool isThisApp)
    {
        Slug = slug;
        Name = name;
        Owned = owned;
        IsThisApp = isThisApp;
    }

    public string Slug { get; }
    public string Name { get; }
    public bool Owned { get; }
    public bool IsThisApp { get; }

    /// <summary>
    /// Manage appears only for a product that is both owned and this app; an owned row for another
    /// app shows neither button.
    /// </summary>
    public bool ShowManage => IsThisApp && Owned;
    public bool ShowAvailable => !Owned;

    /// <summary>
    /// The status text is two-valued and follows Owned alone.
    /// </summary>
    public string StatusText => Owned ? "active" : "available";

    /// <summary>Product page, opened for Manage and Available rows alike.</summary>
    public string PageUrl => "https://store.example/" + Slug;
}

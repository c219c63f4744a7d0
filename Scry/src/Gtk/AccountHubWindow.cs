/*
 * Shows a window that lists a fixed set of apps, marks each as owned or not from the signed-in
 * account's entitlement lookup keys, and offers an upgrade card. The constructor builds the layout
 * once and hooks OnShow to RefreshAsync. Each time the window is shown, RefreshAsync renders every
 * row as unowned, then renders again once the backend answers. Render clears and rebuilds the rows
 * through BuildRow and decides whether the upsell card is visible. The upsell button runs
 * OnUpsellAsync, which uses _upsellBusy and the button's sensitivity to keep a single checkout
 * attempt running at a time.
 */
using System.Threading.Tasks;
using BravelyAccount.Onboarding;
using Gtk;
using BravelyAccountGtk;
using Scry.Settings;

namespace Scry.Gtk;

/// <summary>The account hub: the 9-app portfolio, where the user owns what.</summary>
///
/// <remarks>
/// Ownership is read from the signed-in account's entitlements; the bundle
/// entitlement unlocks every app.
/// </remarks>
internal sealed class AccountHubWindow : Window
{
    /// <summary>
    /// Supplies the email, the Pro flag and the entitlement keys, and performs the manage,
    /// marketing-page and checkout actions.
    /// </summary>
    private readonly ISettingsBackend _backend;
    private readonly Label _emailLabel;
    private readonly Box _rowsBox;
    private readonly Box _upsellBox;
    private readonly Label _upsellStatus;
    private readonly Button _upsellButton;
    /// <summary>
    /// True while a checkout call is awaited, alongside the disabled button, so a repeated click
    /// returns early instead of starting a second checkout.
    /// </summary>
    private bool _upsellBusy;

    /// <summary>Display order and names.</summary>
    private static readonly (string Slug, string Name)[] Portfolio =
    [
        ("scry", "Scry"),
        ("printscreenly", "PrintScreen.ly"),
        ("asapdf", "ASAPDF"),
        ("diskaroo", "Diskaroo"),
        ("markdly", "Markdly"),
        ("terminaltags", "Terminal Tags"),
        ("stickily", "Sticki.ly"),
        ("saycopypaste", "SayCopyPaste"),
        ("todoingly", "Todoing.ly"),
    ];

    /// <summary>The entitlement that unlocks every app.</summary>
    private const string BundleEntitlement = "bravely_premium";

    public AccountHubWindow(Application app, ISettingsBackend backend)
    {
        Application = app;
        _backend = backend;

        Title = "Lumenfold Account";
        // Closing hides the window rather than destroying it, so the same instance is reused and
        // OnShow fires again when it is reopened.
        SetHideOnClose(true);
        SetIconName("scry");
        SetDefaultSize(460, 620);

        var outer = GtkUi.Box(Orientation.Vertical, 14);
        outer.MarginStart = 20;
        outer.MarginEnd = 20;
        outer.MarginTop = 20;
        outer.MarginBottom = 20;

        var heading = Label.New("YOUR LUMENFOLD ACCOUNT");
        heading.AddCssClass("muted");
        heading.Halign = Align.Start;
        outer.Append(heading);

        _emailLabel = Label.New(string.Empty);
        _emailLabel.AddCssClass("h2");
        _emailLabel.Halign = Align.Start;
        _emailLabel.Visible = false;
        outer.Append(_emailLabel);

        _rowsBox = GtkUi.Box(Orientation.Vertical, 8);
        outer.Append(_rowsBox);

        // The "unlock everything" upsell, shown to Scry Pro users until the bundle is owned.
        _upsellBox = GtkUi.Box(Orientation.Vertical, 10);
        _upsellBox.AddCssClass("card");
        // Hidden until Render finds a Pro user who does not own the bundle.
        _upsellBox.Visible = false;

        var up = GtkUi.Box(Orientation.Vertical, 10);
        up.MarginStart = 14; up.MarginEnd = 14; up.MarginTop = 14; up.MarginBottom = 14;

        var upTitle = Label.New("Unlock everything");
        upTitle.AddCssClass("value");
        upTitle.Halign = Align.Start;
        up.Append(upTitle);

        var upBody = Label.New(OnboardingCopy.AnnualPitch("Scry"));
        upBody.AddCssClass("muted");
        upBody.Wrap = true;
        upBody.Halign = Align.Start;
        up.Append(upBody);

        _upsellButton = Button.NewWithLabel("Get Lumenfold Premium Annual");
        _upsellButton.AddCssClass("cta-loud");
        // The task is discarded so the click handler returns at once; OnUpsellAsync restores its
        // own busy state in finally.
        _upsellButton.OnClicked += (_, _) => _ = OnUpsellAsync();
        up.Append(_upsellButton);

        _upsellStatus = Label.New(string.Empty);
        _upsellStatus.AddCssClass("error-text");
        _upsellStatus.Wrap = true;
        _upsellStatus.Halign = Align.Start;
        _upsellStatus.Visible = false;
        up.Append(_upsellStatus);

        _upsellBox.Append(up);
        outer.Append(_upsellBox);

        // Wrapping the content in a scroller lets the nine rows plus the card grow past the
        // default height.
        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        scroll.SetChild(outer);
        SetChild(scroll);

        // The refresh runs on every show, not only at construction, so entitlements bought since
        // the last show appear.
        OnShow += (_, _) => _ = RefreshAsync();
    }

    /// <summary>Rebuilds the portfolio from the signed-in session's entitlements.</summary>
    private async Task RefreshAsync()
    {
        _emailLabel.SetText(_backend.SignedInEmail ?? string.Empty);
        // A null or whitespace-only email hides the label instead of leaving an empty heading.
        _emailLabel.Visible = !string.IsNullOrWhiteSpace(_backend.SignedInEmail);

        // Until the server answers, render pessimistically.
        Render(accountEntitlements: []);

        IReadOnlyList<string> owned;
        try
        {
            // Any exception is treated as owning nothing; the local Pro flag still marks the Scry
            // row as owned.
            owned = await _backend.GetAccountEntitlementLookupKeysAsync();
        }
        catch
        {
            owned = [];
        }

        Render(owned);
    }

    private void Render(IReadOnlyList<string> accountEntitlements)
    {
        // A null list is tolerated, and keys match with ordinal, case-sensitive comparison.
        var owned = new HashSet<string>(accountEntitlements ?? [], StringComparer.Ordinal);
        var bundle = owned.Contains(BundleEntitlement);
        var scryIsPro = _backend.IsPro;

        // Rebuild rows.
        while (_rowsBox.GetFirstChild() is { } child)
        {
            // Every existing row is removed first, so repeated refreshes do not stack duplicate
            // rows.
            _rowsBox.Remove(child);
        }

        foreach (var (slug, name) in Portfolio)
        {
            // For example, with keys {"markdly_pro"} and no bundle, only Markdly is owned, plus
            // Scry when IsPro is true even without a "scry_pro" key.
            var has = bundle || owned.Contains(slug + "_pro") || (slug == "scry" && scryIsPro);
            _rowsBox.Append(BuildRow(slug, name, has, scryIsPro));
        }

        _upsellBox.Visible = scryIsPro && !bundle;
    }

    private Widget BuildRow(string slug, string name, bool owned, bool scryIsPro)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 12);
        row.AddCssClass("card");

        var inner = GtkUi.Box(Orientation.Horizontal, 12);
        inner.Hexpand = true;
        inner.MarginStart = 12; inner.MarginEnd = 12;
        inner.MarginTop = 9; inner.MarginBottom = 9;

        var mark = Label.New(owned ? "✓" : "○");
        mark.AddCssClass(owned ? "ok-text" : "muted");
        inner.Append(mark);

        var label = Label.New(name);
        label.AddCssClass(owned ? "value" : "muted");
        label.Halign = Align.Start;
        label.Hexpand = true;
        inner.Append(label);

        // The Scry row gets Manage whenever the user is Pro; other owned rows show "active", and
        // unowned rows link out.
        if (slug == "scry" && scryIsPro)
        {
            var manage = Button.NewWithLabel("Manage");
            manage.AddCssClass("flat");
            manage.AddCssClass("accent");
            manage.OnClicked += (_, _) =>
            {
                _ = _backend.OpenManageSubscriptionAsync("account_hub");
            };
            inner.Append(manage);
        }
        else if (owned)
        {
            var active = Label.New("active");
            active.AddCssClass("ok-text");
            inner.Append(active);
        }
        else
        {
            var open = Button.NewWithLabel("available ↗");
            open.AddCssClass("flat");
            open.AddCssClass("muted");
            // Each handler captures its own row's slug from the loop.
            open.OnClicked += (_, _) => _backend.OpenAppMarketingPage(slug);
            inner.Append(open);
        }

        row.Append(inner);
        return row;
    }

    private async Task OnUpsellAsync()
    {
        if (_upsellBusy)
        {
            return;
        }

        _upsellBusy = true;
        _upsellButton.Sensitive = false;
        // Any earlier error is hidden before the new attempt.
        _upsellStatus.Visible = false;
        try
        {
            var ok = await _backend.OpenAnnualUpsellCheckoutAsync();
            // Only a false result shows the message; finally re-enables the button whether the
            // call returns or throws.
            if (!ok)
            {
                _upsellStatus.SetText("We couldn't start your purchase. Please try again.");
                _upsellStatus.Visible = true;
            }
        }
        finally
        {
            _upsellBusy = false;
            _upsellButton.Sensitive = true;
        }
    }
}

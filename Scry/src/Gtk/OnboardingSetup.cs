using System;
using System.Threading.Tasks;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Scry.Onboarding;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

/// <summary>
/// The sign-up consent panel: a plain app-owned view shown once sign-in succeeds and the
/// account needs setup.
/// </summary>
internal sealed class ScrySiwaConsentView : global::Gtk.Box
{
    private readonly IOnboardingBackend _backend;
    private readonly CheckButton _marketingCheck;
    private readonly Button _continueButton;
    private readonly Spinner _spinner;
    private readonly bool _isUnitedStates;

    // Tracks whether the person has touched the checkbox. Seeded false; flipped by a real
    // (non-programmatic) toggle.
    private bool _touched;
    /// <summary>
    /// Set until the constructor has seeded the checkbox, so the programmatic SetActive toggle is
    /// not counted as the person touching it.
    /// </summary>
    private bool _initializing = true;
    private bool _submitting;

    public event EventHandler? ContinueRequested;

    /// <summary>
    /// Builds the panel centred in its parent, with a 380-pixel-wide column holding the mark, the
    /// heading, the terms text, the consent checkbox and the command row.
    /// </summary>
    public ScrySiwaConsentView(IOnboardingBackend backend)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _backend = backend;

        Hexpand = true;
        Vexpand = true;
        Halign = Align.Center;
        Valign = Align.Center;

        var inner = GtkUi.Box(Orientation.Vertical, 14);
        inner.WidthRequest = 380;
        inner.MarginStart = 28;
        inner.MarginEnd = 28;
        inner.MarginTop = 24;
        inner.MarginBottom = 24;

        // Brand mark above the heading; hidden when the asset is missing.
        var mark = new Image { Halign = Align.Center };
        mark.SetPixelSize(48);
        var markTexture = ScryUi.LoadLogoMark();
        if (markTexture is not null)
        {
            mark.SetFromPaintable(markTexture);
        }

        // Without the texture the image stays hidden, so the column does not keep an empty
        // 48-pixel square above the heading.
        mark.Visible = markTexture is not null;
        inner.Append(mark);

        var heading = Label.New("Finish creating your account");
        heading.AddCssClass("h1");
        heading.Halign = Align.Center;
        heading.Wrap = true;
        heading.Justify = Justification.Center;
        inner.Append(heading);

        // Clickable links to the hosted terms and privacy policy.
        var subtext = Label.New(null);
        subtext.SetMarkup(
            "By creating an account you agree to the " +
            "<a href=\"https://studio.example/terms/scry\">Terms of Service</a>" +
            " and <a href=\"https://studio.example/privacy/scry\">Privacy Policy</a>");
        subtext.AddCssClass("muted");
        subtext.Halign = Align.Center;
        subtext.Wrap = true;
        subtext.Justify = Justification.Center;
        inner.Append(subtext);

        // Marketing checkbox. Defaults ON for United-States devices only.
        _isUnitedStates = MarketingConsentDefaults.IsUnitedStatesDevice();
        _marketingCheck = CheckButton.NewWithLabel("Send me app updates & offers from Example Studios");
        _marketingCheck.Halign = Align.Center;
        // The initial state comes from the device's region, so only United-States devices start
        // opted in; this fires OnToggled while _initializing is still true.
        _marketingCheck.SetActive(_isUnitedStates);
        _marketingCheck.OnToggled += delegate
        {
            // Ignores the toggle raised by the SetActive call above, so that only a later user
            // toggle sets _touched.
            if (_initializing)
            {
                return;
            }

            // Once set, this stays true for the life of the view, even if the person toggles the
            // box back to its default.
            _touched = true;
        };
        inner.Append(_marketingCheck);
        // Cleared only after the handler is attached and the default is applied; every toggle from
        // here on counts as a touch.
        _initializing = false;

        // The command row holds a spinner for feedback while the consent is submitted.
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        row.Halign = Align.Center;

        _spinner = new Spinner { Visible = false };
        row.Append(_spinner);

        _continueButton = Button.NewWithLabel("Continue");
        _continueButton.AddCssClass("cta-loud");
        _continueButton.WidthRequest = 240;
        _continueButton.OnClicked += delegate
        {
            // The task is discarded on purpose; the click handler cannot await it, and
            // OnContinueAsync guards against a second click itself.
            _ = OnContinueAsync();
        };
        row.Append(_continueButton);

        inner.Append(row);

        Append(inner);
    }

    /// <summary>
    /// Submits the consent choice, then raises ContinueRequested. A click that arrives while a
    /// submission is still running is dropped.
    /// </summary>
    private async Task OnContinueAsync()
    {
        if (_submitting)
        {
            return;
        }

        // Set before the first await, so a second click that lands during the await returns at the
        // guard above.
        _submitting = true;
        SetSubmitting(true);

        // Read once here; the checkbox is made insensitive by SetSubmitting, so the value cannot
        // change while the request is in flight.
        var value = _marketingCheck.Active;

        // isDefaultTreatment: marketing still ON and the person never touched it, on a United-
        // States device.
        var isDefaultTreatment = value && !_touched && _isUnitedStates;

        // ConfigureAwait(true) resumes on the GTK main context, which the widget updates below
        // need.
        await _backend.SubmitSignupConsentAsync(value, isDefaultTreatment, default).ConfigureAwait(true);

        SetSubmitting(false);
        _submitting = false;

        // Raised only after the backend call has completed, so listeners move on once the consent
        // has been sent.
        ContinueRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Locks the button and checkbox and shows a running spinner while on; reverses all three when
    /// off.
    /// </summary>
    private void SetSubmitting(bool on)
    {
        _continueButton.Sensitive = !on;
        _marketingCheck.Sensitive = !on;
        _spinner.Visible = on;
        if (on)
        {
            _spinner.Start();
        }
        else
        {
            _spinner.Stop();
        }
    }
}

internal static class ScryTutorialCard
{
    /// <summary>
    /// Tells the guided-card host that the card sits on a light surface; it matches the light
    /// palette requested below.
    /// </summary>
    public const bool HostIsLightForCard = true;

    /// <summary>Scry's product theme.</summary>
    public static BravelyAccount.Offer.OfferTheme Theme => BravelyAccount.Offer.OfferTheme.For("scry");

    /// <summary>Light-variant palette for the guided card.</summary>
    public static BravelyAccount.Onboarding.GuidedCardPalette Palette => BravelyAccount.Onboarding.GuidedCardPalette.For(Theme, true);

    /// <summary>
    /// Builds the onboarding host over the given overlay and window with Scry's theme and the
    /// light-host flag.
    /// </summary>
    public static BravelyAccountGtk.BravelyGtkOnboardingHost CreateHost(global::Gtk.Overlay container, global::Gtk.Window window) =>
        new(container, window, Theme) { HostIsLight = HostIsLightForCard };
}

internal static class ScryUi
{
    public const string Accent = "#A78BFA";
    public const string Success = "#34C759";
    public const string Offline = "#8E8E93";
    public const string Warning = "#FF9500";
    public const string Danger = "#FF3B30";
    public const string Bg = "#18181B";

    /// <summary>The backdrop's radial-glow peak — muted violet.</summary>
    public const string BackdropCentre = "#2E0F66";

    /// <summary>The backdrop's dark base colour AND the radial gradient's outer edge.</summary>
    public const string BackdropEdge = "#0F0A1F";

    /// <summary>
    /// Holds the same value as Success.
    /// </summary>
    public const string Teal = "#34C759";
    public const string TextPrimary = "#FFFFFF";

    /// <summary>Secondary-label colour, `rgba(255,255,255,0.68)`.</summary>
    public const string TextMuted = "rgba(255,255,255,0.68)";

    /// <summary>Tertiary-label colour, `rgba(255,255,255,0.45)`.</summary>
    public const string TextTertiary = "rgba(255,255,255,0.45)";

    /// <summary>
    /// The radial-gradient backdrop rule for the given selector, so every selector carries
    /// one exact declaration.
    /// </summary>
    public static string BackdropGradientCss(string selector)
    {
        // The plain background-color is the BackdropEdge base under the gradient; the gradient
        // runs from the centre colour at 50px out to the edge colour at 720px.
        return
            $"{selector} {{ background-color: {BackdropEdge}; " +
            $"background-image: radial-gradient(circle 720px at center, {BackdropCentre} 50px, {BackdropEdge} 720px); }}";
    }

    /// <summary>
    /// Resting foreground for buttons; labels and images inherit it.
    /// </summary>
    public static string ButtonContrastCss => @"
        button { color: #FFFFFF; }
        button label, button image { color: inherit; }
    ";

    /// <summary>Small-section-label recipe for the sidebar.</summary>
    public static string SidebarSectionCss => @"
        .sidebar-section { font-size: 11px; font-weight: 700; color: rgba(255,255,255,0.68); }
    ";

    /// <summary>
    /// The selection recipe for device rows; the host list carries the class while a row is
    /// selected.
    /// </summary>
    public static string DeviceListCss => @"
        .device-row-selected { background-color: rgba(255,255,255,0.10); border-radius: 8px; }
    ";

    /// <summary>
    /// Scry's own rules are appended after the shared app CSS, so at equal specificity they take
    /// precedence over it.
    /// </summary>
    public static string AppCss => GtkUi.BuildAppCss(ScryTutorialCard.Theme, false) + ButtonContrastCss + SidebarSectionCss + DeviceListCss + SettingsControlCss + SessionToolbarCss;

    /// <summary>Session-toolbar Disconnect in destructive red.</summary>
    public static string SessionToolbarCss => @"
        button.session-disconnect { color: #FF3B30; }
        button.session-disconnect image { color: #FF3B30; }
    ";

    /// <summary>
    /// Settings controls — compact control metrics, the chevron's opacity and the footer
    /// links' styling.
    /// </summary>
    public static string SettingsControlCss => @"
        .settings-control {
            min-height: 22px;
            min-width: 0px;
            padding: 10px 16px;
            border-radius: 8px;
        }
        .settings-control-chevron { opacity: 0.7; }
        .settings-footer-link {
            background-color: transparent;
            background-image: none;
            border: 1px solid transparent;
            border-radius: 6px;
            min-height: 0px;
            padding: 4px 8px;
            color: rgba(255,255,255,0.68);
        }
        .settings-footer-link:hover {
            background-color: transparent;
            background-image: none;
            color: #A78BFA;
        }
        .settings-footer-link label { color: inherit; }
    ";

    public static Texture? LoadAppIcon() =>
        GtkUi.LoadEmbeddedTexture(System.Reflection.Assembly.GetExecutingAssembly(), "Scry.Assets.scry-icon-256.png");

    public static Texture? LoadLogoMark() =>
        GtkUi.LoadEmbeddedTexture(System.Reflection.Assembly.GetExecutingAssembly(), "Scry.Assets.scry-logo-mark-256.png");
}

/*
 * Builds the layers stacked over the video: the connecting, readiness, error and plan-required
 * scrims, the input and recovery pills, the secure-desktop banner and the celebration card. Each
 * builder returns the container plus the labels the rest of SessionView rewrites later, and the
 * constructor adds them to one Overlay, hidden except the connecting scrim. Buttons call back into
 * the view: Cancel and Back use OnBackAsync, Try again uses OnTryAgainAsync, and the Ctrl+Alt+Del
 * button goes straight to the controller. ShowError and ShowProRequired hide the other blocking
 * layers they touch before revealing their own and setting the status to Disconnected.
 */
using System.Runtime.CompilerServices;
using Bravely.AccountRelay.Abstractions;
using BravelyAccount.Ui;
using BravelyAccountGtk;
using Gtk;
using Scry.Client;
using Scry.Services;

namespace Scry.Gtk;

internal sealed partial class SessionView
{
    // Each overlay stretches a dark scrim over the view and centers its column inside.
    internal static Box CenteredScrim(out Box column)
    {
        // The scrim fills both axes, so it covers the whole video area.
        var scrim = GtkUi.Box(Orientation.Vertical, 0);
        scrim.Hexpand = true;
        scrim.Vexpand = true;
        scrim.Halign = Align.Fill;
        scrim.Valign = Align.Fill;
        // The opaque background hides the video beneath. The celebration card uses a translucent
        // variant instead.
        GtkUi.AddInlineCss(scrim, "box { background-color: #0A0A0B; }");

        // Vexpand gives the column the scrim's full height, so Valign.Center centres its content
        // vertically.
        column = GtkUi.Box(Orientation.Vertical, 12);
        column.Halign = Align.Center;
        column.Valign = Align.Center;
        column.Vexpand = true;
        // The column is handed back through the out parameter so each caller appends its own
        // content, while the scrim is what goes into the overlay.
        scrim.Append(column);
        return scrim;
    }

    /// <summary>
    /// "Connecting…" plus a Cancel action that pops the session view when the user wants
    /// to bail out.
    /// </summary>
    private (Box Scrim, Label Title, Label Detail) BuildConnectingOverlay()
    {
        var scrim = CenteredScrim(out var column);

        // A null label gives the generic title. ShowConnecting replaces it with
        // _controller.ConnectingTitle each time the overlay appears.
        var title = Label.New(Scry.Client.SessionStrings.ConnectingTitle(null));
        title.AddCssClass("h2");
        title.Halign = Align.Center;
        title.Wrap = true;
        title.Justify = Justification.Center;
        column.Append(title);

        var spinner = Spinner.New();
        spinner.WidthRequest = 28;
        spinner.HeightRequest = 28;
        spinner.Halign = Align.Center;
        // The spinner is started once here and is never stopped by this view.
        spinner.Start();
        column.Append(spinner);

        // ShowConnecting overwrites this detail text on every connect.
        var detail = Label.New("Setting up a secure session…");
        detail.AddCssClass("muted");
        detail.Halign = Align.Center;
        detail.Justify = Justification.Center;
        column.Append(detail);

        var cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("flat");
        cancel.Halign = Align.Center;
        // OnBackAsync marks the disconnect as user-initiated, so the Disconnected state that
        // follows does not raise the error card.
        cancel.OnClicked += (_, _) => _ = OnBackAsync();
        column.Append(cancel);
        return (scrim, title, detail);
    }

    /// <summary>
    /// Used for the readiness overlay. The text is fixed at build time, so no label is returned.
    /// </summary>
    private Box BuildSimpleOverlay(string text)
    {
        var scrim = CenteredScrim(out var column);
        var detail = Label.New(text);
        detail.AddCssClass("value");
        column.Append(detail);
        return scrim;
    }

    /// <summary>
    /// The title and detail labels are returned so ShowError can fill them.
    /// </summary>
    private (Box Scrim, Label Title, Label Detail) BuildErrorOverlay()
    {
        var scrim = CenteredScrim(out var column);
        var title = Label.New(ErrorTitleDefault);
        title.AddCssClass("h2");
        column.Append(title);

        // This stays empty until ShowError sets the message.
        var detail = Label.New(string.Empty);
        detail.AddCssClass("muted");
        detail.Wrap = true;
        detail.Justify = Justification.Center;
        column.Append(detail);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.Center;
        var tryAgain = Button.NewWithLabel("Try again");
        tryAgain.AddCssClass("cta-default");
        // OnTryAgainAsync repeats the last device or support target, or sends the user to the plan
        // flow when connecting is not allowed.
        tryAgain.OnClicked += (_, _) => _ = OnTryAgainAsync();
        buttons.Append(tryAgain);

        var back = Button.NewWithLabel("Back to devices");
        back.AddCssClass("flat");
        back.OnClicked += (_, _) => _ = OnBackAsync();
        buttons.Append(back);

        column.Append(buttons);
        return (scrim, title, detail);
    }

    /// <summary>
    /// A null title falls back to ErrorTitleDefault. The connecting, readiness, plan, input pill
    /// and celebration layers are all hidden first.
    /// </summary>
    private void ShowError(string message, string? title = null)
    {
        _connectingOverlay.Visible = false;
        _readinessOverlay.Visible = false;
        _proRequiredOverlay.Visible = false;
        _inputPendingPill.Visible = false;
        _celebrationOverlay.Visible = false;
        // Both labels are rewritten on every call, so text from an earlier error never lingers.
        _errorTitle.SetText(title ?? ErrorTitleDefault);
        _errorDetail.SetText(message);
        _errorOverlay.Visible = true;
        _statusLabel.SetText("Disconnected");
    }

    /// <summary>
    /// A missing or blank email falls back to generic wording. For example, "  " trims to empty and
    /// the label reads "Signed in as this Bravely Account".
    /// </summary>
    private void ShowProRequired()
    {
        var email = (TryGetSignedInEmail() ?? string.Empty).Trim();
        _proRequiredAccountLabel.SetText("Signed in as " + (email.Length > 0 ? email : "this Bravely Account"));
        _connectingOverlay.Visible = false;
        _readinessOverlay.Visible = false;
        _errorOverlay.Visible = false;
        _inputPendingPill.Visible = false;
        _proRequiredOverlay.Visible = true;
        _statusLabel.SetText("Disconnected");
    }

    /// <summary>
    /// A null provider short-circuits to null, and a throwing provider is caught and also gives
    /// null.
    /// </summary>
    private string? TryGetSignedInEmail()
    {
        try { return _clientIdentityProvider?.Invoke().Email; }
        catch { return null; }
    }

    /// <summary>
    /// Shown when the signed-in account has no active plan. The user can switch accounts, see
    /// plans, or go back to the device list.
    /// </summary>
    private (Box Scrim, Label AccountLabel) BuildProRequiredOverlay()
    {
        var scrim = CenteredScrim(out var column);

        // ShowProRequired fills this each time the overlay is shown.
        var account = Label.New(string.Empty);
        account.AddCssClass("muted");
        column.Append(account);

        var title = Label.New("This account has no active Scry plan");
        title.AddCssClass("h2");
        title.Wrap = true;
        title.Justify = Justification.Center;
        column.Append(title);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.Center;

        // Each action button exists only when its callback was supplied. With neither callback,
        // only Back to devices remains.
        if (_onUseDifferentAccount is not null)
        {
            var signOut = Button.NewWithLabel("Use a different account");
            signOut.AddCssClass("flat");
            signOut.OnClicked += (_, _) =>
            {
                // The flag makes a later Disconnected state update only the status label. The
                // scrim hides itself before the session-ended and account callbacks run.
                _userInitiatedDisconnect = true;
                scrim.Visible = false;
                _onSessionEnded?.Invoke();
                _onUseDifferentAccount();
            };
            actions.Append(signOut);
        }

        if (_onProRequired is not null)
        {
            var seePlans = Button.NewWithLabel("See Plans");
            seePlans.AddCssClass("cta-loud");
            seePlans.OnClicked += (_, _) =>
            {
                // This follows the same order as the account button: flag, hide, session ended,
                // then the plans callback.
                _userInitiatedDisconnect = true;
                scrim.Visible = false;
                _onSessionEnded?.Invoke();
                _onProRequired();
            };
            actions.Append(seePlans);
        }

        column.Append(actions);

        var back = Button.NewWithLabel("Back to devices");
        back.AddCssClass("flat");
        back.Halign = Align.Center;
        // Back disconnects through the same path as the connecting overlay's Cancel.
        back.OnClicked += (_, _) => _ = OnBackAsync();
        column.Append(back);

        return (scrim, account);
    }

    /// <summary>
    /// Build the "Connecting input…" pill rendered while a session is live but the host's input
    /// is not ready yet.
    /// </summary>
    private Box BuildInputPendingPill()
    {
        // Top-centre alignment with a 12 px margin floats the pill over the video without covering
        // it.
        var pill = GtkUi.Box(Orientation.Horizontal, 0);
        pill.AddCssClass("pill");
        pill.Halign = Align.Center;
        pill.Valign = Align.Start;
        pill.MarginTop = 12;
        pill.Append(Label.New("Connecting input…"));
        return pill;
    }

    /// <summary>
    /// Build the recovery pill rendered after a mid-session transport drop while the session
    /// is being recovered.
    /// </summary>
    private (Box Pill, Label Text) BuildRecoveryPill()
    {
        // The label is returned so OnRecoveryPillTextChanged can swap the recovery text.
        var pill = GtkUi.Box(Orientation.Horizontal, 8);
        pill.AddCssClass("pill");
        pill.Halign = Align.Center;
        pill.Valign = Align.Start;
        pill.MarginTop = 12;

        var spinner = Spinner.New();
        spinner.WidthRequest = 14;
        spinner.HeightRequest = 14;
        spinner.Start();
        pill.Append(spinner);

        var label = Label.New("Recovering session…");
        pill.Append(label);
        return (pill, label);
    }

    /// <summary>
    /// Build the secure-desktop banner shown while the host is on a secure desktop such as the
    /// lock screen. Tells the user their input still goes through and offers Ctrl+Alt+Del.
    /// </summary>
    private (Box Banner, Label Title) BuildSecureDesktopBanner()
    {
        // The card is pinned to the top centre with a 24 px margin, so the frozen video stays
        // visible under it.
        var banner = GtkUi.Box(Orientation.Horizontal, 14);
        banner.AddCssClass("card");
        banner.Halign = Align.Center;
        banner.Valign = Align.Start;
        banner.MarginTop = 24;

        var inner = GtkUi.Box(Orientation.Horizontal, 14);
        inner.MarginStart = 16;
        inner.MarginEnd = 16;
        inner.MarginTop = 12;
        inner.MarginBottom = 12;

        var iconLabel = Label.New("🔒");
        iconLabel.Valign = Align.Start;
        inner.Append(iconLabel);

        var textColumn = GtkUi.Box(Orientation.Vertical, 4);
        // A null kind gives the default title. OnSecureDesktopStateChanged sets the title for the
        // reported kind.
        var title = Label.New(Services.SecureDesktopBannerCopy.TitleFor(null));
        title.AddCssClass("value");
        title.Halign = Align.Start;
        textColumn.Append(title);

        var body = Label.New("The video freezes here, but your keyboard is still reaching the host. Type your password — your input IS going through. Press Ctrl+Alt+Del if you need to bring up the credential prompt.");
        body.AddCssClass("muted");
        body.Wrap = true;
        // MaxWidthChars caps the wrap width so the long body text stays a narrow column.
        body.MaxWidthChars = 52;
        body.Halign = Align.Start;
        textColumn.Append(body);

        inner.Append(textColumn);

        var sasButton = Button.NewWithLabel("Ctrl+Alt+Del");
        sasButton.AddCssClass("cta-default");
        sasButton.Valign = Align.Center;
        sasButton.TooltipText = "Send Ctrl+Alt+Del to the host. Requires SoftwareSASGeneration policy on the host.";
        // A failed send is reported through the controller's SasFailed event, which WireKeyboard
        // turns into an input notice.
        sasButton.OnClicked += (_, _) => _controller.SendCtrlAltDel();
        inner.Append(sasButton);

        banner.Append(inner);
        return (banner, title);
    }

    /// <summary>
    /// Success card for the first successful connection: a dimmed scrim with a centered card
    /// and a check glyph.
    /// </summary>
    private static (Box Scrim, Label Detail) BuildCelebrationOverlay()
    {
        // The method is static because it touches no instance state. The translucent scrim dims
        // the live video instead of hiding it.
        var scrim = GtkUi.Box(Orientation.Vertical, 0);
        scrim.Hexpand = true;
        scrim.Vexpand = true;
        scrim.Halign = Align.Fill;
        scrim.Valign = Align.Fill;
        GtkUi.AddInlineCss(scrim, "box { background-color: rgba(10,10,11,0.55); }");

        var card = GtkUi.Box(Orientation.Vertical, 10);
        card.AddCssClass("card");
        card.Halign = Align.Center;
        card.Valign = Align.Center;
        card.Vexpand = true;

        var content = GtkUi.Box(Orientation.Vertical, 10);
        content.MarginStart = 28;
        content.MarginEnd = 28;
        content.MarginTop = 24;
        content.MarginBottom = 24;

        var check = Label.New("✓");
        check.Halign = Align.Center;
        // The check mark and its colour come from inline CSS rather than an icon.
        GtkUi.AddInlineCss(check, "label { color: #34C759; font-size: 34px; }");
        content.Append(check);

        var title = Label.New("First successful connection");
        title.AddCssClass("h2");
        title.Halign = Align.Center;
        title.Justify = Justification.Center;
        title.Wrap = true;
        content.Append(title);

        // RunFirstConnectionSequence fills this with the target name when the card is raised.
        var detail = Label.New(string.Empty);
        detail.AddCssClass("muted");
        detail.Halign = Align.Center;
        detail.Justify = Justification.Center;
        detail.Wrap = true;
        detail.MaxWidthChars = 44;
        content.Append(detail);

        card.Append(content);
        scrim.Append(card);
        // Only the detail label is returned, because the title and check mark never change.
        return (scrim, detail);
    }
}

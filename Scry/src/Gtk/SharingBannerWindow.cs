using Gdk;
using GLib;
using BravelyAccountGtk;
using Gtk;

namespace Scry.Gtk;

/// <summary>
/// The "You're sharing your screen" banner: a red dot, a line of copy, and an "End" control — floated
/// at the TOP CENTRE of the screen. Built and shown from the supervisor's
/// <c>SupportGuestConnected</c> event, torn down from <c>SupportSessionEnded</c>. The banner
/// is a passive display plus this session's "End".
/// </summary>
internal sealed class SharingBannerWindow : Window
{
    /// <summary>The banner's window title.</summary>
    private const string BannerTitle = "Scry — Sharing";

    private readonly Label _text;

    public SharingBannerWindow(Application app, Action onEnd, string text = "You're sharing your screen")
    {
        Application = app;
        Title = BannerTitle;
        // The banner has no title bar; the only way to end the session from it is the End button.
        SetDecorated(false);
        SetResizable(false);
        // Closing hides rather than destroys, so the slot's reference stays valid until Retire
        // frees it.
        SetHideOnClose(true);
        SetIconName("scry");
        // The banner must not take focus from whatever the user is working in while sharing.
        DesktopWindowPlacement.NeverActivate(this);

        WindowHandle root = new();
        Box card = GtkUi.Box(Orientation.Horizontal, 12);
        card.AddCssClass("card");
        card.MarginStart = 0;
        card.MarginEnd = 0;

        Box row = GtkUi.Box(Orientation.Horizontal, 12);
        row.MarginStart = 16;
        row.MarginEnd = 12;
        row.MarginTop = 10;
        row.MarginBottom = 10;

        // A red dot beside the message.
        Label dot = Label.New("●");
        GtkUi.AddInlineCss(dot, "label { color: #FF3B30; }");
        row.Append(dot);

        _text = Label.New(text);
        _text.AddCssClass("value");
        // Natural width — no ellipsize, no wrap, so the window hugs its content.
        _text.Ellipsize = Pango.EllipsizeMode.None;
        _text.Wrap = false;
        row.Append(_text);

        Button endButton = Button.NewWithLabel("End");
        A11y.Name(endButton, "End session");
        endButton.Valign = Align.Center;
        // Not focusable and no focus on click, so pressing End never pulls focus into the banner.
        endButton.CanFocus = false;
        endButton.FocusOnClick = false;
        // Red-ghost: transparent with a red ring. The inline CSS also sets background-image, so no
        // themed image layer shows through.
        GtkUi.AddInlineCss(endButton, "button { background-image: none; background-color: transparent; border: 1px solid #FF3B30; color: #FF3B30; border-radius: 8px; padding: 4px 14px; }");
        endButton.OnClicked += (_, _) => onEnd();
        row.Append(endButton);

        card.Append(row);

        root.SetChild(card);
        SetChild(root);
    }

    /// <summary>Update the banner copy.</summary>
    public void SetText(string text)
    {
        // Skips the set when the copy is unchanged, so repeated status pushes don't relayout the
        // window.
        if (!string.Equals(_text.GetText(), text, System.StringComparison.Ordinal))
            _text.SetText(text);
    }

    /// <summary>Show the banner floated at the top centre of the screen.</summary>
    public void PresentTopCenter()
        => DesktopWindowPlacement.PresentAnchored(
            this, DesktopWindowPlacement.Anchor.TopCenter, true, 320);

    /// <summary>
    /// The session banner's slot for the desk's host surfaces — its one creation site, shared
    /// by the in-process presenter and the ServiceSessionBannerPresenter so the End wiring and
    /// markup live once. Each supplies only its own "End" action.
    /// </summary>
    internal static HostBarSlot<SharingBannerWindow> SessionSlot(Application app, Action onEnd)
    {
        // Each call builds a new slot; the End action is fixed at creation and bars built later by
        // this slot all call the same onEnd.
        return new HostBarSlot<SharingBannerWindow>(
            create: copy => new SharingBannerWindow(app, onEnd, copy),
            present: bar => bar.PresentTopCenter(),
            setText: (bar, copy) => bar.SetText(copy),
            retire: bar => bar.Retire());
    }

    /// <summary>
    /// End the host bar: hide it, then free its widgets from an idle callback, so the
    /// native surface isn't destroyed on the same dispatcher pass that hid the window.
    /// </summary>
    public void Retire()
    {
        DesktopWindowPlacement.Retire(this);
        // Priority 200 is the default idle priority, so the destroy runs on a later main-loop pass
        // than the hide.
        global::GLib.Functions.IdleAdd(200, () =>
        {
            Destroy();
            // Returning false makes the idle callback one-shot.
            return false;
        });
    }
}

/*
 * Builds the onboarding card shown while no computer is linked: a title, a body, and three
 * numbered ways to get the app, the first being an optional email-link flow. Create assembles the
 * widgets and returns a View whose hooks let the owning page show the "See plans" button and force
 * the email flow back to idle. BuildEmailAffordance holds the email flow's state in a local
 * variable captured by its closures. SetState is the one place that changes that state and shows
 * or hides every sub-widget to match it. Sending runs off the UI thread, and its result is posted
 * back before any widget is touched.
 */
using System;
using System.Threading.Tasks;
using LanvabexAccountGtk;
using Gtk;
using Button = Gtk.Button;
using Label = Gtk.Label;
using Orientation = Gtk.Orientation;
using Spinner = Gtk.Spinner;

namespace Scry.Gtk;

/// <summary>
/// The first-device onboarding card (M8.1): the empty state shown before
/// any computer has been linked to this account.
/// </summary>
internal static class CorridorCard
{
    public const string MarketingDisplayUrl = "remotedesk.example/get";
    public const string Title = "No computers yet";
    public const string Body = "Install Scry on the Mac or PC you want to reach and sign in with this same account. It shows up here on its own.";
    public const string Caption = "THREE WAYS TO GET IT";

    /// <summary>
    /// Way 1's title and detail come in three pairs: before a send, after a successful send, and
    /// when no sender callback was supplied.
    /// </summary>
    public const string EmailWayTitleBeforeSend = "Email yourself the link";
    public const string EmailWayDetailBeforeSend = "Check spam if you don't see it.";
    public const string EmailWayTitleAfterSend = "Open the email we sent you";
    public const string EmailWayDetailAfterSend = "Check spam if you don't see it.";
    public const string EmailWayTitleNoSender = "Check your email";
    public const string EmailWayDetailNoSender = "If we've sent you a link, it's there. Check spam too.";
    public const string SearchWayTitle = "Search for it";
    public const string SearchWayDetail = "Look up “Scry Remote Desktop” in any browser.";
    public const string TypeWayTitle = "Type this in";

    public const string EmailButton = "Email me the link";
    public const string PickerPrompt = "Which machine is it?";
    public const string SendingText = "Sending…";
    public const string SentText = "Sent — open it on that computer";
    public const string UnavailableText = "Couldn't send just now — the two options below still work.";
    public const string SeePlans = "See plans";

    /// <summary>The picker's three platforms in display order (ids match the web client).</summary>
    public static readonly (string Id, string Label)[] PickerPlatforms =
    [
        ("mac", "Mac"),
        ("windows", "Windows"),
        ("linux", "Linux"),
    ];

    /// <summary>State machine per M8.2: Idle -> (tap email) Picking -> (tap platform) Sending -> Sent | Unavailable.</summary>
    private enum EmailState { Idle, Picking, Sending, Sent, Unavailable }

    /// <summary>
    /// The live card: its root plus hooks the owning page drives.
    /// </summary>
    internal sealed class View
    {
        /// <summary>
        /// Calls the closure returned by BuildEmailAffordance, or a no-op when the card was built
        /// without a sender.
        /// </summary>
        private readonly Action _resetToIdle;
        /// <summary>
        /// Null when Create got no onSeePlans callback, so the visibility toggle below has nothing
        /// to act on.
        /// </summary>
        private readonly Button? _seePlans;

        internal View(Box root, Action resetToIdle, Button? seePlans)
        {
            Root = root;
            _resetToIdle = resetToIdle;
            _seePlans = seePlans;
        }

        public Box Root { get; }

        /// <summary>
        /// Does nothing when the card has no "See plans" button, so callers need not check how the
        /// card was built.
        /// </summary>
        public void SetSeePlansVisible(bool visible)
        {
            if (_seePlans is not null)
            {
                _seePlans.Visible = visible;
            }
        }

        public void ResetToIdle() => _resetToIdle();
    }

    /// <summary>
    /// <paramref name="onEmailDownloadLink"/> (platform id, fire-and-forget
    /// send) wires M8.2's email affordance and, with it, way 1's changing copy;
    /// null leaves way 1 pointing at an email that may already have been sent.
    /// </summary>
    public static Box Build(Func<string, Task<bool>>? onEmailDownloadLink) =>
        Create(onEmailDownloadLink, null).Root;

    /// <summary>
    /// Both callbacks are optional: a null sender swaps way 1 to the "check your email" copy with
    /// no button, and a null onSeePlans leaves out the plans button entirely.
    /// </summary>
    public static View Create(Func<string, Task<bool>>? onEmailDownloadLink, Action? onSeePlans)
    {
        var root = GtkUi.Box(Orientation.Vertical, 10);
        root.AddCssClass("card");
        root.Halign = global::Gtk.Align.Fill;

        var content = GtkUi.Box(Orientation.Vertical, 10);
        content.MarginStart = content.MarginEnd = 14;
        content.MarginTop = content.MarginBottom = 14;

        var title = Label.New(Title);
        title.AddCssClass("value");
        title.Wrap = true;
        title.Halign = global::Gtk.Align.Start;
        content.Append(title);
        var body = Label.New(Body);
        body.AddCssClass("muted");
        body.Wrap = true;
        body.MaxWidthChars = 34;
        body.Halign = global::Gtk.Align.Start;
        content.Append(body);

        var caption = Label.New(Caption);
        caption.AddCssClass("muted");
        caption.Wrap = true;
        caption.Halign = global::Gtk.Align.Start;
        caption.MarginTop = 4;
        content.Append(caption);

        // WAY 1 — email. The way 2/3 below are the fallback, so this block sits
        // first; numbered by rendered order.
        var (emailBlock, way1Title, way1Detail) = WayWithLabels(
            1, EmailWayTitleBeforeSend, EmailWayDetailBeforeSend);
        content.Append(emailBlock);
        // The default no-op lets View.ResetToIdle be called on a card that has no email
        // affordance.
        Action resetToIdle = () => { };
        if (onEmailDownloadLink is not null)
        {
            // The onSent and onIdle hooks let the affordance rewrite way 1's title, which lives
            // outside its own block, whenever its state reaches Sent or Idle.
            var (emailAffordance, reset) = BuildEmailAffordance(
                onEmailDownloadLink,
                onSent: () =>
                {
                    // The "1. " prefix is rebuilt by hand because SetText replaces the whole
                    // numbered label text that WayWithLabels composed.
                    way1Title.SetText($"1. {EmailWayTitleAfterSend}");
                },
                onIdle: () =>
                {
                    way1Title.SetText($"1. {EmailWayTitleBeforeSend}");
                });
            emailBlock.Append(emailAffordance);
            resetToIdle = reset;
        }
        else
        {
            // With no sender there is no button, so both labels switch to copy that refers to an
            // email that may already exist.
            way1Title.SetText($"1. {EmailWayTitleNoSender}");
            way1Detail.SetText(EmailWayDetailNoSender);
        }

        content.Append(Way(2, SearchWayTitle, SearchWayDetail));

        // Passing null for the detail leaves the label out, so the URL label appended next sits
        // straight under the title.
        var typeWay = Way(3, TypeWayTitle, null);
        var url = Label.New(MarketingDisplayUrl);
        // Selectable so the user can copy the address rather than retype it.
        url.Selectable = true;
        url.Halign = global::Gtk.Align.Start;
        url.Wrap = false;
        GtkUi.AddInlineCss(url, @"label { color: #A78BFA; font-family: monospace; font-weight: bold; }");
        typeWay.Append(url);
        content.Append(typeWay);

        // Hidden until the owning page asks for it.
        Button? seePlans = null;
        if (onSeePlans is not null)
        {
            seePlans = Button.NewWithLabel(SeePlans);
            seePlans.AddCssClass("flat");
            seePlans.AddCssClass("accent");
            seePlans.Halign = global::Gtk.Align.Start;
            // Starts hidden; only View.SetSeePlansVisible reveals it.
            seePlans.Visible = false;
            seePlans.OnClicked += (_, _) => onSeePlans();
            content.Append(seePlans);
        }

        root.Append(content);
        return new View(root, resetToIdle, seePlans);
    }

    /// <summary>
    /// Same layout as Way, but it always adds a detail label and returns both labels so the caller
    /// can rewrite them later.
    /// </summary>
    private static (Box Row, Label Title, Label Detail) WayWithLabels(int number, string title, string detail)
    {
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Halign = global::Gtk.Align.Start;

        var t = Label.New($"{number}. {title}");
        t.AddCssClass("value");
        t.Wrap = true;
        t.MaxWidthChars = 34;
        t.Halign = global::Gtk.Align.Start;
        text.Append(t);

        var d = Label.New(detail);
        d.AddCssClass("muted");
        d.Wrap = true;
        d.MaxWidthChars = 34;
        d.Halign = global::Gtk.Align.Start;
        text.Append(d);

        return (text, t, d);
    }

    /// <summary>
    /// A null detail produces a title-only row.
    /// </summary>
    private static Box Way(int number, string title, string? detail)
    {
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Halign = global::Gtk.Align.Start;

        var t = Label.New($"{number}. {title}");
        t.AddCssClass("value");
        t.Wrap = true;
        t.MaxWidthChars = 34;
        t.Halign = global::Gtk.Align.Start;
        text.Append(t);

        if (detail is not null)
        {
            var d = Label.New(detail);
            d.AddCssClass("muted");
            d.Wrap = true;
            d.MaxWidthChars = 34;
            d.Halign = global::Gtk.Align.Start;
            text.Append(d);
        }

        return text;
    }

    /// <summary>M8.2's send flow: button → platform picker → sending → sent / failure.</summary>
    private static (Box Row, Action ResetToIdle) BuildEmailAffordance(
        Func<string, Task<bool>> send, Action onSent, Action onIdle)
    {
        // All four state widgets are appended up front; SetState then shows only the ones for the
        // current state instead of adding and removing children.
        var block = GtkUi.Box(Orientation.Vertical, 6);
        block.MarginTop = 4;

        var toggle = Button.NewWithLabel(EmailButton);
        toggle.AddCssClass("flat");
        toggle.AddCssClass("accent");
        toggle.Halign = global::Gtk.Align.Start;
        block.Append(toggle);

        var picker = GtkUi.Box(Orientation.Vertical, 6);
        var picks = Label.New(PickerPrompt);
        picks.AddCssClass("muted");
        picks.Wrap = true;
        picks.Halign = global::Gtk.Align.Start;
        picker.Append(picks);
        block.Append(picker);

        var sending = GtkUi.Box(Orientation.Horizontal, 6);
        var spinner = Spinner.New();
        sending.Append(spinner);
        var sendingText = Label.New(SendingText);
        sendingText.AddCssClass("muted");
        sending.Append(sendingText);
        block.Append(sending);

        var sent = GtkUi.Box(Orientation.Horizontal, 6);
        var check = Label.New("✓");
        check.Valign = global::Gtk.Align.Start;
        GtkUi.AddInlineCss(check, "label { color: #34C759; }");
        sent.Append(check);
        var sentText = Label.New(SentText);
        sentText.Wrap = true;
        sentText.MaxWidthChars = 30;
        sentText.Halign = global::Gtk.Align.Start;
        sentText.Xalign = 0.0f;
        GtkUi.AddInlineCss(sentText, "label { color: #34C759; }");
        sent.Append(sentText);
        block.Append(sent);

        // Muted, not danger-coloured: the fallback is working, one door failed.
        var unavailable = Label.New(UnavailableText);
        unavailable.AddCssClass("muted");
        unavailable.Wrap = true;
        unavailable.MaxWidthChars = 34;
        unavailable.Halign = global::Gtk.Align.Start;
        block.Append(unavailable);

        // Captured by the toggle, platform buttons, SetState and the returned reset closure, so
        // all of them see the same current state.
        EmailState state = EmailState.Idle;

        // Assigns the state first so handlers that read it afterwards see the new value, then sets
        // each widget's visibility from that state.
        void SetState(EmailState next)
        {
            state = next;
            // The toggle stays visible after a failure, so tapping it moves Unavailable to Picking
            // and lets the user retry; it is hidden only while Sending and after Sent.
            toggle.Visible = next is EmailState.Idle or EmailState.Picking or EmailState.Unavailable;
            picker.Visible = next == EmailState.Picking;
            sending.Visible = next == EmailState.Sending;
            // The spinner runs only while Sending and is stopped on every other transition.
            if (next == EmailState.Sending) spinner.Start(); else spinner.Stop();
            sent.Visible = next == EmailState.Sent;
            unavailable.Visible = next == EmailState.Unavailable;

            // Only Sent and Unavailable are announced for screen readers; Idle just restores way
            // 1's original title through onIdle.
            if (next == EmailState.Sent)
            {
                onSent();
                A11y.Announce(block, SentText);
            }
            else if (next == EmailState.Idle)
            {
                onIdle();
            }
            else if (next == EmailState.Unavailable)
            {
                A11y.Announce(block, UnavailableText);
            }
        }

        toggle.OnClicked += (_, _) =>
        {
            if (state == EmailState.Sending) return;
            // The toggle opens and closes the picker: Picking goes to Idle, while Idle or
            // Unavailable goes to Picking.
            SetState(state == EmailState.Picking ? EmailState.Idle : EmailState.Picking);
        };

        // Each platform button captures its own id, so a tap on "Windows" calls send("windows").
        foreach (var (id, label) in PickerPlatforms)
        {
            var platformButton = Button.NewWithLabel(label);
            platformButton.AddCssClass("btn-secondary");
            platformButton.Halign = global::Gtk.Align.Start;
            platformButton.OnClicked += (_, _) =>
            {
                // Ignores extra taps while a send is in flight, so only one send is started at a
                // time.
                if (state == EmailState.Sending) return;
                SetState(EmailState.Sending);
                // The send is started on the thread pool and not awaited, so the click handler
                // returns at once and the spinner stays live.
                _ = Task.Run(async () =>
                {
                    bool ok;
                    // A thrown exception is treated the same as a false result, so any failure
                    // ends in Unavailable rather than leaving the card stuck in Sending.
                    try { ok = await send(id).ConfigureAwait(false); }
                    catch { ok = false; }

                    // Marshal back to the main thread before touching widgets.
                    UiDispatcher.Post(() => SetState(ok ? EmailState.Sent : EmailState.Unavailable));
                });
            };
            picker.Append(platformButton);
        }

        // Runs the Idle transition once at build time so the initial visibilities are set, with
        // only the toggle showing.
        SetState(EmailState.Idle);
        return (block, () =>
        {
            // A reset during Sending is ignored, so the pending result can still land in Sent or
            // Unavailable; from Sent it returns to Idle and restores way 1's title.
            if (state != EmailState.Sending)
            {
                SetState(EmailState.Idle);
            }
        });
    }
}

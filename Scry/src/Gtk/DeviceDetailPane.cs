using BravelyAccountGtk;
using Gtk;
using Pango;
using Scry.ViewModels;

namespace Scry.Gtk;

/// <summary>The right-hand detail pane for a selected device. Owns only its presentation + the
/// locally-built actions; the page owns where the derived items come from and how connecting /
/// selecting actually happen.</summary>
internal sealed class DeviceDetailPane : Box
{
    private readonly Label _name;
    private readonly Label _subtitle;
    private readonly Label _presenceDot;
    private readonly Label _presenceWord;
    private readonly Label _title;
    private readonly Label _detail;
    private readonly Button _connect;
    private readonly Button _checkAgain;

    /// <summary>
    /// These two fields remember the last painted hue, so SetDevice can tell whether the dot needs
    /// a new colour.
    /// </summary>
    private bool _presenceOnline;
    private bool _presencePainted;

    /// <summary>Builds the detail surface for the selected row. <paramref name="onConnect"/> connects
    /// to the device; <paramref name="onCheckAgain"/> re-checks one that is offline;
    /// <paramref name="onClose"/> closes the pane.</summary>
    public DeviceDetailPane(Action onConnect, Action onCheckAgain, Action onClose) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;
        GtkUi.AddInlineCss(this, "box { background-color: #0A0A0B; }");

        Box topBar = GtkUi.Box(Orientation.Horizontal, 10);
        topBar.MarginStart = 18;
        topBar.MarginEnd = 12;
        topBar.MarginTop = 12;
        topBar.MarginBottom = 12;

        Image icon = Image.NewFromIconName("computer-symbolic");
        icon.Valign = Align.Center;
        GtkUi.AddInlineCss(icon, "image { color: #A78BFA; }");
        topBar.Append(icon);

        Box identity = GtkUi.Box(Orientation.Vertical, 2);
        identity.Hexpand = true;
        _name = Label.New(string.Empty);
        _name.AddCssClass("value");
        _name.Halign = Align.Start;
        _name.Ellipsize = EllipsizeMode.End;
        identity.Append(_name);
        _subtitle = Label.New(string.Empty);
        _subtitle.AddCssClass("muted");
        _subtitle.Halign = Align.Start;
        _subtitle.Ellipsize = EllipsizeMode.End;
        identity.Append(_subtitle);
        topBar.Append(identity);

        // Presence inline with the name, not a second status line beneath the body.
        _presenceDot = Label.New("●");   // ●
        _presenceDot.Valign = Align.Center;
        topBar.Append(_presenceDot);
        _presenceWord = Label.New(string.Empty);
        _presenceWord.AddCssClass("muted");
        _presenceWord.Valign = Align.Center;
        topBar.Append(_presenceWord);

        Button close = A11y.IconButton("window-close-symbolic", "Close");
        close.AddCssClass("flat");
        close.Valign = Align.Center;
        // The pane only reports the click; the page decides how closing happens.
        close.OnClicked += (_, _) => onClose();
        topBar.Append(close);

        Append(topBar);
        Append(Separator.New(Orientation.Horizontal));

        Box body = GtkUi.Box(Orientation.Vertical, 12);
        body.Hexpand = true;
        body.Vexpand = true;
        body.Halign = Align.Center;
        body.Valign = Align.Center;
        body.MarginStart = 24;
        body.MarginEnd = 24;

        _title = Label.New("Ready to connect");
        _title.AddCssClass("h2");
        _title.Halign = Align.Center;
        body.Append(_title);

        _detail = Label.New(string.Empty);
        _detail.AddCssClass("muted");
        _detail.Wrap = true;
        _detail.MaxWidthChars = 46;   // cap the line length so the copy reads as a sentence, not a full-width band
        _detail.Justify = Justification.Center;
        _detail.Halign = Align.Center;
        body.Append(_detail);

        _connect = Button.NewWithLabel("Connect");
        _connect.AddCssClass("cta-default");
        _connect.Halign = Align.Center;
        _connect.OnClicked += (_, _) => onConnect();
        body.Append(_connect);

        _checkAgain = Button.NewWithLabel("Check again");
        _checkAgain.AddCssClass("btn-secondary");
        _checkAgain.Halign = Align.Center;
        _checkAgain.OnClicked += (_, _) => onCheckAgain();
        body.Append(_checkAgain);

        Append(body);
    }

    /// <summary>Fills the pane from the page's live snapshot of the selected device.</summary>
    public void SetDevice(HostDeviceItem item, bool checking)
    {
        // The name, subtitle and presence word are rewritten on every call, so the pane always
        // matches the latest snapshot, even for the same device.
        _name.SetText(item.DisplayName);
        _subtitle.SetText(item.Subtitle);
        _presenceWord.SetText(item.PresenceLabel);
        // The dot's hue depends on presence; repaint it only when that changes.
        if (!_presencePainted || _presenceOnline != item.IsOnline)
        {
            // Starts false so the first device always paints the dot, even when it is offline and
            // would match the default of _presenceOnline.
            _presencePainted = true;
            _presenceOnline = item.IsOnline;
            // Each call adds another inline style to the dot, so it runs only on the first fill or
            // when presence flips. Refilling the same online/offline state leaves the dot
            // untouched however often the page pushes a snapshot.
            GtkUi.AddInlineCss(_presenceDot, "label { color: " + (item.IsOnline ? "#34C759" : "#8E8E93") + "; }");
        }

        // The local machine wins over presence: no connect or re-check is offered for it, even
        // when it reports online.
        if (item.IsThisComputer)
        {
            // Each branch sets the visibility of all four body widgets, so switching between
            // devices never leaves a control left over from the previous state.
            _title.Visible = false;
            _detail.SetText("You're using this computer.");
            _connect.Visible = false;
            _checkAgain.Visible = false;
        }
        else if (item.IsOnline)
        {
            _title.Visible = true;
            _detail.SetText("Scry will connect to this device and show its screen here.");
            _connect.Visible = true;
            // While a check is running the Connect button stays visible but cannot be pressed, so
            // a connect cannot start against a presence that is about to change.
            _connect.SetSensitive(!checking);
            _checkAgain.Visible = false;
        }
        else
        {
            _title.Visible = false;
            _detail.SetText(DeviceListViewModel.OfflineLine(item.DisplayName));
            _connect.Visible = false;
            _checkAgain.Visible = true;
            // The label and sensitivity are set on every call, so a finished check restores "Check
            // again" and re-enables the button without extra state here.
            _checkAgain.SetLabel(checking ? "Checking…" : "Check again");
            _checkAgain.SetSensitive(!checking);
        }
    }
}

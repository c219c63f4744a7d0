/*
 * Builds the Allow screen from a SetupViewModel and keeps it in step with that model. The
 * constructor lays out a fixed-width, vertically scrolling column with a heading, a readiness
 * card, a consent card and a start button. The readiness card holds three rows, a hidden
 * install-command block and a Re-check button. The checkboxes write straight back to the model,
 * and the buttons run its commands. After a first direct ApplyReadiness, changes to
 * CaptureGranted, InputGranted or Readiness are posted through UiDispatcher to ApplyReadiness,
 * which recolors the dots, fills or hides the detail lines, and shows the command block only when
 * the probe supplies a command.
 */
using BravelyAccountGtk;
using GObject;
using Gtk;
using Scry.ViewModels;

namespace Scry.Gtk;

/// <summary>
/// The Allow screen: one column with the three readiness rows (Screen capture / Remote control /
/// Clipboard sharing, each with a one line explanation and a colored dot), then the two consent
/// checkboxes (AppOptIn / StudioOptIn), then "Start using Scry". Green means ready, grey means
/// waiting, and the dot is the only thing carrying the color.
/// </summary>
internal sealed class ScrySetupView : Box
{
    // Green means ready and grey means waiting.
    private const string ReadyColor = "#34D399";
    private const string PendingColor = "#A1A1AA";
    /// <summary>
    /// The column asks for this width; with horizontal scrolling off (see SetPolicy below), the
    /// window cannot scroll sideways to reach anything wider.
    /// </summary>
    private const int ContentWidth = 520;

    private readonly SetupViewModel _vm;
    /// <summary>
    /// The dot and status-detail labels of each row are kept so ApplyReadiness can recolor and
    /// refill them later; the rest of the layout is not touched after construction.
    /// </summary>
    private readonly Label _captureDot;
    private readonly Label _captureStatusDetail;
    private readonly Label _inputDot;
    private readonly Label _inputStatusDetail;
    private readonly Label _clipboardDot;
    private readonly Label _clipboardStatusDetail;
    /// <summary>
    /// The command block, its label and its Copy button are kept so ApplyReadiness can show or hide
    /// the block, set its text and reset the button caption.
    /// </summary>
    private readonly Box _installCommandBox;
    private readonly Label _installCommandLabel;
    private readonly Button _installCommandCopy;
    private readonly CheckButton _appConsent;
    private readonly CheckButton _studioConsent;

    public ScrySetupView(SetupViewModel vm)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;
        AddCssClass("bravely-root");

        var scroll = new ScrolledWindow(System.Array.Empty<ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true,
        };
        // Only vertical scrolling is allowed, so a short window scrolls the column up and down.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);

        var column = GtkUi.Box(Orientation.Vertical, 18);
        column.WidthRequest = ContentWidth;
        column.Halign = Align.Center;
        column.Valign = Align.Center;
        column.MarginStart = 24;
        column.MarginEnd = 24;
        column.MarginTop = 32;
        column.MarginBottom = 32;

        var heading = GtkUi.Box(Orientation.Vertical, 6);
        var title = Label.New("Allow what Scry needs");
        title.AddCssClass("h1");
        title.Wrap = true;
        title.Justify = Justification.Center;
        title.Halign = Align.Center;
        heading.Append(title);
        var subtitle = Label.New("Grant each when you're ready. You can change this anytime in Settings.");
        subtitle.AddCssClass("muted");
        subtitle.Wrap = true;
        subtitle.MaxWidthChars = 52;
        subtitle.Justify = Justification.Center;
        subtitle.Halign = Align.Center;
        heading.Append(subtitle);
        column.Append(heading);

        var readinessCard = GtkUi.Box(Orientation.Vertical, 14);
        readinessCard.AddCssClass("card");
        var readiness = GtkUi.Box(Orientation.Vertical, 14);
        readiness.MarginStart = 18;
        readiness.MarginEnd = 18;
        readiness.MarginTop = 18;
        readiness.MarginBottom = 18;
        var (captureDot, captureStatusDetail, captureRow) = ReadinessRow(
            "Screen capture",
            "Other devices can see this screen when you share.");
        _captureDot = captureDot;
        _captureStatusDetail = captureStatusDetail;
        readiness.Append(captureRow);
        var (inputDot, inputStatusDetail, inputRow) = ReadinessRow(
            "Remote control",
            "Other devices can control this machine when you allow it.");
        _inputDot = inputDot;
        _inputStatusDetail = inputStatusDetail;
        readiness.Append(inputRow);
        // Clipboard sharing is its own readiness check, driven by the readiness probe rather than
        // by a granted flag.
        var (clipboardDot, clipboardStatusDetail, clipboardRow) = ReadinessRow(
            "Clipboard sharing",
            "Copy and paste between this machine and your other devices.");
        _clipboardDot = clipboardDot;
        _clipboardStatusDetail = clipboardStatusDetail;
        readiness.Append(clipboardRow);

        // One copy-paste terminal command for whatever host pieces are still missing. The block
        // stays hidden while the readiness probe offers no command.
        var (installCommandBox, installCommandLabel, installCommandCopy) = BuildInstallCommandRow();
        _installCommandBox = installCommandBox;
        _installCommandLabel = installCommandLabel;
        _installCommandCopy = installCommandCopy;
        readiness.Append(_installCommandBox);

        var recheck = Button.NewWithLabel("Re-check");
        recheck.AddCssClass("cta-ghost");
        recheck.Halign = Align.End;
        // Re-check only asks the model to refresh. The new result comes back as a PropertyChanged
        // for Readiness, which OnVmChanged routes to ApplyReadiness.
        recheck.OnClicked += (_, _) => _vm.RefreshReadinessCommand.Execute(null);
        readiness.Append(recheck);
        readinessCard.Append(readiness);
        column.Append(readinessCard);

        var consentCard = GtkUi.Box(Orientation.Vertical, 10);
        consentCard.AddCssClass("card");
        var consent = GtkUi.Box(Orientation.Vertical, 10);
        consent.MarginStart = 18;
        consent.MarginEnd = 18;
        consent.MarginTop = 18;
        consent.MarginBottom = 18;
        _appConsent = CheckButton.New();
        _appConsent.SetLabel(_vm.AppConsentLabel);
        // Active is set before OnToggled is attached, so this initial sync does not write the same
        // value back to the model.
        _appConsent.Active = _vm.AppOptIn;
        _appConsent.OnToggled += (_, _) => _vm.AppOptIn = _appConsent.Active;
        consent.Append(_appConsent);
        _studioConsent = CheckButton.New();
        _studioConsent.SetLabel(_vm.StudioConsentLabel);
        _studioConsent.Active = _vm.StudioOptIn;
        _studioConsent.OnToggled += (_, _) => _vm.StudioOptIn = _studioConsent.Active;
        consent.Append(_studioConsent);
        consentCard.Append(consent);
        column.Append(consentCard);

        var start = Button.NewWithLabel("Start using Scry");
        start.AddCssClass("cta-loud");
        start.MarginTop = 4;
        start.OnClicked += (_, _) => _vm.FinishCommand.Execute(null);
        column.Append(start);

        scroll.SetChild(column);
        Append(scroll);

        // The handler is attached first, then ApplyReadiness runs once directly, so the first
        // paint already matches the model.
        _vm.PropertyChanged += OnVmChanged;
        ApplyReadiness();
    }

    /// <summary>One readiness row: a dot on the left, then the short title over its one-line detail,
    /// plus a hidden status detail line that only appears when the readiness probe reports a reason
    /// for the row not being ready.</summary>
    private (Label Dot, Label StatusDetail, Widget Row) ReadinessRow(string title, string detail)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 10);
        // The dot is a plain glyph; its color comes only from the inline CSS that Tint applies.
        var dot = Label.New("●");
        dot.Valign = Align.Start;
        row.Append(dot);
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        var titleLabel = Label.New(title);
        titleLabel.AddCssClass("value");
        titleLabel.Halign = Align.Start;
        text.Append(titleLabel);
        var detailLabel = Label.New(detail);
        detailLabel.AddCssClass("muted");
        detailLabel.Wrap = true;
        detailLabel.MaxWidthChars = 46;
        detailLabel.Halign = Align.Start;
        text.Append(detailLabel);
        // This line starts empty and hidden; only SyncStatusDetail shows it and gives it text.
        var statusDetail = Label.New(string.Empty);
        statusDetail.AddCssClass("muted");
        statusDetail.Wrap = true;
        statusDetail.MaxWidthChars = 46;
        statusDetail.Halign = Align.Start;
        statusDetail.Visible = false;
        text.Append(statusDetail);
        row.Append(text);
        return (dot, statusDetail, row);
    }

    /// <summary>The copy-paste command block for missing host pieces. The command string comes from
    /// the readiness probe; the Copy button puts it on the clipboard.</summary>
    private (Box Row, Label Command, Button Copy) BuildInstallCommandRow()
    {
        var box = GtkUi.Box(Orientation.Vertical, 6);
        // The block stays hidden until ApplyReadiness sees a non-blank command.
        box.Visible = false;
        var hint = Label.New("To set these up, run this in a terminal, then click Re-check:");
        hint.AddCssClass("muted");
        hint.Wrap = true;
        hint.MaxWidthChars = 46;
        hint.Halign = Align.Start;
        box.Append(hint);
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var command = Label.New(string.Empty);
        // The command text can be selected by hand. ApplyReadiness clears any selection whenever
        // it sets the text.
        command.Selectable = true;
        command.Wrap = true;
        command.MaxWidthChars = 40;
        command.Halign = Align.Start;
        command.Hexpand = true;
        GtkUi.AddInlineCss(
            command,
            "label { font-family: monospace; font-size: 12px; padding: 8px 10px;"
            + " background-color: rgba(0,0,0,0.35); border-radius: 6px; }");
        row.Append(command);
        var copy = Button.NewWithLabel("Copy");
        copy.AddCssClass("flat");
        copy.Valign = Align.Center;
        // The command is read from the model at click time, so the clipboard gets the latest probe
        // result, or an empty string if Readiness or its command is null. The caption stays
        // "Copied" until the next ApplyReadiness resets it.
        copy.OnClicked += (_, _) =>
        {
            try
            {
                GetDisplay()?.GetClipboard().SetText(_vm.Readiness?.InstallCommand ?? string.Empty);
                copy.SetLabel("Copied");
            }
            catch
            {
            }
        };
        row.Append(copy);
        box.Append(row);
        return (box, command, copy);
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three properties change what this view shows. Consent and label changes are
        // ignored here, because the checkboxes already hold their own state.
        if (e.PropertyName is nameof(SetupViewModel.CaptureGranted)
            or nameof(SetupViewModel.InputGranted)
            or nameof(SetupViewModel.Readiness))
        {
            UiDispatcher.Post(ApplyReadiness);
        }
    }

    private void ApplyReadiness()
    {
        // The Capture and Remote control dots follow the granted flags, while their detail lines
        // follow the probe's Ready flags. For example, CaptureGranted true with CaptureReady false
        // and a non-blank reason gives a green dot that still shows the reason. The clipboard dot
        // uses only the probe, so a null Readiness leaves it grey.
        Tint(_captureDot, _vm.CaptureGranted);
        Tint(_inputDot, _vm.InputGranted);
        var status = _vm.Readiness;
        Tint(_clipboardDot, status?.ClipboardReady == true);
        SyncStatusDetail(_captureStatusDetail, status?.CaptureReady, status?.CaptureDetail);
        SyncStatusDetail(_inputStatusDetail, status?.InputReady, status?.InputDetail);
        SyncStatusDetail(_clipboardStatusDetail, status?.ClipboardReady, status?.ClipboardDetail);
        var command = status?.InstallCommand;
        // A command that is null, empty or only whitespace hides the block. The label is still
        // given the raw value, or an empty string for null.
        _installCommandBox.Visible = !string.IsNullOrWhiteSpace(command);
        _installCommandLabel.SetText(command ?? string.Empty);
        _installCommandLabel.SelectRegion(0, 0);
        // Resets a "Copied" caption left from an earlier click, since the command may have
        // changed.
        _installCommandCopy.SetLabel("Copy");
    }

    /// <summary>The extra detail line stays hidden unless the current readiness result reports the
    /// row as not ready with a real, non blank reason.</summary>
    private static void SyncStatusDetail(Label status, bool? ready, string? detail)
    {
        // The line shows only when ready is exactly false and the detail is non-blank. A null
        // ready (no probe result yet), a true ready, or a whitespace detail all hide it.
        var visible = ready == false && !string.IsNullOrWhiteSpace(detail);
        status.Visible = visible;
        // Hidden lines are emptied so that an old reason cannot linger in the label.
        status.SetText(visible ? detail! : string.Empty);
    }

    private static void Tint(Label dot, bool ready)
    {
        // The doubled braces are escapes in the interpolated string, so a ready dot gets the CSS
        // rule "label { color: #34D399; }".
        GtkUi.AddInlineCss(dot, $"label {{ color: {(ready ? ReadyColor : PendingColor)}; }}");
    }
}

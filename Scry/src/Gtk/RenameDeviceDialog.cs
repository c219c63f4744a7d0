/*
 * Shows a modal dialog for renaming a device and sends the typed name to a caller-supplied save
 * function. The constructor builds the layout and connects Enter, Save, Cancel, Escape and the
 * window's close request to a single `_saving` flag. StartSave sets that flag and locks the
 * controls, then SaveCoreAsync awaits the save function. Its result is posted back through
 * UiDispatcher, which either closes the dialog or shows the error and unlocks the controls. Text
 * in the entry is trimmed on idle whenever DeviceListRules.TruncateLabel would shorten it.
 */
using System;
using System.Threading.Tasks;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Scry.Client;

namespace Scry.Gtk;

/// <summary>
/// The "Rename device" dialog: a plain-English explanation, the device's original name shown
/// read-only, an editable friendly-name entry (max 64, pre-filled), an inline error line, a
/// muted "leave blank to use the original name" hint, and Cancel / Save.
///
/// Cancel and Escape are disabled while the save is in flight; the dialog stays open until the
/// server acknowledges, then closes itself. The entry's placeholder is the device's original
/// hostname.
/// </summary>
internal sealed class RenameDeviceDialog : Window
{
    /// <summary>
    /// Takes the typed text and returns an error message. A null or empty result means the rename
    /// succeeded and the dialog closes. Any other result is shown in the error line.
    /// </summary>
    private readonly Func<string, Task<string>> _onSave;

    private readonly Entry _entry;
    private readonly Label _error;
    private readonly Button _save;
    private readonly Button _cancel;
    /// <summary>
    /// True from StartSave until the posted result runs. While it is set, Cancel, Escape and window
    /// close requests are all ignored.
    /// </summary>
    private bool _saving;

    public RenameDeviceDialog(Window parent, string hostname, string currentLabel, Func<string, Task<string>> onSave)
    {
        _onSave = onSave ?? throw new ArgumentNullException(nameof(onSave));

        // A blank or whitespace-only hostname shows as "(unknown)" in the read-only row and as the
        // entry's placeholder.
        var originalName = string.IsNullOrWhiteSpace(hostname) ? "(unknown)" : hostname;

        Application = parent.Application;
        Title = "Rename device";
        SetTransientFor(parent);
        SetModal(true);
        ModalParentGuard.CloseWhenParentHides(this, parent, () => { });
        SetResizable(false);
        SetDefaultSize(420, -1);
        SetIconName("scry");
        var content = GtkUi.Box(Orientation.Vertical, 12);
        content.MarginStart = 22;
        content.MarginEnd = 22;
        content.MarginTop = 20;
        content.MarginBottom = 20;

        var title = Label.New("Rename device");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        content.Append(title);

        var explanation = Label.New(
            "Give this device a friendly name. It syncs to every device you sign in to.");
        explanation.AddCssClass("muted");
        explanation.Wrap = true;
        explanation.Halign = Align.Start;
        content.Append(explanation);

        var originalRow = GtkUi.Box(Orientation.Vertical, 2);
        var originalLabel = Label.New("ORIGINAL NAME");
        originalLabel.AddCssClass("section-title");
        originalLabel.Halign = Align.Start;
        originalRow.Append(originalLabel);
        var originalValue = Label.New(originalName);
        originalValue.AddCssClass("muted");
        originalValue.Halign = Align.Start;
        originalValue.Selectable = true;
        originalRow.Append(originalValue);
        content.Append(originalRow);

        // MaxLength limits typing. The notify handler below also trims any text that TruncateLabel
        // would shorten, such as a long paste.
        _entry = new Entry { MaxLength = DeviceListRules.MaxLabelUnits };
        _entry.SetText(currentLabel ?? string.Empty);
        _entry.SetPlaceholderText(originalName);
        A11y.SetLabel(_entry, "Friendly name");
        // Makes a burst of text changes schedule only one trim pass.
        var trimQueued = false;
        _entry.OnNotify += (_, notifyArgs) =>
        {
            if (trimQueued || notifyArgs.Pspec.GetName() != "text") return;
            var raw = _entry.GetText();
            // Text that TruncateLabel leaves at the same length is within the limit, so the
            // handler returns here.
            if (DeviceListRules.TruncateLabel(raw, DeviceListRules.MaxLabelUnits).Length == raw.Length) return;
            trimQueued = true;
            // The trim runs later at priority 200, GLib's default idle priority, instead of inside
            // the notify handler. It re-reads whatever text is current at that point. Returning
            // false removes the idle source after a single run.
            GLib.Functions.IdleAdd(200, () =>
            {
                trimQueued = false;
                var now = _entry.GetText();
                var trimmed = DeviceListRules.TruncateLabel(now, DeviceListRules.MaxLabelUnits);
                if (trimmed.Length != now.Length)
                {
                    _entry.SetText(trimmed);
                    // Moves the cursor to the end after the shortened text replaces the old text.
                    _entry.SetPosition(-1);
                }
                return false;
            });
        };
        // Enter in the entry and the Save button both go through StartSave and share its guard.
        _entry.OnActivate += (_, _) => StartSave();
        content.Append(_entry);

        var helper = Label.New("Leave blank to use the original name.");
        helper.AddCssClass("muted");
        helper.AddCssClass("status");
        helper.Halign = Align.Start;
        content.Append(helper);

        _error = Label.New(string.Empty);
        _error.AddCssClass("error-text");
        _error.Wrap = true;
        _error.Halign = Align.Start;
        _error.Visible = false;
        content.Append(_error);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.MarginTop = 6;
        _cancel = Button.NewWithLabel("Cancel");
        _cancel.AddCssClass("flat");
        _cancel.Hexpand = true;
        _cancel.OnClicked += (_, _) =>
        {
            if (!_saving) Close();
        };
        buttons.Append(_cancel);

        _save = Button.NewWithLabel("Save");
        _save.AddCssClass("cta-default");
        _save.Hexpand = true;
        _save.OnClicked += (_, _) => StartSave();
        buttons.Append(_save);

        content.Append(buttons);
        SetChild(content);

        // Returning true from close-request keeps the window open, so the window manager cannot
        // close the dialog while a save is in flight.
        OnCloseRequest += (_, _) => _saving;

        var keys = EventControllerKey.New();
        // The capture phase sees Escape before the entry does. Escape is consumed even during a
        // save, so nothing further acts on it.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, ev) =>
        {
            if (ev.Keyval != (uint)Gdk.Constants.KEY_Escape) return false;
            if (!_saving) Close();
            return true;
        };
        AddController(keys);

        OnShow += (_, _) =>
        {
            _entry.GrabFocus();
        };
    }

    private void StartSave()
    {
        // Stops a second save from starting, for example when Enter is followed by a click.
        if (_saving) return;
        _saving = true;
        _error.Visible = false;
        _entry.SetSensitive(false);
        _save.SetSensitive(false);
        _cancel.SetSensitive(false);
        // The task is discarded deliberately; SaveCoreAsync itself catches failures thrown by
        // _onSave.
        _ = SaveCoreAsync(_entry.GetText());
    }

    private async Task SaveCoreAsync(string typed)
    {
        string? error;
        try
        {
            // With ConfigureAwait(false) the rest of the method may resume off the GTK thread, so
            // every widget change below goes through UiDispatcher.Post.
            error = await _onSave(typed).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any exception becomes this fixed message; the exception's own text is never shown.
            error = "Couldn't rename that device. Check your connection.";
        }

        UiDispatcher.Post(() =>
        {
            // Cleared before Close so the close-request handler, which returns this flag, lets the
            // window go.
            _saving = false;
            if (string.IsNullOrEmpty(error))
            {
                Close();
                return;
            }
            _error.SetText(error);
            _error.Visible = true;
            _entry.SetSensitive(true);
            _save.SetSensitive(true);
            _cancel.SetSensitive(true);
            _entry.GrabFocus();
        });
    }
}

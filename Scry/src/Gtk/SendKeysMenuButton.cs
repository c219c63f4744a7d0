/*
 * Builds a flat "Send Keys" menu button whose popover is rebuilt from scratch each time it opens.
 * At that moment it reads the host platform, feature set and switch state through the supplied
 * delegates, so the menu always reflects current values. Choices go out through callbacks: the
 * system-shortcuts switch reports its new state to onSwitch, and a key button closes the popover
 * and then passes its catalog item to onItem. A note set with SetNote shows under the switch until
 * the switch is next toggled.
 */
using System;
using System.Collections.Generic;
using BravelyAccountGtk;
using Gtk;
using Scry.Client;
using Scry.Services;
using static BravelyAccountGtk.GtkUi;

namespace Scry.Gtk;

/// <summary>
/// One Send Keys UI: a menu button whose popover holds the system-shortcuts switch and the
/// keys that can be sent.
/// </summary>
internal sealed class SendKeysMenuButton
{
    public const string ButtonLabel = "Send Keys";
    public const string AccessibleName = "Send keys to the remote computer";

    private readonly Func<string> _hostPlatform;
    private readonly Func<IReadOnlyCollection<string>> _features;
    private readonly Func<bool> _switchOn;
    private readonly Action<bool> _onSwitch;
    private readonly Action<SendKeysCatalog.Item> _onItem;
    private readonly Popover _popover;
    /// <summary>
    /// Shown under the switch on each rebuild while non-empty; toggling the switch clears it.
    /// </summary>
    private string? _note;

    public MenuButton Button { get; }

    public SendKeysMenuButton(
        Func<string> hostPlatform,
        Func<IReadOnlyCollection<string>> features,
        Func<bool> switchOn,
        Action<bool> onSwitch,
        Action<SendKeysCatalog.Item> onItem)
    {
        _hostPlatform = hostPlatform;
        _features = features;
        _switchOn = switchOn;
        _onSwitch = onSwitch;
        _onItem = onItem;

        Button = MenuButton.New();
        Button.SetLabel(ButtonLabel);
        Button.AddCssClass("flat");
        A11y.Name(Button, AccessibleName);

        _popover = Popover.New();
        // Rebuilding on every show keeps the switch state, the note and the key list current
        // without tracking changes between openings.
        _popover.OnShow += delegate { Rebuild(); };
        Button.SetPopover(_popover);
    }

    public void SetNote(string note)
    {
        // Takes effect the next time the popover opens.
        _note = note;
    }

    private void Rebuild()
    {
        // The Fn keys collapse — the list otherwise outgrows the popover, and a menu has to fit.
        var content = Box(Orientation.Vertical, 2);
        content.MarginStart = 6;
        content.MarginEnd = 6;
        content.MarginTop = 6;
        content.MarginBottom = 6;

        // The switch leads the menu, above everything.
        var switchRow = Box(Orientation.Horizontal, 12);
        switchRow.MarginStart = 6;
        switchRow.MarginEnd = 6;
        switchRow.MarginTop = 4;
        switchRow.MarginBottom = 4;
        var switchLabel = Label.New("Send system shortcuts");
        switchLabel.Hexpand = true;
        switchLabel.Halign = Align.Start;
        switchRow.Append(switchLabel);
        var onSwitch = Switch.New();
        onSwitch.Active = _switchOn();
        onSwitch.Valign = Align.Center;
        A11y.SetLabel(onSwitch, "Send system shortcuts");
        onSwitch.SetTooltipText("While this session has focus, shortcuts like Alt+Tab and Super go to the remote computer.");
        onSwitch.OnStateSet += (_, e) =>
        {
            // Clears the note and forwards the new state. Returning false leaves GTK's default
            // handling, which moves the switch to the requested state.
            _note = null;
            _onSwitch(e.State);
            return false;
        };
        switchRow.SetTooltipText("While this session has focus, shortcuts like Alt+Tab and Super go to the remote computer.");
        switchRow.Append(onSwitch);
        content.Append(switchRow);

        if (!string.IsNullOrEmpty(_note))
        {
            var noteLabel = Label.New(_note);
            noteLabel.AddCssClass("muted");
            noteLabel.Wrap = true;
            noteLabel.MaxWidthChars = 36;
            noteLabel.Halign = Align.Start;
            noteLabel.MarginStart = 6;
            content.Append(noteLabel);
        }

        var items = SendKeysCatalog.ItemsFor(_hostPlatform(), _features());
        // Starts at 0, so a separator is added at each change of group, including before the first
        // item when its group is not 0: groups 1, 1, 2, 3 give separators before the first 1,
        // before 2 and before 3.
        var group = 0;
        Box? fnContent = null;
        foreach (var item in items)
        {
            if (item.Group != group)
            {
                group = item.Group;
                content.Append(Separator.New(Orientation.Horizontal));
                // Group 3 items go into a collapsed "Function Keys" expander; items of any later
                // group go back into the main column.
                if (group == 3)
                {
                    var expander = Expander.New("Function Keys");
                    fnContent = Box(Orientation.Vertical, 2);
                    expander.SetChild(fnContent);
                    content.Append(expander);
                }
            }

            var button = global::Gtk.Button.NewWithLabel(item.Label);
            button.AddCssClass("flat");
            // Left-aligns the button's text so the keys line up as menu entries.
            if (button.GetChild() is Label inner)
            {
                inner.Halign = Align.Start;
            }

            var chosen = item;
            button.OnClicked += delegate
            {
                // The popover closes before the callback runs, so whatever onItem does happens
                // with the menu already dismissed.
                _popover.Popdown();
                _onItem(chosen);
            };
            (group == 3 && fnContent is not null ? fnContent : content).Append(button);
        }

        // Replaces the previous rebuild's content, discarding its widgets.
        _popover.SetChild(content);
    }
}

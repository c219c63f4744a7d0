using BravelyAccountGtk;
using Gtk;

namespace Scry.Gtk;

/// <summary>
/// One popover that carries the viewer's whole menu. A submenu is a page of a stack inside the same
/// popover rather than a second popover, so opening one cannot trap focus.
/// </summary>
internal sealed class ViewerMenu
{
    private readonly Popover _popover;
    private readonly global::Gtk.Stack _stack;
    private int _pageCount;

    /// <param name="anchor">The widget the popover attaches to.</param>
    public ViewerMenu(global::Gtk.Widget anchor)
    {
        _popover = Popover.New();
        _popover.SetHasArrow(true);

        _stack = global::Gtk.Stack.New();
        _stack.SetTransitionType(StackTransitionType.SlideLeftRight);
        _stack.SetVhomogeneous(false);
        _stack.SetHhomogeneous(false);
        // Animate the size change between pages of different sizes.
        _stack.SetInterpolateSize(true);
        // Main must be the first page added, because a stack shows its first child and the back
        // rows return to the name "main".
        Main = NewPage("main");

        _popover.SetChild(_stack);
        _popover.OnClosed += (_, _) =>
        {
            // Remove the popover; leaving it as a child of the button would stack one per click.
            _popover.Unparent();
        };
        // The popover is parented on construction; after a close it is unparented, so Popup after
        // that has no parent.
        _popover.SetParent(anchor);
    }

    /// <summary>The page the menu opens on.</summary>
    public Page Main { get; }

    /// <summary>Opens the menu below its anchor, on the main page.</summary>
    public void Popup() => _popover.Popup();

    /// <summary>Closes the menu.</summary>
    public void Close() => _popover.Popdown();

    private Page NewPage(string name)
    {
        Box box = GtkUi.Box(Orientation.Vertical, 0);
        box.MarginStart = 4;
        box.MarginEnd = 4;
        box.MarginTop = 4;
        box.MarginBottom = 4;
        _stack.AddNamed(box, name);
        return new Page(this, box);
    }

    /// <summary>
    /// One page of the stack and the rows added to it.
    /// </summary>
    internal sealed class Page
    {
        private readonly ViewerMenu _menu;

        public Page(ViewerMenu menu, Box box)
        {
            _menu = menu;
            Box = box;
        }

        public Box Box { get; }

        public void AddHeader(string text)
        {
            Label label = Label.New(text);
            label.Xalign = 0;
            label.AddCssClass("muted");
            label.MarginStart = 8;
            label.MarginTop = 4;
            label.MarginBottom = 2;
            Box.Append(label);
        }

        public global::Gtk.Label AddNote(string text)
        {
            Label label = Label.New(text);
            label.Xalign = 0;
            label.AddCssClass("muted");
            label.AddCssClass("numeric");
            // Inset to sit under the item text, past its check column.
            label.MarginStart = 30;
            label.MarginEnd = 10;
            label.MarginTop = 2;
            label.MarginBottom = 4;
            Box.Append(label);
            return label;
        }

        public void AddSeparator()
        {
            global::Gtk.Separator separator = global::Gtk.Separator.New(Orientation.Horizontal);
            separator.MarginTop = 4;
            separator.MarginBottom = 4;
            Box.Append(separator);
        }

        /// <summary>A row that closes the menu when chosen. <paramref name="detail"/> is muted text at
        /// the row's end.</summary>
        public global::Gtk.Button AddItem(string label, bool current, System.Action onClick,
            bool enabled = true, string? detail = null)
        {
            // An empty check still takes the fixed-width column, keeping labels aligned with
            // checked rows.
            Button item = Row(label, current ? "✓" : "", detail, true);
            item.SetSensitive(enabled);
            string line = string.IsNullOrEmpty(detail) ? label : label + ", " + detail;
            // Screen readers get the detail and selection as words, since the check mark and muted
            // text are visual only.
            A11y.SetLabel(item, current ? line + ", selected" : line);
            item.OnClicked += (_, _) =>
            {
                // Closing comes before the callback, so a callback that opens another popover or
                // dialog does not fight this one for focus.
                _menu.Close();
                onClick();
            };
            Box.Append(item);
            return item;
        }

        /// <summary>A two-state row. <paramref name="on"/> shows the same check an item row uses; choosing
        /// the row reports the opposite state.</summary>
        public global::Gtk.Button AddToggle(string label, bool on, System.Action<bool> onChanged)
        {
            Button item = Row(label, on ? "✓" : "");
            A11y.SetLabel(item, on ? label + ", on" : label + ", off");
            item.OnClicked += (_, _) =>
            {
                _menu.Close();
                // The reported state is the opposite of the one captured when the row was built; a
                // menu kept open across a change would report the stale inverse.
                onChanged(!on);
            };
            Box.Append(item);
            return item;
        }

        /// <summary>
        /// A row that opens a page of its own, with a back row at its top. <paramref name="build"/>
        /// fills that page when the row is added.
        /// </summary>
        public void AddSubmenu(string label, System.Action<Page> build)
        {
            // Each submenu gets a fresh name from a counter on the menu, so two submenus with the
            // same label never collide in the stack.
            string name = $"sub{++_menu._pageCount}";
            Page page = _menu.NewPage(name);

            Button back = Row(label, "‹");
            A11y.SetLabel(back, "Back from " + label);
            // Back only ever returns to the main page, so a submenu added inside a submenu would
            // lose its parent on the way back.
            back.OnClicked += (_, _) => _menu._stack.SetVisibleChildName("main");
            page.Box.Append(back);
            page.AddSeparator();
            // The submenu page is built when its row is added, not when it is opened, so its rows
            // reflect state at the time the menu was made.
            build(page);

            Button entry = Row(label, "", "›");
            A11y.SetLabel(entry, label);
            entry.OnClicked += (_, _) => _menu._stack.SetVisibleChildName(name);
            Box.Append(entry);
        }

        /// <summary>A check in a fixed-width column, so a list of choices lines up whether or not anything
        /// is checked, then the label. <paramref name="trailing"/> is text at the row's end: a chevron for
        /// a row that opens a page, or a read-out.</summary>
        private static Button Row(string text, string leading, string? trailing = null,
            bool mutedTrailing = false)
        {
            Box content = GtkUi.Box(Orientation.Horizontal, 6);

            Label check = Label.New(leading);
            // The fixed width keeps the label column in place whether the check is a tick, a back
            // arrow or empty.
            check.WidthRequest = 14;
            check.Xalign = 0.5f;
            content.Append(check);

            Label label = Label.New(text);
            label.Xalign = 0;
            label.Hexpand = true;
            content.Append(label);

            if (!string.IsNullOrEmpty(trailing))
            {
                Label detail = Label.New(trailing);
                detail.MarginStart = 12;
                if (mutedTrailing)
                {
                    // A read-out, not a value the user has set: muted, and in tabular figures so
                    // numbers line up down the menu.
                    detail.AddCssClass("muted");
                    detail.AddCssClass("numeric");
                }
                content.Append(detail);
            }

            Button button = Button.New();
            button.SetChild(content);
            button.AddCssClass("flat");
            return button;
        }
    }
}

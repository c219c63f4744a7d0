// Stand-in for the maker's GTK widget library under its older name LanvabexAccountGtk: the same helpers as BravelyAccountGtk.
using Gtk;

namespace LanvabexAccountGtk;

public static class GtkUi
{
    public static Box Box(Orientation orientation, int spacing = 0) => BravelyAccountGtk.GtkUi.Box(orientation, spacing);

    public static void AddInlineCss(Widget widget, string css, int priority = 600) => BravelyAccountGtk.GtkUi.AddInlineCss(widget, css, priority);
}

public static class UiDispatcher
{
    public static void Post(Action action) => BravelyAccountGtk.UiDispatcher.Post(action);
}

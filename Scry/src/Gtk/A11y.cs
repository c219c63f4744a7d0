using System.Runtime.InteropServices;
using Gtk;

namespace Scry.Gtk;

/// <summary>Accessible-name helpers for widgets whose label is not their name.</summary>
///
/// <remarks>
/// <para>
/// A tooltip is not an accessible name, and neither is a glyph string. Orca reads
/// a button's accessible name, so an icon-only control with neither is silent.
/// This sets the real one: the GTK <c>gtk-accessible-label</c> property, which
/// lands in the control's computed accessible name and is what GTK exposes to AT-SPI.
/// </para>
///
/// <para>
/// <c>accessible_update_property</c> is variadic and cannot be called through
/// the bindings, so the value-array wrapper is bound by hand. A failure once GTK
/// shuts down is swallowed: an unusable accessible name is not worth crashing an
/// interactive surface over.
/// </para>
/// </remarks>
internal static class A11y
{
    /// <summary>
    /// Loaded by soname at runtime, so this only resolves where GTK 4's shared library is installed
    /// under that name.
    /// </summary>
    private const string LibGtk4 = "libgtk-4.so.1";

    /// <summary>GTK4's <c>gtk:accessible-property-label</c> enum value.</summary>
    private const int AccessiblePropertyLabel = 4;

    /// <summary>
    /// This binds the array form of the call because the variadic form cannot be marshalled. The
    /// property and value arrays must have the same length as nProperties.
    /// </summary>
    [DllImport(LibGtk4)]
    private static extern void gtk_accessible_update_property_value(
        nint self, int nProperties, int[] properties, nint values);

    /// <summary>An icon-only button whose name is <paramref name="accessibleName"/>.</summary>
    public static Button IconButton(string iconName, string accessibleName)
    {
        var button = Button.NewFromIconName(iconName);
        Name(button, accessibleName);
        return button;
    }

    /// <summary>A text-light button whose visible glyph is not its accessible name.</summary>
    public static Button GlyphButton(string glyph, string accessibleName)
    {
        var button = Button.NewWithLabel(glyph);
        Name(button, accessibleName);
        return button;
    }

    /// <summary>
    /// Names a widget. The tooltip is the sighted affordance; the accessible name
    /// is what a screen reader speaks. They should say the same thing.
    /// </summary>
    public static void Name(Widget widget, string accessibleName)
    {
        // The tooltip is set first, so sighted users still get the name even if the native call
        // below fails.
        widget.SetTooltipText(accessibleName);
        SetLabel(widget, accessibleName);
    }

    /// <summary>
    /// Sets the accessible label a screen reader speaks for the control, so an
    /// icon, glyph, or unnamed role can be named without changing the visual
    /// control.
    /// </summary>
    public static void SetLabel(Widget widget, string accessibleName)
    {
        try
        {
            // The GValue only has to live for the duration of the call. Disposing it afterwards is
            // fine because GTK takes what it needs during the update.
            using var value = new global::GObject.Value(accessibleName);
            gtk_accessible_update_property_value(
                widget.Handle.DangerousGetHandle(),
                1,
                [AccessiblePropertyLabel],
                value.Handle.DangerousGetHandle());
        }
        catch (System.Exception)
        {
            // GTK already torn down, or the property is rejected: degrade to "no name".
        }
    }

    /// <summary>
    /// Speaks <paramref name="message"/> through the platform's announcement
    /// mechanism without moving focus. Used after an in-place update, because a
    /// status <see cref="Label"/> is not a live region and Orca would otherwise
    /// miss it.
    /// </summary>
    public static void Announce(Widget widget, string message)
    {
        // Blank messages are dropped, so a cleared status label never makes Orca announce silence.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        try
        {
            widget.Announce(message, AccessibleAnnouncementPriority.Medium);
        }
        catch (System.Exception)
        {
            // No accessibility backend or no display.
        }
    }
}

/*
 * Sets the accessible label property and the expanded state of GTK 4 widgets by calling the native
 * C API through P/Invoke. WithValue allocates a GValue buffer, zeroes it, initialises it to a
 * string or int type, fills it, and passes it to the property-update or state-update call.
 * Afterwards it unsets and frees the buffer. Off Linux, or if any native call throws, the widget
 * is left unchanged.
 */
using System.Runtime.InteropServices;
using Gtk;

namespace Scry.Gtk;

internal static class GtkAccessibility
{
    /// <summary>
    /// These ids are passed straight to the native calls, so they must equal the values used by the
    /// loaded GTK and GObject libraries.
    /// </summary>
    private const int PropertyLabel = 4;
    private const int StateExpanded = 3;
    private const nuint GTypeInt = 24;
    private const nuint GTypeString = 64;
    /// <summary>
    /// Size in bytes of the unmanaged buffer allocated for each GValue.
    /// </summary>
    private const int GValueSize = 24;

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_init")]
    private static extern IntPtr Init(IntPtr value, nuint type);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_set_string")]
    private static extern void SetString(
        IntPtr value,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_set_int")]
    private static extern void SetInt(IntPtr value, int number);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_unset")]
    private static extern void Unset(IntPtr value);

    [DllImport("libgtk-4.so.1", EntryPoint = "gtk_accessible_update_property_value")]
    private static extern void UpdatePropertyValue(
        IntPtr accessible,
        int count,
        int[] properties,
        IntPtr values);

    [DllImport("libgtk-4.so.1", EntryPoint = "gtk_accessible_update_state_value")]
    private static extern void UpdateStateValue(
        IntPtr accessible,
        int count,
        int[] states,
        IntPtr values);

    public static void SetLabel(Widget widget, string label) => WithValue(
        GTypeString,
        value => SetString(value, label),
        value => UpdatePropertyValue(
            widget.Handle.DangerousGetHandle(),
            1,
            new[] { PropertyLabel },
            value));

    /// <summary>
    /// The expanded state is sent as an int, 1 for true and 0 for false.
    /// </summary>
    public static void SetExpanded(Widget widget, bool expanded) => WithValue(
        GTypeInt,
        value => SetInt(value, expanded ? 1 : 0),
        value => UpdateStateValue(
            widget.Handle.DangerousGetHandle(),
            1,
            new[] { StateExpanded },
            value));

    private static void WithValue(nuint type, Action<IntPtr> set, Action<IntPtr> use)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        IntPtr value = IntPtr.Zero;
        bool initialized = false;
        try
        {
            // The buffer is zero-filled before g_value_init, which requires an all-zero GValue to
            // initialise.
            value = Marshal.AllocHGlobal(GValueSize);
            for (int i = 0; i < GValueSize; i++)
            {
                Marshal.WriteByte(value, i, 0);
            }

            Init(value, type);
            // This flag is set only after Init returns, so the finally block unsets only a value
            // that was actually initialised.
            initialized = true;
            set(value);
            use(value);
        }
        catch
        {
            // Accessibility state is advisory; a missing GTK A11y shim must not break
            // the visible disclosure UI.
        }
        finally
        {
            // A failure in Unset is swallowed so that the buffer is still freed below.
            if (initialized)
            {
                try
                {
                    Unset(value);
                }
                catch
                {
                }
            }

            if (value != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(value);
            }
        }
    }
}

using System;
using System.Runtime.InteropServices;
using GLib;
using Gtk;

namespace Scry.Gtk;

/// <summary>
/// Asks the compositor to hand the host's system shortcuts to this window for the lifetime of a
/// live session: <c>gdk_toplevel_inhibit_system_shortcuts</c> on the widget's toplevel surface,
/// then a wait for <c>shortcuts-inhibited</c> to report the grant, and
/// <c>gdk_toplevel_restore_system_shortcuts</c> when the session ends, the grant times out, or the
/// instance is disposed. The inhibit is a request the compositor may refuse; every native call is
/// best-effort and a failure is recorded on <see cref="LastProblem"/> rather than thrown.
/// </summary>
internal sealed class SystemShortcutInhibitor : IDisposable
{
    /// <summary>The session's inhibit state.</summary>
    public enum InhibitorState
    {
        Off = 0,
        Asked = 1,
        Granted = 2,
    }

    private readonly Widget _widget;
    private readonly Scry.Services.ShortcutRequest _request = new();
    private IntPtr _surface; // the toplevel GdkSurface the request was made on
    private uint _checkSource;
    private bool _disposed;

    /// <summary>
    /// Loaded by soname; the GTK and GObject calls below go straight to native code, outside
    /// Gir.Core.
    /// </summary>
    private const string LibGtk4 = "libgtk-4.so.1";
    private const string LibGObject = "libgobject-2.0.so.0";

    /// <summary>How long to let the compositor grant the request before assuming it refused.</summary>
    private const uint GrantTimeoutMs = 8000;

    /// <summary>How often to recheck <c>shortcuts-inhibited</c> while waiting for the grant.</summary>
    private const uint RetryMs = 250;

    #region native shortcut inhibition

    [DllImport(LibGtk4, EntryPoint = "gdk_toplevel_inhibit_system_shortcuts")]
    private static extern void gdk_toplevel_inhibit_system_shortcuts(IntPtr toplevel, IntPtr ev);

    [DllImport(LibGtk4, EntryPoint = "gdk_toplevel_restore_system_shortcuts")]
    private static extern void gdk_toplevel_restore_system_shortcuts(IntPtr toplevel);

    [DllImport(LibGtk4, EntryPoint = "gdk_toplevel_get_type")]
    private static extern IntPtr gdk_toplevel_get_type();

    [DllImport(LibGtk4, EntryPoint = "gtk_widget_get_native")]
    private static extern IntPtr gtk_widget_get_native(IntPtr widget);

    [DllImport(LibGtk4, EntryPoint = "gdk_toplevel_get_state")]
    private static extern int gdk_toplevel_get_state(IntPtr toplevel);

    [DllImport(LibGtk4, EntryPoint = "gtk_native_get_surface")]
    private static extern IntPtr gtk_native_get_surface(IntPtr native);

    [DllImport(LibGObject, EntryPoint = "g_type_check_instance_is_a")]
    private static extern bool g_type_check_instance_is_a(IntPtr instance, IntPtr type);

    [DllImport(LibGObject, EntryPoint = "g_object_get_property")]
    private static extern void g_object_get_property(IntPtr obj, string name, IntPtr value);
    #endregion

    /// <summary>What the request currently stands at.</summary>
    public InhibitorState State => (InhibitorState)_request.State;

    public string? LastProblem { get; private set; }

    public event Action? Refused;

    /// <param name="widget">the widget whose toplevel surface carries the request.</param>
    public SystemShortcutInhibitor(Widget widget)
    {
        _widget = widget ?? throw new ArgumentNullException(nameof(widget));
    }

    /// <summary>Start or end the session's shortcuts-inhibit request.</summary>
    public void SetLive(bool live)
    {
        if (_disposed)
            return;

        // Want returns what native call the new wish needs; any other result needs no call.
        switch (_request.Want(live))
        {
            case Scry.Services.ShortcutRequest.Action.Ask:
                Ask();
                return;
            case Scry.Services.ShortcutRequest.Action.Restore:
                NativeRestore();
                return;
        }
    }

    /// <summary>Resets the request state for a fresh session.</summary>
    public void ResetForSession() => _request.ResetForSession();

    private void Ask()
    {
        IntPtr surface = ToplevelSurface();
        // An unrealized or non-toplevel widget can't carry the request, so it is dropped at once.
        if (surface == IntPtr.Zero)
        {
            _request.Abandon();
            return;
        }

        try
        {
            gdk_toplevel_inhibit_system_shortcuts(surface, IntPtr.Zero);
        }
        catch (Exception requestError)
        {
            LastProblem = $"inhibit: {requestError.GetType().Name} {requestError.Message}";
            _request.Abandon();
            return;
        }

        // Stored only after the inhibit call succeeded, so NativeRestore undoes only a request
        // that was made.
        _surface = surface;
        try { LastProblem = $"asked (toplevel state 0x{gdk_toplevel_get_state(surface):X})"; }
        catch { }

        // Some compositors grant synchronously; then no polling source is set.
        if (IsInhibited(surface))
        {
            // If the session ended while asking, Granted says to restore straight away.
            if (_request.Granted() == Scry.Services.ShortcutRequest.Action.Restore) NativeRestore();
            return;
        }

        uint waited = 0;
        // Polls every 250 ms; the closure's waited counter lives for this one ask.
        _checkSource = GLib.Functions.TimeoutAdd(0, RetryMs, () =>
        {
            // Stops when the request left Asked, for example through SetLive(false) or Dispose.
            if (_request.State != Scry.Services.ShortcutRequest.RequestState.Asked)
            {
                _checkSource = 0;
                return false;
            }

            if (IsInhibited(_surface))
            {
                _checkSource = 0;
                if (_request.Granted() == Scry.Services.ShortcutRequest.Action.Restore) NativeRestore();
                return false;
            }

            // Keep checking (and re-asking when the request calls for it) until the grant lands
            // or the wait times out.
            waited += RetryMs;
            if (waited < GrantTimeoutMs)
            {
                if (_request.ShouldRepeatAsk)
                {
                    try
                    {
                        gdk_toplevel_inhibit_system_shortcuts(_surface, IntPtr.Zero);
                    }
                    catch
                    {
                        // The window may have unrealized between rounds; retry next tick.
                    }
                }

                return true;
            }

            _checkSource = 0;
            // Timeout marks the refusal before restore and before the Refused event fires.
            _request.Timeout();
            NativeRestore();
            Refused?.Invoke();
            return false;
        });
    }

    private void NativeRestore()
    {
        // Removes the poll first, so it can't re-ask on a surface being restored.
        if (_checkSource != 0)
        {
            try { GLib.Functions.SourceRemove(_checkSource); }
            catch { }
            _checkSource = 0;
        }

        IntPtr surface = _surface;
        // Cleared before the native call, so a second restore is a no-op.
        _surface = IntPtr.Zero;
        if (surface == IntPtr.Zero)
            return;

        try { gdk_toplevel_restore_system_shortcuts(surface); }
        catch { }
    }

    /// <summary>
    /// The widget's toplevel GdkSurface pointer, confirmed with a GType check on every call.
    /// Every refusal is recorded on <see cref="LastProblem"/>.
    /// </summary>
    private IntPtr ToplevelSurface()
    {
        try
        {
            IntPtr native = gtk_widget_get_native(_widget.Handle.DangerousGetHandle());
            IntPtr surface = native == IntPtr.Zero ? IntPtr.Zero : gtk_native_get_surface(native);
            if (surface == IntPtr.Zero)
            {
                LastProblem = "no surface";
                return IntPtr.Zero;
            }
            // The restore and inhibit calls require a GdkToplevel; a popup surface is refused
            // here.
            if (!g_type_check_instance_is_a(surface, gdk_toplevel_get_type()))
            {
                LastProblem = "surface is not a toplevel";
                return IntPtr.Zero;
            }
            return surface;
        }
        catch (Exception resolveError)
        {
            LastProblem = $"surface: {resolveError.GetType().Name} {resolveError.Message}";
            return IntPtr.Zero;
        }
    }

    private static bool IsInhibited(IntPtr surface)
    {
        try
        {
            // Pre-typed as a boolean GValue, which g_object_get_property needs before filling it.
            using var value = new GObject.Value(false);
            g_object_get_property(surface, "shortcuts-inhibited", value.Handle.DangerousGetHandle());
            return value.GetBoolean();
        }
        catch (Exception)
        {
            // Any failure to read the property reads as not granted, which keeps polling until the
            // timeout.
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Want(false) moves the request off Asked so a pending poll stops; its Action result is
        // not used because the restore is forced.
        _request.Want(false);
        NativeRestore();
        // Set last, so the restore still runs on the first Dispose.
        _disposed = true;
    }
}

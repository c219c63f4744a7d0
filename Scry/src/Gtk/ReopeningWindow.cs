/*
 * Keeps at most one window at a time, driven by four callbacks: create, check whether open,
 * present, and retire.
 */
namespace Scry.Gtk;

/// Holds at most one window instance and recreates it when presented after it was closed.
internal sealed class ReopeningWindow<TWindow>
    where TWindow : class
{
    private readonly Func<TWindow> _open;
    private readonly Func<TWindow, bool> _isOpen;
    private readonly Action<TWindow> _present;
    private readonly Action<TWindow> _retire;
    private TWindow? _window;

    public ReopeningWindow(
        Func<TWindow> open,
        Func<TWindow, bool> isOpen,
        Action<TWindow> present,
        Action<TWindow> retire)
    {
        _open = open;
        _isOpen = isOpen;
        _present = present;
        _retire = retire;
    }

    public TWindow? Current => _window;

    public void Present()
    {
        // A window that exists but is no longer open, such as a hidden one, is retired here so
        // that a fresh one is created below.
        if (_window is not null && !_isOpen(_window))
        {
            Close();
        }

        _window ??= _open();
        _present(_window);
    }

    public void Close()
    {
        TWindow? window = _window;
        if (window is null)
        {
            return;
        }

        // The field is cleared before the retire callback runs, so Current is already null during
        // retirement.
        _window = null;
        _retire(window);
    }
}

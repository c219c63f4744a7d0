namespace Scry.Gtk;

/// <summary>
/// The one create-on-demand-and-reuse slot both session presenters use for a host bar:
/// create a bar, drive it visible, remember it as the current one, reuse it on later state pushes,
/// then tear it down and forget it. What differs per presenter — how the bar is built and wired to
/// its End action, and how it retires — comes in as delegates; the slot keeps only the shared
/// orchestration.
/// <para>
/// UI-thread only, like every presenter here: callers hop via
/// <c>UiDispatcher.Post</c> before driving a bar.
/// </para>
/// </summary>
internal sealed class HostBarSlot<TBar> where TBar : class
{
    private readonly global::System.Func<string, TBar> _create;
    private readonly Action<TBar> _present;
    private readonly Action<TBar, string> _setText;
    private readonly Action<TBar> _retire;
    private TBar? _bar;

    /// <summary>
    /// <paramref name="create"/> builds the bar from its opening copy and wires its End button to the
    /// caller's exit; <paramref name="present"/> shows it; <paramref name="setText"/> updates its copy
    /// without re-presenting; <paramref name="retire"/> hides and frees it.
    /// </summary>
    public HostBarSlot(
        global::System.Func<string, TBar> create,
        Action<TBar> present,
        Action<TBar, string> setText,
        Action<TBar> retire)
    {
        _create = create;
        _present = present;
        _setText = setText;
        _retire = retire;
    }

    /// <summary>The bar currently showing, or null between sessions.</summary>
    public TBar? Current => _bar;

    /// <summary>
    /// Show the bar with <paramref name="text"/> — creating it on the first call, updating its copy on
    /// the rest. When <paramref name="presentIfShowing"/> the existing bar is re-presented too.
    /// </summary>
    public void Show(string text, bool presentIfShowing = false)
    {
        // First Show builds and presents; later calls only refresh the copy unless
        // presentIfShowing.
        if (_bar is null)
        {
            _bar = _create(text);
            _present(_bar);
            return;
        }

        _setText(_bar, text);
        if (presentIfShowing)
            _present(_bar);
    }

    /// <summary>End the bar: retire it and forget it, so the next Show rebuilds. A no-op when there isn't one.</summary>
    public void End()
    {
        TBar? bar = _bar;
        if (bar is null)
            return;

        // The slot is cleared before retiring, so a Show made from inside the retire delegate
        // builds a fresh bar instead of reusing the retiring one.
        _bar = null;
        _retire(bar);
    }
}

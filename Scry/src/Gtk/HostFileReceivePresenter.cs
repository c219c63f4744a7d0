using Gtk;
using BravelyAccountGtk;
using Scry.Shared.FileTransfer;

namespace Scry.Gtk;

/// <summary>
/// Mirrors <see cref="FileTransferService.SnapshotIncoming"/> onto the main thread and
/// keeps one <see cref="HostFileReceiveWindow"/> for the whole batch.
/// </summary>
public sealed class HostFileReceivePresenter : IDisposable
{
    private readonly Application _app;
    private readonly FileTransferService _engine;
    private HostFileReceiveWindow? _window;
    private bool _disposed;

    /// <summary>
    /// Ids the window has been handed at least once, so each is presented only once.
    /// </summary>
    private readonly HashSet<string> _presented = new(StringComparer.Ordinal);

    public HostFileReceivePresenter(Application app, FileTransferService engine)
    {
        _app = app;
        _engine = engine;
        _engine.TransfersChanged += OnEngineChanged;
    }

    /// <summary>
    /// Sync touches GTK widgets, so it always runs on the main thread whatever thread raised
    /// Changed.
    /// </summary>
    private void OnEngineChanged() => UiDispatcher.Post(Sync);

    private void Sync()
    {
        if (_disposed)
            return;

        // Turned off (here or elsewhere): nothing pending may outlive the toggle.
        if (!_engine.IsEnabled)
        {
            _presented.Clear();
            _window?.Close();
            return;
        }

        var liveIds = _engine.SnapshotIncoming().Where(i => !i.IsTerminal).Select(i => i.Id).ToArray();
        // Ids that finished or vanished are dropped, so the set never grows past the live
        // transfers; an id that turns live again counts as fresh and re-presents the window.
        _presented.IntersectWith(liveIds);

        // Only ids never handed to the window before trigger a Present; a Changed with no new live
        // id leaves the window where it is.
        var fresh = liveIds.Where(id => !_presented.Contains(id)).ToArray();
        if (fresh.Length == 0)
            return;

        foreach (var id in fresh) _presented.Add(id);
        // One window serves every fresh id; later arrivals reuse it instead of opening another.
        _window ??= new HostFileReceiveWindow(_app, _engine);
        _window.Present();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _engine.TransfersChanged -= OnEngineChanged;
        // The close is posted like Sync, and any Sync still queued sees _disposed and returns, so
        // the window cannot reopen after this.
        UiDispatcher.Post(() =>
        {
            _window?.Close();
            _window = null;
        });
    }
}

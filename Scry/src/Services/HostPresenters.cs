#if WINDOWS
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;
using Scry.Views;

namespace Scry.Services;

/// <summary>
/// Mirrors the host service's incoming-file snapshots (control pipe) onto the UI thread and keeps
/// one <see cref="HostFileReceiveWindow"/> for the batch; it opens when a file appears that the
/// window has not shown yet, and its choices go back to the service.
/// </summary>
public sealed class HostFileReceivePresenter : IDisposable
{
    private readonly HostControlClient _control;
    private readonly ILogger? _logger;
    private readonly HashSet<string> _presented = new(StringComparer.Ordinal);
    private HostFileReceiveWindow? _window;
    private bool _disposed;

    public HostFileReceivePresenter(HostControlClient control, ILogger<HostFileReceivePresenter>? logger)
    {
        _control = control;
        _logger = logger;
        _control.HostFileReceiveSnapshotReceived += OnSnapshot;
    }

    private void OnSnapshot(HostFileReceiveSnapshotBody body)
        => Application.Current?.Dispatcher.BeginInvoke(() => Sync(body.Items.Select(HostFileReceiveRow.From).ToList()));

    private void Sync(IReadOnlyList<HostFileReceiveRow> rows)
    {
        if (_disposed) return;
        var fresh = rows.Any(r => _presented.Add(r.Id));
        if (_window is null)
        {
            if (!fresh) return;
            _window = new HostFileReceiveWindow();
            _window.ResolveRequested += (id, path, reason) => Send(ct => _control.ResolveHostFileReceiveAsync(id, path, reason, ct));
            _window.CancelRequested += id => Send(ct => _control.CancelHostFileReceiveAsync(id, "user_cancelled", ct));
            _window.DismissRequested += id => Send(ct => _control.DismissHostFileReceiveAsync(id, ct));
            _window.Closed += (_, _) => _window = null;
        }
        _window.Render(rows);
        if (fresh) { _window.Show(); _window.Activate(); }
    }

    private async void Send(Func<CancellationToken, Task> call)
    {
        try { await call(CancellationToken.None).ConfigureAwait(true); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Host file receive command failed"); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _control.HostFileReceiveSnapshotReceived -= OnSnapshot;
        Application.Current?.Dispatcher.BeginInvoke(() => _window?.Close());
    }
}

/// <summary>
/// While someone is in this PC's session (host status from the control pipe), shows a small
/// topmost banner with the sharing text and an End button that ends the session through the service.
/// </summary>
public sealed class SharingBannerPresenter : IDisposable
{
    private readonly HostControlClient _control;
    private readonly ILogger? _logger;
    private Window? _banner;
    private TextBlock? _text;
    private bool _disposed;

    public SharingBannerPresenter(HostControlClient control, ILogger<SharingBannerPresenter>? logger)
    {
        _control = control;
        _logger = logger;
        _control.StatusChanged += OnStatus;
        OnStatus(_control.CurrentStatus);
    }

    private void OnStatus(HostStatusBody status) => Application.Current?.Dispatcher.BeginInvoke(() => Sync(status));

    private void Sync(HostStatusBody status)
    {
        if (_disposed) return;
        var text = _control.IsConnected ? Scry.Shared.Session.HostBar.Text(status) : null;
        if (text is null) { _banner?.Close(); return; }
        if (_banner is null)
        {
            _text = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var end = new Button { Content = "End", Padding = new Thickness(12, 3, 12, 3) };
            end.Click += async (_, _) =>
            {
                end.IsEnabled = false;
                try { await _control.EndActiveSessionAsync(CancellationToken.None).ConfigureAwait(true); }
                catch (Exception ex) { _logger?.LogWarning(ex, "Ending the session from the banner failed"); }
                finally { end.IsEnabled = true; }
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 8, 8, 8) };
            row.Children.Add(_text);
            row.Children.Add(end);
            _banner = new Window
            {
                Title = "Scry", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight, Background = new SolidColorBrush(Color.FromRgb(31, 31, 36)), Content = row,
            };
            _banner.Closed += (_, _) => _banner = null;
            _banner.Loaded += (_, _) =>
            {
                var area = SystemParameters.WorkArea;
                _banner.Left = area.Left + (area.Width - _banner.ActualWidth) / 2;
                _banner.Top = area.Top + 8;
            };
            _banner.Show();
        }
        _text!.Text = text;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _control.StatusChanged -= OnStatus;
        Application.Current?.Dispatcher.BeginInvoke(() => _banner?.Close());
    }
}
#endif

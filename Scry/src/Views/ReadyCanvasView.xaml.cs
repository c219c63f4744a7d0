using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Scry.Services;
using Scry.Shared.Logging;
using Scry.Shell;

namespace Scry.Views;

/// <summary>
/// The panel body for a resolved device: a reachable remote device shows Connect; otherwise
/// a status line is shown, and a device that is offline and not this computer gets a
/// "Check again" button that re-reads the registry.
/// </summary>
public partial class ReadyCanvasView : UserControl
{
    private ScryDevice? _device;
    private bool _checking;

    /// <summary>Raised when Connect is pressed.</summary>
    public event Action<ScryDevice>? ConnectRequested;

    public ReadyCanvasView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised when "Check again" is pressed; the handler re-reads the registry and rebinds
    /// the panel.
    /// </summary>
    public event Func<Task>? CheckAgainRequested;

    /// <summary>Shows a resolved device's title, callout, status line, and Check again state.</summary>
    public void Bind(ScryDevice device)
    {
        _device = device;

        // The local computer is never reachable, so Connect is shown only for an online remote
        // device.
        var reachable = device.IsOnline && !device.IsLocal;

        // An offline device that isn't this computer offers a re-read of the registry.
        var neverAdded = !device.IsOnline && !device.IsLocal;

        TitleText.Text = reachable ? "Ready to connect" : device.DisplayName;
        CalloutText.Visibility = reachable ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.Content = "Connect";
        ConnectButton.Visibility = reachable ? Visibility.Visible : Visibility.Collapsed;
        // The local line wins over the offline line whenever IsLocal is true, whether or not the
        // device is online.
        StatusLine.Text = device.IsLocal ? "You're using this computer." : DeviceNaming.OfflineLine(device.DisplayName);
        StatusLine.Visibility = reachable ? Visibility.Collapsed : Visibility.Visible;
        CheckAgainButton.Visibility = neverAdded ? Visibility.Visible : Visibility.Collapsed;
        SecondDisplayCardHost.Visibility = device.IsLocal
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Outside a re-read, rebinding restores the Check again label.
        if (_checking is false)
        {
            CheckAgainButton.Content = "Check again";
            CheckAgainButton.IsEnabled = true;
        }
    }

    private async void CheckAgain_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second re-read starting while the first is still awaited.
        if (_checking)
        {
            return;
        }

        _checking = true;
        CheckAgainButton.Content = "Checking…";
        CheckAgainButton.IsEnabled = false;
        try
        {
            if (CheckAgainRequested is { } handler)
            {
                await handler();
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ReadyCanvasView", "Check again threw", ex);
        }
        finally
        {
            _checking = false;
            // The button is always re-armed, whether or not the check succeeded.
            CheckAgainButton.Content = "Check again";
            CheckAgainButton.IsEnabled = true;
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here because Connect is hidden for the local device, and a null device
        // raises nothing.
        if (_device is { IsLocal: false })
        {
            ConnectRequested?.Invoke(_device);
        }
    }
}

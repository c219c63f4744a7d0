/*
 * Shows the optional second display's setup state in a settings row and lets the user start setup
 * or return to its approval prompt. Refresh reads SecondDisplaySetupService.Status and passes it
 * to Apply, which sets the label, body text, dot brush and button, and collapses the whole row
 * when the status is Unavailable. While the status is Installed, which this row treats as waiting
 * for approval, a two-second timer keeps calling Refresh until the status changes. Loaded
 * subscribes to the service's Changed event, and Unloaded unsubscribes and drops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Scry.Services;
using Scry.Shared.Displays;

namespace Scry.Views;

/// <summary>
/// Settings → Displays row for the optional second display: shows its setup
/// state and offers to set it up.
/// </summary>
public partial class SecondDisplaySettingsRow : UserControl
{
    /// <summary>
    /// Non-null only while the status is Installed and the row is loaded; Refresh creates and stops
    /// it, and Unloaded discards it.
    /// </summary>
    private DispatcherTimer? _poll;
    /// <summary>
    /// Copied from the last Apply; it tells the click handler whether the button currently means
    /// "Show it" or "Set up…".
    /// </summary>
    private bool _pending;

    public SecondDisplaySettingsRow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            SecondDisplaySetupService.Changed += Refresh;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            SecondDisplaySetupService.Changed -= Refresh;
            _poll?.Stop();
            _poll = null;
        };
    }

    public void Refresh()
    {
        // Refresh is also a Changed handler and a timer callback, so calls from other threads are
        // re-posted to the dispatcher before Apply touches any controls.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(Refresh);
            return;
        }
        var status = SecondDisplaySetupService.Status();
        Apply(status);
        // Poll while the approval is pending so the row updates once it lands.
        if (status == VirtualDisplaySetupStatus.Installed && _poll is null && IsLoaded)
        {
            // The IsLoaded check keeps a queued refresh that runs after Unloaded from starting a
            // timer that nothing would stop.
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _poll.Tick += (_, _) => Refresh();
            _poll.Start();
        }
        else if (status != VirtualDisplaySetupStatus.Installed && _poll is not null)
        {
            // Once the status leaves Installed, for example for Ready, polling stops; Apply has
            // already shown the new state.
            _poll.Stop();
            _poll = null;
        }
    }

    internal void Apply(VirtualDisplaySetupStatus status)
    {
        // For example, Ready shows "Ready" with the success brush and no button, Installed shows
        // "Waiting for your approval" with "Show it", and any other visible status shows "Not set
        // up" with "Set up…".
        Visibility = status == VirtualDisplaySetupStatus.Unavailable ? Visibility.Collapsed : Visibility.Visible;
        var ready = status == VirtualDisplaySetupStatus.Ready;
        var pending = status == VirtualDisplaySetupStatus.Installed;
        SecondDisplayStatus.Text = ready ? "Ready" : pending ? "Waiting for your approval" : "Not set up";
        SecondDisplayBody.Text = ready
            ? "Set up. People who connect can open a second screen of this PC, even with one monitor."
            : pending
                ? "Approve the Windows Security window to finish setting up Second display."
                : "Let people who connect open a second screen of this PC, even when it has one monitor. Windows asks you to approve this once.";
        SecondDisplayDot.SetResourceReference(Shape.FillProperty, ready ? "ScrySuccessBrush" : "ScryOfflineBrush");
        SecondDisplaySetUpButton.Content = pending ? "Show it" : "Set up…";
        SecondDisplaySetUpButton.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        _pending = pending;
    }

    private async void SecondDisplaySetUp_Click(object sender, RoutedEventArgs e)
    {
        // When approval is pending, the click only brings the prompt forward and returns, so setup
        // is not started a second time.
        if (_pending)
        {
            // Our prompt is already on screen; finding it is the whole action.
            _ = SecondDisplaySetupService.BringPromptForward();
            return;
        }
        // Disabling the button blocks a second setup from a repeated click; the finally block
        // re-enables it and refreshes even when setup throws.
        SecondDisplaySetUpButton.IsEnabled = false;
        try
        {
            await SecondDisplaySetupService.RunSetupAsync();
        }
        finally
        {
            SecondDisplaySetUpButton.IsEnabled = true;
            Refresh();
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// "You're the only computer on this account yet": Way One's "Email me the download link"
/// lets the user pick a platform. The host sends the link and the panel confirms, or says
/// the email could not be sent.
/// </summary>
public partial class NoDevicesCorridorView : UserControl
{
    /// <summary>
    /// Only SetState writes this field, so every change re-renders the panel and announces the new
    /// state.
    /// </summary>
    private CorridorEmailState _state;

    /// <summary>
    /// Host hook for the email request (platform tag → dispatch result). When null, a pick
    /// ends in the unavailable state.
    /// </summary>
    public Func<string, Task<bool>>? SendEmailLink { get; set; }

    /// <summary>Raised when "See the Scry plans" is pressed.</summary>
    public event Action? SeePlansRequested;

    public NoDevicesCorridorView()
    {
        InitializeComponent();
        // Render runs once at construction so the XAML defaults agree with the Idle state before
        // any click.
        Render();
    }

    /// <summary>The panel's current state (readable by the host and by tests).</summary>
    public CorridorEmailState EmailState => _state;

    /// <summary>Shows/hides "See the Scry plans" by entitlement.</summary>
    public void SetEntitled(bool entitled)
    {
        SeePlansButton.Visibility = entitled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Returns the panel to its initial state. An active send is never reset.</summary>
    public void Reset()
    {
        // Resetting during a send would be undone by the pending send, which moves to Sent or
        // Unavailable when it finishes.
        if (_state == CorridorEmailState.Sending)
        {
            return;
        }

        SetState(CorridorEmailState.Idle);
    }

    private void EmailButton_Click(object sender, RoutedEventArgs e)
    {
        switch (_state)
        {
            case CorridorEmailState.Idle:
            case CorridorEmailState.Unavailable:  // re-open the picker
                SetState(CorridorEmailState.Picking);
                break;
            case CorridorEmailState.Picking:      // tapping again closes it
                SetState(CorridorEmailState.Idle);
                break;
            // Sending | Sent: the panel is busy or done; nothing to open.
        }
    }

    private async void Platform_Click(object sender, RoutedEventArgs e)
    {
        // Only a pick made while the picker is open starts a send; a second click after Sending
        // has begun is ignored, so one pick sends at most one request.
        if (_state != CorridorEmailState.Picking ||
            sender is not FrameworkElement { Tag: string tag })
        {
            return;
        }

        SetState(CorridorEmailState.Sending);
        var sent = false;
        try
        {
            // A null hook counts as a failed send, so the panel shows Unavailable instead of
            // staying in Sending.
            sent = SendEmailLink is { } send && await send(tag);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("Corridor", "download email request threw", ex);
        }
        // A thrown request and a false result both end in Unavailable, from which the email button
        // reopens the picker.
        SetState(sent ? CorridorEmailState.Sent : CorridorEmailState.Unavailable);
    }

    private void SeePlans_Click(object sender, RoutedEventArgs e)
    {
        SeePlansRequested?.Invoke();
    }

    private void SetState(CorridorEmailState state)
    {
        _state = state;
        Render();
        Announce(state);
    }

    private void Render()
    {
        // The email button stays visible while picking, so a second tap on it closes the picker.
        EmailButton.Visibility = _state is CorridorEmailState.Idle or CorridorEmailState.Picking
            or CorridorEmailState.Unavailable
                ? Visibility.Visible
                : Visibility.Collapsed;
        PickerPanel.Visibility = _state == CorridorEmailState.Picking ? Visibility.Visible : Visibility.Collapsed;
        UnavailableText.Visibility = _state == CorridorEmailState.Unavailable ? Visibility.Visible : Visibility.Collapsed;
        SendingPanel.Visibility = _state == CorridorEmailState.Sending ? Visibility.Visible : Visibility.Collapsed;
        SentPanel.Visibility = _state == CorridorEmailState.Sent ? Visibility.Visible : Visibility.Collapsed;

        WayOneTitle.Text = _state == CorridorEmailState.Sent
            ? "Open the email we sent you"
            : "Email yourself the link";
    }

    /// <summary>
    /// Announces new state text on the WPF path, on top of the XAML LiveSetting property.
    /// </summary>
    private void Announce(CorridorEmailState state)
    {
        // Only Sent and Unavailable have text to announce; Idle, Picking and Sending stay silent.
        var text = state switch
        {
            CorridorEmailState.Sent => SentText,
            CorridorEmailState.Unavailable => UnavailableText,
            _ => null,
        };
        if (text is null)
        {
            return;
        }

        try
        {
            // FromElement returns null when no peer exists yet, in which case nothing is raised.
            UIElementAutomationPeer
                .FromElement(text)?
                .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception ex)
        {
            // The LiveSetting attribute still covers the announcement.
            _ = ex;
        }
    }
}

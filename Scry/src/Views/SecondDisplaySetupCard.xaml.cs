/*
 * Offers second display setup as a dashboard card: Allow runs setup, Not now hands dismissal to
 * the service, and Show it brings the approval prompt forward. Refresh decides visibility from
 * _busy or SecondDisplaySetupService.ShouldShowCard, and treats the Installed status as pending
 * approval. While pending, it checks whether the prompt window can be found (a non-zero handle) to
 * choose the body text and whether Show it appears, and it polls every two seconds until the
 * status changes. ShowForRender sets the displayed state directly without consulting the service.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Scry.Services;
using Scry.Shared.Displays;

namespace Scry.Views;

/// <summary>
/// Dashboard card offering the optional second display: a bordered card with
/// one primary action.
/// </summary>
public partial class SecondDisplaySetupCard : UserControl
{
    /// <summary>
    /// True while Allow's setup is running; it blocks re-entry and keeps the card visible even if
    /// ShouldShowCard turns false during setup.
    /// </summary>
    private bool _busy;
    private DispatcherTimer? _poll;

    public SecondDisplaySetupCard()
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
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(Refresh);
            return;
        }
        var status = SecondDisplaySetupService.Status();
        // Busy keeps the card visible while setup is running.
        Visibility = _busy || SecondDisplaySetupService.ShouldShowCard() ? Visibility.Visible : Visibility.Collapsed;
        // Pending means setup started but the Windows Security prompt is not
        // approved yet.
        var pending = status == VirtualDisplaySetupStatus.Installed;
        // The prompt window is looked up only while pending; a zero handle means it was not found,
        // and the text then points the user to the taskbar instead.
        ShowState(pending: pending, promptFound: pending && SecondDisplaySetupService.FindPromptWindow() != IntPtr.Zero);
        if (pending && _poll is null && IsLoaded)
        {
            // Each tick re-checks both the status and the prompt window, so Show it appears once
            // the window can be found, and the card leaves the pending state after approval.
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _poll.Tick += (_, _) => Refresh();
            _poll.Start();
        }
        else if (!pending && _poll is not null)
        {
            _poll.Stop();
            _poll = null;
        }
    }

    internal void ShowState(bool pending, bool promptFound)
    {
        BodyText.Text = !pending
            ? "Let people who connect open a second screen of this PC, even when it has one monitor. Windows asks you to approve this once."
            : promptFound
                ? "Approve the Windows Security window to finish setting up Second display."
                : "Approve the Windows Security window to finish setting up Second display. Click its flashing button in the taskbar.";
        // For example, pending with no prompt found hides all three buttons and leaves only the
        // taskbar hint.
        ShowItButton.Visibility = pending && promptFound ? Visibility.Visible : Visibility.Collapsed;
        // While pending, Allow and Not now are hidden.
        AllowButton.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
        NotNowButton.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowIt_Click(object sender, RoutedEventArgs e)
    {
        // A false result triggers Refresh, which looks for the window again and hides Show it if
        // it can no longer be found.
        if (!SecondDisplaySetupService.BringPromptForward())
        {
            Refresh();
        }
    }

    internal void ShowForRender(bool pending = false)
    {
        Visibility = Visibility.Visible;
        // With pending true, the prompt is treated as found, so Show it is displayed; no timer is
        // started.
        ShowState(pending: pending, promptFound: pending);
    }

    private async void Allow_Click(object sender, RoutedEventArgs e)
    {
        // The flag rejects a second click that arrives before the disabled buttons take effect.
        if (_busy)
        {
            return;
        }
        _busy = true;
        AllowButton.IsEnabled = false;
        NotNowButton.IsEnabled = false;
        try
        {
            await SecondDisplaySetupService.RunSetupAsync();
        }
        finally
        {
            // Reset even when setup throws; Refresh then re-reads ShouldShowCard, so the card may
            // collapse now that _busy is false.
            _busy = false;
            AllowButton.IsEnabled = true;
            NotNowButton.IsEnabled = true;
            Refresh();
        }
    }

    private void NotNow_Click(object sender, RoutedEventArgs e)
    {
        // Visibility is not changed here; it updates on the next Refresh, which re-reads
        // ShouldShowCard.
        SecondDisplaySetupService.DismissCard();
    }
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BravelyAccount.Onboarding;
using GalviRex;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// A Scry-branded modal for app-internal questions and notices:
/// stop sharing? discard pending request? end the session? Replaces the native
/// MessageBox, and falls back to it when the branded dialog cannot be shown.
/// </summary>
public sealed partial class ScryDialog : Window
{
    /// <summary>True only when the user pressed the affirmative button.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>The headline text shown on the card (MessageBox.Show's "title" argument).</summary>
    public string TitleText { get; private set; } = string.Empty;

    private ScryDialog() => InitializeComponent();

    /// <summary>
    /// Shows the branded modal with only an affirmative button. Never throws:
    /// if the dialog cannot render, falls back to a native MessageBox so a
    /// failure cannot swallow a user-facing notice.
    /// </summary>
    public static void Alert(Window? owner, string title, string message,
        string? detail = null, string buttonText = "OK")
    {
        // Built before the try so the MessageBox fallback shows the same message and detail,
        // joined by a blank line, as the branded card.
        var text = string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail;
        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.CancelButton.Visibility = Visibility.Collapsed;
            dialog.AffirmButton.Content = buttonText;
            dialog.AffirmButton.Style = (Style)dialog.FindResource("ScryPrimaryButton");
            dialog.AffirmButton.IsDefault = true;
            // Affirm is both default and cancel, so Enter, Escape and the close button all dismiss
            // the single-button notice.
            dialog.AffirmButton.IsCancel = true;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Error("ScryDialog", "Branded Alert failed to show; falling back to MessageBox", ex);
            try
            {
                // Any exception from building or showing the branded window lands here, including
                // a missing button style resource.
                System.Windows.MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception fallbackEx)
            {
                // The second failure is only logged; Alert returns normally so callers never see
                // an exception.
                DiagnosticLogBuffer.Shared.Error("ScryDialog", "MessageBox fallback for Alert also failed", fallbackEx);
            }
        }
    }

    /// <summary>
    /// Shows the branded modal with an affirmative + cancel pair; destructive
    /// actions default focus to the safe button. Never throws: a render failure
    /// falls back to a native MessageBox, and returns false (the safe answer)
    /// if that fallback cannot show either.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message,
        string confirmText = "OK", string cancelText = "Cancel",
        bool destructive = false, string? detail = null)
    {
        var text = string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail;
        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.CancelButton.Visibility = Visibility.Visible;
            dialog.CancelButton.Content = cancelText;
            // Escape and the title-bar close leave Confirmed false, because only
            // AffirmButton_Click sets it true.
            dialog.CancelButton.IsCancel = true;
            dialog.AffirmButton.Content = confirmText;
            dialog.AffirmButton.Style = (Style)dialog.FindResource(destructive
                ? "ScryDangerButton"
                : "ScryPrimaryButton");
            if (destructive)
            {
                // A destructive question must never answer an accidental Enter.
                dialog.CancelButton.IsDefault = true;
                // Cleared explicitly so only one button claims Enter.
                dialog.AffirmButton.IsDefault = false;
                dialog.CancelButton.Focus();
            }
            else
            {
                dialog.AffirmButton.IsDefault = true;
                dialog.AffirmButton.Focus();
            }
            dialog.ShowDialog();
            // False whenever the window closed by any path other than the affirmative button.
            return dialog.Confirmed;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Error("ScryDialog", "Branded Confirm failed to show; falling back to MessageBox", ex);
            try
            {
                // The default result mirrors the branded focus rule: a destructive question
                // defaults to Cancel, otherwise to OK.
                return System.Windows.MessageBox.Show(text, title, MessageBoxButton.OKCancel,
                    destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    destructive ? MessageBoxResult.Cancel : MessageBoxResult.OK) == MessageBoxResult.OK;
            }
            catch (Exception fallbackEx)
            {
                DiagnosticLogBuffer.Shared.Error("ScryDialog", "MessageBox fallback for Confirm also failed", fallbackEx);
                // False is the answer that skips the action when neither dialog could be shown.
                return false;
            }
        }
    }

    /// <summary>
    /// Content and owner only; button setup is left to Alert and Confirm.
    /// </summary>
    internal static ScryDialog Build(Window? owner, string title, string message,
        string? detail)
    {
        var dialog = new ScryDialog
        {
            TitleText = title,
            Title = title,
            Owner = ResolveOwner(owner)
        };
        // With no resolvable owner, the XAML default CenterOwner has nothing to center on, so
        // centering falls to the screen.
        if (dialog.Owner is null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        dialog.HeadlineLabel.Text = title;
        dialog.MessageLabel.Text = message;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            dialog.DetailLabel.Text = detail;
            dialog.DetailPanel.Visibility = Visibility.Visible;
        }
        return dialog;
    }

    /// <summary>
    /// Centers the dialog on the app's active visible window, falling back to the
    /// main window and then to the caller's owner.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        // A caller that supplies a visible owner keeps it.
        if (owner is not null && owner.IsVisible)
        {
            return owner;
        }
        var app = Application.Current;
        if (app is null)
        {
            return owner;
        }
        // Takes the first active, visible window; the caller's hidden owner is skipped in favour
        // of it.
        var candidate = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        if (candidate is not null && candidate != owner)
        {
            return candidate;
        }
        var mainWindow = app.MainWindow;
        // May return the caller's owner even when it is hidden or null; Build then centers on
        // screen if null.
        return mainWindow is not null && mainWindow.IsVisible ? mainWindow : owner;
    }

    private void AffirmButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}

/// <summary>
/// Scry's BravelyAccount.Onboarding.IOnboardingHost: hosts the package's
/// light card chrome (BravelyWpfOnboardingHost) in Scry's layer panel.
///
/// Owns the platform-email side effect via the
/// SendDownloadEmailForPlatformAsync lambda.
/// </summary>
internal sealed class ScryOnboardingHost : IOnboardingHost
{
    private readonly System.Windows.Controls.Panel _layer;
    private readonly BravelyWpfOnboardingHost _inner;
    private readonly Func<DesktopPlatform, CancellationToken, Task<bool>> _sendDownloadEmail;
    private readonly Action<DesktopPlatform> _onEmailSent;
    private bool _suppressed;

    public string? CurrentStepId { get; private set; }

    public ScryOnboardingHost(
        System.Windows.Controls.Panel layer,
        global::BravelyAccount.Offer.OfferTheme theme,
        BravelySurfaceTheme surfaceTheme,
        Func<DesktopPlatform, CancellationToken, Task<bool>> sendDownloadEmail,
        Action<DesktopPlatform> onEmailSent)
    {
        _layer = layer ?? throw new ArgumentNullException(nameof(layer));
        _sendDownloadEmail = sendDownloadEmail ?? throw new ArgumentNullException(nameof(sendDownloadEmail));
        _onEmailSent = onEmailSent ?? throw new ArgumentNullException(nameof(onEmailSent));
        // Email sends from the package are routed through SendAsync so failures are logged and the
        // success callback runs here.
        _inner = new BravelyWpfOnboardingHost(layer, null, theme, surfaceTheme)
        {
            SendDownloadEmailForPlatformAsync = (_, platform, cancellationToken) => SendAsync(platform, cancellationToken),
            HostIsLight = true
        };
    }

    public void RegisterAnchor(string id, System.Windows.FrameworkElement element) =>
        _inner.RegisterAnchor(id, element, 0);

    public void UnregisterAnchor(string id) => _inner.UnregisterAnchor(id);

    public void SetSuppressed(bool suppressed)
    {
        if (!_layer.Dispatcher.CheckAccess())
        {
            // Queued rather than blocking; the flag is only ever written on the layer's UI thread.
            _layer.Dispatcher.BeginInvoke(() => SetSuppressed(suppressed));
            return;
        }
        _suppressed = suppressed;
        ApplyLayerVisibility();
    }

    public void Resize(OnboardingStepSize size) => _inner.Resize(size);

    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        if (!_layer.Dispatcher.CheckAccess())
        {
            // Blocks the caller until the step is started on the UI thread, then returns the
            // package's task.
            return _layer.Dispatcher.Invoke(() => PresentAsync(context, ct));
        }
        CurrentStepId = context.Step.Id;
        // hasStep forces the layer visible even before the card is added, unless suppressed.
        ApplyLayerVisibility(hasStep: true);
        return _inner.PresentAsync(context, ct);
    }

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) =>
        Task.CompletedTask; // Scry skips the in-card success beat.

    public AnchorRect? AnchorFrame(AnchorRef anchor) => _inner.AnchorFrame(anchor);

    public void Dismiss()
    {
        if (!_layer.Dispatcher.CheckAccess())
        {
            _layer.Dispatcher.Invoke(Dismiss);
            return;
        }
        CurrentStepId = null;
        _inner.Dismiss();
        // Collapsed unconditionally, regardless of the suppressed flag.
        _layer.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void ApplyLayerVisibility(bool hasStep = false)
    {
        var show = !_suppressed && (hasStep || _layer.Children.Count > 0);
        _layer.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private async Task<bool> SendAsync(DesktopPlatform platform, CancellationToken cancellationToken)
    {
        // Unknown platform never reaches the sender and reports not sent.
        if (platform == DesktopPlatform.Unknown)
        {
            return false;
        }
        bool sent;
        try
        {
            // Stays on the captured context so _onEmailSent runs on the calling thread.
            sent = await _sendDownloadEmail(platform, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ScryOnboardingHost", "Download-email send threw", ex);
            // A throwing sender counts as not sent, so _onEmailSent fires only on a true result.
            sent = false;
        }
        if (sent)
        {
            _onEmailSent(platform);
        }
        return sent;
    }
}

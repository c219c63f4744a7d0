using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalviRex;
using Scry.Services.InstallTokens;

namespace Scry.Views;

/// <summary>
/// <para>
/// The sign-in-screen install-token entry: a collapsed reveal line that expands
/// into a one-line token field plus a sign-in button, with an accent spinner row while an
/// attempt runs.
/// </para>
/// <para>
/// Owns the field and progress UI; the submit delegate owns the real flow. The panel is host-agnostic:
/// <see cref="AttachBelowProviderButtons"/> derives its placement from whichever {<c>BravelySignInScreen</c>,
/// <c>BravelyProviderButtons</c>} pair the host put on the screen, and hides
/// itself while that chrome is hidden.
/// </para>
/// </summary>
internal partial class InstallTokenSignInPanel : UserControl
{
    private readonly Func<string, Task<InstallTokenAttempt>> _submit;
    private bool _submitting;
    private bool _externalBusy;

    internal InstallTokenSignInPanel(Func<string, Task<InstallTokenAttempt>> submit)
    {
        _submit = submit ?? throw new ArgumentNullException(nameof(submit));
        InitializeComponent();
        // Error text uses the shared danger brush.
        ErrorText.Foreground = DangerBrush();
        ApplyState();
    }

    /// <summary>Whether the field is currently shown.</summary>
    public bool IsExpanded => FieldPanel.Visibility == Visibility.Visible;

    /// <summary>The current draft token text. Empty when unset.</summary>
    internal string Token
    {
        get => TokenBox.Text;
        set => TokenBox.Text = value;
    }

    /// <summary>
    /// <para>Shows the field and, by default, focuses it.</para>
    /// </summary>
    public void Expand(bool focus = true)
    {
        RevealButton.Visibility = Visibility.Collapsed;
        FieldPanel.Visibility = Visibility.Visible;
        ApplyState();
        // Carry the button into view so it stays reachable below the field.
        Dispatcher.BeginInvoke(() => SignInButton.BringIntoView());
        if (focus)
        {
            Dispatcher.BeginInvoke(() =>
            {
                TokenBox.Focus();
                Keyboard.Focus(TokenBox);
            });
        }
    }

    /// <summary>
    /// <para>Collapses back to the reveal line and clears every surface of
    /// the panel, so no token or error settles onto the idle layout.</para>
    /// </summary>
    public void Reset()
    {
        TokenBox.Text = string.Empty;
        ShowError(null);
        FieldPanel.Visibility = Visibility.Collapsed;
        RevealButton.Visibility = Visibility.Visible;
        ApplyState();
    }

    /// <summary>
    /// <para>Sets whether an outer step holds the field busy — distinct from
    /// the panel's own <c>_submitting</c> busy.</para>
    /// </summary>
    public void SetExternalBusy(bool busy)
    {
        // A new outer step clears any stale error, but ending one does not restore it.
        _externalBusy = busy;
        if (busy)
        {
            ShowError(null);
        }

        ApplyState();
    }

    /// <summary>Sets the error line. Null or blank clears it back to hidden.</summary>
    /// <remarks>
    /// <para>Applies <see cref="InstallTokenCopy.SentencePerLine"/> to the message.</para>
    /// </remarks>
    public void ShowError(string? message)
    {
        // The visibility test below uses the raw message, so a blank but non-null message sets its
        // text yet keeps the line hidden.
        ErrorText.Text = message is null
            ? string.Empty
            : InstallTokenCopy.SentencePerLine(message, 48);
        ErrorText.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (ErrorText.Visibility == Visibility.Visible)
        {
            // Carry the error into view: it may be off-screen when an attempt fails.
            Dispatcher.BeginInvoke(() => ErrorText.BringIntoView());
        }
    }

    /// <summary>
    /// <para>
    /// Attaches a panel below the <c>BravelyProviderButtons</c> of a
    /// <c>BravelySignInScreen</c>.
    /// </para>
    /// <para>
    /// The panel is shown only while the buttons are visible and the screen is
    /// not busy, and follows both through their change notifications.
    /// </para>
    /// <para>Returns <see langword="false"/>, with nothing changed, when the
    /// tree holds no panel parent for the buttons, so the caller can
    /// re-attach later.</para>
    /// </summary>
    internal static bool AttachBelowProviderButtons(
        GalviRex.BravelySignInScreen screen,
        InstallTokenSignInPanel panel)
    {
        var buttons = FindLogical<GalviRex.BravelyProviderButtons>(screen);
        if (buttons?.Parent is not System.Windows.Controls.Panel parent)
        {
            return false;
        }

        // Inserted directly after the buttons inside their own panel parent, so the panel's
        // placement follows wherever the host laid them out.
        parent.Children.Insert(parent.Children.IndexOf(buttons) + 1, panel);

        void sync()
        {
            // Both conditions must hold: buttons visible and the screen not busy; either one alone
            // hides the panel.
            panel.Visibility = buttons.Visibility == System.Windows.Visibility.Visible && !screen.IsBusy
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        // These value-changed handlers hold the panel, the buttons and the screen for as long as
        // the descriptor keeps them, and nothing here removes them.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(System.Windows.UIElement.VisibilityProperty,
                typeof(System.Windows.UIElement))
            .AddValueChanged(buttons, (_, _) => sync());

        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(GalviRex.BravelySignInScreen.IsBusyProperty,
                typeof(GalviRex.BravelySignInScreen))
            .AddValueChanged(screen, (_, _) => sync());
        
        // Run once now, because the handlers only fire on later changes and would miss the state
        // at attach time.
        sync();
        return true;
    }

    /// <summary>Depth-first logical-tree search for the first <typeparamref name="T"/>.</summary>
    private static T? FindLogical<T>(DependencyObject root) where T : DependencyObject
    {
        // Searches the logical tree only, so buttons that exist solely in a template's visual tree
        // are not found and the attach returns false.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T found)
            {
                return found;
            }

            if (FindLogical<T>(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        Expand();
    }

    private void TokenBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Placeholder.Visibility = TokenBox.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Editing clears a shown error once an attempt has finished.
        if (ErrorText.Visibility == Visibility.Visible && !_submitting)
        {
            ShowError(null);
        }

        ApplyState();
    }

    private void TokenBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _ = SubmitAsync();
        }
        else if (e.Key == Key.Escape
                 && !_submitting
                 && TokenBox.Text.Length == 0)
        {
            // With an empty field, Escape walks the panel back to its reveal
            // line; with a draft it is left to the screen.
            e.Handled = true;
            Reset();
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        _ = SubmitAsync();
    }

    private async Task SubmitAsync()
    {
        // The trimmed token is what gets submitted; a field of only whitespace counts as empty and
        // never reaches the delegate.
        var token = TokenBox.Text.Trim();
        if (_submitting || _externalBusy || token.Length == 0)
        {
            return;
        }

        _submitting = true;
        ShowError(null);
        ApplyState();
        try
        {
            var attempt = await _submit(token);
            switch (attempt?.Kind)
            {
                // A null attempt is treated as no outcome: the draft, the error line and the
                // expansion all stay as they were.
                case null:
                    // No result — leave the panel as it is.
                    break;
                case InstallTokenAttemptKind.Cancelled:
                    // Cancelled — keep the draft and stay.
                    break;
                case InstallTokenAttemptKind.SignedIn:
                    // Signed in — clear the token.
                    TokenBox.Text = string.Empty;
                    break;
                // Any other kind, failures included, shows the attempt's message, falling back to
                // fixed copy when the message is null.
                default:
                    ShowError(attempt.Message ?? "Sign-in didn't finish. Please try again.");
                    break;
            }
        }
        catch
        {
            // Never bare codes or exception text — chrome copy only.
            ShowError("Sign-in didn't finish. Please try again.");
        }
        finally
        {
            // Cleared only after the await settles, so Enter or a click during the attempt is
            // dropped by the guard above rather than queued.
            _submitting = false;
            ApplyState();
            // Refocusing and selecting the whole token lets the user paste a replacement straight
            // over the rejected one.
            if (ErrorText.Visibility == Visibility.Visible && IsExpanded)
            {
                TokenBox.Focus();
                TokenBox.SelectAll();
            }
        }
    }

    private void ApplyState()
    {
        // Handlers can fire this before InitializeComponent wires the children.
        if (TokenBox is null)
        {
            return;
        }

        var busy = _submitting || _externalBusy;
        TokenBox.IsEnabled = !busy;
        // The button tracks the trimmed text, matching the check in SubmitAsync, so whitespace
        // alone leaves it disabled.
        SignInButton.IsEnabled = !busy && TokenBox.Text.Trim().Length > 0;
        RevealButton.IsEnabled = !busy;
        BusyRow.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The own-submit label wins whenever both busy flags are set, because _submitting is
        // checked first.
        BusyText.Text = _submitting ? "Signing in…" : "Signing in with your install token…";
        // Once expanded, the reveal line stays collapsed whatever the busy state; only Reset
        // brings it back.
        if (!IsExpanded)
        {
            // While busy the spinner row alone says the step is underway, so
            // the reveal line steps aside.
            RevealButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    internal static Brush DangerBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0xFF, 0x69, 0x61));
        // Frozen so one shared brush needs no change tracking; a fresh instance is built on every
        // call.
        brush.Freeze();
        return brush;
    }
}

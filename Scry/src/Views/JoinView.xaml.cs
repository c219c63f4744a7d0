/*
 * Backs a sheet where the user pastes a join code and an optional label. Enter or the Join button
 * raises SubmitRequested, and the handler drives the outcome back through SetBusy, ShowError or
 * ShowProRequired. While busy, the view refuses the default action and cancellation through its
 * ISheetContent members and ignores edits. Each edit may rewrite the field through
 * JoinInputParser.DisplayText, but only when the caret sits at the end of the text. Each edit also
 * re-enables Join for non-blank text and hides any stale error or plan panel.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Scry.Shell;

namespace Scry.Views;

public partial class JoinView : UserControl, ISheetContent
{
    /// <summary>
    /// Set only by SetBusy. It gates submission, cancellation, edit handling and the deferred
    /// format recheck.
    /// </summary>
    private bool _isBusy;

    /// <summary>
    /// Guards against re-entry, because writing PasteField.Text inside ShowBareCodeWithItsDash
    /// raises TextChanged, which calls back into it.
    /// </summary>
    private bool _formatting;

    /// <summary>
    /// Keeps at most one deferred recheck posted to the dispatcher, however many edits happen while
    /// the caret is mid-text.
    /// </summary>
    private bool _formatRecheckQueued;

    /// <summary>
    /// ModalOverlayHost assigns this when the sheet becomes active, and the buttons use it to close
    /// the sheet unconfirmed.
    /// </summary>
    public ModalOverlayHost? Host { get; set; }

    public event Action? SubmitRequested;

    public event Action? SeePlansRequested;

    public JoinView()
    {
        InitializeComponent();
        // Focus is requested on Loaded rather than in the constructor, once the field is part of
        // the loaded tree.
        Loaded += (_, _) => PasteField.Focus();
    }

    public string RawText => PasteField.Text ?? string.Empty;

    public string Label => LabelField.Text?.Trim() ?? string.Empty;

    public JoinTarget ParseTarget() => JoinCodeParser.Parse(RawText);

    public Control? InitialFocus => PasteField;

    /// <summary>
    /// The host calls this on Enter. Returning false leaves the key unhandled, so whitespace-only
    /// text submits nothing.
    /// </summary>
    public bool OnDefaultAction()
    {
        if (_isBusy) return false;
        if (string.IsNullOrWhiteSpace(PasteField.Text)) return false;
        SubmitRequested?.Invoke();
        return true;
    }

    /// <summary>
    /// Refusing while busy keeps Escape and scrim clicks from closing the sheet mid-join.
    /// </summary>
    public bool OnCancelRequested() => !_isBusy;

    public void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.Visibility = Visibility.Visible;
        // Announcing the error to assistive technology is best effort; a failure here is swallowed
        // and the visible text stays.
        try
        {
            UIElementAutomationPeer.FromElement(ErrorLabel)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// This clears the busy state first so the inputs come back, and it swaps the generic error for
    /// the plan panel. A blank email falls back to the generic sentence.
    /// </summary>
    public void ShowProRequired(string email)
    {
        SetBusy(false);
        ErrorLabel.Visibility = Visibility.Collapsed;
        ProRequiredAccountText.Text = !string.IsNullOrWhiteSpace(email) ? "Signed in as " + email + "." : "You're signed in.";
        ProRequiredPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// When busy clears, Join is re-enabled by the same non-blank rule that PasteField_TextChanged
    /// applies.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _isBusy = busy;
        PasteField.IsEnabled = !busy;
        LabelField.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        if (busy)
        {
            ErrorLabel.Visibility = Visibility.Collapsed;
            ProRequiredPanel.Visibility = Visibility.Collapsed;
            JoinSpinner.Visibility = Visibility.Visible;
            JoinButtonText.Text = "Joining…";
            JoinButton.IsEnabled = false;
        }
        else
        {
            JoinSpinner.Visibility = Visibility.Collapsed;
            JoinButtonText.Text = "Join";
            JoinButton.IsEnabled = !string.IsNullOrWhiteSpace(PasteField.Text);
        }
    }

    public void Prefill(string text)
    {
        // The text must be non-null. The caret is placed at the end because formatting only
        // applies while the caret is there.
        PasteField.Text = Scry.Shell.JoinInputParser.DisplayText(text.Trim());
        PasteField.CaretIndex = PasteField.Text.Length;
    }

    private void ShowBareCodeWithItsDash()
    {
        if (_formatting) return;
        string raw = PasteField.Text ?? string.Empty;
        // Replacing the text would jump a mid-text caret to the end. Instead, a recheck is posted
        // at Input priority, and it formats only if, after pending input, the view is not busy and
        // the caret has reached the end.
        if (PasteField.CaretIndex != raw.Length)
        {
            if (!_formatRecheckQueued)
            {
                _formatRecheckQueued = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _formatRecheckQueued = false;
                    if (!_isBusy && PasteField.CaretIndex == (PasteField.Text ?? string.Empty).Length)
                    {
                        ShowBareCodeWithItsDash();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            return;
        }
        string shown = Scry.Shell.JoinInputParser.DisplayText(raw);
        // When the formatted text already matches, Text is left alone, which also ends the
        // TextChanged cycle.
        if (string.Equals(shown, raw, System.StringComparison.Ordinal)) return;
        // The flag makes the nested TextChanged call return at once. The finally block clears it
        // even if the assignment throws.
        _formatting = true;
        try
        {
            PasteField.Text = shown;
            PasteField.CaretIndex = shown.Length;
        }
        finally
        {
            _formatting = false;
        }
    }

    private void PasteField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The field is disabled while busy, so changes made during a join are not processed.
        if (_isBusy) return;
        ShowBareCodeWithItsDash();
        JoinButton.IsEnabled = !string.IsNullOrWhiteSpace(PasteField.Text);
        // Any edit hides the stale error and plan-required panels from the previous attempt.
        if (ErrorLabel.Visibility == Visibility.Visible)
        {
            ErrorLabel.Visibility = Visibility.Collapsed;
        }
        if (ProRequiredPanel.Visibility == Visibility.Visible)
        {
            ProRequiredPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void Join_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;
        SubmitRequested?.Invoke();
    }

    private void SeePlans_Click(object sender, RoutedEventArgs e)
    {
        // The sheet is closed as not confirmed before the plans request is raised.
        Host?.Complete(false);
        SeePlansRequested?.Invoke();
    }

    /// <summary>
    /// The handler is async void because it is an event handler. Sign-out runs only when the owning
    /// window is a ClientWindow.
    /// </summary>
    private async void UseDifferentAccount_Click(object sender, RoutedEventArgs e)
    {
        Host?.Complete(false);
        if (Window.GetWindow(this) is ClientWindow client)
        {
            await client.SignOutAndReturnToSignInAsync();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Host?.Complete(false);
}

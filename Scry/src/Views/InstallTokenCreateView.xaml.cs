/*
 * Form for creating an install token: the user picks an expiry and a use count and may enter a
 * label, and the form then shows the new token and ready-to-copy install commands. Create_Click
 * sends the request through the account with a 30-second timeout, disables the form while it runs,
 * and on success swaps the form panel for the result panel. It also moves the Enter and Escape
 * keys over to the Done button. The token is kept in memory only for copying and is wiped from the
 * field and the text boxes when the view unloads. CloseRequested and Created tell the host when to
 * close the view and when a token now exists.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BravelyAccount;
using Scry.Services.InstallTokens;
using Scry.Shared.Logging;

namespace Scry.Views;

internal partial class InstallTokenCreateView : UserControl
{
    private readonly IInstallTokenAccount _account;

    /// <summary>The in-flight create call, cancelled when the user cancels.</summary>
    private CancellationTokenSource? _createCts;

    /// <summary>The freshly created token, held only to copy it. Cleared when the view unloads.</summary>
    private string? _token;

    public event EventHandler? CloseRequested;
    public event EventHandler? Created;

    public InstallTokenCreateView(IInstallTokenAccount account)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        InitializeComponent();

        // The 1440-minute choice is selected by default; if the list has no such entry, nothing is
        // selected and SelectedExpiryMinutes still falls back to 1440.
        foreach (var (label, minutes) in InstallTokenCopy.ExpiryChoices)
        {
            var item = new ListBoxItem { Content = label, Tag = minutes };
            AutomationProperties.SetName(item, "Expires in " + label);
            ExpiresChoice.Items.Add(item);
            if (minutes == 1440)
            {
                ExpiresChoice.SelectedItem = item;
            }
        }

        // One entry per allowed use count, from MinUses to MaxUses inclusive, each tagged with its
        // integer value.
        for (var uses = Scry.InstallTokens.InstallTokenText.MinUses; uses <= Scry.InstallTokens.InstallTokenText.MaxUses; uses++)
        {
            UsesChoice.Items.Add(new ComboBoxItem
            {
                Content = uses.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Tag = uses
            });
        }
        UsesChoice.SelectedIndex = 0;
        UsesChoice.SelectionChanged += (_, _) => UpdateUsesHint();
        UpdateUsesHint();

        // Focus moves to Create only once the view is loaded, because controls cannot take focus
        // before then.
        Loaded += (_, _) => CreateButton.Focus();
        Unloaded += (_, _) => Forget();
    }

    /// <summary>True once the created link is on screen.</summary>
    public bool ShowsToken => CreatedPanel.Visibility == Visibility.Visible;

    /// <summary>
    /// With no selection, or an item whose tag is not an int, this falls back to 1440 minutes.
    /// </summary>
    internal int SelectedExpiryMinutes =>
        ExpiresChoice.SelectedItem is ListBoxItem { Tag: int minutes } ? minutes : 1440;

    /// <summary>
    /// Falls back to a single use when nothing usable is selected.
    /// </summary>
    internal int SelectedUses =>
        UsesChoice.SelectedItem is ComboBoxItem { Tag: int uses } ? uses : 1;

    /// <summary>Null when the label is blank, which means: don't send a label.</summary>
    internal string? EnteredLabel =>
        string.IsNullOrWhiteSpace(LabelBox.Text) ? null : LabelBox.Text.Trim();

    /// <summary>Prefills the form.</summary>
    internal void SetForm(int expiryMinutes, int uses, string? label)
    {
        // An expiry that matches no choice leaves the current selection as it was.
        foreach (ListBoxItem item in ExpiresChoice.Items)
        {
            if (item.Tag is int minutes && minutes == expiryMinutes)
            {
                ExpiresChoice.SelectedItem = item;
            }
        }
        // The count is clamped into the allowed range and then used as an index minus one, so uses
        // 3 selects index 2 and uses 0 is clamped up to MinUses before the subtraction.
        UsesChoice.SelectedIndex = Math.Clamp(uses, Scry.InstallTokens.InstallTokenText.MinUses, Scry.InstallTokens.InstallTokenText.MaxUses) - 1;
        LabelBox.Text = label ?? string.Empty;
    }

    internal void ShowBusy(bool busy)
    {
        // Every input is locked together so the values cannot change while a create request is in
        // flight.
        CreateButton.IsEnabled = !busy;
        CreateSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CreateLabel.Text = busy ? "Creating…" : "Create";
        ExpiresChoice.IsEnabled = !busy;
        UsesChoice.IsEnabled = !busy;
        LabelBox.IsEnabled = !busy;
    }

    internal void ShowFormError(string? message)
    {
        FormError.Text = message ?? string.Empty;
        // A null or whitespace message hides the error line entirely.
        FormError.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void ShowCreated(BravelyCreatedInstallToken created, DateTimeOffset now)
    {
        // Kept separately from TokenValue so copying does not depend on what the text box
        // currently shows.
        _token = created.Token;

        TokenValue.Text = created.Token;
        MacLinuxCommand.Text = InstallTokenCopy.UnixInstallCommand(created.Token);
        WindowsCommand.Text = InstallTokenCopy.WindowsInstallCommand(created.Token);
        ShownOnceNote.Text = InstallTokenCopy.ShownOnceNote(created.MaxUses);

        // With MaxUses 3 and label "lab", this produces "… · 3 uses · lab"; a blank label adds
        // nothing.
        var uses = created.MaxUses == 1 ? "one use" : $"{created.MaxUses} uses";
        var label = string.IsNullOrWhiteSpace(created.Label) ? string.Empty : " · " + created.Label;
        CreatedSummary.Text = $"Expires in {InstallTokenCopy.In(created.ExpiresAt - now)} · {uses}{label}";

        FormPanel.Visibility = Visibility.Collapsed;
        CreatedPanel.Visibility = Visibility.Visible;

        // After a create the dialog's Enter must mean "close", not "create again",
        // and Escape must still work while the token is readable.
        CancelButton.IsCancel = false;
        CreateButton.IsDefault = false;
        DoneButton.IsDefault = true;
        DoneButton.IsCancel = true;

        // FormPanel is collapsed, so focus moves to the token once the new layout is in place.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            TokenValue.Focus();
            TokenValue.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // A create request already running blocks a second one, which guards against double clicks
        // and repeated Enter presses.
        if (_createCts is not null)
        {
            return;
        }

        ShowFormError(null);
        ShowBusy(true);
        // The request is cancelled after 30 seconds, or earlier by Cancel_Click, which reaches it
        // through _createCts.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _createCts = cts;
        try
        {
            var created = await _account.CreateAsync(
                SelectedExpiryMinutes,
                SelectedUses,
                EnteredLabel,
                cts.Token).ConfigureAwait(true);

            ShowCreated(created, DateTimeOffset.UtcNow);
            Created?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message, and the user sees a
            // friendly message chosen by InstallTokenCopy.
            DiagnosticLogBuffer.Shared.Warn("InstallTokens", "Creating an install token failed (" + ex.GetType().Name + ")", null);
            ShowFormError(InstallTokenCopy.ForException(ex));
        }
        finally
        {
            // Clearing the field lets Create work again; the form is re-enabled only on failure,
            // because after success it is hidden and stays locked.
            _createCts = null;
            if (!ShowsToken)
            {
                ShowBusy(false);
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any request still in flight before asking the host to close; when none is
        // running this only closes.
        _createCts?.Cancel();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Done_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void CopyToken_Click(object sender, RoutedEventArgs e) => CopyText(_token, CopyTokenButton);

    private void CopyMacLinux_Click(object sender, RoutedEventArgs e) => CopyText(MacLinuxCommand.Text, CopyMacLinuxButton);

    private void CopyWindows_Click(object sender, RoutedEventArgs e) => CopyText(WindowsCommand.Text, CopyWindowsButton);

    private void LabelBox_TextChanged(object sender, TextChangedEventArgs e) =>
        LabelPlaceholder.Visibility = LabelBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateUsesHint() =>
        UsesHint.Text = SelectedUses == 1 ? "computer" : "computers";

    /// <summary>
    /// A null or empty text copies nothing and leaves the button label unchanged.
    /// </summary>
    private static void CopyText(string? text, Button button)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Another app may hold the clipboard for a moment, so one retry follows a short
        // pause. If it is still locked after that, the copy is given up rather than letting
        // the COM exception escape.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(InstallTokenClipboard.Private(text), true);
                // Each successful copy starts its own timer, which sets the label back to "Copy"
                // after 1.5 seconds and then stops.
                button.Content = "Copied";
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    button.Content = "Copy";
                };
                timer.Start();
                return;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The pause blocks the UI thread for 60 ms; if the second attempt also fails, the
                // loop ends silently with the label unchanged.
                Thread.Sleep(60);
            }
        }
    }

    /// <summary>
    /// Runs on Unloaded so the token does not stay readable in memory or in the text boxes once the
    /// view is gone.
    /// </summary>
    private void Forget()
    {
        _token = null;
        TokenValue.Text = string.Empty;
        MacLinuxCommand.Text = string.Empty;
        WindowsCommand.Text = string.Empty;
    }
}

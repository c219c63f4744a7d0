/*
 * Runs the rename sheet for one device label. The constructor fills the hostname label, watermark
 * and field. Each edit passes through the label clamp, clears any shown error and refreshes the
 * watermark. SaveAsync trims the text, stores it in Result (null when blank), locks the inputs and
 * awaits the host's save callback, which returns an error message or null/empty for success.
 * Success completes the host with true. A failure shows the message and unlocks the form, and
 * _isSaving blocks both a second save and cancelling while a save runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Scry.Shell;

namespace Scry.Views;

/// <summary>
/// Rename-a-device labelling sheet, an <see cref="ISheetContent"/> for the shell's
/// modal overlay.
/// </summary>
public partial class RenameDeviceView : UserControl, ISheetContent
{
    private readonly Func<string, Task<string?>> _onSave;
    private readonly string _hostnameDisplay;
    private bool _isSaving;

    /// <summary>The new label, or null when the user cleared it.</summary>
    public string? Result { get; private set; }

    /// <summary>Set by the shell host when shown; used to dismiss the sheet.</summary>
    public ModalOverlayHost? Host { get; set; }

    public RenameDeviceView(string hostname, string currentLabel, Func<string, Task<string?>> onSave)
    {
        InitializeComponent();

        _onSave = onSave;
        // A blank or whitespace hostname shows as "(unknown)" in both the label and the watermark.
        _hostnameDisplay = string.IsNullOrWhiteSpace(hostname) ? "(unknown)" : hostname;
        HostnameLabel.Text = _hostnameDisplay;
        HostnameWatermark.Text = _hostnameDisplay;
        NameField.Text = currentLabel ?? string.Empty;
        UpdateWatermark();

        // Focus the field and select the current label so the user can retype immediately.
        Loaded += (_, _) =>
        {
            NameField.Focus();
            NameField.SelectAll();
        };
    }

    // ISheetContent ------------------------------------------------------

    /// <inheritdoc />
    public Control? InitialFocus => NameField;

    /// <inheritdoc />
    public bool OnDefaultAction()
    {
        // Fire and forget; save shows inline errors itself.
        _ = SaveAsync();
        // Reports the default action as handled every time, even when a save is already running
        // and SaveAsync returns at once.
        return true;
    }

    /// <inheritdoc />
    public bool OnCancelRequested()
    {
        // Escape or close is refused while a save is in flight, matching the disabled Cancel
        // button.
        return !_isSaving;
    }

    // UI handlers --------------------------------------------------------

    private void NameField_TextChanged(object sender, TextChangedEventArgs e)
    {
        string clamped = DeviceNaming.ClampLabel(NameField.Text);
        if (!string.Equals(clamped, NameField.Text, StringComparison.Ordinal))
        {
            // Assigning Text raises TextChanged again, so the nested call hides the error and
            // updates the watermark; returning here avoids doing it twice.
            NameField.Text = clamped;
            NameField.CaretIndex = clamped.Length;
            return;
        }

        if (ErrorLabel.Visibility == Visibility.Visible)
        {
            ErrorLabel.Visibility = Visibility.Collapsed;
        }

        UpdateWatermark();
    }

    private void UpdateWatermark()
    {
        HostnameWatermark.Visibility = string.IsNullOrEmpty(NameField.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => _ = SaveAsync();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isSaving)
        {
            return;
        }

        Host?.Complete(false);
    }

    // Save logic ---------------------------------------------------------

    private async Task SaveAsync()
    {
        if (_isSaving)
        {
            return;
        }

        string trimmed = (NameField.Text ?? string.Empty).Trim();
        // A label that is empty after trimming is passed to the callback as null.
        Result = trimmed.Length == 0 ? null : trimmed;

        _isSaving = true;
        NameField.IsEnabled = false;
        SaveButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ErrorLabel.Visibility = Visibility.Collapsed;

        string? error;
        try
        {
            error = await _onSave(Result);
        }
        catch
        {
            // Any exception from the callback becomes the rename error text, so the sheet stays
            // open and unlocked instead of staying disabled.
            error = DeviceActionErrors.ForRename(0);
        }

        if (string.IsNullOrEmpty(error))
        {
            Host?.Complete(true);
            return;
        }

        ErrorLabel.Text = error;
        ErrorLabel.Visibility = Visibility.Visible;
        NameField.IsEnabled = true;
        SaveButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
        _isSaving = false;
        NameField.Focus();
    }
}

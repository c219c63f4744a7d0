using System.Windows;
using Scry.Utilities;

namespace Scry.Views;

/// <summary>
/// Small custom dialog for an update decision. The caller owns the decision text
/// and the wording of the primary and secondary buttons.
/// </summary>
public sealed partial class UpdateDeferredDialog : Window
{
    internal UpdateDeferredDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// False unless the primary button was clicked; closing the window or pressing Escape also
    /// leaves it false.
    /// </summary>
    public bool PrimaryChosen { get; private set; }

    public string TitleText { get; private set; } = "Update ready";

    /// <summary>Modal prompt, centered on screen when there is no owner. isError swaps in the warning
    /// glyph and brush.</summary>
    public static bool Show(Window owner, string headline, string body, string primaryText, string secondaryText, bool isError = false)
    {
        var dialog = new UpdateDeferredDialog
        {
            Owner = owner,
            Title = headline,
            TitleText = headline,
        };
        // With no owner, CenterOwner has nothing to centre on, so the window falls back to the
        // middle of the screen.
        if (dialog.Owner is null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.StateIcon.Text = isError ? "\uE7BA" : "\uE777";
        dialog.StateIcon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            isError ? "ScryWarningBrush" : "ScryAccentBrush");
        dialog.HeadlineLabel.Text = headline;
        dialog.BodyLabel.Text = body;
        dialog.PrimaryButton.Content = primaryText;
        // A blank secondary text hides that button; Escape can still cancel through IsCancel,
        // giving false.
        if (string.IsNullOrWhiteSpace(secondaryText))
        {
            dialog.SecondaryButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            dialog.SecondaryButton.Content = secondaryText;
        }

        // Blocks until the dialog closes, so PrimaryChosen is final when read below.
        dialog.ShowDialog();
        return dialog.PrimaryChosen;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        PrimaryChosen = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        PrimaryChosen = false;
        Close();
    }
}

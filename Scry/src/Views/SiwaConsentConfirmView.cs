#if WINDOWS
using System.Windows;
using System.Windows.Controls;

namespace Scry.Views;

/// <summary>
/// The consent step after an interactive sign-in whose result asks for it
/// (AuthResult.NeedsConsentConfirm): what Scry keeps about the account, and a Continue button that
/// lets the post-sign-in path go on.
/// </summary>
public sealed class SiwaConsentConfirmView : UserControl
{
    public event EventHandler? ContinueRequested;

    public SiwaConsentConfirmView()
    {
        var column = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(new TextBlock { Text = "One more step", FontSize = 22, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
        column.Children.Add(new TextBlock
        {
            Text = "Scry keeps your account's email and the computers you add, to show them on your other devices. Continue to finish signing in.",
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 0),
        });
        var go = new Button { Content = "Continue", MinWidth = 160, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true };
        go.Click += (_, _) => ContinueRequested?.Invoke(this, EventArgs.Empty);
        column.Children.Add(go);
        Content = column;
    }
}
#endif

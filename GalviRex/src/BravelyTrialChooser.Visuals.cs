using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using BravelyAccount.Diagnostics;
using BravelyAccount.Onboarding;

namespace GalviRex;

public sealed partial class BravelyTrialChooser
{
    /// <summary>
    /// Rebuilds every visual from the current state (screens, theme, surface colours, busy and error),
    /// with the fallback colours applying when there is no surface theme. Called on every setter, so
    /// it stays idempotent.
    /// </summary>
    private void ApplyVisuals()
    {
        var theme = _appTheme;
        var surface = _surfaceTheme;
        var foreground = surface?.Foreground ?? Brush("#F5F3FF");
        var muted = surface?.Muted ?? Brush("#8B82A8");
        var onAccent = surface?.OnAccentText ?? Brush("#0B0716");

        Background = surface?.PageBackground ?? Brush("#0A0711");
        _iconImage.Source = _appIcon;
        _iconHost.Visibility = _appIcon is null ? Visibility.Collapsed : Visibility.Visible;
        _nameText.Text = _screens?.Chooser.Headline ?? _appName;
        _nameText.Foreground = foreground;
        _bodyText.Text = _screens?.Chooser.Sub ?? string.Empty;
        _bodyText.Visibility = string.IsNullOrWhiteSpace(_bodyText.Text) ? Visibility.Collapsed : Visibility.Visible;
        _bodyText.Foreground = muted;

        _seeOffersLabel.Text = OffersDoor?.Title ?? "See Offers Now";
        AutomationProperties.SetName(_seeOffersButton, _seeOffersLabel.Text);
        StyleDoor(_seeOffersButton, _seeOffersLabel, primary: true, theme, foreground, onAccent);
        _seeOffersButton.IsEnabled = TrialChooserPolicy.CanStartPurchase(_isBusy);
        _seeOffersButton.Opacity = _isBusy ? 0.7 : 1;

        var tryShown = TryNowShown;
        _tryNowLabel.Text = NoCardDoor?.Title ?? "Try Now, No Card Required";
        AutomationProperties.SetName(_tryNowButton, _tryNowLabel.Text);
        StyleDoor(_tryNowButton, _tryNowLabel, primary: false, theme, foreground, onAccent);
        _tryNowButton.Visibility = tryShown ? Visibility.Visible : Visibility.Collapsed;
        _tryNowButton.IsEnabled = TrialChooserPolicy.CanStartPurchase(_isBusy) && tryShown;
        _tryNowButton.Opacity = _isBusy ? 0.7 : 1;
        _tryNowTag.Background = HorizontalGradient(theme.Cyan, theme.Accent);
        _tryNowTagText.Foreground = onAccent;

        _errorText.Text = _errorMessage ?? string.Empty;
        _errorText.Foreground = Brush("#F87171");
        _errorText.Visibility = string.IsNullOrWhiteSpace(_errorMessage) ? Visibility.Collapsed : Visibility.Visible;

        _reportPalette = new ManualReportPalette(Background, foreground, muted, HorizontalGradient(theme.Accent, theme.AccentStrong), onAccent);
        BuildFooter(muted);
    }
}

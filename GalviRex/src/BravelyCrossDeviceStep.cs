/*
 * A WPF control, built entirely in code, for a cross-device completion step. It shows a headline,
 * an optional detail line, an email button with a status line, a desktop picker, a numbered list
 * of ways to get the link, Continue, and a footer holding progress text and Skip. The constructor
 * builds the element tree once and turns clicks into the public events. Every property setter
 * stores its value and calls ApplyVisuals, which recomputes text, brushes and visibility from all
 * stored state. It either draws a full page from SurfaceTheme with fixed hex fallbacks, or, when
 * PresentAsCard is set, draws a framed card coloured from a GuidedCardPalette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Controls = System.Windows.Controls;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using Orientation = System.Windows.Controls.Orientation;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace GalviRex
{
    /// <summary>
    /// Cross-device completion step: Email me the link, three ways to get it, Skip.
    /// Pure visual mapping, no network or timers.
    /// </summary>
    public sealed class BravelyCrossDeviceStep : UserControl
    {
        private readonly Grid _pageRoot;
        private readonly System.Windows.Controls.Border _cardHost;
        private readonly StackPanel _column;
        private readonly StackPanel _dotsRow;
        private readonly Controls.Grid _footerRow;
        private readonly TextBlock _stepLabel;
        private readonly TextBlock _titleText;
        private readonly Button _emailButton;
        private readonly TextBlock _emailLabel;
        private readonly TextBlock _statusText;
        private readonly StackPanel _waysPanel;
        private readonly System.Windows.Controls.Border _waysCard;
        private readonly TextBlock _waysTitle;
        private readonly TextBlock _detailText;
        private readonly TextBlock _pickerLabel;
        private readonly StackPanel _pickerRow;
        private readonly Button _continueButton;
        private readonly TextBlock _continueLabel;
        private readonly TextBlock _skipHost;
        private readonly System.Windows.Documents.Hyperlink _skipLink;
        /// <summary>
        /// Filled once in the constructor with one entry per platform. ApplyVisuals only recolours
        /// these buttons and labels; it never recreates them.
        /// </summary>
        private readonly Dictionary<DesktopPlatform, Button> _pickerButtons = new();
        private readonly Dictionary<DesktopPlatform, TextBlock> _pickerLabels = new();
        private string _appName = string.Empty;
        private string _appSlug = string.Empty;
        private CrossDeviceTarget _target;
        private bool _showSkip;
        private CrossDeviceEmailState _emailState;
        /// <summary>
        /// Same fallback the AppTheme setter uses when given null, so the theme is never null.
        /// </summary>
        private OfferTheme _appTheme = OfferTheme.For(string.Empty);
        private BravelySurfaceTheme? _surfaceTheme;
        private string? _detail;
        private bool? _hostIsLight;
        private bool _presentAsCard;
        private string _progressText = string.Empty;
        private int _stepIndex;
        private int _stepCount;
        /// <summary>
        /// Starts at the enum's default value. Assigning that same value through the property is
        /// then a no-op and raises no event.
        /// </summary>
        private DesktopPlatform _selectedDesktop;
        /// <summary>
        /// On by default, but the picker still stays hidden unless Target is Desktop.
        /// </summary>
        private bool _showDesktopPicker = true;

        public BravelyCrossDeviceStep()
        {
            // WPF tries the families in this list from left to right and uses the first one it can
            // find.
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI Variable, Segoe UI");

            _titleText = new TextBlock
            {
                FontSize = 22,
                FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };

            _detailText = new TextBlock
            {
                FontSize = 14.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
            };

            _emailLabel = new TextBlock
            {
                Text = "Email me the link",
                FontSize = 15,
                FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Its Background, Effect, IsEnabled and Opacity are all set per state in ApplyVisuals.
            // Only the layout values are fixed here.
            _emailButton = new Button
            {
                Content = _emailLabel,
                MinHeight = 44,
                Margin = new Thickness(0, 20, 0, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 11, 18, 11),
                Template = PillTemplate(),
            };
            // The content is a TextBlock, so automation would have no name for the button without
            // this.
            AutomationProperties.SetName(_emailButton, "Email me the link");
            _emailButton.Click += (_, _) =>
            {
                // ApplyVisuals also disables the button while sending. This check keeps
                // EmailMeRequested from being raised during that state even if a click still
                // arrives.
                if (_emailState != CrossDeviceEmailState.Sending)
                {
                    EmailMeRequested?.Invoke(this, EventArgs.Empty);
                }
            };

            _statusText = new TextBlock
            {
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
            };

            _pickerLabel = new TextBlock
            {
                Text = "Which computer?",
                FontSize = 12,
                Margin = new Thickness(0, 18, 0, 6),
            };
            _pickerRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Buttons are added in the order DesktopPlatformExtensions.All yields them, and each
            // is keyed in the two dictionaries for later recolouring.
            foreach (var platform in DesktopPlatformExtensions.All)
            {
                var choice = platform;
                var choiceLabel = new TextBlock
                {
                    Text = choice.Label(),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var choiceButton = new Button
                {
                    Content = choiceLabel,
                    MinWidth = 96,
                    MinHeight = 34,
                    Margin = new Thickness(0, 0, 8, 0),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 6, 14, 6),
                    Template = PillTemplate(),
                };
                AutomationProperties.SetName(choiceButton, choice.Label());
                // Goes through the property setter, so clicking the platform that is already
                // selected repaints nothing and raises no event.
                choiceButton.Click += (_, _) => SelectedDesktopPlatform = choice;
                _pickerButtons[choice] = choiceButton;
                _pickerLabels[choice] = choiceLabel;
                _pickerRow.Children.Add(choiceButton);
            }

            _waysTitle = new TextBlock
            {
                Text = "Three ways to get it",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10),
            };
            // Emptied and refilled by BuildWays on every ApplyVisuals pass.
            _waysPanel = new StackPanel();

            var waysStack = new StackPanel();
            waysStack.Children.Add(_waysTitle);
            waysStack.Children.Add(_waysPanel);
            _waysCard = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 18, 0, 0),
                Child = waysStack,
            };

            _continueLabel = new TextBlock
            {
                Text = "Continue",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _continueButton = new Button
            {
                Content = _continueLabel,
                MinHeight = 42,
                Margin = new Thickness(0, 22, 0, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(20, 10, 20, 10),
                Template = PillTemplate(),
            };
            AutomationProperties.SetName(_continueButton, "Continue");
            _continueButton.Click += (_, _) => ContinueRequested?.Invoke(this, EventArgs.Empty);

            // An empty decorations collection removes the hyperlink's default underline.
            _skipLink = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Skip"))
            {
                TextDecorations = [],
            };
            AutomationProperties.SetName(_skipLink, "Skip");
            // Raised on click whenever the link is visible; visibility is the only thing that
            // gates it.
            _skipLink.Click += (_, _) => SkipRequested?.Invoke(this, EventArgs.Empty);
            _skipHost = new TextBlock
            {
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            _skipHost.Inlines.Add(_skipLink);

            // Step progress, bottom-left, opposite Skip. The row stays collapsed
            // until there is something to show.
            _stepLabel = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
            };
            // The star column gives the step label the remaining width and lets it wrap. The auto
            // column sizes itself to the Skip link.
            _footerRow = new Controls.Grid { Margin = new Thickness(0, 12, 0, 0) };
            _footerRow.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _footerRow.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = GridLength.Auto });
            Controls.Grid.SetColumn(_stepLabel, 0);
            Controls.Grid.SetColumn(_skipHost, 1);
            _footerRow.Children.Add(_stepLabel);
            _footerRow.Children.Add(_skipHost);

            // Shown only in card mode with a positive StepCount; see BuildDots.
            _dotsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed,
            };

            // The 460 width and 24 margin are the page-mode layout. ApplyCardChrome swaps them for
            // a fill-width column when a card is drawn.
            _column = new StackPanel
            {
                Width = 460,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24),
            };
            _column.Children.Add(_dotsRow);
            _column.Children.Add(_titleText);
            _column.Children.Add(_detailText);
            _column.Children.Add(_emailButton);
            _column.Children.Add(_statusText);
            _column.Children.Add(_pickerLabel);
            _column.Children.Add(_pickerRow);
            _column.Children.Add(_waysCard);
            _column.Children.Add(_continueButton);
            _column.Children.Add(_footerRow);

            _pageRoot = new Grid();
            _cardHost = new System.Windows.Controls.Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _column,
            };
            _pageRoot.Children.Add(_cardHost);
            // The outer grid holds only the card host. In page mode the host has no chrome, and
            // the column alone supplies the width.
            Content = _pageRoot;

            // Repaints each time Loaded fires, which can happen more than once. Card chrome
            // resolution receives the control itself, so it runs again once the control sits in a
            // tree.
            Loaded += (_, _) => ApplyVisuals();
            // Paints once right away so the control has text and colours even before it is loaded.
            ApplyVisuals();
        }

        public event EventHandler? EmailMeRequested;
        public event EventHandler? ContinueRequested;
        public event EventHandler? SkipRequested;
        public event EventHandler<DesktopPlatform>? DesktopPlatformSelected;

        /// <summary>
        /// Feeds both the headline and the ways list. Null is stored as empty.
        /// </summary>
        public string AppName
        {
            get => _appName;
            set { _appName = value ?? string.Empty; ApplyVisuals(); }
        }

        /// <summary>App slug, passed to the cross-device copy for the ways list.</summary>
        public string AppSlug
        {
            get => _appSlug;
            // Null is stored as empty before being passed on to the ways copy.
            set { _appSlug = value ?? string.Empty; ApplyVisuals(); }
        }

        /// <summary>
        /// App-specific extra line shown under the headline. Null hides it and leaves
        /// the shared copy untouched.
        /// </summary>
        public string? Detail
        {
            get => _detail;
            // Whitespace-only input is stored as null, which collapses the detail line rather than
            // showing a blank gap.
            set { _detail = string.IsNullOrWhiteSpace(value) ? null : value; ApplyVisuals(); }
        }

        public CrossDeviceTarget Target
        {
            get => _target;
            // Changes the headline and decides whether the desktop picker can show at all.
            set { _target = value; ApplyVisuals(); }
        }

        public bool ShowSkip
        {
            get => _showSkip;
            // Controls only Skip's visibility. The footer row still shows if there is progress
            // text.
            set { _showSkip = value; ApplyVisuals(); }
        }

        public CrossDeviceEmailState EmailState
        {
            get => _emailState;
            // Drives the button's enabled state and opacity and picks the status line; it does not
            // send anything itself.
            set { _emailState = value; ApplyVisuals(); }
        }

        public OfferTheme AppTheme
        {
            get => _appTheme;
            // Null falls back to the theme for an empty key, keeping _appTheme non-null for
            // ApplyVisuals.
            set { _appTheme = value ?? OfferTheme.For(string.Empty); ApplyVisuals(); }
        }

        public BravelySurfaceTheme? SurfaceTheme
        {
            get => _surfaceTheme;
            // Null is allowed; every colour then falls back to a fixed hex value.
            set { _surfaceTheme = value; ApplyVisuals(); }
        }

        /// <summary>
        /// Draw as a card over a scrim instead of filling the whole view. Off by default.
        /// </summary>
        public bool PresentAsCard
        {
            get => _presentAsCard;
            set { _presentAsCard = value; ApplyVisuals(); }
        }

        public bool? HostIsLight
        {
            get => _hostIsLight;
            // Used only in card mode, where it is passed on to chrome resolution.
            set { _hostIsLight = value; ApplyVisuals(); }
        }

        /// <summary>
        /// "Step N of M" shown bottom-left, opposite Skip. Blank hides the line.
        /// </summary>
        public string ProgressText
        {
            get => _progressText;
            // Null is stored as empty. Whitespace-only text is treated as blank and hides the
            // label.
            set { _progressText = value ?? string.Empty; ApplyVisuals(); }
        }

        /// <summary>
        /// Dot-indicator position and total for multi-step guided cards. Zero hides it.
        /// </summary>
        public int StepIndex
        {
            get => _stepIndex;
            // Negatives clamp to zero, and no upper bound is enforced. An index at or past
            // StepCount marks every dot active and widens none.
            set { _stepIndex = Math.Max(0, value); ApplyVisuals(); }
        }

        public int StepCount
        {
            get => _stepCount;
            // Negatives clamp to zero, and zero hides the dot row.
            set { _stepCount = Math.Max(0, value); ApplyVisuals(); }
        }

        /// <summary>
        /// Which desktop row is selected. Setting a new value raises
        /// <see cref="DesktopPlatformSelected"/>.
        /// </summary>
        public DesktopPlatform SelectedDesktopPlatform
        {
            get => _selectedDesktop;
            set
            {
                // Skipping equal values avoids both a repaint and a duplicate
                // DesktopPlatformSelected event.
                if (_selectedDesktop == value)
                {
                    return;
                }

                _selectedDesktop = value;
                // Repaints before raising the event, so handlers already see the new selection
                // highlighted.
                ApplyVisuals();
                DesktopPlatformSelected?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Whether the desktop rows render at all. They only show when the target
        /// is <see cref="CrossDeviceTarget.Desktop"/>.
        /// </summary>
        public bool ShowDesktopPicker
        {
            get => _showDesktopPicker;
            set
            {
                // Unlike SelectedDesktopPlatform, this repaints even when the value does not
                // change.
                _showDesktopPicker = value;
                ApplyVisuals();
            }
        }

        /// <summary>
        /// Uses the same fallback colour as the page-mode background in ApplyCardChrome, so
        /// light-or-dark ink matches the ground actually drawn.
        /// </summary>
        private bool IsLightGround => BravelyMoneyInk.IsLight(_surfaceTheme?.PageBackground, "#0A0711");

        private void ApplyVisuals()
        {
            var theme = _appTheme;
            // A palette exists only in card mode. Every card-is-null test below picks page-mode
            // brushes from SurfaceTheme with hex fallbacks.
            var card = _presentAsCard
                ? GuidedCardPalette.For(theme, BravelyGuidedCardChrome.Resolve(_hostIsLight, _surfaceTheme, this))
                : null;
            var textBrush = card is null ? _surfaceTheme?.Foreground ?? Brush("#F5F3FF") : Brush(card.Title);
            var muted = card is null ? _surfaceTheme?.Muted ?? Brush("#8B82A8") : Brush(card.Body);
            var bulletBrush = card is null ? _surfaceTheme?.BulletText ?? Brush("#E7E2FF") : Brush(card.Body);

            // Chrome goes first because it resets the column width and margin that the layout
            // below relies on.
            ApplyCardChrome(card);

            _titleText.Text = OnboardingCopy.CrossDeviceTitle(_appName, _target);
            _titleText.Foreground = textBrush;
            _detailText.Text = _detail ?? string.Empty;
            _detailText.Foreground = muted;
            _detailText.Visibility = _detail is null ? Visibility.Collapsed : Visibility.Visible;
            // Page mode draws a horizontal accent gradient with a soft glow. Card mode uses the
            // palette's flat primary fill and no effect.
            _emailButton.Background = card is null ? HorizontalGradient(theme.Accent, theme.AccentStrong) : Brush(card.PrimaryFill);
            _emailButton.Effect = card is null ? Glow(theme.AccentStrong, 0.32, 24) : null;
            // Together with the lower opacity, this greys out the button for the whole Sending
            // state.
            _emailButton.IsEnabled = _emailState != CrossDeviceEmailState.Sending;
            _emailButton.Opacity = _emailState == CrossDeviceEmailState.Sending ? 0.7 : 1;
            _emailLabel.Foreground = card is null ? _surfaceTheme?.OnAccentText ?? Brush("#0B0716") : Brush(card.OnPrimary);

            // Each email state sets the status text, colour and visibility. Any state without its
            // own case hides the line.
            switch (_emailState)
            {
                case CrossDeviceEmailState.Sending:
                    _statusText.Text = "…";
                    _statusText.Foreground = muted;
                    _statusText.Visibility = Visibility.Visible;
                    break;
                case CrossDeviceEmailState.Sent:
                    // Only the Sent message uses a success colour; the other messages use the
                    // muted brush.
                    _statusText.Text = "Sent. Check your inbox.";
                    _statusText.Foreground = card is null
                        ? _surfaceTheme?.SuccessGreen ?? Brush("#34D399")
                        : Brush(card.Success);
                    _statusText.Visibility = Visibility.Visible;
                    break;
                case CrossDeviceEmailState.Unavailable:
                    _statusText.Text = "Couldn't send that just now. The other two ways still work.";
                    _statusText.Foreground = muted;
                    _statusText.Visibility = Visibility.Visible;
                    break;
                default:
                    _statusText.Text = string.Empty;
                    _statusText.Visibility = Visibility.Collapsed;
                    break;
            }

            _waysTitle.Foreground = muted;
            _waysCard.BorderBrush = card is null ? _surfaceTheme?.CardBorder ?? Brush("#332C58") : Brush(card.BorderArgb);
            // Rebuilds the ways list on every pass, so new copy or colours from a changed name,
            // slug or theme show up right away.
            BuildWays(bulletBrush, theme, card);

            // Page mode asks BravelyMoneyInk for a stroke suited to the ground's lightness. Card
            // mode uses the palette's accent edge.
            _continueButton.BorderBrush = card is null
                ? BravelyMoneyInk.Stroke(theme, OfferInkRole.Primary, IsLightGround)
                : Brush(card.AccentEdge);
            _continueLabel.Foreground = textBrush;
            _skipHost.Foreground = muted;
            _skipLink.Foreground = muted;
            _skipHost.Visibility = _showSkip ? Visibility.Visible : Visibility.Collapsed;

            // Text is assigned even when hidden, so the label and its visibility never disagree.
            _stepLabel.Text = _progressText;
            _stepLabel.Foreground = muted;
            _stepLabel.Visibility = string.IsNullOrWhiteSpace(_progressText) ? Visibility.Collapsed : Visibility.Visible;

            // The row collapses when both sides are empty.
            _footerRow.Visibility = _showSkip || !string.IsNullOrWhiteSpace(_progressText)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Runs after the footer so the dots use this pass's palette. In page mode the dots are
            // always hidden.
            BuildDots(card);

            // Both conditions are required. With Target set to anything other than Desktop,
            // ShowDesktopPicker has no visible effect.
            var desktopPickerVisible = _showDesktopPicker && _target == CrossDeviceTarget.Desktop;
            _pickerLabel.Foreground = muted;
            _pickerLabel.Visibility = desktopPickerVisible ? Visibility.Visible : Visibility.Collapsed;
            _pickerRow.Visibility = desktopPickerVisible ? Visibility.Visible : Visibility.Collapsed;
            // The buttons are recoloured even while hidden, so they are correct the moment the
            // picker appears.
            foreach (var entry in _pickerButtons)
            {
                var selected = entry.Key == _selectedDesktop;
                var button = entry.Value;
                // Page mode tints the selected button with the accent at 18% alpha, which is 46
                // out of 255 after rounding. Unselected buttons stay transparent.
                button.Background = selected
                    ? Brush(card is null ? WithAlpha(theme.Accent, 0.18) : ParseColor(card.HotkeyFill))
                    : Brushes.Transparent;
                button.BorderBrush = selected
                    ? (card is null ? BravelyMoneyInk.Stroke(theme, OfferInkRole.Primary, IsLightGround) : Brush(card.AccentEdge))
                    : (card is null ? _surfaceTheme?.CardBorder ?? Brush("#332C58") : Brush(card.BorderArgb));
                // The selected label takes accent ink and the rest stay muted, so the choice reads
                // even without the border change.
                _pickerLabels[entry.Key].Foreground = selected
                    ? (card is null ? BravelyMoneyInk.Ink(theme, OfferInkRole.Primary, IsLightGround) : Brush(card.AccentInk))
                    : muted;
            }
        }

        private void BuildDots(GuidedCardPalette? card)
        {
            // Cleared first so that lowering StepCount or leaving card mode leaves no stale dots
            // behind.
            _dotsRow.Children.Clear();
            if (card is null || _stepCount <= 0)
            {
                _dotsRow.Visibility = Visibility.Collapsed;
                return;
            }

            _dotsRow.Visibility = Visibility.Visible;
            // With StepCount 4 and StepIndex 1, dots 0 and 1 get the active colour, dot 1 is 14
            // wide and the rest are 6.
            for (var i = 0; i < _stepCount; i++)
            {
                _dotsRow.Children.Add(new System.Windows.Controls.Border
                {
                    Width = i == _stepIndex ? 14 : 6,
                    Height = 5,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 5, 0),
                    Background = Brush(i <= _stepIndex ? card.DotActive : card.DotIdle),
                });
            }
        }

        private void BuildWays(System.Windows.Media.Brush textBrush, OfferTheme theme, GuidedCardPalette? card)
        {
            // Each call throws away the previous rows and builds fresh ones from the current copy
            // and brushes.
            _waysPanel.Children.Clear();
            // Number badges use the accent (or the card's primary fill), with on-accent text, so
            // they match the email button.
            var numberFill = card is null ? Brush(theme.Accent) : Brush(card.PrimaryFill);
            var codeBrush = card is null
                ? BravelyMoneyInk.Ink(theme, OfferInkRole.Primary, IsLightGround)
                : Brush(card.AccentInk);
            var numberText = card is null ? _surfaceTheme?.OnAccentText ?? Brush("#0B0716") : Brush(card.OnPrimary);

            // The row count and order follow whatever OnboardingCopy returns for this name and
            // slug.
            foreach (var way in OnboardingCopy.CrossDeviceWays(_appName, _appSlug))
            {
                var grid = new Controls.Grid { Margin = new Thickness(0, 0, 0, 10) };
                grid.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var badge = new System.Windows.Controls.Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = numberFill,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 1, 10, 0),
                    Child = new TextBlock
                    {
                        Text = way.Number.ToString(CultureInfo.InvariantCulture),
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = numberText,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                Controls.Grid.SetColumn(badge, 0);
                grid.Children.Add(badge);

                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = way.Text,
                    FontSize = 13.5,
                    Foreground = textBrush,
                    TextWrapping = TextWrapping.Wrap,
                });

                // Only ways that carry selectable text get this extra line. A way whose value is
                // null shows its text alone.
                if (way.Selectable is { } command)
                {
                    // A read-only, borderless TextBox with no caret looks like text but still lets
                    // the user select and copy the command.
                    content.Children.Add(new System.Windows.Controls.TextBox
                    {
                        Text = command,
                        IsReadOnly = true,
                        IsReadOnlyCaretVisible = false,
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        Foreground = codeBrush,
                        FontFamily = new FontFamily("Cascadia Mono, Consolas, JetBrains Mono"),
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0, 3, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        SelectionBrush = Brush(WithAlpha(theme.Accent, 0.35)),
                    });
                }

                Controls.Grid.SetColumn(content, 1);
                grid.Children.Add(content);
                _waysPanel.Children.Add(grid);
            }
        }

        /// <summary>
        /// Returns a new template on every call. It defines only a rounded border and a centred
        /// presenter.
        /// </summary>
        private static ControlTemplate PillTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(13));
            // The template bindings copy Background, BorderBrush and BorderThickness from the
            // button, so values set in ApplyVisuals reach the rounded border.
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
            border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
            border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            // Centres the button's content inside the pill whatever the padding.
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);

            template.VisualTree = border;
            return template;
        }

        private void ApplyCardChrome(GuidedCardPalette? card)
        {
            // Page mode: the control's own background is the page colour and the host is stripped
            // of all chrome.
            if (card is null)
            {
                Background = _surfaceTheme?.PageBackground ?? Brush("#0A0711");
                _cardHost.Background = null;
                _cardHost.BorderBrush = null;
                _cardHost.BorderThickness = new Thickness(0);
                _cardHost.CornerRadius = new CornerRadius(0);
                _cardHost.Padding = new Thickness(0);
                _cardHost.Effect = null;
                // NaN is WPF's automatic width, so the host sizes to the 460-wide column.
                _cardHost.Width = double.NaN;
                _column.Width = 460;
                _column.Margin = new Thickness(24);
                return;
            }

            // Card mode: the control's background becomes the scrim behind the card, and the host
            // gets fill, border, radius, padding and shadow.
            Background = Brush(card.ScrimArgb);
            _cardHost.Background = Brush(card.Fill);
            _cardHost.BorderBrush = Brush(card.BorderArgb);
            _cardHost.BorderThickness = new Thickness(1);
            _cardHost.CornerRadius = new CornerRadius(14);
            _cardHost.Padding = new Thickness(16);
            _cardHost.Effect = BravelyGuidedCardChrome.Shadow();

            // In card mode the card frame carries the width and the column fills it.
            _cardHost.Width = 420;
            // The column's width is reset to automatic so it fills the host's 420 width minus the
            // 16 padding on each side.
            _column.Width = double.NaN;
            _column.Margin = new Thickness(0);
        }

        /// <summary>
        /// Any string the colour converter cannot parse throws here, so every hex value above must
        /// be valid.
        /// </summary>
        private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

        private static SolidColorBrush Brush(Color color) => new(color);

        private static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        private static Color WithAlpha(string hex, double opacity)
        {
            var rgb = ParseColor(hex);
            // The opacity from 0 to 1 becomes an alpha byte, rounded away from zero and clamped.
            // Any alpha in the source hex is discarded and only its RGB is kept.
            return Color.FromArgb((byte)Math.Clamp(Math.Round(opacity * 255, MidpointRounding.AwayFromZero), 0, 255), rgb.R, rgb.G, rgb.B);
        }

        /// <summary>
        /// An angle of 0 runs the gradient left to right, from the first colour to the second.
        /// </summary>
        private static LinearGradientBrush HorizontalGradient(string from, string to) =>
            new(ParseColor(from), ParseColor(to), 0);

        /// <summary>
        /// Zero shadow depth centres the shadow under the element, so it reads as an even glow on
        /// all sides rather than a drop shadow.
        /// </summary>
        private static DropShadowEffect Glow(string hex, double opacity, double blur) =>
            new() { Color = ParseColor(hex), Opacity = opacity, BlurRadius = blur, ShadowDepth = 0, Direction = 0 };
    }
}

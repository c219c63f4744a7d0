/*
 * Builds the first-run onboarding window in code. It stacks one panel per step, shown when its
 * DataContext "Is…Step" flag binds true, and overlays checkout progress across both grid rows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using BravelyAccountAvalonia;
using Scry.Infrastructure;
using Scry.ViewModels;

namespace Scry.Views;

/// <summary>First-run welcome / onboarding window.</summary>
public partial class PayFirstOnboardingWindow : Window
{
    /// <summary>
    /// Also registered under "OfferView" in the window's name scope.
    /// </summary>
    private BravelyOfferView OfferView = null!;
    private BravelyProviderButtons ProviderButtons = null!;

    public PayFirstOnboardingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Packed 0xAARRGGBB, so 0x00FFFFFF is fully transparent.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "Welcome to Scry";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Scry/Assets/scry-icon-256.png")));
        Width = 1080;
        Height = 760;
        MinWidth = 980;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (this.TryFindResource("InterFontFamily", out var font) && font is FontFamily family)
            FontFamily = family;
        Background = Solid(0xFF141019);

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h1"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(0xFFFAFAFA)),
                new Setter(TextBlock.FontSizeProperty, 24d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sub"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(0xFFA7A1B8)),
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("body"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(0xFFD9D5E6)),
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Solid(0xFF1F1A2A)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Decorator.PaddingProperty, new Thickness(18)),
                new Setter(Border.BorderBrushProperty, Solid(0xFF2D2640)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFA78BFA)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF0A0A0B)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF27222E)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFFAFAFA)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFA7A1B8)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        // Top bar: back and "finish later".
        var header = new Grid
        {
            Margin = new Thickness(16, 12, 16, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(header, 0);
        var backButton = new Button
        {
            Classes = { "link" },
            Content = "‹ Back",
            [!Visual.IsVisibleProperty] = new Binding("CanGoBack"),
            [!InputElement.IsEnabledProperty] = new Binding("IsNotBusy"),
            [!Button.CommandProperty] = new Binding("BackCommand"),
        };
        Grid.SetColumn(backButton, 0);
        header.Children.Add(backButton);
        var finishLaterButton = new Button
        {
            Classes = { "link" },
            Content = "Finish later",
            [!Visual.IsVisibleProperty] = new Binding("CanFinishLater"),
            [!Button.CommandProperty] = new Binding("FinishLaterCommand"),
        };
        Grid.SetColumn(finishLaterButton, 2);
        header.Children.Add(finishLaterButton);
        root.Children.Add(header);

        var scroller = new ScrollViewer();
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);

        var steps = new Panel { Margin = new Thickness(28, 8, 28, 28) };
        scroller.Content = steps;

        // Welcome
        steps.Children.Add(new StackPanel
        {
            Spacing = 20,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsWelcomeStep"),
            Children =
            {
                new Image
                {
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://Scry/Assets/scry-logo-mark-256.png"))),
                    Width = 96,
                    Height = 96,
                    HorizontalAlignment = HorizontalAlignment.Left,
                },
                new TextBlock { Classes = { "sub" }, Text = "Reach your other machine. Share this one." },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Get Started",
                    [!Button.CommandProperty] = new Binding("GetStartedCommand"),
                },
                new Button
                {
                    Classes = { "link" },
                    Content = "I already have an account",
                    [!Button.CommandProperty] = new Binding("SignInCommand"),
                },
            }
        });

        // Feature selection
        steps.Children.Add(new StackPanel
        {
            Spacing = 16,
            [!Visual.IsVisibleProperty] = new Binding("IsFeaturesStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "What will you use?" },
                new TextBlock
                {
                    Classes = { "sub" },
                    Text = "Turn off anything you don't plan to use — we won't ask for those permissions. You can change this anytime in Settings.",
                },
                new Border
                {
                    Classes = { "card" },
                    Child = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Features"),
                        ItemTemplate = new FuncDataTemplate<FeatureToggle>((_, _) => BuildFeatureToggleItem()),
                    },
                },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Continue",
                    [!Button.CommandProperty] = new Binding("ContinueFromFeaturesCommand"),
                },
            }
        });

        // Referral source
        steps.Children.Add(new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsReferralStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "How did you hear about us?" },
                new TextBlock { Classes = { "sub" }, Text = "Optional — it helps us reach more people like you." },
                new TextBox
                {
                    Watermark = "A friend, a search, a video…",
                    [!TextBox.TextProperty] = new Binding("ReferralSource"),
                    Background = Solid(0xFF1F1A2A),
                    Foreground = Solid(0xFFFAFAFA),
                    BorderBrush = Solid(0xFF2D2640),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12),
                },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Continue",
                    [!Button.CommandProperty] = new Binding("SubmitReferralCommand"),
                },
                new Button
                {
                    Classes = { "link" },
                    Content = "Skip",
                    [!Button.CommandProperty] = new Binding("SkipReferralCommand"),
                },
            }
        });

        // Other apps
        steps.Children.Add(new StackPanel
        {
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsCrossPromoStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Heard of our other apps?" },
                new TextBlock { Classes = { "sub" }, Text = "We make several premium utility apps." },
                new Border
                {
                    Classes = { "card" },
                    Child = new TextBlock
                    {
                        Classes = { "body" },
                        Foreground = Solid(0xFFA7A1B8),
                        [!TextBlock.TextProperty] = new Binding("CrossPromoText"),
                    },
                },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Yep, saw that",
                    [!Button.CommandProperty] = new Binding("SawOtherAppsCommand"),
                },
                new Button
                {
                    Classes = { "secondary" },
                    Content = "Nope, first time",
                    [!Button.CommandProperty] = new Binding("FirstTimeCommand"),
                },
            }
        });

        // Offer
        OfferView = new BravelyOfferView
        {
            Name = "OfferView",
            [!BravelyOfferView.SlotsProperty] = new Binding("OfferSlots"),
            [!BravelyOfferView.AppThemeProperty] = new Binding("OfferTheme"),
            [!BravelyOfferView.EyebrowProperty] = new Binding("OfferEyebrow"),
            [!BravelyOfferView.HeadlineProperty] = new Binding("OfferHeadline"),
            [!BravelyOfferView.SubheadProperty] = new Binding("OfferSubhead"),
            [!BravelyOfferView.BusySlotProperty] = new Binding("BusySlot"),
            [!BravelyOfferView.IsBusyProperty] = new Binding("IsBusy"),
        };
        nameScope.Register("OfferView", OfferView);
        steps.Children.Add(new StackPanel
        {
            Spacing = 12,
            [!Visual.IsVisibleProperty] = new Binding("IsOfferStep"),
            Children =
            {
                OfferView,
                new Button
                {
                    Classes = { "link" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Content = "Already purchased? Sign in to sync",
                    [!Button.CommandProperty] = new Binding("SignInToSyncCommand"),
                },
            }
        });

        // Purchase progress
        steps.Children.Add(new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsProcessingStep"),
            Children =
            {
                new ProgressBar
                {
                    IsIndeterminate = true,
                    Width = 220,
                    Foreground = Solid(0xFFA78BFA),
                    [!Visual.IsVisibleProperty] = new Binding("SuccessMessage") { Converter = ObjectConverters.IsNull },
                },
                new TextBlock
                {
                    Classes = { "sub" },
                    [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                    [!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = ObjectConverters.IsNotNull },
                },
                new TextBlock
                {
                    Classes = { "sub" },
                    Foreground = Solid(0xFF34D1BF),
                    [!TextBlock.TextProperty] = new Binding("SuccessMessage"),
                    [!Visual.IsVisibleProperty] = new Binding("SuccessMessage") { Converter = ObjectConverters.IsNotNull },
                },
                new TextBlock
                {
                    Classes = { "sub" },
                    Foreground = Solid(0xFFF0A35E),
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                    [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
                },
                new Button
                {
                    Classes = { "secondary" },
                    Content = "Try again",
                    [!Button.CommandProperty] = new Binding("RetryCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
                },
            }
        });

        // Sign-in
        ProviderButtons = new BravelyProviderButtons
        {
            Name = "ProviderButtons",
            [!BravelyProviderButtons.IsBusyProperty] = new Binding("IsBusy"),
        };
        nameScope.Register("ProviderButtons", ProviderButtons);
        steps.Children.Add(new StackPanel
        {
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsSignInStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, [!TextBlock.TextProperty] = new Binding("SignInTitle") },
                new TextBlock { Classes = { "sub" }, [!TextBlock.TextProperty] = new Binding("SignInSubtitle") },
                new TextBlock
                {
                    Classes = { "sub" },
                    Foreground = Solid(0xFFF0A35E),
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                    [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
                },
                new TextBlock
                {
                    Classes = { "sub" },
                    [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                    [!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = ObjectConverters.IsNotNull },
                },
                ProviderButtons,
            }
        });

        // Permissions
        steps.Children.Add(new StackPanel
        {
            Spacing = 16,
            [!Visual.IsVisibleProperty] = new Binding("IsPermissionsStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Allow what Scry needs", Margin = new Thickness(0, 4, 0, 0) },
                new TextBlock { Classes = { "sub" }, Text = "Just the features you kept. Grant each when you're ready." },
                new Border
                {
                    Classes = { "card" },
                    Child = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Permissions"),
                        ItemTemplate = new FuncDataTemplate<PermissionRow>((_, _) => BuildPermissionRowItem()),
                    },
                },
                new Button
                {
                    Classes = { "secondary" },
                    Content = "Re-check",
                    [!Button.CommandProperty] = new Binding("RecheckPermissionsCommand"),
                },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Continue",
                    [!Button.CommandProperty] = new Binding("ContinueFromPermissionsCommand"),
                },
            }
        });

        // Connect another device
        steps.Children.Add(new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsConnectStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Connect to another device" },
                new TextBlock { Classes = { "sub" }, Text = "Reach your other Mac, PC, or phone — and take control." },
                new Border
                {
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock { Classes = { "body" }, Text = "Open Scry on another device to pair it." },
                            new TextBlock { Classes = { "body" }, Text = "Pick a device, then click to control it." },
                            new TextBlock { Classes = { "body" }, Text = "It also works on iOS, Android, and any browser." },
                        }
                    },
                },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Get Scry on your phone",
                    [!Button.CommandProperty] = new Binding("GetMobileAppCommand"),
                },
                new Button
                {
                    Classes = { "link" },
                    Content = "Skip",
                    [!Button.CommandProperty] = new Binding("SkipConnectCommand"),
                },
            }
        });

        // Account summary
        steps.Children.Add(new StackPanel
        {
            Spacing = 14,
            [!Visual.IsVisibleProperty] = new Binding("IsAccountStep"),
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Your Bravely Account", Margin = new Thickness(0, 4, 0, 0) },
                new Border
                {
                    Classes = { "card" },
                    Child = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("AccountRows"),
                        ItemTemplate = new FuncDataTemplate<AccountHubRow>((_, _) => BuildAccountHubRowItem()),
                    },
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("ShowUpgradeOffer"),
                    Background = Solid(0xFF221C33),
                    BorderBrush = Solid(0xFF3A2F55),
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Unlock everything",
                                Foreground = Solid(0xFFFAFAFA),
                                FontWeight = FontWeight.Bold,
                                FontSize = 14,
                            },
                            new TextBlock
                            {
                                Classes = { "body" },
                                Foreground = Solid(0xFFA7A1B8),
                                Text = "Annual saves you the most — every app, every platform, one subscription.",
                            },
                            new Button
                            {
                                Classes = { "primary" },
                                Content = "Upgrade to All-Apps Annual",
                                [!Button.CommandProperty] = new Binding("UpgradeCommand"),
                            },
                        }
                    },
                },
                new Button
                {
                    Classes = { "secondary" },
                    Content = "Manage subscription",
                    [!Button.CommandProperty] = new Binding("ManageSubscriptionCommand"),
                },
                new Button
                {
                    Classes = { "primary" },
                    Content = "Start using Scry",
                    [!Button.CommandProperty] = new Binding("FinishCommand"),
                },
            }
        });

        // Overlay while a purchase is being confirmed.
        var overlay = new Border
        {
            Background = Solid(0xCC0E0B14),
            [!Visual.IsVisibleProperty] = new Binding("Checkout.IsActive"),
            Child = new Border
            {
                Classes = { "card" },
                Width = 360,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new ProgressBar
                        {
                            IsIndeterminate = true,
                            Width = 220,
                            [!Visual.IsVisibleProperty] = new Binding("Checkout.IsWaiting"),
                            Foreground = Solid(0xFFA78BFA),
                        },
                        new TextBlock
                        {
                            Classes = { "h1" },
                            FontSize = 17,
                            [!TextBlock.TextProperty] = new Binding("Checkout.Title"),
                        },
                        new TextBlock
                        {
                            Classes = { "sub" },
                            [!TextBlock.TextProperty] = new Binding("Checkout.Message"),
                        },
                        new Button
                        {
                            Classes = { "secondary" },
                            Content = "Check again",
                            [!Visual.IsVisibleProperty] = new Binding("Checkout.CanCheckAgain"),
                            [!Button.CommandProperty] = new Binding("CheckAgainCommand"),
                        },
                    }
                },
            },
        };
        Grid.SetRow(overlay, 0);
        Grid.SetRowSpan(overlay, 2);
        root.Children.Add(overlay);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}

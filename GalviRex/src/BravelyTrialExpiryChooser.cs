/*
 * A code-built WPF screen for when a trial has run out. It offers a See Offers door, an optional
 * one-time extension door, a Quit link and a report link. Every public setter stores its field and
 * calls ApplyVisuals, which redraws the whole control from the current fields; ApplyScreens,
 * called from it, sets the texts and door order from Screens. An extension click raises
 * ExtendRequested when no ExtendHandler is set. Otherwise RunExtendAsync runs the handler and
 * feeds its busy, error and availability state back through Apply.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace GalviRex;

public sealed class BravelyTrialExpiryChooser : UserControl
{
	private readonly Grid _pageRoot;
	private readonly TextBlock _headlineText;
	private readonly TextBlock _subheadText;
	private readonly Button _seeOffersButton;
	private readonly TextBlock _seeOffersLabel;
	private readonly Button _extendButton;
	private readonly TextBlock _extendLabel;
	private readonly Border _extendTag;
	private readonly TextBlock _extendTagText;
	private readonly TextBlock _errorText;
	private readonly TextBlock _quitText;
	private readonly Hyperlink _quitLink;
	/// <summary>
	/// One report action is created per control and shared by the Follow call and every Link call
	/// in ApplyVisuals.
	/// </summary>
	private readonly ManualReportAction _report = WpfManualReport.NewAction();
	/// <summary>
	/// Rebuilt on each ApplyVisuals; the report link reads it through a lambda, so it gets the
	/// palette current at the time it asks.
	/// </summary>
	private ManualReportPalette _reportPalette;

	private string _appName = string.Empty;
	/// <summary>
	/// Same fallback the AppTheme setter uses for null, so the theme is never null when
	/// ApplyVisuals reads its colors.
	/// </summary>
	private OfferTheme _appTheme = OfferTheme.For(string.Empty);
	private BravelySurfaceTheme _surfaceTheme;
	private bool _isBusy;
	/// <summary>
	/// Starts true, so the extension door shows until a setter or a resolved presentation turns it
	/// off.
	/// </summary>
	private bool _extensionAvailable = true;
	private string _errorMessage;
	private bool _showQuit = true;
	private readonly BravelySurfaceImpression _impression = new();

	// The stack holding the two doors, kept so their order can be swapped.
	private readonly StackPanel _column;
	/// <summary>
	/// Kept so ApplyScreens can relabel Quit in place without building a new Hyperlink.
	/// </summary>
	private readonly Run _quitRun;

	public BravelyTrialExpiryChooser()
	{
		FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI Variable, Segoe UI");

		_pageRoot = new Grid();

		StackPanel column;
		// Stored in _column so ApplyScreens can later reorder the two door buttons inside it.
		_column = column = new StackPanel { Width = 460, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

		_headlineText = new TextBlock { Text = "Your 24-hour trial is up.", FontSize = 24, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
		column.Children.Add(_headlineText);

		_subheadText = new TextBlock { Text = "Everything you made is still here.", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
		column.Children.Add(_subheadText);

		// ── Door 1: See Offers (structural) ────────────────────────────────
		_seeOffersLabel = new TextBlock { Text = "See Offers", FontSize = 16, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		_seeOffersButton = new Button { Content = _seeOffersLabel, MinHeight = 48, Margin = new Thickness(0, 26, 0, 0), Cursor = Cursors.Hand, BorderThickness = new Thickness(0), Padding = new Thickness(18, 13, 18, 13), Template = PillTemplate() };
		AutomationProperties.SetName(_seeOffersButton, "See Offers");
		_seeOffersButton.Click += (_, _) =>
		{
			// Ignores the click while busy even if it arrives before IsEnabled has been refreshed.
			if (!TrialChooserPolicy.CanStartPurchase(_isBusy)) return;
			Journey?.EmitTrialExpiryChoice(TrialExpiryChoice.SeeOffers);
			SeeOffersRequested?.Invoke(this, EventArgs.Empty);
		};
		column.Children.Add(_seeOffersButton);

		// ── Door 2: the extension ──────────────────────────────────────────
		_extendLabel = new TextBlock { Text = "+24 Hours", FontSize = 16, FontWeight = FontWeights.ExtraBold, VerticalAlignment = VerticalAlignment.Center };
		_extendTagText = new TextBlock { Text = "1 time only", FontSize = 11, FontWeight = FontWeights.ExtraBold };
		_extendTag = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = _extendTagText };

		var extendLayout = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		extendLayout.Children.Add(_extendLabel);
		extendLayout.Children.Add(_extendTag);

		_extendButton = new Button { Content = extendLayout, MinHeight = 48, Margin = new Thickness(0, 12, 0, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderThickness = new Thickness(1.5), Padding = new Thickness(18, 13, 18, 13), Template = PillTemplate() };
		AutomationProperties.SetName(_extendButton, "+24 Hours");
		_extendButton.Click += async (_, _) =>
		{
			// ExtendShown is checked again here, so a click that reaches a hidden or unoffered
			// door does nothing.
			if (!TrialChooserPolicy.CanStartPurchase(_isBusy) || !ExtendShown) return;
			Journey?.EmitTrialExpiryChoice(TrialExpiryChoice.ExtendByOneFullDay);

			// Read once into a local so the null check and the call use the same delegate.
			var handler = ExtendHandler;
			if (handler == null)
			{
				ExtendRequested?.Invoke(this, EventArgs.Empty);
				return;
			}
			// ConfigureAwait(true) keeps the rest on the UI thread, which RunExtendAsync needs
			// because it updates WPF elements after its own await.
			await RunExtendAsync(handler).ConfigureAwait(true);
		};
		column.Children.Add(_extendButton);

		// Shown once the click has failed.
		_errorText = new TextBlock { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
		column.Children.Add(_errorText);

		// ── Quit ─────────────────────────────────────────────────────────
		_quitRun = new Run("Quit");
		_quitLink = new Hyperlink(_quitRun) { TextDecorations = new TextDecorationCollection() };
		_quitLink.Click += (_, _) =>
		{
			// The link is already removed from the text when ShowQuit is false; this check also
			// covers a click that reaches it anyway.
			if (_showQuit) QuitRequested?.Invoke(this, EventArgs.Empty);
		};
		_quitText = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) };
		_quitText.Inlines.Add(_quitLink);
		column.Children.Add(_quitText);

		_pageRoot.Children.Add(column);
		Content = _pageRoot;

		// Draws the defaults once before any property is set, since the field initializers do not
		// go through the setters.
		ApplyVisuals();
		WpfManualReport.Follow(this, _report, ApplyVisuals);

		// The impression is handed Journey and OnShown as they are when Loaded fires, not as they
		// were at construction.
		Loaded += (_, _) => _impression.Fire(Journey, OnShown, journey => journey.EmitTrialExpiryChooserShown());
	}

	/// <summary>The journey the chooser reports its events to.</summary>
	public BravelyJourney Journey { get; set; }

	/// <summary>Fires when the impression actually becomes visible.</summary>
	public Action OnShown { get; set; }

	public string AppName
	{
		get => _appName;
		// Null becomes empty, so readers never see null.
		set => _appName = value ?? string.Empty;
	}

	public OfferTheme AppTheme
	{
		get => _appTheme;
		set
		{
			_appTheme = value ?? OfferTheme.For(string.Empty);
			ApplyVisuals();
		}
	}

	public BravelySurfaceTheme SurfaceTheme
	{
		get => _surfaceTheme;
		set { _surfaceTheme = value; ApplyVisuals(); }
	}

	/// <summary>
	/// Registers the extension. Left null, the extension bubbles through
	/// <see cref="ExtendRequested"/>.
	/// </summary>
	public Func<CancellationToken, Task<TrialExtensionResult>> ExtendHandler { get; set; }

	/// <summary>Whether the extension door may be offered at all.</summary>
	public bool ExtensionAvailable
	{
		get => _extensionAvailable;
		set { _extensionAvailable = value; ApplyVisuals(); }
	}

	/// <summary>True while an attempt is in flight — both doors freeze for it.</summary>
	public bool IsBusy
	{
		get => _isBusy;
		set { _isBusy = value; ApplyVisuals(); }
	}

	/// <summary>The failed click's message — null while there is nothing to say.</summary>
	public string ErrorMessage
	{
		get => _errorMessage;
		set { _errorMessage = value; ApplyVisuals(); }
	}

	public ResolvedOfferScreens Screens
	{
		get => _screens;
		set { _screens = value; ApplyVisuals(); }
	}

	private ResolvedOfferScreens _screens;

	/// <summary>Whether the Quit link is offered.</summary>
	public bool ShowQuit
	{
		get => _showQuit;
		set { _showQuit = value; ApplyVisuals(); }
	}

	/// <summary>
	/// The fallback hex is the same default page background ApplyVisuals paints, so the stroke
	/// choice matches what is on screen.
	/// </summary>
	private bool IsLightGround => BravelyMoneyInk.IsLight(_surfaceTheme?.PageBackground, "#0A0711");

	public event EventHandler SeeOffersRequested;

	public event EventHandler ExtendRequested;

	public event EventHandler QuitRequested;

	/// <summary>Fires once the extension succeeded.</summary>
	public event EventHandler<TrialExtensionResult> ExtendCompleted;

	/// <summary>
	/// The handler gets CancellationToken.None, so an attempt cannot be cancelled from here. Its
	/// exception is caught and passed to Resolve rather than rethrown. ExtendCompleted fires only
	/// for a non-null result: a handler that throws leaves result null, so no event follows.
	/// </summary>
	private async Task RunExtendAsync(Func<CancellationToken, Task<TrialExtensionResult>> handler)
	{
		Apply(TrialExtendInteraction.Started());

		TrialExtensionResult result = null;
		Exception failure = null;
		try
		{
			result = await handler(CancellationToken.None).ConfigureAwait(true);
		}
		catch (Exception error)
		{
			failure = error;
		}

		Apply(TrialExtendInteraction.Resolve(result, failure));

		if (result != null)
		{
			ExtendCompleted?.Invoke(this, result);
		}
	}

	/// <summary>
	/// Writes the fields directly rather than through the setters, so ApplyVisuals runs once
	/// instead of three times.
	/// </summary>
	private void Apply(TrialExtendPresentation state)
	{
		_isBusy = state.IsBusy;
		_errorMessage = state.ErrorMessage;
		_extensionAvailable = state.ExtensionAvailable;
		ApplyVisuals();
	}

	/// <summary>
	/// With no Screens the null-coalesce yields true, and availability alone decides. With Screens,
	/// an Expiry whose doors lack an Extend door hides it even while available.
	/// </summary>
	private bool ExtendShown => _extensionAvailable && (_screens?.Expiry.Doors.Any(d => d.Kind == ResolvedOfferScreens.ExpiryDoorKind.Extend) ?? true);

	private void ApplyScreens()
	{
		var expiry = _screens?.Expiry;
		var seeOffers = expiry?.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.ExpiryDoorKind.SeeOffers);
		var extend = expiry?.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.ExpiryDoorKind.Extend);

		_headlineText.Text = expiry?.Headline ?? "Your 24-hour trial is up.";
		_subheadText.Text = expiry?.Sub ?? "Everything you made is still here.";
		_seeOffersLabel.Text = seeOffers?.Title ?? "See Offers";
		_extendLabel.Text = extend?.Title ?? "+24 Hours";
		// A present Extend door with a null Tag gives empty text, which hides the tag pill in
		// ApplyVisuals; only without such a door is the built-in tag used.
		_extendTagText.Text = extend != null ? extend.Tag ?? string.Empty : "1 time only";
		AutomationProperties.SetName(_seeOffersButton, _seeOffersLabel.Text);
		AutomationProperties.SetName(_extendButton, _extendLabel.Text);
		_quitRun.Text = (_screens?.Labels ?? OfferChromeLabels.Builtin).Quit;

		// The on-screen door order follows `Expiry.Doors`: when `Extend` leads,
		// it moves above See Offers and the margins swap with it.
		bool extendFirst = expiry != null && expiry.Doors.Count == 2 && expiry.Doors[0].Kind == ResolvedOfferScreens.ExpiryDoorKind.Extend;
		int seeOffersAt = _column.Children.IndexOf(_seeOffersButton);
		int extendAt = _column.Children.IndexOf(_extendButton);
		// Moves the button only when the current order differs from the wanted one. Starting from
		// the built order, See Offers is at 2 and Extend at 3; with extendFirst true, 3 < 2 is
		// false, so Extend is removed and inserted at 2, ahead of See Offers.
		if (extendFirst != (extendAt < seeOffersAt))
		{
			_column.Children.Remove(_extendButton);
			_column.Children.Insert(extendFirst ? seeOffersAt : seeOffersAt + 1, _extendButton);
		}
		// The leading door takes the larger 26 top gap from the subhead and the second door takes
		// 12.
		_seeOffersButton.Margin = new Thickness(0, extendFirst ? 12 : 26, 0, 0);
		_extendButton.Margin = new Thickness(0, extendFirst ? 26 : 12, 0, 0);
	}

	/// <summary>
	/// Redraws everything from the fields, so it can be called any number of times and in any order
	/// with the setters. Without a surface theme the fixed hex colors serve as defaults.
	/// </summary>
	private void ApplyVisuals()
	{
		var theme = _appTheme;
		var surface = _surfaceTheme;
		var foreground = surface?.Foreground ?? Brush("#F5F3FF");
		var muted = surface?.Muted ?? Brush("#8B82A8");
		var onAccent = surface?.OnAccentText ?? Brush("#0B0716");

		Background = surface?.PageBackground ?? Brush("#0A0711");
		_headlineText.Foreground = foreground;
		_subheadText.Foreground = muted;

		// Must run before the door-2 block, since the tag's visibility below reads the tag text
		// set here.
		ApplyScreens();

		// Door 1: always visible, always the warm gradient, frozen with the
		// rest while an attempt is open.
		_seeOffersButton.Background = HorizontalGradient(theme.Accent, theme.AccentStrong);
		_seeOffersButton.Effect = Glow(theme.AccentStrong, 0.35, 28);
		// The same policy check as the click handler, so the button's look and the handler agree.
		_seeOffersButton.IsEnabled = TrialChooserPolicy.CanStartPurchase(_isBusy);
		_seeOffersButton.Opacity = _isBusy ? 0.7 : 1;
		_seeOffersLabel.Foreground = onAccent;

		// Door 2: neutral structure, colored content.
		_extendButton.BorderBrush = BravelyMoneyInk.Stroke(theme, OfferInkRole.Primary, IsLightGround);
		var extendShown = ExtendShown;
		// Disabled when busy or when the door is not offered, matching the click guard.
		_extendButton.IsEnabled = TrialChooserPolicy.CanStartPurchase(_isBusy) && extendShown;
		_extendButton.Opacity = _isBusy ? 0.7 : 1;
		_extendButton.Visibility = extendShown ? Visibility.Visible : Visibility.Collapsed;
		_extendLabel.Foreground = foreground;
		_extendTag.Background = HorizontalGradient(theme.Cyan, theme.Accent);
		// Hidden when the door is hidden or the tag text is empty.
		_extendTag.Visibility = extendShown && !string.IsNullOrEmpty(_extendTagText.Text) ? Visibility.Visible : Visibility.Collapsed;
		_extendTagText.Foreground = onAccent;

		_errorText.Text = _errorMessage ?? string.Empty;
		_errorText.Foreground = Brush("#F87171");
		// A whitespace-only message is written into the text but stays collapsed.
		_errorText.Visibility = string.IsNullOrWhiteSpace(_errorMessage) ? Visibility.Collapsed : Visibility.Visible;

		_quitText.Foreground = muted;
		_quitLink.Foreground = muted;
		// Quit uses a separate CanLeave policy, not the purchase check.
		_quitLink.IsEnabled = TrialChooserPolicy.CanLeave(_isBusy);

		// Built from the same fallbacks and gradient as the screen, so the report link draws with
		// this screen's colors.
		_reportPalette = new ManualReportPalette(
			Background,
			foreground,
			muted,
			HorizontalGradient(theme.Accent, theme.AccentStrong),
			onAccent);

		// "Quit · Report" collapses to just "Report" when quitting is off. Every
		// link is rebuilt because a Hyperlink is single-parent and cannot be
		// moved in place.
		_quitText.Inlines.Clear();
		if (_showQuit) _quitText.Inlines.Add(_quitLink);
		// A null link means no report option; then the line holds at most Quit, with no separator.
		Hyperlink report = WpfManualReport.Link(this, _report, muted, () => _reportPalette);
		if (report != null)
		{
			if (_quitText.Inlines.Count > 0) _quitText.Inlines.Add(new Run("   ·   "));
			_quitText.Inlines.Add(report);
		}
		// Collapses the whole line when neither Quit nor the report link is present.
		_quitText.Visibility = _quitText.Inlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Background, BorderBrush and BorderThickness are bound from the button, so the per-door
	/// values set in ApplyVisuals show through the 13-radius pill. The template has no triggers.
	/// </summary>
	private static ControlTemplate PillTemplate()
	{
		var template = new ControlTemplate(typeof(Button));
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
		border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
		border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
		border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
		content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		border.AppendChild(content);
		template.VisualTree = border;
		return template;
	}

	/// <summary>
	/// Parses with WPF's ColorConverter, so any hex or named color it accepts works here.
	/// </summary>
	private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

	private static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

	/// <summary>
	/// Angle 0 runs the gradient left to right, from the first color to the second.
	/// </summary>
	private static LinearGradientBrush HorizontalGradient(string from, string to)
		=> new(ParseColor(from), ParseColor(to), 0);

	/// <summary>
	/// ShadowDepth 0 centers the shadow under the button, so it reads as a glow around it.
	/// </summary>
	private static DropShadowEffect Glow(string hex, double opacity, double blur)
		=> new() { Color = ParseColor(hex), Opacity = opacity, BlurRadius = blur, ShadowDepth = 0, Direction = 0 };
}

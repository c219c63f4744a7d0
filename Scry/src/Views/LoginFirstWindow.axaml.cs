using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using BravelyAccount.Offer;
using BravelyAccountAvalonia;
using Scry.Onboarding;
using ScryLinuxHost.Services;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Scry.Views;

/// <summary>
/// Welcome-to-Scry login-first surface. Pre-auth it leads with a single
/// "Sign in" path (Google / Apple / Email via the browser).
///
/// The branded shell lives in the shared <c>BravelyAccountAvalonia.BravelySignInScreen</c>
/// — Scry only supplies its content here: app name/icon, value line, the accent tint,
/// and the privacy/terms URLs. This window only hosts the screen and reports the
/// result via <see cref="SignedIn"/>.
/// </summary>
public partial class LoginFirstWindow : Window
{
    private readonly IOnboardingBackend backend;
    private readonly BravelySignInScreen screen;
    private bool didTrackShown;
    private bool isSigningIn;

    public event Action<bool, string?>? SignedIn;

    public LoginFirstWindow() : this(null) { }

    /// <param name="backend">The onboarding backend.</param>
    public LoginFirstWindow(IOnboardingBackend? backend)
    {
        this.backend = backend;

        InitializeComponent();
        ApplyPreferredSize();

        // Compose the branded sign-in screen; Scry only fills the Scry-specific
        // slots below.
        screen = new BravelySignInScreen
        {
            AppName = "Scry",
            ValueLine = "Reach your other machine. Share this one.",
            AppIcon = new Bitmap(AssetLoader.Open(new Uri(
                "avares://Scry/Assets/scry-logo-mark-256.png"))),
            ProviderStyle = BravelyProviderButtonStyle.Dark(
                Color.FromRgb(0xa7, 0x8b, 0xfa)), // Scry lavender-violet accent
            PrivacyUri = new Uri("https://vendor-site.example/privacy/scry"),
            TermsUri = new Uri("https://vendor-site.example/terms/scry"),
        };
        screen.ProviderTapped += OnProviderTapped;
        screen.RetryRequested += OnRetryRequested;
        this.FindControl<ContentControl>("ScreenHost")!.Content = screen;

        Opened += OnOpened;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Size this window once, at setup, from the primary screen's working area
    /// (in device-independent units), falling back to 1280×800 when no primary
    /// screen is reported. The preferred offer size also becomes the minimum size.
    /// </summary>
    private void ApplyPreferredSize()
    {
        var primaryScreen = Screens.Primary;
        var workingWidth = 1280d;
        var workingHeight = 800d;
        if (primaryScreen is not null)
        {
            // A reported scaling of zero or less is treated as 1.0, so the division below cannot
            // yield infinity or a negative size.
            var scaling = primaryScreen.Scaling <= 0 ? 1.0 : primaryScreen.Scaling;
            // Working-area pixels become device-independent units, e.g. 2560 wide at scaling 2.0
            // gives 1280.
            workingWidth = primaryScreen.WorkingArea.Width / scaling;
            workingHeight = primaryScreen.WorkingArea.Height / scaling;
        }
        var size = BravelyOfferWindowSizer.Preferred(workingWidth, workingHeight);
        Width = size.Width;
        Height = size.Height;
        // The minimum equals the preferred size, so the user can enlarge the window but never
        // shrink it below its starting size.
        MinWidth = size.Width;
        MinHeight = size.Height;
    }

    /// <summary>
    /// Handlers are async void, so this code must not throw: every await here goes through the
    /// probe, which returns false instead of throwing.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // An already signed-in user gets SignedIn(false, null) straight away: false means no
        // sign-in took place here, and no tracking or probe runs.
        if (backend.IsAuthenticated)
        {
            SignedIn?.Invoke(false, null);
            return;
        }

        // Record the shown event once per LoginFirstWindow opening, and probe
        // connectivity so offline reads before the user ever taps a provider.
        if (!didTrackShown)
        {
            didTrackShown = true;
            backend.Track("login_screen_shown", null);
        }
        // ConfigureAwait(true) resumes on the UI thread, which is needed because the screen's
        // properties are set after the await.
        screen.IsOffline = !await ProbeConnectivityAsync().ConfigureAwait(true);
    }

    private async void OnRetryRequested(object? sender, EventArgs e)
    {
        screen.IsOffline = !await ProbeConnectivityAsync().ConfigureAwait(true);
    }

    private async void OnProviderTapped(object? sender, BravelyAccount.OAuthClient.ProviderHint hint)
    {
        // The screen raises ProviderTapped on every tap, so this flag drops taps while a sign-in
        // is still running; the finally block always clears it, including after an early return.
        if (isSigningIn) return;
        isSigningIn = true;

        // Busy: clear the error/offline slots and show the ambient browser line.
        screen.ErrorMessage = null;
        screen.IsOffline = false;
        screen.IsBusy = true;
        screen.BusyText = "Finish signing in using your browser.";
        var localHint = ToLocalHint(hint);

        try
        {
            var result = await backend.SignInAsync(localHint).ConfigureAwait(true);
            if (result.Succeeded)
            {
                // The busy state is left on after success; the window only reports true and the
                // provider string, and stays open.
                SignedIn?.Invoke(true, ProviderString(localHint));
            }
            else
            {
                screen.IsBusy = false;

                // Cancellation is user-initiated — stay quiet, show no error.
                if (ContainsCancelled(result.ErrorMessage))
                {
                    // A message containing "cancelled" in any letter case counts as a user
                    // cancellation and leaves the screen with no error.
                    screen.ErrorMessage = null;
                    return;
                }

                // Connection failure → the offline row; any other failure → the sign-in
                // error block. Gate the "no connection" guess on an actual connectivity
                // probe so a non-connection failure does not strand the user in a
                // retry loop.
                var connectionLikely = SmellsLikeNetwork(result.ErrorMessage);
                // Only a message that names a connection or network problem gets a probe; a second
                // failed probe confirms it, and any answer from the service turns it back into an
                // ordinary error.
                if (connectionLikely)
                {
                    // The probe result is inverted, so a failed probe keeps connectionLikely true
                    // and the offline row is shown.
                    connectionLikely = !await ProbeConnectivityAsync().ConfigureAwait(true);
                }
                if (connectionLikely)
                {
                    screen.IsOffline = true;
                }
                else
                {
                    screen.ErrorMessage = result.ErrorMessage ?? "Sign-in didn't finish. Please try again.";
                }
            }
        }
        catch (OperationCanceledException)
        {
            screen.IsBusy = false;
            screen.ErrorMessage = null;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "auth",
                "OnProviderTapped: unexpected sign-in fault (showing connectivity-aware error to user)",
                ex);
            screen.IsBusy = false;

            // Don't blame the connection on every fault: only switch to the offline
            // posture when the connectivity probe actually fails — otherwise surface
            // a generic error.
            if (!await ProbeConnectivityAsync().ConfigureAwait(true))
            {
                screen.IsOffline = true;
            }
            else
            {
                screen.ErrorMessage = "Sign-in didn't finish. Please try again.";
            }
        }
        finally
        {
            isSigningIn = false;
        }
    }

    /// <summary>
    /// Shared client for the connectivity probe, reused across calls so
    /// HttpClient pools the connection. The timeout keeps a dead network
    /// from making the app feel hung.
    /// </summary>
    private static readonly HttpClient ProbeHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// True when the identity service answers a GET request with any response.
    /// </summary>
    private static async Task<bool> ProbeConnectivityAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://identity.vendor-site.example/api/whoami");
            using var response = await ProbeHttp.SendAsync(request).ConfigureAwait(false);
            // Any HTTP response counts as reachable, including error status codes; only an
            // exception, such as a failure or the eight-second timeout, reports offline.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any hint other than Apple or Google, present or future, maps to Email.
    /// </summary>
    private static AuthProviderHint ToLocalHint(BravelyAccount.OAuthClient.ProviderHint hint) => hint switch
    {
        BravelyAccount.OAuthClient.ProviderHint.Apple => AuthProviderHint.Apple,
        BravelyAccount.OAuthClient.ProviderHint.Google => AuthProviderHint.Google,
        _ => AuthProviderHint.Email,
    };

    private static string ProviderString(AuthProviderHint hint) => hint switch
    {
        AuthProviderHint.Apple => "apple",
        AuthProviderHint.Google => "google",
        AuthProviderHint.Email => "email",
        _ => "picker",
    };

    /// <summary>
    /// True when the sign-in error message reports a user cancellation.
    /// </summary>
    private static bool ContainsCancelled(string? message) =>
        message?.Contains("cancelled", StringComparison.OrdinalIgnoreCase) ?? false;

    private static bool SmellsLikeNetwork(string? message) =>
        message?.Contains("connection", StringComparison.OrdinalIgnoreCase) is true ||
        message?.Contains("network", StringComparison.OrdinalIgnoreCase) is true;
}

/*
 * Three nested adapters let the onboarding and install-token code act on the window. One is a
 * cursor over the running experience that never moves on from the "connect" step. One wraps
 * content as a modal sheet. The last writes install-token busy state into the window's sign-in
 * screen, its private `_isSigningIn` flag and the storage retry button.
 */
using BravelyAccount.Onboarding;
using Scry.Onboarding;
using Scry.Services.InstallTokens;
using System.Windows;
using System.Windows.Controls;

namespace Scry.Views;

public partial class ClientWindow
{
    /// <summary>
    /// `Advance` returns false at the "connect" step without calling the flow, so nothing holding
    /// this cursor can move past that step. At every other step the flow's own `Advance` result is
    /// returned.
    /// </summary>
    private sealed class HostExperienceCursor : IScryExperienceCursor
    {
        private readonly ScryOnboardingHost _host;
        private readonly OnboardingFlow _flow;

        public HostExperienceCursor(ScryOnboardingHost host, OnboardingFlow flow)
        {
            _host = host;
            _flow = flow;
        }

        public string? CurrentStepId => _host.CurrentStepId;

        public bool Advance()
        {
            if (_host.CurrentStepId == "connect") return false;
            return _flow.Advance();
        }
    }

    /// <summary>
    /// Wraps any element as sheet content with no initial focus. It declines the default action
    /// (returns false) and accepts every cancel request (returns true), and neither call does
    /// anything else.
    /// </summary>
    private sealed class OffersSheet : ContentControl, ISheetContent
    {
        public OffersSheet(UIElement content)
        {
            Content = content;
        }

        public Control? InitialFocus => null;

        public bool OnDefaultAction() => false;

        public bool OnCancelRequested() => true;

        public ModalOverlayHost? Host { get; set; }
    }

    private sealed class TokenSignInScreen : IInstallTokenScreen
    {
        private readonly ClientWindow _window;
        /// <summary>
        /// True while the window's cancel handler is detached from the sign-in screen. It keeps
        /// each `-=` paired with exactly one later `+=`, so the handler is never attached twice.
        /// </summary>
        private bool _cancelHidden;

        public TokenSignInScreen(ClientWindow window)
        {
            _window = window;
        }

        public void SetBusy(bool busy, string? busyText, bool cancellable)
        {
            _window._isSigningIn = busy;
            _window.StorageUnreadableRetryButton.IsEnabled = !busy;
            var screen = _window._signInScreen;
            if (screen is null) return;

            // Cancel is hidden only for work that is busy and not cancellable. Example: busy and
            // cancellable, then busy and not cancellable. The handler is removed, `cancelChanged`
            // becomes true, and `IsBusy` goes false and then true, so the screen sees a fresh busy
            // transition.
            bool hideCancel = busy && !cancellable;
            if (hideCancel && !_cancelHidden)
                screen.SignInCancelRequested -= _window.OnSignInCancelRequested;
            if (!hideCancel && _cancelHidden)
                screen.SignInCancelRequested += _window.OnSignInCancelRequested;
            bool cancelChanged = hideCancel != _cancelHidden;
            _cancelHidden = hideCancel;

            if (busy && busyText is not null)
                screen.BusyText = busyText;
            if (busy && cancelChanged && screen.IsBusy)
                screen.IsBusy = false;
            screen.IsBusy = busy;
        }
    }
}

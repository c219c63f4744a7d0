using System;
using System.Windows;
using Scry.Services.InstallTokens;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// <para>
/// The install-token browser: modal, centered over the app. The body is the
/// shared <see cref="InstallTokenCreateView"/> — the exact product flow, so
/// there is one place to change. The sheet closes itself whenever the view
/// asks to close.
/// </para>
/// </summary>
internal sealed class InstallTokenDialog : Window
{
    private readonly InstallTokenCreateView _view;

    private InstallTokenDialog(Window? owner, IInstallTokenAccount account)
    {
        // Reuse the shared sheet skeleton. Spacing and the header/body/footer
        // geometry stay with the view.
        SetResourceReference(StyleProperty, "ScrySheetWindowStyle");
        Title = "Create install token";
        // Without an owner the sheet centers on the screen, because CenterOwner has nothing to
        // center against.
        WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        // Cap the width so the view's prose wraps; the content sizes the sheet.
        MaxWidth = 560;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Only a window that is already loaded can own the sheet.
        if (owner is not null && owner.IsLoaded)
        {
            Owner = owner;
        }

        _view = new InstallTokenCreateView(account);
        // One close path: every close request from the view ends here.
        _view.CloseRequested += (_, _) => Close();
        Content = _view;
    }

    /// <summary>Raised when the view has created a token.</summary>
    public event EventHandler? TokenCreated
    {
        // Forwards straight to the view, so handlers attach to the view instance built in the
        // constructor and live as long as it does.
        add => _view.Created += value;
        remove => _view.Created -= value;
    }

    /// <summary>
    /// Shows the create-token sheet over the app. <paramref name="onCreated"/>
    /// runs when the view reports a created token.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The sheet is modal: react to a created token through
    /// <c>TokenCreated</c> or <paramref name="onCreated"/> — returning from
    /// this call only means the sheet closed.
    /// </para>
    /// </remarks>
    public static void Show(Window? owner, IInstallTokenAccount account, Action? onCreated = null)
    {
        try
        {
            var dialog = new InstallTokenDialog(owner, account);
            if (onCreated is not null)
            {
                // Subscribed before ShowDialog, which blocks until the sheet closes; subscribing
                // after it would miss any token created while it was open.
                dialog.TokenCreated += (_, _) => onCreated();
            }

            // Exceptions from the view while the sheet is open also arrive here and get the same
            // log and alert.
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // A construction-time throw must not strand a caller with no
            // breadcrumb: log the cause and fail with user language.
            DiagnosticLogBuffer.Shared.Error("InstallTokens", "The Create install token sheet failed to open", ex);
            ScryDialog.Alert(owner, "Create install token", "That didn't open. Try again.", buttonText: "OK");
        }
    }
}

#if WINDOWS
using System.Windows;
using System.Windows.Controls;

namespace Scry.Views;

/// <summary>The outcome of a diagnostic report, as a dialog (Settings).</summary>
public static class DiagnosticReportDialog
{
    public enum DialogOutcome { Close, TryAgain }

    /// <summary>The report was taken: the share code support asks for.</summary>
    public static void ShowSuccess(Window? owner, string shareCode)
        => ScryDialog.Alert(owner, "Report sent", "Thanks. If you contact support, give them this code:", shareCode);

    /// <summary>The report could not be sent; the user may try again.</summary>
    public static DialogOutcome ShowError(Window? owner, string message, string? detail, bool showSetupConsoleLink)
        => ScryDialog.Confirm(owner, "Couldn't send the report", message, "Try again", "Close", detail: detail)
            ? DialogOutcome.TryAgain : DialogOutcome.Close;
}

/// <summary>The outcome of a diagnostic report, as a sheet over the client window (device list).</summary>
public static class DiagnosticReportView
{
    public static Task ShowSuccessAsync(ModalOverlayHost? sheets, string shareCode)
        => Show(sheets, "Report sent", "Thanks. If you contact support, give them this code:", shareCode);

    public static Task ShowErrorAsync(ModalOverlayHost? sheets, string message, string? detail, bool showSetupConsoleLink)
        => Show(sheets, "Couldn't send the report", message, detail);

    private static Task Show(ModalOverlayHost? sheets, string title, string message, string? detail)
    {
        if (sheets is null) return Task.CompletedTask;
        var column = new StackPanel { Margin = new Thickness(24) };
        column.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.Bold });
        column.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        if (!string.IsNullOrWhiteSpace(detail))
            column.Children.Add(new TextBox { Text = detail, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => sheets.Complete(true);
        column.Children.Add(ok);
        return sheets.ShowSheetAsync(column, maxWidth: 440);
    }
}
#endif

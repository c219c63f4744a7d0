/*
 * Window code-behind that turns closing into hiding unless the app is shutting down, asks the view
 * model to ensure polling once opened, and routes the update button to an interactive update
 * check.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Scry.ViewModels;

namespace Scry.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Closing the window hides it instead of quitting.
        Closing += (_, e) =>
        {
            // Without this early return, a real application shutdown would also be cancelled.
            if (App.IsShuttingDown)
            {
                return;
            }

            e.Cancel = true;
            Hide();
        };

        Opened += (_, _) =>
        {
            (DataContext as MainWindowViewModel)?.EnsurePolling();
        };
    }

    private async void OnCheckForUpdatesClick(object? sender, RoutedEventArgs e)
    {
        await App.CheckForUpdatesInteractiveAsync();
    }
}

/*
 * Hosts the file receive list in a window and turns the view's per-row events into events keyed by
 * transfer id. Saving opens a save dialog and reports either the chosen path or a reason for
 * refusing. Declining and the header's dismiss button also resolve offers with a reason string.
 * The window only raises events and passes rows through to the view; the listener acts on them and
 * calls Render with the new state.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using Scry.Shared.FileTransfer;

namespace Scry.Views;

public partial class HostFileReceiveWindow : Window
{
    /// <summary>
    /// Arguments are the transfer id, the chosen path or null, and a reason string or null; exactly
    /// one of the last two is set.
    /// </summary>
    public event Action<string, string?, string?>? ResolveRequested;
    public event Action<string>? CancelRequested;
    public event Action<string>? DismissRequested;

    public HostFileReceiveWindow()
    {
        InitializeComponent();
        ReceiveView.SaveRequested += OnRowSaveRequested;
        ReceiveView.DeclineRequested += OnRowDeclineRequested;
        ReceiveView.CancelRequested += OnRowCancelRequested;
        ReceiveView.DismissRequested += OnRowDismissRequested;
    }

    public void Render(IReadOnlyList<HostFileReceiveRow> rows) => ReceiveView.Render(rows);

    private void OnRowSaveRequested(HostFileReceiveRow row)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save file",
            FileName = row.Name,
            OverwritePrompt = true,
            AddExtension = false,
            InitialDirectory = ReceiveFolder.Initial()
        };
        // For a file named "report.pdf" the extension is ".pdf", giving the filter "PDF file
        // (*.pdf)|*.pdf|All files (*.*)|*.*"; names without an extension keep the dialog's default
        // filter.
        var ext = Path.GetExtension(row.Name);
        if (!string.IsNullOrEmpty(ext))
        {
            dialog.DefaultExt = ext;
            dialog.Filter = $"{ext.TrimStart('.').ToUpperInvariant()} file (*{ext})|*{ext}|All files (*.*)|*.*";
        }

        bool? result;
        try
        {
            // Any exception thrown while showing the dialog is treated the same as the user
            // closing it, so the offer still gets resolved.
            result = dialog.ShowDialog(this);
        }
        catch
        {
            result = false;
        }

        if (result == true && !string.IsNullOrEmpty(dialog.FileName))
        {
            // The chosen folder is remembered before the resolve event so a later save dialog can
            // open there.
            ReceiveFolder.Remember(dialog.FileName);
            ResolveRequested?.Invoke(row.Id, dialog.FileName, null);
        }
        else
        {
            ResolveRequested?.Invoke(row.Id, null, "save_panel_dismissed");
        }
    }

    private void OnRowDeclineRequested(HostFileReceiveRow row) =>
        ResolveRequested?.Invoke(row.Id, null, "user_cancelled");

    private void OnRowCancelRequested(HostFileReceiveRow row) => CancelRequested?.Invoke(row.Id);

    private void OnRowDismissRequested(HostFileReceiveRow row) => DismissRequested?.Invoke(row.Id);

    private void HeaderDismiss_Click(object sender, RoutedEventArgs e)
    {
        // Terminal rows are dismissed and offered rows are declined; rows in neither state, such
        // as transfers in progress, are left alone. The loop keeps enumerating the list it started
        // with even if a handler re-renders the view.
        foreach (var row in ReceiveView.CurrentRows)
        {
            if (row.IsTerminal)
            {
                DismissRequested?.Invoke(row.Id);
            }
            else if (row.IsOffered)
            {
                ResolveRequested?.Invoke(row.Id, null, "user_cancelled");
            }
        }
    }
}

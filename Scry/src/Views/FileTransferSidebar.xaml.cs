/*
 * The sidebar binds to one FileTransferService through Attach and rebuilds its whole row list from
 * service snapshots whenever the service raises TransfersChanged. Files reach the service three
 * ways: dropping them on the control, clicking the drop card to open a multiselect dialog, or a
 * Paste command carrying a clipboard file list. Each way does nothing unless a service is attached
 * and enabled. Each row's button follows its transfer state: incoming offers get Download,
 * in-flight transfers get Cancel, and the rest get Remove.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Scry.Shared.FileTransfer;
using Scry.Utilities;

namespace Scry.Views;

/// <summary>The file-transfer sidebar: transfer rows + the drop card.</summary>
public partial class FileTransferSidebar : UserControl
{
    /// <summary>
    /// Null before Attach and after Detach; every handler checks it, so input arriving while
    /// unattached is ignored.
    /// </summary>
    private FileTransferService? _service;

    public FileTransferSidebar()
    {
        InitializeComponent();
        // As a preview handler on this control, it sees a Paste routed to the sidebar or any child
        // before the target's own handler runs.
        CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecuted);
    }

    public void Attach(FileTransferService service)
    {
        // Unhooking the previous service first keeps a re-attach from leaving two subscriptions
        // that both call Render.
        if (_service is not null) _service.TransfersChanged -= OnTransfersChanged;
        _service = service;
        _service.TransfersChanged += OnTransfersChanged;
        // Renders at once so the panel shows the current state without waiting for the next change
        // event.
        Render();
    }

    public void Detach()
    {
        if (_service is not null) { _service.TransfersChanged -= OnTransfersChanged; _service = null; }
        Visibility = Visibility.Collapsed;
        // Rows are dropped as well as hidden, so a later Attach starts from an empty panel.
        RowsPanel.Children.Clear();
    }

    /// <summary>
    /// BeginInvoke queues Render on this control's dispatcher without blocking the caller, so the
    /// event can be raised from any thread.
    /// </summary>
    private void OnTransfersChanged() => Dispatcher.BeginInvoke(Render);

    private void Root_DragEnter(object sender, DragEventArgs e) => UpdateDragEffect(e);
    private void Root_DragOver(object sender, DragEventArgs e) => UpdateDragEffect(e);
    private void Root_DragLeave(object sender, DragEventArgs e)
    {
        // Restores the idle look that UpdateDragEffect replaced with the accent highlight.
        DropSlot.BorderBrush = ThemeBrushes.Find(this, "ScrySoftBorderBrush", ThemeBrushes.SoftBorder);
        DropSlot.Background = System.Windows.Media.Brushes.Transparent;
    }

    private void UpdateDragEffect(DragEventArgs e)
    {
        // Only file drops are accepted, and only with an enabled service; anything else gets
        // Effects None, the no-drop cursor.
        var ok = _service is not null && _service.IsEnabled && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        if (ok)
        {
            DropSlot.BorderBrush = ThemeBrushes.Find(this, "ScryAccentBrush", ThemeBrushes.Accent);
            DropSlot.Background = ThemeBrushes.Find(this, "ScryAccentDropBrush", ThemeBrushes.AccentDrop);
        }
        e.Handled = true;
    }

    private void Root_Drop(object sender, DragEventArgs e)
    {
        // The highlight is reset before any check so it clears even when the drop is then ignored.
        DropSlot.BorderBrush = ThemeBrushes.Find(this, "ScrySoftBorderBrush", ThemeBrushes.SoftBorder);
        DropSlot.Background = System.Windows.Media.Brushes.Transparent;
        if (_service is null || !_service.IsEnabled) return;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths is null) return;
        // Each path goes to OfferFile as given; no filtering happens here.
        foreach (var p in paths) _service.OfferFile(p);
    }

    // Mouse-only proxy click → OpenFileDialog multiselect.
    private void DropSlot_Click(object sender, MouseButtonEventArgs e)
    {
        if (_service is null || !_service.IsEnabled) return;
        var dlg = new OpenFileDialog { Title = "Send a file", Multiselect = true, CheckFileExists = true };
        // ShowDialog returns a nullable bool; only an explicit true counts, so cancelling or
        // closing offers nothing.
        if (dlg.ShowDialog() != true) return;
        foreach (var p in dlg.FileNames) _service.OfferFile(p);
    }

    // Paste of copied files is caught here.
    private void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // Any command other than Paste passes through untouched.
        if (!ReferenceEquals(e.Command, ApplicationCommands.Paste)) return;
        if (_service is null || !_service.IsEnabled) return;
        // Clipboard access can throw, for example when another process holds the clipboard; any
        // failure abandons the paste silently and leaves Handled false.
        try
        {
            if (!Clipboard.ContainsFileDropList()) return;
            var list = Clipboard.GetFileDropList();
            for (var i = 0; i < list.Count; i++)
            {
                var p = list[i];
                // Empty entries in the drop list are skipped.
                if (!string.IsNullOrEmpty(p)) _service.OfferFile(p);
            }
            // Handled is set only after a file list was found, so a text paste still reaches a
            // focused text box.
            e.Handled = true;
        }
        catch { }
    }

    private void Render()
    {
        if (_service is null) return;
        // Visibility follows IsEnabled on every render, so disabling the service hides the sidebar
        // at the next change event.
        Visibility = _service.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        if (!_service.IsEnabled) return;

        var outgoing = _service.SnapshotOutgoing();
        var incoming = _service.SnapshotIncoming();
        var active = _service.ActiveCount;

        // Shows active transfers against a fixed limit written here, for example "2/5".
        CountLabel.Text = $"{active}/{5}";
        var refusal = _service.LastRefusal;
        // An empty or null refusal hides the label instead of showing a blank line.
        if (string.IsNullOrEmpty(refusal)) RefusalLabel.Visibility = Visibility.Collapsed;
        else { RefusalLabel.Text = refusal; RefusalLabel.Visibility = Visibility.Visible; }

        // A full rebuild each time, with outgoing rows placed above incoming ones.
        RowsPanel.Children.Clear();
        foreach (var item in outgoing) RowsPanel.Children.Add(BuildRow(item));
        foreach (var item in incoming) RowsPanel.Children.Add(BuildRow(item));
    }

    private FrameworkElement BuildRow(FileTransferService.TransferItem item)
    {
        // Each row is a rounded card holding a three-column header (glyph, name over subtitle,
        // optional button) and, while data moves, a progress bar.
        var border = new Border
        {
            Background = ThemeBrushes.Find(this, "ScrySubtleRowBrush", ThemeBrushes.SubtleRow),
            CornerRadius = (CornerRadius)FindResource("ScryRadiusChip"),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
        };
        var inner = new StackPanel();

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The glyph differs by direction only, not by state.
        var glyph = new TextBlock
        {
            Text = item.Direction == FileTransferService.Direction.Outgoing ? "\uE898" : "\uE896",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("ScryIconFont"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = ThemeBrushes.Find(this, "ScryTextSecondaryBrush", ThemeBrushes.TextSecondary),
        };
        Grid.SetColumn(glyph, 0);
        headerGrid.Children.Add(glyph);

        var labels = new StackPanel {VerticalAlignment = VerticalAlignment.Center};
        labels.Children.Add(new TextBlock
        {
            Text = item.Name,
            Style = (Style)FindResource("ScryCaption"),
            Foreground = ThemeBrushes.Find(this, "ScryTextPrimaryBrush", ThemeBrushes.TextPrimary),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        labels.Children.Add(new TextBlock
        {
            Text = Subtitle(item),
            Style = (Style)FindResource("ScryCaption"),
            Foreground = SubtitleBrush(item),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(labels, 1);
        headerGrid.Children.Add(labels);

        var action = BuildAction(item);
        if (action is not null)
        {
            Grid.SetColumn(action, 2);
            headerGrid.Children.Add(action);
        }
        inner.Children.Add(headerGrid);

        // Maximum 1 means Progress is read as a fraction; for example, 0.25 fills a quarter of the
        // bar.
        if (item.State is FileTransferService.TransferStateKind.Sending
            or FileTransferService.TransferStateKind.Receiving)
        {
            inner.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = item.Progress,
                Margin = new Thickness(0, 6, 0, 0),
            });
        }

        border.Child = inner;
        return border;
    }

    private FrameworkElement? BuildAction(FileTransferService.TransferItem item)
    {
        // Case order matters: the guarded incoming-Offered case must come first, so outgoing
        // offers fall through to Cancel.
        switch (item.State)
        {
            case FileTransferService.TransferStateKind.Offered when item.Direction == FileTransferService.Direction.Incoming:
                var dl = new Button
                {
                    Content = "Download",
                    Style = (Style)FindResource("ScryCompactSecondaryButton"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = item.Id,
                };
                // The lambda captures this row's item, so each button acts on its own transfer.
                dl.Click += (_, _) => StartDownload(item);
                return dl;
            case FileTransferService.TransferStateKind.Offered:
            case FileTransferService.TransferStateKind.Accepted:
            case FileTransferService.TransferStateKind.Sending:
            case FileTransferService.TransferStateKind.Saving:
            case FileTransferService.TransferStateKind.Receiving:
                var cancel = new Button
                {
                    Content = "\uE711",
                    Style = (Style)FindResource("ScryIconButton"),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Cancel",
                    Tag = item.Id,
                };
                AutomationProperties.SetName(cancel, "Cancel");
                // The null-conditional call makes a click after Detach do nothing.
                cancel.Click += (_, _) => _service?.Cancel(item.Id, "user_cancel");
                return cancel;
            // Every state not listed above gets Remove, which drops the slot from the service.
            default:
                var dismiss = new Button
                {
                    Content = "\uE74D",
                    Style = (Style)FindResource("ScryIconButton"),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Remove",
                    Tag = item.Id,
                };
                AutomationProperties.SetName(dismiss, "Remove");
                dismiss.Click += (_, _) => _service?.RemoveSlot(item.Id);
                return dismiss;
        }
    }

    /// <summary>
    /// Declining when the dialog is dismissed keeps an incoming offer from waiting on an abandoned
    /// prompt.
    /// </summary>
    private void StartDownload(FileTransferService.TransferItem item)
    {
        if (_service is null) return;
        var dlg = new SaveFileDialog
        {
            Title = "Save file",
            FileName = item.Name,
            OverwritePrompt = true,
            InitialDirectory = ReceiveFolder.Initial(),
        };
        var ext = System.IO.Path.GetExtension(item.Name);
        if (!string.IsNullOrEmpty(ext))
        {
            dlg.DefaultExt = ext;
            // For "report.pdf", ext is ".pdf" and the filter becomes "PDF file (*.pdf)|*.pdf|All
            // files (*.*)|*.*".
            dlg.Filter = $"{ext.TrimStart('.').ToUpperInvariant()} file (*{ext})|*{ext}|All files (*.*)|*.*";
        }
        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.FileName))
        {
            // The chosen folder is stored before accepting, so the next save dialog opens there.
            ReceiveFolder.Remember(dlg.FileName);
            _service.AcceptOffer(item.Id, dlg.FileName);
        }
        else
        {
            _service.DeclineOffer(item.Id, "save_panel_dismissed");
        }
    }

    private static string Subtitle(FileTransferService.TransferItem item)
        => FileTransferDisplay.Subtitle(item);

    private System.Windows.Media.Brush SubtitleBrush(FileTransferService.TransferItem item)
    {
        // The theme key comes from FileTransferDisplay; the built-in brush is used when the theme
        // lacks that key, and unknown keys fall back to the secondary text brush.
        var key = FileTransferDisplay.SubtitleBrushKey(item);
        var fallback = key switch
        {
            "ScrySuccessBrush" => ThemeBrushes.Success,
            "ScryWarningBrush" => ThemeBrushes.Warning,
            "ScryErrorBrush" => ThemeBrushes.Error,
            _ => ThemeBrushes.TextSecondary,
        };
        return ThemeBrushes.Find(this, key, fallback);
    }
}

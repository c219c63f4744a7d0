// Stand-in for the maker's WPF widget library ("Report a problem" link of the money screens), written from this project's
// calls. The stand-in uploads nothing: the link is offered only when the host has set a report sender.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BravelyAccount.Diagnostics
{
    /// <summary>The colours the report link's confirmation is drawn with.</summary>
    public sealed record ManualReportPalette(Brush Background, Brush Foreground, Brush Muted, LinearGradientBrush Accent, Brush OnAccent);

    public enum ManualReportState { Idle, Sending, Sent, Failed }

    /// <summary>One control's report action: its state, and a notice when the state changes.</summary>
    public sealed class ManualReportAction
    {
        public ManualReportState State { get; private set; }

        public event Action? Changed;

        internal void Set(ManualReportState state)
        {
            State = state;
            Changed?.Invoke();
        }
    }

    public static class WpfManualReport
    {
        /// <summary>Sends a manual report (true when it was taken); null = no report link.</summary>
        public static Func<CancellationToken, Task<bool>>? Sender { get; set; }

        public static ManualReportAction NewAction() => new();

        /// <summary>Repaints <paramref name="owner"/> on the UI thread whenever the action's state changes.</summary>
        public static void Follow(FrameworkElement owner, ManualReportAction action, Action repaint)
            => action.Changed += () => owner.Dispatcher.BeginInvoke(repaint);

        /// <summary>The "Report a problem" link in its current state, or null when no sender is set.</summary>
        public static Hyperlink? Link(FrameworkElement owner, ManualReportAction action, Brush muted, Func<ManualReportPalette?> palette)
        {
            if (Sender is not { } send) return null;
            var text = action.State switch
            {
                ManualReportState.Sending => "Sending report…",
                ManualReportState.Sent => "Report sent",
                ManualReportState.Failed => "Report failed, try again",
                _ => "Report a problem",
            };
            var link = new Hyperlink(new Run(text))
            {
                TextDecorations = new TextDecorationCollection(), Foreground = muted,
                IsEnabled = action.State is not (ManualReportState.Sending or ManualReportState.Sent),
            };
            link.Click += async (_, _) =>
            {
                action.Set(ManualReportState.Sending);
                bool ok;
                try { ok = await send(CancellationToken.None).ConfigureAwait(true); }
                catch (Exception) { ok = false; }
                action.Set(ok ? ManualReportState.Sent : ManualReportState.Failed);
            };
            return link;
        }
    }
}

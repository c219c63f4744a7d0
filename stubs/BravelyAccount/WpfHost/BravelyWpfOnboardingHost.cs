// Stand-in for the maker's WPF onboarding host, written from this project's calls: it draws each experience step in
// the host's layer panel with the GalviRex widgets (cross-device card, guided spotlight overlay) and ends the step
// when the user continues or skips (a guided step also ends on its signal, through the flow's cancellation).
using System.Windows;
using System.Windows.Controls;
using BravelyAccount.Offer;
using GalviRex;

namespace BravelyAccount.Onboarding;

public sealed class BravelyWpfOnboardingHost(Panel layer, FrameworkElement? anchorRoot, OfferTheme theme, BravelySurfaceTheme surfaceTheme)
{
    private readonly Dictionary<string, (FrameworkElement Element, int Radius)> _anchors = new(StringComparer.Ordinal);
    private UIElement? _current;
    private double _cardWidth = 460;

    /// <summary>Sends the download link for a desktop platform; true when it went.</summary>
    public Func<object?, DesktopPlatform, CancellationToken, Task<bool>>? SendDownloadEmailForPlatformAsync { get; set; }

    public bool HostIsLight { get; set; }

    public void RegisterAnchor(string id, FrameworkElement element, int cornerRadius) => _anchors[id] = (element, cornerRadius);

    public void UnregisterAnchor(string id) => _anchors.Remove(id);

    public void Resize(OnboardingStepSize size)
    {
        _cardWidth = size switch { OnboardingStepSize.Compact => 380, OnboardingStepSize.Large => 560, _ => 460 };
        if (_current is FrameworkElement card && _current is BravelyCrossDeviceStep) card.MaxWidth = _cardWidth;
    }

    /// <summary>The anchor's bounds in the layer's coordinates; null when unknown or not shown.</summary>
    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        if (!_anchors.TryGetValue(anchor.Id, out var a) || !a.Element.IsVisible || !layer.IsAncestorOf(a.Element) && anchorRoot?.IsAncestorOf(a.Element) != true)
            return null;
        var box = a.Element.TransformToVisual(layer).TransformBounds(new Rect(0, 0, a.Element.ActualWidth, a.Element.ActualHeight));
        return new AnchorRect(box.X, box.Y, box.Width, box.Height, a.Radius);
    }

    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        var done = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var step = context.Step;
        var progress = $"Step {context.Index + 1} of {context.Count}";
        UIElement card;
        if (step.Kind == ExperienceStepKind.CrossDevice)
        {
            var cross = new BravelyCrossDeviceStep
            {
                AppName = context.Config.AppName, AppSlug = context.Config.AppSlug, Target = step.Target, ShowSkip = !step.Required,
                AppTheme = theme, SurfaceTheme = surfaceTheme, PresentAsCard = true, HostIsLight = HostIsLight,
                ProgressText = progress, StepIndex = context.Index, StepCount = context.Count, MaxWidth = _cardWidth,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            cross.EmailMeRequested += async (_, _) =>
            {
                if (SendDownloadEmailForPlatformAsync is not { } send) { cross.EmailState = CrossDeviceEmailState.Unavailable; return; }
                cross.EmailState = CrossDeviceEmailState.Sending;
                bool sent;
                try { sent = await send(this, cross.SelectedDesktopPlatform, ct).ConfigureAwait(true); }
                catch (Exception ex) when (ex is not OperationCanceledException) { sent = false; }
                cross.EmailState = sent ? CrossDeviceEmailState.Sent : CrossDeviceEmailState.Unavailable;
            };
            cross.ContinueRequested += (_, _) => done.TrySetResult(ExperienceStepOutcome.Completed);
            cross.SkipRequested += (_, _) => done.TrySetResult(ExperienceStepOutcome.Skipped);
            card = cross;
        }
        else
        {
            var guided = new BravelyGuidedStepOverlay
            {
                Title = step.Title, Ask = step.Ask ?? string.Empty, ProgressText = progress, StepIndex = context.Index, StepCount = context.Count,
                ShowSkip = !step.Required, AppTheme = theme, SurfaceTheme = surfaceTheme, HostIsLight = HostIsLight,
                AnchorFrame = step.Spotlight is { } spot ? AnchorFrame(spot) : null,
            };
            guided.SkipRequested += (_, _) => done.TrySetResult(ExperienceStepOutcome.Skipped);
            card = guided;
        }
        Show(card);
        var registration = ct.Register(() => done.TrySetCanceled(ct));
        done.Task.ContinueWith(_ => { registration.Dispose(); layer.Dispatcher.BeginInvoke(() => Remove(card)); }, TaskScheduler.Default);
        return done.Task;
    }

    public void Dismiss()
    {
        if (_current is { } card) Remove(card);
    }

    private void Show(UIElement card)
    {
        Dismiss();
        _current = card;
        layer.Children.Add(card);
    }

    private void Remove(UIElement card)
    {
        layer.Children.Remove(card);
        if (ReferenceEquals(_current, card)) _current = null;
    }
}

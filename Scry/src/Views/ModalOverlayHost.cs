/*
 * Shows modal sheets over a window, one at a time, in first-in first-out order. Each
 * ShowSheetAsync call gets a task that resolves when Complete runs for that sheet. The first shown
 * sheet builds an overlay: a scrim button and a scrolling card added to the window's root Panel.
 * While a sheet is up, the panel's other children lose hit testing and tab navigation, and their
 * saved values are restored once the queue empties. Escape, scrim clicks and Enter go through the
 * active content's ISheetContent members. Completion fades the overlay, detaches and disposes the
 * content, then shows the next sheet. Closing the window resolves every sheet as cancelled.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// Value is meaningful only when Confirmed; Cancel carries default(T).
/// </summary>
public readonly struct SheetResult<T>
{
    public bool Confirmed { get; }

    public T? Value { get; }

    private SheetResult(bool ok, T? v)
    {
        Confirmed = ok;
        Value = v;
    }

    public static SheetResult<T> Ok(T value) => new(true, value);

    public static SheetResult<T> Cancel() => new(false, default);
}

public sealed class ModalOverlayHost
{
    /// <summary>
    /// Places the overlay above root-panel siblings whose ZIndex is lower.
    /// </summary>
    private const int ModalZIndex = 900;

    private readonly Window _host;

    private Grid? _modalRoot;

    private Button? _scrim;

    private Border? _card;

    private ContentControl? _cardHost;

    /// <summary>
    /// Complete resolves the caller's task with the confirmed flag.
    /// </summary>
    private sealed class PendingSheet
    {
        public required FrameworkElement Content { get; init; }

        public required Action<bool> Complete { get; init; }

        public bool DismissOnScrim { get; init; }

        public double? MaxWidth { get; init; }

        public ISheetContent? AsSheetContent => Content as ISheetContent;
    }

    /// <summary>
    /// Non-null from PumpQueue until Complete or window close. PumpQueue will not show another
    /// sheet while it is set.
    /// </summary>
    private PendingSheet? _active;

    private readonly Queue<PendingSheet> _pending = new();

    /// <summary>
    /// Background children's original hit-test and tab values, captured only once so a repeated
    /// disable cannot record already-suppressed values.
    /// </summary>
    private readonly Dictionary<UIElement, (bool Hit, KeyboardNavigationMode Tab)> _suppressedBackground = new();

    public ModalOverlayHost(Window host)
    {
        _host = host;
        _host.Closed += OnHostClosed;
        _host.SizeChanged += OnHostSizeChanged;
        _host.PreviewKeyDown += OnHostPreviewKeyDown;
    }

    public bool IsShowing => _active is not null;

    public Task<SheetResult<T>> ShowSheetAsync<T>(
        FrameworkElement content,
        Func<T> resultSelector,
        bool dismissOnScrim = true,
        double? maxWidth = null)
    {
        // With asynchronous continuations, the awaiting code does not run inline inside Complete
        // before the exit animation and queue pumping are set up.
        var tcs = new TaskCompletionSource<SheetResult<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sheet = new PendingSheet
        {
            Content = content,
            DismissOnScrim = dismissOnScrim,
            MaxWidth = maxWidth,
            Complete = confirmed =>
            {
                try
                {
                    // resultSelector runs only on confirmation, at completion time, while the
                    // content is still attached and undisposed. If it throws, the task faults and
                    // the exception is rethrown for Complete to log.
                    tcs.TrySetResult(confirmed ? SheetResult<T>.Ok(resultSelector()) : SheetResult<T>.Cancel());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                    throw;
                }
            },
        };
        Enqueue(sheet);
        return tcs.Task;
    }

    public Task<bool> ShowSheetAsync(
        FrameworkElement content,
        bool dismissOnScrim = true,
        double? maxWidth = null)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sheet = new PendingSheet
        {
            Content = content,
            DismissOnScrim = dismissOnScrim,
            MaxWidth = maxWidth,
            Complete = confirmed => tcs.TrySetResult(confirmed),
        };
        Enqueue(sheet);
        return tcs.Task;
    }

    public void Complete(bool confirmed = true)
    {
        // Sheet state is touched only on the dispatcher thread, so calls from other threads are
        // re-posted there.
        if (!_host.Dispatcher.CheckAccess())
        {
            _host.Dispatcher.BeginInvoke(() => Complete(confirmed));
            return;
        }

        var finishing = _active;
        if (finishing is null) return;
        // _active is cleared before the completer runs, so a Complete call made from inside the
        // completer finds nothing active and returns.
        _active = null;

        try
        {
            finishing.Complete(confirmed);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ModalOverlayHost", "Sheet completer threw", ex);
        }

        BeginExit(() =>
        {
            // A sheet enqueued during the fade is activated at once. Its content is kept in that
            // case, and only this sheet's own content is detached.
            if (_active is null && _cardHost is not null && ReferenceEquals(_cardHost.Content, finishing.Content))
            {
                _cardHost.Content = null;
            }
            if (finishing.Content is IDisposable disposable)
            {
                try
                {
                    disposable.Dispose();
                }
                catch
                {
                }
            }
            PumpQueue();
        });
    }

    private void Enqueue(PendingSheet sheet)
    {
        if (!_host.Dispatcher.CheckAccess())
        {
            _host.Dispatcher.BeginInvoke(() => Enqueue(sheet));
            return;
        }

        _pending.Enqueue(sheet);
        if (_active is null)
        {
            PumpQueue();
        }
    }

    /// <summary>
    /// Activates the next queued sheet, or, when the queue is empty, restores the background and
    /// hides the overlay.
    /// </summary>
    private void PumpQueue()
    {
        if (_active is not null) return;

        if (_pending.Count == 0)
        {
            SetBackgroundEnabled(true);
            if (_modalRoot is not null)
            {
                _modalRoot.Visibility = Visibility.Collapsed;
            }
            return;
        }

        var next = _pending.Dequeue();

        // If the window cannot host the overlay, this sheet resolves as cancelled and the
        // recursion moves on to the next one.
        if (!EnsureHost())
        {
            DiagnosticLogBuffer.Shared.Warn("ModalOverlayHost", $"Host '{_host.GetType().Name}' has no Panel root; cannot host sheet (resolved as cancel).", null);
            try
            {
                next.Complete(false);
            }
            catch
            {
            }
            PumpQueue();
            return;
        }

        _active = next;
        // With no MaxWidth, the card width is unlimited.
        _card!.MaxWidth = next.MaxWidth ?? double.PositiveInfinity;
        _scrim!.IsHitTestVisible = true;
        if (next.AsSheetContent is { } seam)
        {
            seam.Host = this;
        }
        _cardHost!.Content = next.Content;
        _modalRoot!.Visibility = Visibility.Visible;
        SetBackgroundEnabled(false);
        ClampCardHeight();
        BeginEnter();

        // Focus is deferred to Input priority, after the content is in place. It goes to the
        // content's InitialFocus or to the first focusable element, and failures are ignored.
        _host.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (next.AsSheetContent?.InitialFocus is { } seamFocus)
                {
                    seamFocus.Focus();
                }
                else
                {
                    next.Content.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
            }
            catch
            {
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private bool EnsureHost()
    {
        if (_modalRoot is not null) return true;

        // The overlay can only be added as a child of a Panel that is the window's content.
        if (_host.Content is not Panel root) return false;

        // The scrim is a Button so it gets Click, and it is not focusable so Tab skips it. The
        // fallback brush is black with alpha 153 out of 255, about 60%.
        _scrim = new Button
        {
            Background = (Brush)(_host.TryFindResource("ScryOverlayScrimBrush")
                                 ?? new SolidColorBrush(Color.FromArgb(153, 0, 0, 0))),
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = Cursors.Arrow,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Template = BuildScrimTemplate(),
        };
        _scrim.Click += OnScrimClick;

        _cardHost = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        _card = new Border
        {
            Style = _host.TryFindResource("ScryModalSurface") as Style,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            Child = _cardHost,
        };

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = _card,
            Focusable = false,
        };

        _modalRoot = new Grid
        {
            Visibility = Visibility.Collapsed,
        };
        _modalRoot.Children.Add(_scrim);
        _modalRoot.Children.Add(scroller);
        // Maximum spans make the overlay cover every row and column when the root is a Grid. Other
        // panels ignore these properties.
        Grid.SetRowSpan(_modalRoot, int.MaxValue);
        Grid.SetColumnSpan(_modalRoot, int.MaxValue);
        Panel.SetZIndex(_modalRoot, ModalZIndex);

        root.Children.Add(_modalRoot);
        return true;
    }

    /// <summary>
    /// The template is a bare Border bound to the button's Background, so no button chrome or hover
    /// visuals appear.
    /// </summary>
    private static ControlTemplate BuildScrimTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        template.VisualTree = border;
        return template;
    }

    private void OnScrimClick(object sender, RoutedEventArgs e)
    {
        var sheet = _active;
        if (sheet is null) return;
        if (!sheet.DismissOnScrim) return;
        RequestCancel();
    }

    private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var sheet = _active;
        if (sheet is null) return;

        // Escape is always consumed while a sheet is up, even if the content vetoes the cancel.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RequestCancel();
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter is consumed only when the content accepts it. Content without ISheetContent
            // leaves Enter unhandled.
            if (sheet.AsSheetContent?.OnDefaultAction() == true)
            {
                e.Handled = true;
            }
            return;
        }

        // Keys whose source lies outside the overlay are swallowed in the tunnelling phase, so the
        // background cannot be driven from the keyboard.
        if (_modalRoot is { } modalRoot && e.OriginalSource is Visual originalVisual
            && !modalRoot.IsAncestorOf(originalVisual))
        {
            e.Handled = true;
        }
    }

    private void RequestCancel()
    {
        var sheet = _active;
        if (sheet is null) return;
        // Content can veto the cancel. Content without ISheetContent never vetoes.
        if (sheet.AsSheetContent?.OnCancelRequested() == false) return;
        Complete(false);
    }

    private void SetBackgroundEnabled(bool enabled)
    {
        if (enabled)
        {
            foreach (var kvp in _suppressedBackground)
            {
                var (element, (hit, tab)) = kvp;
                element.IsHitTestVisible = hit;
                KeyboardNavigation.SetTabNavigation(element, tab);
            }
            _suppressedBackground.Clear();
            return;
        }

        // Only direct children of the root panel are suppressed, and the overlay itself is
        // skipped.
        if (_host.Content is not Panel root) return;
        foreach (var child in root.Children)
        {
            if (ReferenceEquals(child, _modalRoot)) continue;
            if (child is not UIElement element) continue;

            if (!_suppressedBackground.ContainsKey(element))
            {
                _suppressedBackground[element] = (
                    element.IsHitTestVisible,
                    KeyboardNavigation.GetTabNavigation(element));
            }
            element.IsHitTestVisible = false;
            KeyboardNavigation.SetTabNavigation(element, KeyboardNavigationMode.None);
        }
    }

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClampCardHeight();
    }

    private void ClampCardHeight()
    {
        if (_card is null) return;
        // The 48 matches the card's 24 margin on top and bottom. A 600-high window caps the card
        // at 552. At 148 or less, the cap is at most 100, so the card is left unlimited.
        double cap = _host.ActualHeight - 48;
        _card.MaxHeight = cap > 100 ? cap : double.PositiveInfinity;
    }

    private void BeginEnter()
    {
        // The overlay fades in over 140 ms while the card scales up from 96%. If the animation
        // throws, opacity is forced to 1 so the sheet is not left invisible.
        if (_modalRoot is null || _card is null) return;
        try
        {
            _modalRoot.Opacity = 0;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            var scaleTransform = new ScaleTransform(0.96, 0.96);
            _card.RenderTransformOrigin = new Point(0.5, 0.5);
            _card.RenderTransform = scaleTransform;
            var scale = new DoubleAnimation(0.96, 1.0, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            _modalRoot.BeginAnimation(UIElement.OpacityProperty, fade);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }
        catch
        {
            if (_modalRoot is not null) _modalRoot.Opacity = 1;
        }
    }

    /// <summary>
    /// onDone always runs, either when the 110 ms fade completes or immediately when there is no
    /// overlay or the animation throws, so the queue keeps advancing.
    /// </summary>
    private void BeginExit(Action onDone)
    {
        if (_modalRoot is null)
        {
            onDone();
            return;
        }
        try
        {
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(110))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            };
            fade.Completed += (_, _) => onDone();
            _modalRoot.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch
        {
            onDone();
        }
    }

    /// <summary>
    /// Unsubscribes from the window and resolves the active and all queued sheets as cancelled,
    /// with no exit animation. Exceptions from completers are ignored.
    /// </summary>
    private void OnHostClosed(object? sender, EventArgs e)
    {
        _host.Closed -= OnHostClosed;
        _host.SizeChanged -= OnHostSizeChanged;
        _host.PreviewKeyDown -= OnHostPreviewKeyDown;

        var finishing = _active;
        _active = null;
        if (finishing is not null)
        {
            try { finishing.Complete(false); } catch { }
        }
        while (_pending.Count > 0)
        {
            var pending = _pending.Dequeue();
            try { pending.Complete(false); } catch { }
        }
    }
}

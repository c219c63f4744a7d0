// Stand-in for the maker's GTK widget library (BravelyAccountGtk): the GTK helpers, written from this project's calls.
using System.Reflection;
using BravelyAccount.Offer;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>Small GTK helpers shared by the account screens and the app's own widgets.</summary>
public static class GtkUi
{
    /// <summary>No construct properties: the base for Box subclasses, configured after with <see cref="ConfigureBox"/>.</summary>
    public static GObject.ConstructArgument[] NoArgs => [];

    public static Box Box(Orientation orientation, int spacing = 0) => global::Gtk.Box.New(orientation, spacing);

    public static void ConfigureBox(Box box, Orientation orientation, int spacing)
    {
        box.SetOrientation(orientation);
        box.SetSpacing(spacing);
    }

    /// <summary>Adds <paramref name="css"/> to this widget's own style context (it styles the widget itself, not its children).</summary>
    public static void AddInlineCss(Widget widget, string css, int priority = 600)
    {
        var provider = CssProvider.New();
        provider.LoadFromData(css, System.Text.Encoding.UTF8.GetByteCount(css));
        widget.GetStyleContext().AddProvider(provider, (uint)priority);
    }

    /// <summary>A start-aligned label leading a row; <paramref name="expand"/> pushes the rest of the row to the end.</summary>
    public static Widget LeadLabel(string text, bool expand)
    {
        var label = Label.New(text);
        label.Halign = Align.Start;
        label.Xalign = 0;
        label.Hexpand = expand;
        return label;
    }

    /// <summary>The texture in the manifest resource <paramref name="name"/>, or null when it is missing or unreadable.</summary>
    public static Gdk.Texture? LoadEmbeddedTexture(Assembly assembly, string name)
    {
        try
        {
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) return null;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return Gdk.Texture.NewFromBytes(GLib.Bytes.New(buffer.ToArray()));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The app-wide stylesheet of the account screens in the product's accent.</summary>
    public static string BuildAppCss(OfferTheme theme, bool light)
    {
        string accent = theme.Accent;
        string text = light ? "#18181B" : "#FFFFFF";
        string surface = light ? "#FFFFFF" : "#18181B";
        return $$"""
            window, .bravely-screen { background-color: {{surface}}; color: {{text}}; }
            .bravely-title { font-size: 24px; font-weight: 700; color: {{text}}; }
            .bravely-body { color: {{text}}; }
            .muted { opacity: 0.68; }
            .h2 { font-size: 18px; font-weight: 700; }
            .bravely-error { color: #FF3B30; }
            button.cta-loud, button.bravely-primary { background: {{accent}}; color: #0B0716; font-weight: 700; }
            button.cta-ghost { background: transparent; }
            button.bravely-provider { background: #2A2A31; color: #FFFFFF; }
            .bravely-card { border: 1px solid alpha({{accent}}, 0.5); border-radius: 10px; padding: 12px; }
            """;
    }
}

/// <summary>Runs work on the GTK main loop (the default GLib main context).</summary>
public static class UiDispatcher
{
    /// <summary>True on the thread that owns the default main context (the running GTK loop).</summary>
    public static bool IsOnUiThread => GLib.MainContext.Default().IsOwner();

    /// <summary>Queues <paramref name="action"/> on the main loop; a failure is written to stderr, never thrown into GLib.</summary>
    public static void Post(Action action)
    {
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("UiDispatcher: posted action failed: " + ex); }
            return false;
        });
    }

    public static Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    /// <summary>Runs <paramref name="func"/> on the main loop (inline when already there) and gives its result.</summary>
    public static Task<T> InvokeAsync<T>(Func<T> func)
    {
        if (IsOnUiThread)
        {
            try { return Task.FromResult(func()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
            return false;
        });
        return done.Task;
    }
}

/// <summary>A repeating main-loop timer: <see cref="Tick"/> every <see cref="Interval"/> between Start and Stop.</summary>
public sealed class UiTimer
{
    private int _generation;
    private bool _running;

    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

    public event Action? Tick;

    public void Start()
    {
        if (_running) return;
        _running = true;
        int generation = ++_generation;
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, (uint)Math.Max(1, Interval.TotalMilliseconds), () =>
        {
            // A Stop (or a Stop and Start) since this source was added ends it.
            if (!_running || generation != _generation) return false;
            try { Tick?.Invoke(); }
            catch (Exception ex) { Console.Error.WriteLine("UiTimer: tick failed: " + ex); }
            return true;
        });
    }

    public void Stop() => _running = false;
}

/// <summary>Whether the marketing-consent box starts ticked: only where the device is set up for the United States.</summary>
public static class MarketingConsentDefaults
{
    public static bool IsUnitedStatesDevice()
    {
        string? locale = Environment.GetEnvironmentVariable("LC_ALL") ?? Environment.GetEnvironmentVariable("LANG");
        if (!string.IsNullOrEmpty(locale) && locale.Contains("_US", StringComparison.OrdinalIgnoreCase)) return true;
        return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName == "US";
    }
}

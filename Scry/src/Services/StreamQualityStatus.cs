using System.Collections.Generic;

namespace Scry.Services;

/// <summary>
/// The one line per side that says what quality is actually running, plus the strings it is built
/// from.
/// </summary>
/// <remarks>
/// <para>
/// The viewer and the host say what they are doing <em>right now</em> rather than what the user asked
/// for: those differ, because a peer can refuse a value. So this holds the real values and the window
/// reads the formatted line.
/// </para>
/// <para>
/// GTK-free, and raisable from whatever thread the caller is on: the window marshals back onto the UI
/// thread itself.
/// </para>
/// </remarks>
public sealed class StreamQualityStatus
{
    /// <summary>The instance both sides share.</summary>
    public static StreamQualityStatus Shared { get; } = new();

    /// <summary>
    /// The lock guards only the text; the event is raised outside it so a handler that reads Text
    /// cannot deadlock against Set.
    /// </summary>
    private readonly object _gate = new();
    private string? _text;

    /// <summary>Raised after the text changes, on whichever thread changed it.</summary>
    public event System.Action? Changed;

    /// <summary>What the window beside the video says. Null until the first <see cref="Set"/>.</summary>
    public string? Text
    {
        get
        {
            lock (_gate)
            {
                return _text;
            }
        }
    }

    /// <summary>
    /// Replaces the text. An empty <paramref name="text"/> clears it, which is what "disconnected"
    /// means: an old session's quality must not linger on the next screen.
    /// </summary>
    public void Set(string text)
    {
        lock (_gate)
        {
            // Setting the same text again raises nothing, so repeated identical reports do not
            // redraw the window.
            if (string.Equals(_text, text, System.StringComparison.Ordinal))
            {
                return;
            }

            _text = text;
        }

        // The handler runs after the lock is released and on the setter's thread; two quick Sets
        // can therefore notify out of order, but each reader sees the latest text.
        try
        {
            Changed?.Invoke();
        }
        catch
        {
            // A handler that threw must not take the caller down with it.
        }
    }

    // ---------------------------------------------------------------- text

    /// <summary>What the host says the moment a session starts, before any negotiation.</summary>
    public static string SessionStart(StreamQualitySettings s) =>
        $"{s.Preset.DisplayName()}: {s.Summary}.";

    /// <summary>The line after a change applied on the host.</summary>
    public static string Saved(StreamQualitySettings s) =>
        $"Saved {s.Summary}.";

    /// <summary>The line after Native Fit takes its size from the viewer that asked for it.</summary>
    public static string NativeFitMatched(StreamQualitySettings s) =>
        $"Native Fit matched this viewer: {s.Summary}.";

    /// <summary>
    /// The line after the host answers a change. <paramref name="sent"/> is what the viewer asked for;
    /// the remaining arguments are what the host says it is doing, so a refused field shows its real
    /// value rather than the request.
    /// </summary>
    public static string Ack(
        StreamQualitySettings sent,
        bool accepted,
        IReadOnlyList<string> notes,
        int? maxDimension,
        int? fps,
        int? maxBitrateBps,
        string level)
    {
        // Notes are appended to both the refused and the applied line, each separated by one
        // space.
        var tail = notes.Count > 0 ? " " + string.Join(" ", notes) : string.Empty;

        if (!accepted)
        {
            return "Host could not apply stream settings." + tail;
        }

        // A blank level from the host keeps the requested level, so the line never shows an empty
        // level.
        var applied = sent with
        {
            H264Level = string.IsNullOrWhiteSpace(level) ? sent.H264Level : level,
        };

        // Each field the host left null falls back to the request; for example a host answering
        // only fps 24 shows the sent dimension and bitrate with 24 fps.
        var running = applied.Describe(
            maxDimension: maxDimension ?? sent.MaxDimension,
            fps: fps ?? sent.Fps,
            maxBitrateBps: maxBitrateBps ?? sent.MaxBitrateBps);

        return $"Host applied {running}.{tail}";
    }
}

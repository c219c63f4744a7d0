using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Scry.Client;

/// <summary>
/// Display Arrange: pure state and geometry. Nothing here reaches the UI or the network.
/// </summary>
public static partial class DisplayArrange
{
    public const string Feature = "display_arrange_v1";
    public const string RequestEvent = "display_arrange_request";
    public const string StateEvent = "display_arrange_state";

    /// <summary>
    /// The geometry bound: a display placed further out than this is not a valid spot.
    /// </summary>
    public const int MaxCoordinate = 32768;

    public const string MenuItem = "Arrange displays…";
    public const string Title = "Arrange displays";
    public const string HelpLine = "Drag the displays to match how they sit on your desk. The display with the white bar is the main one.";

    public const string Arranging = "Arranging…";
    public const string MakeMain = "Make main";
    public const string Apply = "Apply";
    public const string Undo = "Undo";
    public const string Done = "Done";
    public const string ShowingTag = "Showing";
    public const string SecondWindowTag = "Second window";

    /// <summary>
    /// Result details from the host; <see cref="DetailText"/> turns them into plain text.
    /// </summary>
    public const string Support = "support";
    public const string Stale = "stale";
    public const string Overlap = "overlap";
    public const string Apart = "apart";
    public const string Busy = "busy";
    public const string Failed = "failed";

    /// <summary>Upper bound for any result `detail` the session keeps.</summary>
    private const int MaxDetail = 64;

    /// <summary>
    /// A plain name for the computer the layout belongs to.
    /// </summary>
    public static string OtherComputer(string hostPlatform) => hostPlatform switch
    {
        "mac" => "the other Mac",
        "windows" => "the other PC",
        _ => "the other computer",
    };

    /// <summary>
    /// The plain message for a result detail. Unknown details name the other computer.
    /// </summary>
    public static string DetailText(string detail, string hostPlatform)
    {
        var host = OtherComputer(hostPlatform);
        return detail switch
        {
            Support => "Not available in a support session.",
            Stale => "The displays changed. Try again.",
            Overlap => "Two displays can't overlap.",
            Apart => "Each display needs to touch another one.",
            Busy => "Turn off Fill My Screen first.",
            _ => $"Couldn't arrange the displays on {host}.",
        };
    }

    /// <summary>
    /// <paramref name="d"/>'s width × height on one line.
    /// </summary>
    public static string SizeText(ArrangeDisplay d) => HostResolution.SizeLabel(d.Width, d.Height);

    /// <summary>
    /// The name a display carries, or "Display &lt;id&gt;" when it has none.
    /// </summary>
    public static string NameOf(ArrangeDisplay d) =>
        string.IsNullOrWhiteSpace(d.Name) ? $"Display {d.Id}" : d.Name.Trim();

    /// <summary>
    /// Arrange needs the negotiated token AND a current inventory with at least two displays.
    /// </summary>
    public static bool CanArrange(IReadOnlyCollection<string>? features, ArrangeLayout? layout) =>
        HostResolution.HasToken(features, Feature) && layout is { } l && l.Displays.Count >= 2;

    /// <summary>
    /// <paramref name="value"/> as an int, only for a finite JSON number within range.
    /// </summary>
    private static bool Int(JsonElement o, string name, out int value)
    {
        value = 0;
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        if (!v.TryGetDouble(out var d) || !double.IsFinite(d))
        {
            return false;
        }

        // The bound keeps the rounded value inside int range, so the cast below never overflows.
        if (Math.Abs(d) > 536870911.75)
        {
            return false;
        }

        // A half rounds away from zero: 2.5 becomes 3 and -2.5 becomes -3.
        value = (int)Math.Round(d, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// The layout an inventory frame describes, or null when it carries none.
    /// </summary>
    public static ArrangeLayout? ParseInventory(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object ||
            !m.TryGetProperty("displays", out var banks) ||
            banks.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var displays = new List<ArrangeDisplay>();
        var seenIds = new HashSet<int>();
        int? main = null;
        // Ids are read before the virtual check, so even a virtual entry with a bad id rejects the
        // whole frame.
        foreach (var d in banks.EnumerateArray())
        {
            // A malformed entry invalidates the whole shape.
            if (d.ValueKind != JsonValueKind.Object ||
                !d.TryGetProperty("id", out var ido) || ido.ValueKind != JsonValueKind.Number ||
                !ido.TryGetInt32(out var id))
            {
                return null;
            }

            // A virtual entry is not part of the shape and is never arranged.
            if (d.TryGetProperty("virtual", out var isVirtual) && isVirtual.ValueKind == JsonValueKind.True)
            {
                continue;
            }

            if (!Int(d, "x", out var x) || !Int(d, "y", out var y) ||
                !Int(d, "width", out var w) || !Int(d, "height", out var h) || w <= 0 || h <= 0 ||
                !seenIds.Add(id))
            {
                return null;
            }

            string name;
            if (!d.TryGetProperty("name", out var nm) || nm.ValueKind != JsonValueKind.String)
            {
                name = "";
            }
            else
            {
                name = nm.GetString() ?? "";
            }

            // Only the first entry flagged main counts; later flags are ignored.
            if (d.TryGetProperty("main", out var isMain) &&
                isMain.ValueKind == JsonValueKind.True && main is null)
            {
                main = id;
            }

            displays.Add(new ArrangeDisplay(id, name, w, h, x, y));
        }

        // A frame whose entries are all virtual has no layout.
        if (displays.Count == 0)
        {
            return null;
        }

        // With no main flag, the first kept display becomes the main one.
        return new ArrangeLayout(displays, main is { } pick ? pick : displays[0].Id);
    }

    /// <summary>
    /// True when these two displays share more than an edge — a genuine overlap. Sharing an
    /// edge or a corner is not an overlap.
    /// </summary>
    public static bool Overlaps(ArrangeDisplay a, ArrangeDisplay b) =>
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// The length of the flush edge two displays share, or 0 when they do not touch along an
    /// edge.
    /// </summary>
    public static int SharedEdge(ArrangeDisplay a, ArrangeDisplay b)
    {
        // Touching side by side compares vertical overlap; a corner touch gives 0 because Max
        // clamps a negative span.
        if (a.Right == b.X || b.Right == a.X)
        {
            return Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y));
        }

        // Only reached when no vertical edge is flush, so a pair flush on both axes is measured on
        // the vertical edge alone.
        if (a.Bottom == b.Y || b.Bottom == a.Y)
        {
            return Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X));
        }

        return 0;
    }

    /// <summary>
    /// True when every display is reachable from the first over flush shared edges.
    /// </summary>
    public static bool Connected(IReadOnlyList<ArrangeDisplay> displays)
    {
        // An empty or single-display layout counts as connected.
        if (displays.Count <= 1)
        {
            return true;
        }

        var seen = new bool[displays.Count];
        var queue = new Queue<int>();
        seen[0] = true;
        queue.Enqueue(0);
        var reached = 1;
        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            for (var j = 0; j < displays.Count; j++)
            {
                if (!seen[j] && SharedEdge(displays[i], displays[j]) > 0)
                {
                    seen[j] = true;
                    reached++;
                    queue.Enqueue(j);
                }
            }
        }

        return reached == displays.Count;
    }

    /// <summary>True when any two displays share more than an edge.</summary>
    public static bool AnyOverlap(IReadOnlyList<ArrangeDisplay> displays)
    {
        for (var i = 0; i < displays.Count; i++)
        {
            for (var j = i + 1; j < displays.Count; j++)
            {
                if (Overlaps(displays[i], displays[j]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool InBounds(ArrangeDisplay d) =>
        Math.Abs((long)d.X) <= MaxCoordinate && Math.Abs((long)d.Y) <= MaxCoordinate;

    /// <summary>
    /// Place <paramref name="id"/> near where it was dropped, flush against another display
    /// and aligned to its edges when close, keeping its own size. The nearest candidate that
    /// keeps the layout connected wins; otherwise the layout is returned unchanged, unless it
    /// was already apart and an apart candidate exists.
    /// </summary>
    public static ArrangeLayout Drop(ArrangeLayout layout, int id, int x, int y, int threshold)
    {
        var display = layout.Find(id);
        if (display is null || layout.Displays.Count < 2)
        {
            return layout;
        }

        var others = layout.Displays.Where(d => d.Id != id).ToArray();
        var (w, h) = (display.Width, display.Height);
        threshold = Math.Max(0, threshold);

        var candidates = new List<(int, int)>();
        foreach (var other in others)
        {
            // These bounds keep at least MinShared pixels of vertical overlap, so a side candidate
            // is flush along an edge, not just at a corner.
            var ownMinY = other.Y - h + MinShared(h, other.Height);
            var ownMaxY = other.Bottom - MinShared(h, other.Height);
            // The drop point is clamped first, then snapped; the min/max guard covers a range that
            // inverts when the sizes are small.
            var ownY = Align(Math.Clamp(y, Math.Min(ownMinY, ownMaxY), Math.Max(ownMinY, ownMaxY)), other.Y, other.Height, h, threshold);
            // Left and right of the other display, at the same aligned height.
            candidates.Add((other.X - w, ownY));
            candidates.Add((other.Right, ownY));

            // Same idea along the horizontal axis for candidates above and below.
            var ownMinX = other.X - w + MinShared(w, other.Width);
            var ownMaxX = other.Right - MinShared(w, other.Width);
            var ownX = Align(Math.Clamp(x, Math.Min(ownMinX, ownMaxX), Math.Max(ownMinX, ownMaxX)), other.X, other.Width, w, threshold);
            candidates.Add((ownX, other.Y - h));
            candidates.Add((ownX, other.Bottom));
        }

        ArrangeLayout? connected = null;
        var connectedDistance = long.MaxValue;
        ArrangeLayout? apart = null;
        var apartDistance = long.MaxValue;

        void Consider(int cx, int cy)
        {
            // A candidate past MaxCoordinate is dropped before any overlap or connectivity work.
            var candidate = display.At(cx, cy);
            if (!InBounds(candidate))
            {
                return;
            }

            var laid = layout.With(candidate);
            if (AnyOverlap(laid.Displays))
            {
                return;
            }

            var dx = (long)cx - x;
            var dy = (long)cy - y;
            // Squared distance in long: coordinates up to about 2^29 square past int range.
            var distance = dx * dx + dy * dy;
            if (Connected(laid.Displays))
            {
                // A strict less-than keeps the earlier candidate on a tie.
                if (distance < connectedDistance)
                {
                    connected = laid;
                    connectedDistance = distance;
                }
            }
            else if (distance < apartDistance)
            {
                apart = laid;
                apartDistance = distance;
            }
        }

        foreach (var (cx, cy) in candidates)
        {
            Consider(cx, cy);
        }

        // A connected layout always beats an apart one.
        if (connected is not null)
        {
            return connected;
        }

        // A connected layout never becomes apart; an already apart layout may move to the nearest
        // apart spot.
        if (Connected(layout.Displays) || apart is null)
        {
            return layout;
        }

        return apart;
    }

    /// <summary>
    /// Minimum shared part along an edge for an alignment candidate: 10% of the smaller
    /// display (at least 1px).
    /// </summary>
    private static int MinShared(int a, int b) => Math.Max(1, Math.Min(a, b) / 10);

    /// <summary>
    /// Snaps <paramref name="pos"/> to the nearest of the other display's start / end / centred
    /// positions within `threshold`; a tie keeps the earlier candidate.
    /// </summary>
    private static int Align(int pos, int otherStart, int otherLength, int length, int threshold)
    {
        // The centred position rounds toward zero for an odd difference.
        int[] candidates = [otherStart, otherStart + otherLength - length, otherStart + (otherLength - length) / 2];
        var best = pos;
        var bestDistance = int.MaxValue;
        foreach (var c in candidates)
        {
            var d = Math.Abs(c - pos);
            // A threshold of 0 still snaps when the drop is exactly on a candidate.
            if (d <= threshold && d < bestDistance)
            {
                best = c;
                bestDistance = d;
            }
        }

        return best;
    }

    /// <summary>Switch the main display. Positions stay as-is — <see cref="Normalize"/> moves the set.</summary>
    public static ArrangeLayout WithMain(ArrangeLayout layout, int id) =>
        layout.Find(id) is null ? layout : layout with { MainId = id };

    /// <summary>The bounding box of every display.</summary>
    public static (int X, int Y, int Width, int Height) Bounds(ArrangeLayout layout)
    {
        if (layout.Displays.Count == 0)
        {
            return (0, 0, 0, 0);
        }

        var left = layout.Displays.Min(d => d.X);
        var top = layout.Displays.Min(d => d.Y);
        var right = layout.Displays.Max(d => d.Right);
        var bottom = layout.Displays.Max(d => d.Bottom);

        return (left, top, right - left, bottom - top);
    }

    /// <summary>
    /// How to draw a layout into a panel so that it takes at most <paramref name="fill"/> of
    /// the panel's sides: the scale, then the offset that centres it.
    /// </summary>
    public static (double Scale, double OffsetX, double OffsetY) Fit(
        ArrangeLayout layout,
        double width,
        double height,
        double fill = 0.66)
    {
        var (left, top, layoutWidth, layoutHeight) = Bounds(layout);
        if (layoutWidth <= 0 || layoutHeight <= 0 || width <= 0 || height <= 0)
        {
            return (0, 0, 0);
        }

        // The tighter axis sets the scale; a 2000×1000 layout in an 800×600 panel gets min(0.264,
        // 0.396) = 0.264.
        var scale = Math.Min(width * fill / layoutWidth, height * fill / layoutHeight);

        var scaledWidth = layoutWidth * scale;
        var scaledHeight = layoutHeight * scale;
        // The offsets subtract the layout's own left/top so negative coordinates land inside the
        // panel.
        return (
            scale,
            (width - scaledWidth) / 2 - left * scale,
            (height - scaledHeight) / 2 - top * scale);
    }

    /// <summary>
    /// The snap threshold in layout pixels: 5% of the panel's longer side.
    /// </summary>
    public static int SnapThreshold(double panelWidth, double panelHeight, double scale) =>
        scale <= 0 ? 0 : (int)Math.Round(0.05 * Math.Max(panelWidth, panelHeight) / scale);

    /// <summary>
    /// <paramref name="layout"/> with every display moved by the same amount so the main
    /// display sits at the origin. Falls back to the original when the main id is unknown.
    /// </summary>
    public static ArrangeLayout Normalize(ArrangeLayout layout)
    {
        var main = layout.Find(layout.MainId);
        if (main is null)
        {
            return layout;
        }

        var dx = main.X;
        var dy = main.Y;
        if (dx == 0 && dy == 0)
        {
            return layout;
        }

        // All displays shift by the main's offset, so shared edges and overlaps are unchanged.
        return layout with { Displays = layout.Displays.Select(d => d.At(d.X - dx, d.Y - dy)).ToArray() };
    }

    /// <summary>
    /// True when two layouts describe the same shape — main id plus every display's id and
    /// position. Name and size are ignored. Positions are compared after
    /// <see cref="Normalize"/> so translating the whole group is not an edit.
    /// </summary>
    public static bool Same(ArrangeLayout a, ArrangeLayout b)
    {
        // Without the count check, a layout with extra displays would match one that is a subset
        // of it.
        if (a.MainId != b.MainId || a.Displays.Count != b.Displays.Count)
        {
            return false;
        }

        var left = Normalize(a);
        var right = Normalize(b);
        foreach (var d in left.Displays)
        {
            var other = right.Find(d.Id);
            if (other is null || other.X != d.X || other.Y != d.Y)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The plain-data request for <paramref name="layout"/>, normalized.
    /// </summary>
    public static IReadOnlyDictionary<string, object> BuildRequest(ArrangeLayout layout)
    {
        // The request always carries the main display at 0,0.
        var normalized = Normalize(layout);
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["type"] = "system",
            ["event"] = RequestEvent,
            ["displays"] = normalized.Displays.Select<ArrangeDisplay, IReadOnlyDictionary<string, object>>(d => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = d.Id,
                ["x"] = d.X,
                ["y"] = d.Y,
            }).ToArray(),
            ["mainID"] = normalized.MainId,
        };
    }

    /// <summary>
    /// A result frame's outcome, or null when <paramref name="m"/> is not one. A missing or
    /// non-true `ok` counts as a failure.
    /// </summary>
    public static ArrangeState? ParseState(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!m.TryGetProperty("type", out var type) ||
            type.ValueKind != JsonValueKind.String || type.GetString() != "system")
        {
            return null;
        }

        if (!m.TryGetProperty("event", out var ev) ||
            ev.ValueKind != JsonValueKind.String || ev.GetString() != StateEvent)
        {
            return null;
        }

        var ok = m.TryGetProperty("ok", out var flag) && flag.ValueKind == JsonValueKind.True;
        string? detail = null;
        if (m.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
        {
            // Trim runs before the length cap, so the cap applies to the visible text; a blank
            // detail becomes null.
            detail = d.GetString()!.Trim();
            if (detail.Length > MaxDetail)
            {
                detail = detail[..MaxDetail];
            }

            if (detail.Length == 0)
            {
                detail = null;
            }
        }

        return new ArrangeState(ok, detail);
    }
}

/// <summary>
/// The session state machine the panel drives. No UI: <see cref="Changed"/> is what the
/// panel re-renders from.
/// </summary>
public sealed class DisplayArrangeSession
{
    /// <summary>
    /// How long a sent request may go unanswered before <see cref="Tick"/> gives up on it.
    /// </summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    public event Action? Changed;

    private readonly Func<IReadOnlyDictionary<string, object>, bool> _send;
    private readonly Action? _requestInventory;
    private IReadOnlyCollection<string>? _features;
    private DateTime _sentAt;
    private ArrangeLayout? _sentLayout;
    private ArrangeLayout? _beforeSend;
    private bool _sendingUndo;
    /// <summary>
    /// Set after a successful apply so the next inventory replaces the draft even if an edit looked
    /// pending.
    /// </summary>
    private bool _followNextInventory;

    public DisplayArrangeSession(
        Func<IReadOnlyDictionary<string, object>, bool> send,
        Action? requestInventory = null)
    {
        _send = send;
        _requestInventory = requestInventory;
    }

    public string? HostPlatform { get; set; }

    /// <summary>
    /// The inventory the host last reported.
    /// </summary>
    public ArrangeLayout? Host { get; private set; }

    /// <summary>
    /// The layout being arranged.
    /// </summary>
    public ArrangeLayout? Draft { get; private set; }

    /// <summary>The selected display id, or null.</summary>
    public int? Selected { get; private set; }

    /// <summary>
    /// The layout before the most recently applied arrangement, for a one-off undo.
    /// </summary>
    public ArrangeLayout? UndoLayout { get; private set; }

    /// <summary>True while a request is in flight.</summary>
    public bool Applying { get; private set; }

    /// <summary>
    /// True when Display Arrange is negotiated and the host has reported a layout.
    /// </summary>
    public bool Available => DisplayArrange.CanArrange(_features, Host);

    /// <summary>True when the draft differs from the host.</summary>
    public bool HasChanges => Draft is not null && Host is not null && !DisplayArrange.Same(Draft, Host);

    /// <summary>Why <see cref="Draft"/> is not sendable, or null when it is.</summary>
    public string? DraftProblem => Draft is { } d && Host is { } host
         ? DisplayArrange.Validate(d, host.Displays.Select(x => x.Id).ToArray())
         : null;

    /// <summary>True when Apply would do something: a valid draft change and no request already in flight.</summary>
    public bool CanApply => Available && !Applying && HasChanges && DraftProblem is null;

    /// <summary>
    /// True when Undo has a valid last-applied layout that differs from the host and no
    /// request is in flight.
    /// </summary>
    public bool CanUndo
    {
        get
        {
            if (!Available || Applying || UndoLayout is not { } undo || Host is not { } host)
            {
                return false;
            }

            if (DisplayArrange.Validate(undo, host.Displays.Select(x => x.Id).ToArray()) is not null)
            {
                return false;
            }

            return !DisplayArrange.Same(undo, host);
        }
    }

    /// <summary>
    /// True when Make main can act: no request in flight, a display is selected, and it is
    /// NOT already the main.
    /// </summary>
    public bool CanMakeMain
    {
        get
        {
            if (!Available || Applying || Draft is not { } d || Selected is not { } id || id == d.MainId)
            {
                return false;
            }

            return d.Find(id) is not null;
        }
    }

    /// <summary>
    /// The line between the window's controls and its diagram: a pending request, what went
    /// wrong last time, or why the draft cannot be sent — empty while none is true.
    /// </summary>
    public string Status
    {
        get
        {
            if (Applying)
            {
                return DisplayArrange.Arranging;
            }

            if (Error.Length > 0)
            {
                return Error;
            }

            if (HasChanges && DraftProblem is { } problem)
            {
                return DisplayArrange.DetailText(problem, HostPlatform);
            }

            return "";
        }
    }

    /// <summary>
    /// The outcome of the last failed request; it survives the renders that follow it.
    /// </summary>
    public string Error { get; private set; } = "";

    public void OnHostInfo(IReadOnlyCollection<string>? features, string? hostPlatform)
    {
        _features = features;
        HostPlatform = hostPlatform;
        // Losing the feature or layout mid-request ends the wait, since no reply is expected to be
        // usable.
        if (!Available && Applying)
        {
            Finish();
        }

        Raise();
    }

    public void OnInventory(ArrangeLayout? layout)
    {
        var sameIds = Host is { } host && layout is not null &&
            host.Displays.Select(d => d.Id).OrderBy(i => i)
                .SequenceEqual(layout.Displays.Select(d => d.Id).OrderBy(i => i));

        // An edit in progress survives a refresh of the same displays.
        var keepDraft = sameIds && HasChanges && !Applying && !_followNextInventory;
        _followNextInventory = false;
        Host = layout;
        if (!keepDraft)
        {
            Draft = layout;
        }

        if (Selected is { } selected && layout?.Find(selected) is null)
        {
            Selected = null;
        }

        // An error is cleared only when the set of displays changed, so a failure message survives
        // a plain refresh.
        if (!sameIds)
        {
            Error = "";
        }

        Raise();
    }

    public void OnState(ArrangeState state)
    {
        // A result with no request in flight, or after a timeout, is ignored.
        if (!Applying)
        {
            return;
        }

        if (state.Ok)
        {
            // Undoing clears the undo slot so undo is one step only; otherwise the layout before
            // this send is kept.
            UndoLayout = _sendingUndo ? null : _beforeSend;
            Error = "";
            // The draft shows what was sent until the next inventory, which replaces it.
            Draft = _sentLayout is { } sent ? DisplayArrange.Normalize(sent) : Host;
            _followNextInventory = true;
        }
        else
        {
            Error = DisplayArrange.DetailText(state.Detail, HostPlatform);
            Draft = Host;
        }

        Finish();
        Raise();
        // A stale reply asks for a fresh inventory only after state and listeners are settled.
        if (!state.Ok && state.Detail == DisplayArrange.Stale)
        {
            try
            {
                _requestInventory?.Invoke();
            }
            catch
            {
                // The next inventory the host sends refreshes the layout anyway.
            }
        }
    }

    public void End()
    {
        _features = null;
        Host = null;
        Draft = null;
        Selected = null;
        UndoLayout = null;
        Error = "";
        _followNextInventory = false;
        Finish();
        Raise();
    }

    public void Open()
    {
        // Opening always starts from the host layout, discarding earlier edits.
        Draft = Host;
        Selected = null;
        if (!Applying)
        {
            Error = "";
        }

        Raise();
    }

    public void Close()
    {
        // During a request the draft shows the layout being sent, so it is kept.
        if (!Applying)
        {
            Draft = Host;
        }

        Selected = null;
        Raise();
    }

    public void Select(int? id)
    {
        if (Selected == id)
        {
            return;
        }

        // An id not in the draft selects nothing.
        Selected = id is { } value && Draft?.Find(value) is not null ? value : null;
        Raise();
    }

    public void Drop(int id, int x, int y, int threshold)
    {
        if (Applying || Draft is not { } draft)
        {
            return;
        }

        Draft = DisplayArrange.Drop(draft, id, x, y, threshold);
        Selected = id;
        Error = "";
        Raise();
    }

    /// <summary>
    /// Moves a display one step in the given direction, taking bigger steps until the drop
    /// actually moves it that way.
    /// </summary>
    public bool Nudge(int id, int dx, int dy, int threshold)
    {
        if (Applying || Draft is not { } draft || draft.Find(id) is not { } display)
        {
            return false;
        }

        // Steps are an eighth of the larger side, at least 1; a 1920 wide display moves 240 per
        // step.
        var step = Math.Max(1, Math.Max(display.Width, display.Height) / 8);
        // Up to 24 steps, three times the display's size, so the snap can carry it past a
        // neighbour.
        for (var n = 1; n <= 24; n++)
        {
            var moved = DisplayArrange.Drop(draft, id, display.X + dx * step * n, display.Y + dy * step * n, threshold);
            var placed = moved.Find(id)!;
            // The move counts only if it went in the requested direction, measured by the dot
            // product.
            if (dx * (placed.X - display.X) + dy * (placed.Y - display.Y) > 0)
            {
                Draft = moved;
                Selected = id;
                Error = "";
                Raise();
                return true;
            }
        }

        return false;
    }

    public void SetMain(int id)
    {
        if (Applying || Draft is not { } draft || draft.Find(id) is null || draft.MainId == id)
        {
            return;
        }

        Draft = DisplayArrange.WithMain(draft, id);
        Error = "";
        Raise();
    }

    public void MakeSelectedMain()
    {
        if (CanMakeMain)
        {
            SetMain(Selected!.Value);
        }
    }

    public bool ApplyDraft(DateTime now)
    {
        if (!CanApply)
        {
            return false;
        }

        return Send(Draft!, now, false);
    }

    public bool UndoLast(DateTime now)
    {
        if (!CanUndo)
        {
            return false;
        }

        // The draft shows the undo layout while the request is in flight.
        Draft = UndoLayout;
        return Send(UndoLayout!, now, true);
    }

    private bool Send(ArrangeLayout layout, DateTime now, bool undo)
    {
        // The host layout is captured now so a later inventory cannot change what undo returns to.
        var before = Host;
        bool sent;
        try
        {
            sent = _send(DisplayArrange.BuildRequest(layout));
        }
        catch
        {
            sent = false;
        }

        if (!sent)
        {
            Error = DisplayArrange.DetailText(DisplayArrange.Failed, HostPlatform);
            Draft = Host;
            Raise();
            return false;
        }

        Applying = true;
        _sendingUndo = undo;
        _beforeSend = before;
        _sentLayout = layout;
        _sentAt = now;
        Error = "";
        Raise();
        return true;
    }

    /// <summary>
    /// Gives up on a request that went unanswered for <see cref="ReplyTimeout"/>; true when it did.
    /// </summary>
    public bool Tick(DateTime now)
    {
        // A request is timed out only after the full ReplyTimeout has passed.
        if (!Applying || now - _sentAt < ReplyTimeout)
        {
            return false;
        }

        Error = DisplayArrange.DetailText(DisplayArrange.Failed, HostPlatform);
        Draft = Host;
        Finish();
        Raise();
        return true;
    }

    public bool NeedsTicks => Applying;

    /// <summary>The layout sent with the last request.</summary>
    public ArrangeLayout? LastSent => _sentLayout;

    private void Finish()
    {
        // _sentLayout is left set so LastSent still reports the last request.
        Applying = false;
        _sendingUndo = false;
        _beforeSend = null;
    }

    private void Raise()
    {
        try
        {
            Changed?.Invoke();
        }
        catch
        {
            // A failing listener must not break the session.
        }
    }
}

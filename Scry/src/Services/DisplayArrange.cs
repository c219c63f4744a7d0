using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Scry.Services;

/// <summary>
/// Rearranging a host's displays to match the ones in front of you.
///
/// Everything here is pure: reading the controller's inventory, the feature
/// check, the placement rules and the request that goes out. The placement
/// rules (a display has to touch another one, and no two may stack) live
/// here, so the same answers decide the drag on screen and the request going
/// out.
///
/// A controller that doesn't know this command ignores the request, so the
/// feature has to be announced before anything is offered. And a controller
/// that says no gets the answer it named, not a generic "Couldn't", whenever
/// it gave a readable reason.
/// </summary>
public static partial class DisplayArrange
{
    /// <summary>
    /// The feature a controller announces when it can rearrange displays.
    /// This exact string is on both sides, which is the whole protocol.
    /// </summary>
    public const string Token = "display_arrange_v1";

    public const string RequestEvent = "display_arrange_request";
    public const string StateEvent = "display_arrange_state";

    /// <summary>
    /// Bigger than any real display layout, and small enough that nearness
    /// and overlap sums cannot overflow.
    /// </summary>
    public const int MaxCoordinate = 32768;

    /// <summary>
    /// How close, as a fraction of the height of what is being moved, the edge
    /// has to get before it lines up with another display.
    /// </summary>
    public const double SnapFraction = 0.05;

    /// <summary>The most detail text a controller's answer may carry.</summary>
    public const int MaxDetail = 300;

    /// <summary>
    /// The host's displays off its inventory answer, with the one flagged as
    /// main marked as the one the desktop lives on. Null when there is no list
    /// of displays, when none is usable, or when one has no real size.
    /// </summary>
    public static Layout? FromInventory(JsonElement inventory)
    {
        if (inventory.ValueKind != JsonValueKind.Object
            || !inventory.TryGetProperty("displays", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var boxes = new List<Box>();
        int? main = null;
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            // Virtual displays are left out, so they are never offered for arranging and never
            // sent back in a request.
            if (item.TryGetProperty("virtual", out var v) && v.ValueKind == JsonValueKind.True) continue;
            if (!Int(item, "id", out var id) || !Int(item, "x", out var x) || !Int(item, "y", out var y)) continue;
            // A display with a missing or non-positive size makes the whole inventory unusable,
            // not just that entry, because a box without area cannot be placed or checked for
            // overlap.
            if (!Int(item, "width", out var w) || !Int(item, "height", out var h) || w <= 0 || h <= 0) return null;
            // A repeated id keeps only its first entry, so Find and Moved always see one box per
            // id.
            if (boxes.Any(b => b.Id == id)) continue;

            var name = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(n.GetString()) ? n.GetString()!.Trim() : $"Display {id}";
            boxes.Add(new Box(id, name, x, y, w, h));

            if (item.TryGetProperty("main", out var m) && m.ValueKind == JsonValueKind.True)
            {
                // `??=` makes the first display flagged main win when several are flagged.
                main ??= id;
            }
        }

        if (boxes.Count == 0) return null;
        // Without a flagged main display, the one at the origin, or else the first.
        main ??= boxes.FirstOrDefault(b => b.X == 0 && b.Y == 0)?.Id ?? boxes[0].Id;
        return new Layout(boxes, main.Value);
    }

    /// <summary>
    /// A field read off the controller's picture of its own screens. A fractional
    /// answer is rounded; a huge or non-numeric one is refused rather than read
    /// back as zero.
    /// </summary>
    private static bool Int(JsonElement e, string name, out int value)
    {
        value = 0;
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number) return false;
        if (v.TryGetInt32(out value)) return true;
        // Checking against int.MaxValue / 2 keeps the rounded value safely inside int. NaN,
        // infinities and oversized numbers are refused rather than cast.
        if (v.TryGetDouble(out var d) && double.IsFinite(d) && Math.Abs(d) < int.MaxValue / 2) { value = (int)Math.Round(d); return true; }
        return false;
    }

    /// <summary>
    /// Whether this connection can rearrange at all: the controller has to have
    /// said it knows the command, and there has to be more than one display to
    /// move.
    /// </summary>
    public static bool CanArrange(IReadOnlyCollection<string>? features, Layout? layout)
        => features is not null && features.Contains(Token) && layout is not null && layout.Displays.Count >= 2;

    /// <summary>
    /// Whether two displays overlap even slightly. Bordering along an edge is
    /// the two of them touching to share a seam, and does not count.
    /// </summary>
    public static bool Overlaps(Box a, Box b)
        => a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// Whether two displays touch along an edge for a long enough stretch that
    /// the cursor could actually cross between them — a corner does not count.
    /// </summary>
    public static bool Touches(Box a, Box b)
    {
        var sideBySide = (a.Right == b.X || b.Right == a.X)
            && Math.Min(a.Bottom, b.Bottom) > Math.Max(a.Y, b.Y);
        var stacked = (a.Bottom == b.Y || b.Bottom == a.Y)
            && Math.Min(a.Right, b.Right) > Math.Max(a.X, b.X);
        return sideBySide || stacked;
    }

    /// <summary>
    /// Whether you could walk, with the cursor, from any display to any other.
    /// </summary>
    public static bool Connected(IReadOnlyList<Box> boxes)
    {
        // An empty or single-display layout counts as connected.
        if (boxes.Count <= 1) return true;
        // This is a breadth-first walk from index 0 over the touching relation. Each box is
        // enqueued once, so the walk costs O(n²) Touches checks.
        var reached = new HashSet<int> { 0 };
        var queue = new Queue<int>();
        queue.Enqueue(0);
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            for (var i = 0; i < boxes.Count; i++)
            {
                if (reached.Contains(i) || !Touches(boxes[at], boxes[i])) continue;
                reached.Add(i);
                queue.Enqueue(i);
            }
        }
        return reached.Count == boxes.Count;
    }

    /// <summary>
    /// The order of sides only breaks ties between equally distant candidates, because OrderBy is
    /// stable.
    /// </summary>
    private static readonly Side[] Sides = { Side.Right, Side.Left, Side.Below, Side.Above };

    /// <summary>
    /// Validation is checked against the layout's own ids, so a move can only fail on placement,
    /// never on a stale set of displays.
    /// </summary>
    private static bool Valid(Layout layout) => Validate(layout, layout.Displays.Select(d => d.Id).ToArray()) == Problem.None;

    /// <summary>
    /// Release a display near the others. Where it lands has to make sense on
    /// its own — it has to touch something, it cannot stack on something — so
    /// every way of putting it against a neighbour is tried, and the valid one
    /// closest to where it was put down is used. When none is valid the layout
    /// stays as it was.
    /// </summary>
    public static Layout Drop(Layout layout, int id, double x, double y, double snap)
    {
        var moving = layout.Find(id);
        // An unknown id, or a layout with nothing to lean against, leaves the layout unchanged.
        if (moving is null || layout.Displays.Count < 2) return layout;

        // Each candidate is one side of one other display; its distance is from the release point
        // to the clamped spot, while its picks list snapped spots first and the clamped spot last.
        var candidates = new List<(double dist, List<(int x, int y)> picks)>();
        foreach (var other in layout.Displays.Where(d => d.Id != id))
        {
            foreach (var side in Sides)
            {
                candidates.Add(Spots(moving, other, side, x, y, snap));
            }
        }

        // Candidates are tried nearest first, and within one candidate the picks in order, so a
        // snapped spot wins over the clamped one on the same side. The first layout that passes
        // validation is returned.
        foreach (var (dist, picks) in candidates.OrderBy(g => g.dist))
        {
            foreach (var (px, py) in picks)
            {
                var moved = layout.Moved(id, px, py);
                if (Valid(moved)) return moved;
            }
        }

        return layout;
    }

    /// <summary>
    /// Where to put <paramref name="m"/> against one side of <paramref name="o"/>,
    /// and how far from the release that reads.
    /// </summary>
    private static (double dist, List<(int x, int y)> picks) Spots(
        Box m,
        Box o,
        Side side,
        double x,
        double y,
        double snap)
    {
        var lines = new List<(int x, int y)>();
        if (side is Side.Right or Side.Left)
        {
            var px = side == Side.Right ? o.Right : o.X - m.Width;
            // Share at least a tenth of the shorter edge with the other
            // display, so taller and shorter displays can still sit side by side.
            var share = MinShare(m.Height, o.Height);
            // The clamp range keeps at least `share` pixels of overlap along the edge. With a
            // 1080-high display beside a 1440-high one, share is 108, so py runs from o.Y - 972 to
            // o.Y + 1332. When hi falls below lo, Clamp pins to lo.
            var py = Clamp(Math.Round(y), o.Y - m.Height + share, o.Bottom - share);
            // The three alignments are top edges level, bottom edges level, and centred. Integer
            // division rounds the centring toward zero.
            AddLinedUp(lines, y, snap, new[] { o.Y, o.Bottom - m.Height, o.Y + (o.Height - m.Height) / 2 },
                v => (px, v));
            lines.Add((px, py));
            return (Distance(px, py, x, y), lines);
        }

        {
            var py = side == Side.Below ? o.Bottom : o.Y - m.Height;
            var share = MinShare(m.Width, o.Width);
            // The same rule turned sideways: at least a tenth of the narrower width has to be
            // shared.
            var px = Clamp(Math.Round(x), o.X - m.Width + share, o.Right - share);
            AddLinedUp(lines, x, snap, new[] { o.X, o.Right - m.Width, o.X + (o.Width - m.Width) / 2 },
                v => (v, py));
            lines.Add((px, py));
            return (Distance(px, py, x, y), lines);
        }
    }

    /// <summary>
    /// Line the edge up with a neighbour when it has been put down close to one.
    /// </summary>
    private static void AddLinedUp(
        List<(int x, int y)> picks,
        double at,
        double snap,
        int[] lines,
        Func<int, (int x, int y)> make)
    {
        // Distinct drops alignments that coincide, such as top and bottom when the heights are
        // equal, so the same spot is not tried twice. Nearer alignments come first.
        foreach (var line in lines.Distinct().OrderBy(l => Math.Abs(l - at)))
        {
            // Only alignments within `snap` of the release coordinate are offered. The caller
            // passes `snap` in pixels.
            if (Math.Abs(line - at) > snap) continue;
            picks.Add(make(line));
        }
    }

    /// <summary>
    /// A tenth of the shorter edge, and never less than one pixel.
    /// </summary>
    private static int MinShare(int a, int b) => Math.Max(1, Math.Min(a, b) / 10);

    /// <summary>
    /// Math.Max(lo, hi) stops Math.Clamp from throwing when the range is empty, which happens when
    /// the shorter edge leaves no valid span.
    /// </summary>
    private static int Clamp(double v, int lo, int hi) => (int)Math.Clamp(v, lo, Math.Max(lo, hi));

    private static double Distance(int ax, int ay, double bx, double by)
        => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    /// <summary>
    /// One arrow key's hop of <paramref name="step"/>. A step that would not
    /// land anywhere valid keeps stepping further in the key's direction, up to
    /// twice the larger side of the whole layout, with the same rules as a drop.
    /// </summary>
    public static Layout Nudge(Layout layout, int id, int dx, int dy, double step, double snap)
    {
        var moving = layout.Find(id);
        // A zero direction or a non-positive step would never move, so the layout comes back
        // unchanged.
        if (moving is null || (dx == 0 && dy == 0) || step <= 0) return layout;

        var (_, _, world, worldH) = layout.Bounds();
        // The reach cap bounds the loop. For a layout 3840 wide and 1080 high with a step of 10,
        // at most 768 hops are tried.
        var maxReach = 2.0 * Math.Max(world, worldH);

        for (var n = 1; n * step <= maxReach; n++)
        {
            var moved = Drop(layout, id, moving.X + dx * n * step, moving.Y + dy * n * step, snap);
            var landed = moved.Find(id);
            // A Drop that returns the display to where it started means this hop found nothing
            // new, so the loop tries one hop further.
            if (landed is null || (landed.X == moving.X && landed.Y == moving.Y)) continue;
            return moved;
        }

        return layout;
    }

    /// <summary>
    /// What goes across to the controller.
    /// </summary>
    public static string RequestJson(Layout layout)
    {
        // The request always carries coordinates with the main display at the origin, whatever
        // origin the host reported.
        var normal = layout.Normalised();
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "system",
            ["event"] = RequestEvent,
            ["displays"] = normal.Displays.Select(d => new Dictionary<string, object?>
            {
                ["id"] = d.Id,
                ["x"] = d.X,
                ["y"] = d.Y,
            }).ToArray(),
            ["mainID"] = normal.MainId,
        });
    }

    /// <summary>
    /// The controller's answer: whether it worked, and whatever the controller
    /// said about why, cut to <see cref="MaxDetail"/> characters.
    /// </summary>
    public static State? ParseState(JsonElement message)
    {
        if (message.ValueKind != JsonValueKind.Object) return null;
        // Anything but a literal JSON true, including a missing field, counts as not ok.
        var ok = message.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        string? detail = null;
        if (message.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
            && d.GetString()?.Trim() is { Length: > 0 } text)
        {
            // Surrounding whitespace is trimmed first, then the text is cut to MaxDetail
            // characters. An answer whose detail is empty or only whitespace comes through as
            // null.
            detail = text.Length <= MaxDetail ? text : text[..MaxDetail];
        }
        return new State(ok, detail);
    }

    /// <summary>
    /// What to say for an answer that says no: the reason the controller gave,
    /// said for a person, or a sentence of our own when there is no readable
    /// reason.
    /// </summary>
    public static string DetailText(string? detail, HostKeyTranslator.HostPlatformKind platform) => detail switch
    {
        "support" => Strings.Support,
        "stale" => Strings.Stale,
        "overlap" => Strings.Overlap,
        "apart" => Strings.Apart,
        "busy" => Strings.Busy,
        "failed" or null => Strings.Failed(platform),
        // A sentence from the controller is shown as it is; a bare code is not.
        _ when detail.Contains(' ') => detail,
        _ => Strings.Failed(platform),
    };

    /// <summary>What we say about the computer on the other end.</summary>
    public static string OtherComputer(HostKeyTranslator.HostPlatformKind platform)
        => platform switch
        {
            HostKeyTranslator.HostPlatformKind.Windows => "the other PC",
            HostKeyTranslator.HostPlatformKind.MacOS => "the other Mac",
            _ => "the other computer",
        };

    /// <remarks>
    /// Coordinates are physical pixels as the host reports them: X grows
    /// rightwards, Y downwards.
    /// </remarks>
    public sealed record Box(int Id, string Name, int X, int Y, int Width, int Height)
    {
        /// <summary>Just past this display's right and bottom edges.</summary>
        public int Right => X + Width;

        public int Bottom => Y + Height;

        /// <summary>The same display, moved.</summary>
        public Box At(int x, int y) => this with { X = x, Y = y };
    }

    /// <param name="Displays">The host's displays, as it reported them.</param>
    /// <param name="MainId">The display the desktop lives on.</param>
    public sealed record Layout(IReadOnlyList<Box> Displays, int MainId)
    {
        public Box? Find(int id) => Displays.FirstOrDefault(d => d.Id == id);

        /// <summary>The layout with one display moved, and nothing else touched.</summary>
        public Layout Moved(int id, int x, int y)
            => this with { Displays = Displays.Select(d => d.Id == id ? d.At(x, y) : d).ToArray() };

        /// <summary>The layout with a different display in charge of the desktop.</summary>
        public Layout WithMain(int id)
            => Displays.Any(d => d.Id == id) ? this with { MainId = id } : this;

        /// <summary>
        /// The same arrangement with the main display at the origin — and how to
        /// tell that a drag left it exactly where it was found.
        /// </summary>
        public Layout Normalised()
        {
            var main = Find(MainId);
            // When the main display is missing or already at the origin, the layout comes back as
            // the same instance.
            if (main is null || (main.X == 0 && main.Y == 0)) return this;
            return this with
            {
                Displays = Displays.Select(d => d.At(d.X - main.X, d.Y - main.Y)).ToArray(),
            };
        }

        /// <summary>Whether this is the same arrangement as the other one, up to where it sits.</summary>
        public bool SameAs(Layout? other)
        {
            // Layouts with a different main display or a different number of displays are never
            // the same. After that, the comparison is by id, with both sides moved so the main
            // display is at the origin.
            if (other is null || other.MainId != MainId || other.Displays.Count != Displays.Count) return false;
            var a = Normalised();
            var b = other.Normalised();
            foreach (var d in a.Displays)
            {
                var o = b.Find(d.Id);
                if (o is null || o.X != d.X || o.Y != d.Y) return false;
            }
            return true;
        }

        /// <summary>The span the displays take up together.</summary>
        public (int left, int top, int width, int height) Bounds()
        {
            // An empty layout gives a zero-sized span, so Nudge's reach becomes 0 and the loop
            // never runs.
            if (Displays.Count == 0) return (0, 0, 0, 0);
            var left = Displays.Min(d => d.X);
            var top = Displays.Min(d => d.Y);
            return (left, top,
                Displays.Max(d => d.Right) - left,
                Displays.Max(d => d.Bottom) - top);
        }
    }

    /// <summary>
    /// Why a layout would be wrong.
    /// </summary>
    public enum Problem
    {
        None,
        Stale,
        Overlap,
        Apart,
        Bounds,
        Main,
    }

    /// <summary>One answer about a rearrangement that has already been asked for.</summary>
    public sealed record State(bool Ok, string? Detail);

    /// <summary>Everything the person reads, in one place.</summary>
    public static class Strings
    {
        public const string MenuItem = "Arrange displays…";

        public const string Title = "Arrange displays";

        /// <summary>
        /// Why the displays on this page look the way they do: the white bar
        /// has to be named before anybody will trust it.
        /// </summary>
        public const string Help = "Drag the displays to match how they sit on your desk. The display with the white bar is the main one.";

        public const string Apply = "Apply";

        /// <summary>
        /// Back to the arrangement that was there at the start, as one step.
        /// </summary>
        public const string Undo = "Undo";

        public const string Done = "Done";

        public const string MakeMain = "Make main";

        public const string Arranging = "Arranging…";

        public const string Showing = "Showing";

        public const string SecondWindow = "Second window";

        public const string Main = "main display";

        public const string Support = "Not available in a support session.";

        /// <summary>
        /// A layout built against a picture of the displays that has since
        /// changed.
        /// </summary>
        public const string Stale = "The displays changed. Try again.";

        public const string Overlap = "Two displays can't overlap.";

        public const string Apart = "Each display needs to touch another one.";

        /// <summary>
        /// Rearranging is refused while Fill My Screen is on.
        /// </summary>
        public const string Busy = "Turn off Fill My Screen first.";

        /// <summary>
        /// A failure without a readable reason, naming the other computer by its kind.
        /// </summary>
        public static string Failed(HostKeyTranslator.HostPlatformKind platform)
            => "Couldn't arrange the displays on " + OtherComputer(platform) + ".";

        /// <summary>
        /// A display's resolution in physical pixels (1920 × 1080).
        /// </summary>
        public static string Size(Box d) => $"{d.Width} × {d.Height}";

        /// <summary>
        /// A display as a person would read it: its name, its resolution, and
        /// whether it is the main one — in that order, because the name is the
        /// thing somebody is looking for.
        /// </summary>
        public static string Spoken(Box d, bool main, string? tag)
        {
            var parts = new List<string> { d.Name, Size(d) };
            if (main) parts.Add(Main);
            if (!string.IsNullOrEmpty(tag)) parts.Add(tag);
            return string.Join(", ", parts);
        }
    }

    private enum Side
    {
        Left,
        Right,
        Above,
        Below,
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

// What the customer drags on their screen. The plan is pure: the other
// PC's real layout comes in as plain displays, the customer's drag as a request,
// and what comes out is positions relative to the main display whose slot
// around 0,0 stays where it is. The boundary refuses overlap or a break
// outright rather than tidying it: a refusal says what is wrong, a silent fix
// says something happened that nobody asked for.
namespace Scry.Shared.Displays;

public sealed record DisplayArrangePlan(IReadOnlyList<ArrangePlacement> Real, int MainId, ArrangePlacement? Ours);

// What the strip puts on the wire and the service reads back. One
// pointer-up is one event in each direction, sharing the inventory's rules: a
// frozen frame passes through untouched, a breath is no news, and either side
// ignoring the event leaves the other waiting rather than failing.
public static class DisplayArrangeWire
{
    public const string RequestEvent = "display_arrange_request";
    public const string StateEvent = "display_arrange_state";

    // One value both walls share: how far a position may reach either
    // way before the request is refused as malformed, so every place drawn
    // sits where a 16-bit layout can say it.
    public const int MaxCoordinate = 32768;

    /// <summary>
    /// How long an arrangement may take to apply; nothing shown here enforces it.
    /// </summary>
    public static readonly TimeSpan ApplyTimeout = TimeSpan.FromSeconds(10);

    // The Scry_Display boundaries stay a distinct check on the agent,
    // but its refusal code is the one thing the two of them must agree on: a
    // code the strip cannot echo reads as nothing came back and floats back over
    // the canvas. Defined once, so the alias behind the literal sits in one
    // place rather than two.
    public const string ScryDisplayRefusal = DisplayArrangeDetail.Failed;

    // One event off the wire into its request, or null when it is none. A bad
    // value anywhere after the marker hands back a malformed request rather than
    // text cut where the bad place began — service-to-agent editing: one
    // refusal whatever order the wrongness arrives in.
    public static DisplayArrangeRequest ParseRequest(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("event", out var eventEl) ||
            eventEl.ValueKind != JsonValueKind.String ||
            eventEl.GetString() != RequestEvent)
            return null;

        // A missing or non-whole mainID stays null rather than making the request malformed;
        // Validate then answers stale.
        int? mainId = null;
        if (payload.TryGetProperty("mainID", out var mainEl) && TryReadWhole(mainEl, out var mainValue))
            mainId = mainValue;

        // Without a displays array the request is still a request, only malformed, so the answer
        // is a refusal rather than silence.
        if (!payload.TryGetProperty("displays", out var listEl) ||
            listEl.ValueKind != JsonValueKind.Array)
            return new DisplayArrangeRequest([], mainId, Malformed: true);

        var displays = new List<ArrangePlacement>();
        foreach (var el in listEl.EnumerateArray())
        {
            // The first bad entry ends the walk; entries read so far ride along, but Malformed
            // makes Validate ignore them.
            if (el.ValueKind != JsonValueKind.Object ||
                !el.TryGetProperty("id", out var idEl) || !TryReadWhole(idEl, out var id) ||
                !el.TryGetProperty("x", out var xEl) || !TryReadCoordinate(xEl, out var x) ||
                !el.TryGetProperty("y", out var yEl) || !TryReadCoordinate(yEl, out var y))
                return new DisplayArrangeRequest(displays, mainId, Malformed: true);
            displays.Add(new ArrangePlacement(id, x, y));
        }
        return new DisplayArrangeRequest(displays, mainId, Malformed: false);
    }

    // Why the service will not send the event, or null when it will. Ownership
    // first and ahead of the state, so a support session still gets the Run-as-
    // user text and never "only Mac".
    public static string ServiceRefusal(bool ownDevice, bool onUserDesktop, bool agentConnected,
        bool scryDisplayExists = false)
    {
        // Ownership is checked before anything else, so a support session always gets the support
        // text.
        if (!ownDevice) return DisplayArrangeDetail.Support;
        if (scryDisplayExists) return ScryDisplayRefusal;
        return !onUserDesktop || !agentConnected ? ScryDisplayRefusal : null;
    }

    // Places a canvas may sit at, and where the failure says why: overlap
    // and a break apart, both in the customer's own layout with the display still
    // right in front of them. Anything else, the displays changed since the layout
    // was drawn, so the canvas refetches rather than refusing a move the customer
    // did not make. Same reasoning as in the token: a recognised code the page
    // cannot explain turns the float-back into the whole message.
    public static string Validate(DisplayArrangeRequest request, IReadOnlyList<ArrangeDisplay> real)
    {
        // A malformed request reads as stale, since a layout the strip could not describe is
        // treated as one that changed.
        if (request.Malformed)
            return DisplayArrangeDetail.Stale;
        // Fewer than two real displays leaves nothing to arrange, and a count mismatch means a
        // display came or went since drawing.
        if (real.Count < 2 || request.Displays.Count != real.Count)
            return DisplayArrangeDetail.Stale;

        var sizes = real.ToDictionary(d => d.Id);
        var ids = new HashSet<int>();
        foreach (var p in request.Displays)
        {
            // An unknown id or the same id twice is stale; the count check alone would let a
            // duplicate stand in for a missing display.
            if (!sizes.ContainsKey(p.Id) || !ids.Add(p.Id))
                return DisplayArrangeDetail.Stale;
        }
        if (request.MainId is not int mainId || !ids.Contains(mainId))
            return DisplayArrangeDetail.Stale;

        var main = request.Displays.First(p => p.Id == mainId);
        foreach (var p in request.Displays)
        {
            var d = sizes[p.Id];
            // Each raw position is bounded first so the long arithmetic below stays small, then
            // checked again relative to the main, far edge included.
            if (!InRange(p.X) || !InRange(p.Y))
                return ScryDisplayRefusal;
            // Widened to long so that, for example, 32768 minus -32768 gives 65536 and fails the
            // range check instead of wrapping.
            long relX = (long)p.X - main.X, relY = (long)p.Y - main.Y;
            if (!InRange(relX) || !InRange(relY) || !InRange(relX + d.Width) || !InRange(relY + d.Height))
                return ScryDisplayRefusal;
        }

        // Overlap is tested over every pair before connectivity, so overlapping displays report
        // overlap even when they also split apart.
        var rects = request.Displays.Select(p => Rect(p, sizes[p.Id])).ToList();
        for (int a = 0; a < rects.Count; a++)
            for (int b = a + 1; b < rects.Count; b++)
                if (Overlaps(rects[a], rects[b]))
                    return DisplayArrangeDetail.Overlap;
        return !Connected(rects) ? DisplayArrangeDetail.Apart : null;
    }

    // The displays as the strip drew them, which is what the customer dragged:
    // relative to the main slot's window, then brought to 0,0 so they
    // meet where the current layout meets it. The main keeps its window; every
    // other slot moves by whole physical pixels.
    public static DisplayArrangePlan Plan(DisplayArrangeRequest request, IReadOnlyList<ArrangeDisplay> real,
        ArrangeDisplay? ours)
    {
        // Plan assumes Validate passed; First throws when the main id is not among the displays.
        if (request.MainId is not int mainId)
            throw new ArgumentException("A plan needs a main display.", nameof(request));

        var main = request.Displays.First(p => p.Id == mainId);
        // Every slot is shifted by the main's offset, so the main lands at 0,0; main at (1920,0)
        // moves a display at (0,0) to (-1920,0).
        var plan = request.Displays.Select(p => new ArrangePlacement(p.Id, p.X - main.X, p.Y - main.Y)).ToList();

        ArrangePlacement? rev = null;
        if (ours is { } o)
        {
            // The rightmost corner keeps driving the reverse, so the panel's own
            // screen vanishes against that edge whatever the new main is:
            // to the right of whatever is furthest right, its top lined up there.
            var sizes = real.ToDictionary(d => d.Id);
            // Ties on the right edge go to the topmost display, so the anchor is the same
            // whichever order the request arrives in.
            var anchor = plan.OrderByDescending(p => p.X + sizes[p.Id].Width).ThenBy(p => p.Y).First();
            // Scry's panel sits flush against the anchor's right edge, its top level with the
            // anchor's top.
            rev = new ArrangePlacement(o.Id, anchor.X + sizes[anchor.Id].Width, anchor.Y);
        }
        return new DisplayArrangePlan(plan, mainId, rev);
    }

    // The displays the drag is allowed to cover, read off the other PC's real
    // inventory: Scry's own panel is left out, so the canvas neither draws it nor
    // takes it from what the customer moved — the request never carries an id of
    // that kind, whatever is at either end. Empty without an inventory.
    public static IReadOnlyList<ArrangeDisplay> RealDisplays(Shared.Ipc.DisplayInventoryBody? inventory,
        int? virtualDisplayId)
    {
        if (inventory is null)
            return [];
        // Only the virtual display's id is dropped, and only when one is known; a null id keeps
        // every display.
        return inventory.Displays
            .Where(d => !(virtualDisplayId is int v && d.Id == v))
            .Select(d => new ArrangeDisplay(d.Id, d.Width, d.Height))
            .ToList();
    }

    // Whether the strip is wanted for the active window, so a support
    // session can never be offered the repair to begin with.
    public static bool Listed(bool ownDevice, bool onUserDesktop, int realDisplayCount, bool agentConnected,
        bool scryDisplayExists = false) =>
        ownDevice && onUserDesktop && realDisplayCount >= 2 && agentConnected && !scryDisplayExists;

    // The outcome the strip knows what to do with. A failure names a
    // reason it can turn into words itself, so it returns to the same layout with
    // the display still in place; the code travels inside the answer the strip
    // already waits on, so no other event handshake is opened just for this.
    public static Dictionary<string, object> BuildState(bool ok, string detailCode)
    {
        // Ordinal comparer keeps the keys exact, as the strip reads them back by name.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["ok"] = ok };
        if (!ok)
        {
            // An unrecognised or null code is sent as the ScryDisplay refusal, so the strip always
            // gets a code it has words for.
            var reason = DisplayArrangeDetail.Known(detailCode) ? detailCode : ScryDisplayRefusal;
            body["detail"] = reason;
            body["message"] = DisplayArrangeDetail.Text(reason);
        }
        return body;
    }

    // One human line per arrangement the service finished, recorded wherever the
    // setting lands: a WARN line when the OS refused (support will ask "what did
    // you do" and have something to answer with), an INFO line when it took.
    // What changed, not the access token that asked for it: that is a live
    // remote-control credential, and customer logs eventually reach an LLM.
    // Only the codes the boundary returns ride along, never a reason
    // text that could carry what the OS said.
    public static string LogLine(DisplayArrangePlan plan, IReadOnlyList<ArrangePlacement>? applied,
        bool ok, string detail, TimeSpan elapsed)
    {
        // Example line: "arranged: 1@(0,0) main, 2@(-1920,0) ok in 1.2 s".
        var line = new StringBuilder("arranged: ");
        line.Append(string.Join(", ", plan.Real.Select(p => $"{Place(p)}{(p.Id == plan.MainId ? " main" : "")}")));
        if (plan.Ours is { } rev)
            line.Append($", Scry's display {Place(rev)}");
        if (applied != null && applied.Count > 0)
            line.Append($" (applied {string.Join(", ", applied.Select(Place))})");
        // A null detail on failure is logged as the ScryDisplay refusal code.
        line.Append(ok ? " ok" : $" failed ({detail ?? ScryDisplayRefusal})");
        // Invariant culture keeps the decimal point a dot whatever the machine's locale.
        line.Append($" in {elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
        return line.ToString();
    }

    private static string Place(ArrangePlacement p) =>
        string.Create(CultureInfo.InvariantCulture, $"{p.Id}@({p.X},{p.Y})");

    private readonly record struct Box(long Left, long Top, long Right, long Bottom);

    private static Box Rect(ArrangePlacement p, ArrangeDisplay d) =>
        new(p.X, p.Y, (long)p.X + d.Width, (long)p.Y + d.Height);

    // Edges that genuinely overlap, which a shared edge does not: touching is
    // the whole point of the line.
    private static bool Overlaps(Box a, Box b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    private static bool Touch(Box a, Box b)
    {
        // A shared vertical edge counts only when the vertical spans overlap by more than zero;
        // corners alone do not touch.
        bool side = (a.Right == b.Left || b.Right == a.Left) && Math.Min(a.Bottom, b.Bottom) > Math.Max(a.Top, b.Top);
        bool above = (a.Bottom == b.Top || b.Bottom == a.Top) && Math.Min(a.Right, b.Right) > Math.Max(a.Left, b.Left);
        return side || above;
    }

    // A break apart, be it a real gap or two pieces that only meet by diagonals
    // (which still strands a window crossing between them).
    private static bool Connected(IReadOnlyList<Box> rects)
    {
        // With zero or one display there is nothing to be apart from.
        if (rects.Count <= 1)
            return true;
        // Breadth-first walk from the first display over touching pairs; every display reached
        // means one connected piece.
        var visited = new bool[rects.Count];
        var queue = new Queue<int>();
        visited[0] = true;
        queue.Enqueue(0);
        int reached = 1;
        while (queue.Count > 0)
        {
            int a = queue.Dequeue();
            for (int b = 0; b < rects.Count; b++)
            {
                if (visited[b] || !Touch(rects[a], rects[b]))
                    continue;
                visited[b] = true;
                reached++;
                queue.Enqueue(b);
            }
        }
        return reached == rects.Count;
    }

    // Close enough to be a position and nothing more: only the difference
    // between two of them ever reaches the OS, and that difference is checked
    // against the same limit after the fact.
    private static bool InRange(long value) => value >= -MaxCoordinate && value <= MaxCoordinate;

    private static bool TryReadWhole(JsonElement el, out int value)
    {
        value = 0;
        // Only whole numbers inside int range pass; 2.0 reads as 2, while 2.5 or 3e10 fail.
        if (el.ValueKind != JsonValueKind.Number || !el.TryGetDouble(out var d) || double.IsNaN(d) || double.IsInfinity(d))
            return false;
        if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue)
            return false;
        value = (int)d;
        return true;
    }

    // A position the strip produced carries the pointer's own fractions and may
    // come fractional, so those are rounded (half away from zero, the side the
    // strip's device press takes) and a figure too large to reach reads as out
    // of range rather than refusing the whole request; anything else still reads
    // as nothing at all.
    private static bool TryReadCoordinate(JsonElement el, out int value)
    {
        value = 0;
        if (el.ValueKind != JsonValueKind.Number || !el.TryGetDouble(out var d) || double.IsNaN(d) || double.IsInfinity(d))
            return false;
        double rounded = Math.Round(d, MidpointRounding.AwayFromZero);
        // Clamped before the cast so a huge value becomes int.MaxValue, which then fails InRange,
        // instead of an undefined cast.
        value = (int)Math.Clamp(rounded, int.MinValue, int.MaxValue);
        return true;
    }
}

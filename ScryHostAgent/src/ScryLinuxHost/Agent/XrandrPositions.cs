using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Scry.Shared.Displays;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Agent;

public sealed partial class AgentCaptureWorker
{
    /// <summary>
    /// Applies the Service's DISPLAY_ARRANGE_REQUEST through <see cref="DisplayArrangeApply"/> over <c>xrandr</c>:
    /// the requested ids are this worker's monitor ids, and the layout is shifted so its top-left corner is 0,0
    /// (an X screen has no negative coordinates; the main display is the primary monitor, not the origin).
    /// On success both captures restart on their monitors' new places.
    /// </summary>
    private async Task<DisplayArrangeStateBody> ArrangeAsync(DisplayArrangeRequestBody request)
    {
        var (exit, listing, _) = await RunToolAsync("xrandr", ["--listmonitors"]);
        _displays = await ListDisplaysAsync();
        var moves = request.Displays.Select(e => (Display: _displays.FirstOrDefault(d => d.Id == Inv(e.Id) && d.Id != WholeScreenId), e)).ToList();
        if (exit != 0 || moves.Count < 2 || moves.Any(m => m.Display is null))
            return new DisplayArrangeStateBody(request.Seq, false, DisplayArrangeDetail.Stale);
        long left = moves.Min(m => m.e.X), top = moves.Min(m => m.e.Y);
        var positions = new XrandrPositions(listing, args => RunToolAsync("xrandr", args).GetAwaiter().GetResult().Exit);
        var outcome = await Task.Run(() => DisplayArrangeApply.Run(positions,
            moves.Select(m => new DisplayMove(m.Display!.Name, (int)(m.e.X - left), (int)(m.e.Y - top), m.e.Id == request.MainId)).ToList()));
        _log.LogInformation("worker: arrange ok={Ok} rolledBack={RolledBack}: {Calls} session={Session}",
            outcome.Ok, outcome.RolledBack, string.Join("; ", outcome.Calls), _sessionId);
        if (!outcome.Ok) return new DisplayArrangeStateBody(request.Seq, false, DisplayArrangeDetail.Failed);
        // The main capture stays on its monitor, though another may have become the primary one.
        _preferredOutput = _active?.Id ?? _preferredOutput;
        await RestartAsync();
        await RestartSecondAsync();
        return new DisplayArrangeStateBody(request.Seq, true, Changed: true);
    }

    /// <summary>
    /// The monitors of one <c>xrandr --listmonitors</c> listing as <see cref="IDisplayPositionSystem"/> devices (by
    /// name). Staged moves take effect together: the screen grows first when the layout needs more room, then an
    /// output's own monitor moves with <c>--output NAME --pos</c> and a client-defined monitor (<c>--setmonitor</c>,
    /// as on Xvfb) is deleted and defined again at its new place; the main one is made primary. Results are xrandr's
    /// exit codes.
    /// </summary>
    internal sealed class XrandrPositions(string listing, Func<string[], int> xrandr) : IDisplayPositionSystem
    {
        private readonly List<Match> _monitors = MonitorLine().Matches(listing).ToList();
        private readonly List<(Match Monitor, int X, int Y, bool Main)> _staged = new();

        public (int X, int Y)? Read(string device) =>
            Find(device) is { } m ? (Int(m, 8), Int(m, 9)) : null;

        public int Stage(string device, int x, int y, bool main)
        {
            if (Find(device) is not { } m) return -1;
            _staged.Add((m, x, y, main));
            return 0;
        }

        public int ApplyStaged()
        {
            var staged = _staged.ToList();
            _staged.Clear();
            int width = staged.Max(s => s.X + Int(s.Monitor, 4)), height = staged.Max(s => s.Y + Int(s.Monitor, 6));
            int screenWidth = _monitors.Max(m => Int(m, 8) + Int(m, 4)), screenHeight = _monitors.Max(m => Int(m, 9) + Int(m, 6));
            if ((width > screenWidth || height > screenHeight) &&
                xrandr(["--fb", $"{Math.Max(width, screenWidth)}x{Math.Max(height, screenHeight)}"]) is var grown and not 0)
                return grown;
            foreach (var (m, x, y, main) in staged)
            {
                string name = m.Groups[3].Value, outputs = m.Groups[10].Value.Trim();
                int result = m.Groups[1].Length > 0
                    ? xrandr(["--output", name, "--pos", $"{x}x{y}", .. main ? new[] { "--primary" } : []])
                    : xrandr(["--delmonitor", name]) is var deleted and not 0 ? deleted
                    : xrandr(["--setmonitor", (main ? "*" : "") + name,
                        $"{m.Groups[4].Value}/{m.Groups[5].Value}x{m.Groups[6].Value}/{m.Groups[7].Value}+{x}+{y}",
                        outputs.Length > 0 ? outputs.Replace(' ', ',') : "none"]);
                if (result != 0) return result;
            }
            return 0;
        }

        private Match? Find(string device) => _monitors.FirstOrDefault(m => m.Groups[3].Value == device);

        private static int Int(Match m, int group) => int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
    }
}

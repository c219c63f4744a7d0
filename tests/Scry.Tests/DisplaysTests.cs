using System.Text.Json;
using Scry.Client;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;
using Scry.Shared.Session;
using ClientSecondDisplay = Scry.Client.SecondDisplay;
using HostSecondState = Scry.Shared.Displays.SecondDisplayState;
using HostArrangeDisplay = Scry.Shared.Displays.ArrangeDisplay;

namespace Scry.Tests;

/// <summary>
/// The viewer's second display and arrange-displays sessions run to the host's answer: each request is read by the
/// host's wire code, and the host's answers and inventory (built by the host's wire code) are read by the viewer's.
/// </summary>
public sealed class DisplaysTests
{
    private static JsonElement Wire<T>(IDictionary<string, T> body, string ev)
    {
        var message = body.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
        (message["type"], message["event"]) = ("system", ev);
        return Wire(message);
    }

    private static JsonElement Wire(object request) => JsonDocument.Parse(JsonSerializer.Serialize(request)).RootElement;

    /// <summary>The host's <c>display_inventory</c> of two side-by-side monitors at the given x.</summary>
    private static JsonElement Inventory(int leftX, int rightX) => Wire(SecondDisplayWire.BuildInventory(new DisplayInventoryBody(1,
        [new DisplayInfo(1, "left", 1280, 800, true, X: leftX, Y: 0), new DisplayInfo(2, "right", 1280, 800, false, X: rightX, Y: 0)]), null), "display_inventory");

    [Fact]
    public void SecondDisplayOpensAndArrangeAppliesOnTheHostsAnswer()
    {
        var inventory = Inventory(0, 1280);
        var now = DateTime.UtcNow;

        JsonElement? sent = null;
        var second = new SecondDisplaySession(r => { sent = Wire(r); return true; }, () => null);
        second.Begin();
        second.SetConnected(true);
        second.OnHostInfo([HostFeatures.SecondDisplayV1], now);
        second.OnInventory([new RemoteDisplay(1, "left", 1280, 800), new RemoteDisplay(2, "right", 1280, 800)], 1, ClientSecondDisplay.ParseInventory(inventory));
        Assert.True(second.Open(now));
        Assert.Equal(SecondDisplayRequestKind.Open, SecondDisplayWire.ParseRequest(sent!.Value)!.Kind);
        second.OnState(ClientSecondDisplay.ParseState(Wire(SecondDisplayWire.BuildState(new HostSecondState(true, true, 2, "1", 1280, 800, 1280, 800)), SecondDisplayWire.StateEvent))!);
        second.OnFrame();
        Assert.Equal((SecondDisplayPhase.Showing, 2), (second.Phase, second.SecondDisplayId));

        var arrange = new DisplayArrangeSession(r => { sent = Wire(r); return true; });
        arrange.OnHostInfo([HostFeatures.DisplayArrangeV1], "linux");
        arrange.OnInventory(DisplayArrange.ParseInventory(inventory));
        arrange.Open();
        arrange.Drop(2, -1280, 0, 10);
        Assert.True(arrange.ApplyDraft(now));
        var hostRequest = DisplayArrangeWire.ParseRequest(sent!.Value);
        Assert.Null(DisplayArrangeWire.Validate(hostRequest, [new HostArrangeDisplay(1, 1280, 800), new HostArrangeDisplay(2, 1280, 800)]));
        arrange.OnState(DisplayArrange.ParseState(Wire(DisplayArrangeWire.BuildState(true, null!), DisplayArrangeWire.StateEvent))!);
        Assert.False(arrange.Applying);
        arrange.OnInventory(DisplayArrange.ParseInventory(Inventory(1280, 0)));
        Assert.True(arrange.CanUndo);
        Assert.Equal("", arrange.Error);
    }

    [Fact]
    public void SecondDisplaySwitchIsDoneOnTheHostsShowingReadingForTheNewDisplay()
    {
        var now = DateTime.UtcNow;
        var body = new DisplayInventoryBody(1, [new DisplayInfo(1, "a", 1280, 800, true), new DisplayInfo(2, "b", 1280, 800, false), new DisplayInfo(3, "c", 1280, 800, false)]);
        RemoteDisplay[] displays = [new(1, "a", 1280, 800), new(2, "b", 1280, 800), new(3, "c", 1280, 800)];
        Scry.Client.SecondDisplayState Showing(int id) => ClientSecondDisplay.ParseState(
            Wire(SecondDisplayWire.BuildState(new HostSecondState(true, true, id, "1", 1280, 800, 1280, 800)), SecondDisplayWire.StateEvent))!;
        var pills = new List<string>();
        var second = new SecondDisplaySession(_ => true, () => null);
        second.Pill += pills.Add;
        second.Begin();
        second.SetConnected(true);
        second.OnHostInfo([HostFeatures.SecondDisplayV1], now);
        second.OnInventory(displays, 1, ClientSecondDisplay.ParseInventory(Wire(SecondDisplayWire.BuildInventory(body, null), "display_inventory")));
        Assert.True(second.Open(now));
        second.OnState(Showing(2));
        Assert.True(second.SwitchTo(3, now));

        // The showing reading for display 3 comes before the inventory that names it.
        second.OnState(Showing(3));
        second.OnInventory(displays, 1, ClientSecondDisplay.ParseInventory(Wire(SecondDisplayWire.BuildInventory(body, 3), "display_inventory")));
        second.Tick(now + ClientSecondDisplay.OpenTimeout);

        Assert.Equal((false, 3), (second.Switching, second.SecondDisplayId));
        Assert.DoesNotContain("Couldn't switch displays right now.", pills);
    }
}

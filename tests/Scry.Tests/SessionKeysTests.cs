using System.Text.Json;
using Scry.Services;
using ScryLinuxHost.Shared.Input;
using ScryLinuxHost.Shared.Ipc;

namespace Scry.Tests;

/// <summary>Keys from the client's keyboard capture, read as the Linux host reads them off the input channel.</summary>
public class SessionKeysTests
{
    private static InputEventBody HostReads(KeyboardCore.Wire wire) =>
        InputEventBody.FromClientPayload(wire.Type, JsonSerializer.SerializeToElement(KeyboardForwarder.KeyPayload(wire)));

    [Fact]
    public void TypedKey_ReachesTheHostAsItsEvdevKey()
    {
        var sent = new List<KeyboardCore.Wire>();
        var core = new KeyboardCore(sent.Add, () => "linux", () => false);
        core.KeyDown("KeyE", ScryModifiers.None);
        core.KeyUp("KeyE", ScryModifiers.None);

        Assert.Equal(["key-down", "key-up"], sent.Select(w => w.Type));
        Assert.All(sent, w => Assert.Equal((ushort)18, UinputProtocol.MacKeyCodeToEvdev(HostReads(w).KeyCode!.Value))); // KEY_E
    }

    [Fact]
    public void SendKeysItem_EveryStepIsAKeyTheHostMaps()
    {
        var sent = new List<KeyboardCore.Wire>();
        var core = new KeyboardCore(sent.Add, () => "linux", () => false);
        var item = SendKeysCatalog.ItemsFor("linux", []).First(i => i.Slug == "alt_tab");
        core.SendItem(item);

        Assert.NotEmpty(sent);
        Assert.All(sent, w => Assert.NotNull(UinputProtocol.MacKeyCodeToEvdev(HostReads(w).KeyCode!.Value)));
    }
}

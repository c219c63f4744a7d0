using System.Text.Json;
using Scry.Shared.FileTransfer;
using Kind = Scry.Shared.FileTransfer.FileTransferService.TransferStateKind;

namespace Scry.Tests;

/// <summary>
/// File transfer both ways between the viewer's and the host's engines, linked as the session links them: control
/// messages as <c>system</c> JSON on the input channel, chunks as binary frames on the file channel, each in order.
/// </summary>
public sealed class FileTransferTests
{
    private static void Link(FileTransferService from, FileTransferService to)
    {
        var lane = Task.CompletedTask;
        void Post(Action deliver) { lock (from) lane = lane.ContinueWith(_ => deliver()); }
        from.Attach(new FileTransferService.Wiring
        {
            SendControl = (ev, extra) =>
            {
                var json = JsonSerializer.Serialize(new Dictionary<string, object?>(extra) { ["type"] = "system", ["event"] = ev });
                Post(() => to.HandleControlEvent(ev, new JsonElementControlReader(JsonDocument.Parse(json).RootElement)));
                return true;
            },
            SendChunk = frame => { Post(() => to.HandleChunkFrame(frame)); return true; },
            BufferedAmount = () => 0,
            IsRelayed = () => false,
        });
        from.MarkEnabled();
    }

    private static async Task<FileTransferService.TransferItem> WaitAsync(Func<IReadOnlyList<FileTransferService.TransferItem>> list, Kind state)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            if (list().FirstOrDefault(t => t.State == state) is { } item) return item;
        throw new TimeoutException($"no transfer reached {state}: {string.Join(", ", list().Select(t => t.State))}");
    }

    [Fact]
    public async Task HostOffersViewerSavesAndViewerOffersHostDeclines()
    {
        var dir = Directory.CreateTempSubdirectory("scry-files-").FullName;
        var source = Path.Combine(dir, "report.bin");
        File.WriteAllBytes(source, Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray());
        FileTransferService viewer = new(), host = new();
        Link(viewer, host);
        Link(host, viewer);

        Assert.True(host.OfferFile(source));
        var offered = await WaitAsync(viewer.SnapshotIncoming, Kind.Offered);
        Assert.Equal(("report.bin", 300_000L), (offered.Name, offered.Size));
        var target = Path.Combine(dir, "saved.bin");
        viewer.AcceptOffer(offered.Id, target);
        await WaitAsync(viewer.SnapshotIncoming, Kind.Saved);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));

        Assert.True(viewer.OfferFile(source));
        host.DeclineOffer((await WaitAsync(host.SnapshotIncoming, Kind.Offered)).Id);
        await WaitAsync(viewer.SnapshotOutgoing, Kind.Declined);
    }
}

using System.Text;
using Scry.Shared.Ipc;

namespace Scry.Shared.Tests;

public class PipeFramingTests
{
    [Fact]
    public async Task Frame_round_trips_json_and_payload()
    {
        var stream = new MemoryStream();
        await PipeFraming.WriteAsync(stream, Encoding.UTF8.GetBytes("{\"type\":\"FRAME\"}"), new byte[] { 1, 2, 3 }, default);
        stream.Position = 0;

        var (json, payload) = await PipeFraming.ReadAsync(stream, default);

        Assert.Equal("{\"type\":\"FRAME\"}", Encoding.UTF8.GetString(json));
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
    }

    [Fact]
    public async Task Empty_envelope_is_refused_on_write_and_zero_length_on_read()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => PipeFraming.WriteAsync(new MemoryStream(), ReadOnlyMemory<byte>.Empty, default, default));
        await Assert.ThrowsAsync<ProtocolViolationException>(() => PipeFraming.ReadAsync(new MemoryStream(new byte[8]), default));
    }

    [Fact]
    public async Task Peer_closing_mid_frame_throws()
    {
        var stream = new MemoryStream();
        await PipeFraming.WriteAsync(stream, Encoding.UTF8.GetBytes("{}"), new byte[] { 9 }, default);
        var cut = new MemoryStream(stream.ToArray()[..^1]);

        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeFraming.ReadAsync(cut, default));
    }
}

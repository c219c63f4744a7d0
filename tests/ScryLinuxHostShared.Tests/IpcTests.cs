using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Shared.Tests;

public class IpcTests
{
    [Fact]
    public void Handshake_proof_is_accepted_only_for_the_same_secret_challenge_and_identity()
    {
        var secret = HandshakeCrypto.GenerateSecret();
        var challenge = HandshakeCrypto.GenerateChallenge();
        var proof = HandshakeCrypto.ComputeProof(secret, challenge, "s1", 4242, "1.0.0");

        Assert.True(HandshakeCrypto.VerifyProof(secret, challenge, "s1", 4242, "1.0.0", proof));
        Assert.False(HandshakeCrypto.VerifyProof(HandshakeCrypto.GenerateSecret(), challenge, "s1", 4242, "1.0.0", proof));
        Assert.False(HandshakeCrypto.VerifyProof(secret, challenge, "s1", 4243, "1.0.0", proof));
        Assert.False(HandshakeCrypto.VerifyProof(secret, challenge, "s1", 4242, "1.0.0", proof[..16]));
        Assert.Throws<ProtocolViolationException>(() => HandshakeCrypto.FromHex("zz"));
    }

    [Fact]
    public async Task Envelope_and_payload_round_trip_through_the_frame_writer_and_reader()
    {
        var stream = new MemoryStream();
        using var writer = new IpcFrameWriter(stream);
        await writer.WriteAsync(IpcEnvelopeFactory.Build("CLIPBOARD_UPDATE", new ClipboardUpdateBody("hi"), sessionId: "s1"), new byte[] { 7 });
        stream.Position = 0;

        var (envelope, payload) = await new IpcFrameReader(stream).ReadAsync();

        Assert.Equal("CLIPBOARD_UPDATE", envelope.Type);
        Assert.Equal("s1", envelope.SessionId);
        Assert.Equal("hi", IpcEnvelopeFactory.BodyAs<ClipboardUpdateBody>(envelope).Text);
        Assert.Equal(new byte[] { 7 }, payload);
    }

    [Fact]
    public async Task Oversized_length_prefix_is_a_protocol_violation()
    {
        var stream = new MemoryStream(BitConverter.GetBytes(IpcFraming.MaxJsonBytes + 1));

        await Assert.ThrowsAsync<ProtocolViolationException>(() => IpcFraming.ReadFrameAsync(stream, default));
    }
}

/*
 * Provides the pieces of the host–agent IPC channel. A handshake proves knowledge of a shared
 * random secret through an HMAC over a challenge and the agent's identity. Messages are JSON
 * envelopes built by IpcEnvelopeFactory, with a body kept as raw JSON until BodyAs decodes it.
 * IpcFrameWriter serializes an envelope and writes it through IpcFraming as a frame: a
 * little-endian 32-bit JSON length, the JSON, a 32-bit payload length, then optional binary bytes.
 * IpcFrameReader reverses this, and malformed input surfaces as ProtocolViolationException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Shared.Ipc
{
    public static class HandshakeCrypto
    {
        public const int SecretBytes = 32;
        public const int ChallengeBytes = 32;
        public const int NonceBytes = 32;

        public static byte[] GenerateSecret() => RandomNumberGenerator.GetBytes(SecretBytes);

        public static byte[] GenerateChallenge() => RandomNumberGenerator.GetBytes(ChallengeBytes);

        public static byte[] GenerateServerNonce() => RandomNumberGenerator.GetBytes(NonceBytes);

        /// <summary>
        /// The HMAC input is the raw challenge followed by the UTF-8 session id, the decimal pid
        /// and the agent version, with no separators or length prefixes. Both sides must therefore
        /// pass identical values in this order; for example, pid 1234 contributes the bytes of
        /// "1234".
        /// </summary>
        public static byte[] ComputeProof(
            byte[] secret,
            byte[] challenge,
            string sessionId,
            int pid,
            string agentVersion)
        {
            // Only the byte arrays are checked; null strings are hashed as empty by WriteUtf8.
            ArgumentNullException.ThrowIfNull(secret);
            ArgumentNullException.ThrowIfNull(challenge);

            using var ms = new MemoryStream();
            ms.Write(challenge, 0, challenge.Length);
            WriteUtf8(ms, sessionId);
            WriteUtf8(ms, pid.ToString(CultureInfo.InvariantCulture));
            WriteUtf8(ms, agentVersion);
            // The secret is the HMAC key, and the result is always 32 bytes.
            using var hmac = new HMACSHA256(secret);
            return hmac.ComputeHash(ms.ToArray());
        }

        public static bool VerifyProof(
            byte[] secret,
            byte[] challenge,
            string sessionId,
            int pid,
            string agentVersion,
            byte[] providedProof)
        {
            var expected = ComputeProof(secret, challenge, sessionId, pid, agentVersion);
            // This compares in time that does not depend on where the bytes differ, and returns
            // false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(expected, providedProof);
        }

        private static void WriteUtf8(Stream s, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Produces lowercase hex; for example, bytes 0xAB 0x01 become "ab01".
        /// </summary>
        public static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        /// <summary>
        /// Odd-length or non-hex input becomes a ProtocolViolationException, so handshake parsing
        /// errors share one exception type.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            try
            {
                return Convert.FromHexString(hex);
            }
            catch (FormatException e)
            {
                throw new ProtocolViolationException("Malformed hex in handshake: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Wire form of every message; Body stays an undecoded JsonElement, so the receiver can inspect
    /// Type before choosing a body type for BodyAs.
    /// </summary>
    public sealed record IpcEnvelope(
        [property: JsonPropertyName("protocol")] string Protocol,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("messageId")] string MessageId,
        [property: JsonPropertyName("correlationId")] string? CorrelationId,
        [property: JsonPropertyName("sessionId")] string? SessionId,
        [property: JsonPropertyName("monotonicTicks")] long MonotonicTicks,
        [property: JsonPropertyName("body")] JsonElement Body);

    public static class IpcEnvelopeFactory
    {
        /// <summary>
        /// Shared by all serialize and deserialize calls; null CorrelationId or SessionId is left
        /// out of the written JSON rather than written as null.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public static IpcEnvelope Build<T>(string type, T body, string? sessionId = null, string? correlationId = null)
        {
            var element = JsonSerializer.SerializeToElement(body, Json);
            // Each envelope gets a fresh 32-hex-digit GUID without hyphens as its id, and
            // Environment.TickCount64 (milliseconds since system start) as its timestamp.
            return new IpcEnvelope(
                Constants.ProtocolTag,
                type,
                Guid.NewGuid().ToString("N"),
                correlationId,
                sessionId,
                Environment.TickCount64,
                element);
        }

        public static byte[] Serialize(IpcEnvelope envelope) => JsonSerializer.SerializeToUtf8Bytes(envelope, Json);

        /// <summary>
        /// A JSON literal null is rejected here, while malformed JSON throws JsonException from the
        /// serializer without being wrapped.
        /// </summary>
        public static IpcEnvelope Deserialize(ReadOnlySpan<byte> jsonBytes)
            => JsonSerializer.Deserialize<IpcEnvelope>(jsonBytes, Json)
                ?? throw new ProtocolViolationException("Envelope JSON deserialized to null");

        public static T BodyAs<T>(IpcEnvelope envelope)
        {
            // A body of JSON null gives a null result, which is turned into a protocol error
            // naming the envelope type.
            var result = JsonSerializer.Deserialize<T>(envelope.Body, Json);
            return result ?? throw new ProtocolViolationException(
                "Body for " + envelope.Type + " did not deserialize to " + typeof(T).Name);
        }
    }

    public static class IpcFraming
    {
        /// <summary>
        /// These are 256 KiB of JSON and 64 MiB of payload; ReadFrameAsync enforces the same
        /// bounds, so any frame this side writes is accepted there.
        /// </summary>
        public const int MaxJsonBytes = 262144;
        public const int MaxPayloadBytes = 67108864;

        public static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> jsonBytes, ReadOnlyMemory<byte> binaryPayload, CancellationToken ct)
        {
            if (jsonBytes.Length == 0)
            {
                throw new ArgumentException("Empty JSON envelope is invalid", nameof(jsonBytes));
            }
            if (jsonBytes.Length > MaxJsonBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(jsonBytes), $"max {MaxJsonBytes}");
            }
            if (binaryPayload.Length > MaxPayloadBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(binaryPayload), $"max {MaxPayloadBytes}");
            }

            // One 8-byte buffer holds both length prefixes, bytes 0–3 for the JSON and bytes 4–7
            // for the payload; a 300-byte JSON is written as 2C 01 00 00.
            var header = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), (uint)jsonBytes.Length);
            await stream.WriteAsync(header.AsMemory(0, 4), ct).ConfigureAwait(false);
            await stream.WriteAsync(jsonBytes, ct).ConfigureAwait(false);

            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4, 4), (uint)binaryPayload.Length);
            await stream.WriteAsync(header.AsMemory(4, 4), ct).ConfigureAwait(false);
            // An empty payload is sent as just its zero length prefix.
            if (binaryPayload.Length > 0)
            {
                await stream.WriteAsync(binaryPayload, ct).ConfigureAwait(false);
            }

            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        public static async Task<(byte[] Json, byte[] Payload)> ReadFrameAsync(Stream stream, CancellationToken ct)
        {
            var jsonLen = await ReadUInt32Async(stream, ct).ConfigureAwait(false);
            // A zero JSON length is rejected, matching the writer's rule that an envelope cannot
            // be empty.
            if (jsonLen == 0 || jsonLen > MaxJsonBytes)
            {
                throw new ProtocolViolationException($"Invalid jsonLength {jsonLen} (allowed 1..{MaxJsonBytes})");
            }

            // The cast cannot overflow because jsonLen is at most MaxJsonBytes at this point.
            var jsonBytes = new byte[(int)jsonLen];
            await ReadExactAsync(stream, jsonBytes, ct).ConfigureAwait(false);

            var payloadLen = await ReadUInt32Async(stream, ct).ConfigureAwait(false);
            if (payloadLen > MaxPayloadBytes)
            {
                throw new ProtocolViolationException($"Invalid payloadLength {payloadLen} (allowed 0..{MaxPayloadBytes})");
            }

            var payloadBytes = payloadLen == 0 ? Array.Empty<byte>() : new byte[(int)payloadLen];
            if (payloadLen > 0)
            {
                await ReadExactAsync(stream, payloadBytes, ct).ConfigureAwait(false);
            }

            return (jsonBytes, payloadBytes);
        }

        private static async Task<uint> ReadUInt32Async(Stream stream, CancellationToken ct)
        {
            var buf = new byte[4];
            await ReadExactAsync(stream, buf, ct).ConfigureAwait(false);
            return BinaryPrimitives.ReadUInt32LittleEndian(buf);
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full; a
        /// zero-byte read means the peer closed and aborts the frame.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    throw new EndOfStreamException("Socket closed mid-frame");
                }
                read += n;
            }
        }
    }

    /// <summary>
    /// Serializes before taking the gate, then holds it for the whole frame so that concurrent
    /// WriteAsync calls cannot interleave their bytes; Dispose releases only the gate, not the
    /// stream.
    /// </summary>
    public sealed class IpcFrameWriter : IDisposable
    {
        private readonly Stream _stream;
        private readonly SemaphoreSlim _writeGate = new(1, 1);

        public IpcFrameWriter(Stream stream) => _stream = stream;

        public async Task WriteAsync(IpcEnvelope envelope, ReadOnlyMemory<byte> payload = default, CancellationToken ct = default)
        {
            var json = IpcEnvelopeFactory.Serialize(envelope);
            // If cancelled while waiting, nothing has been written and the gate is not held.
            await _writeGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await IpcFraming.WriteFrameAsync(_stream, json, payload, ct).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
        }

        public void Dispose() => _writeGate.Dispose();
    }

    /// <summary>
    /// There is no lock on reads, so each stream needs a single reading loop.
    /// </summary>
    public sealed class IpcFrameReader
    {
        private readonly Stream _stream;

        public IpcFrameReader(Stream stream) => _stream = stream;

        public async Task<(IpcEnvelope Envelope, byte[] Payload)> ReadAsync(CancellationToken ct = default)
        {
            var (json, payload) = await IpcFraming.ReadFrameAsync(_stream, ct).ConfigureAwait(false);
            return (IpcEnvelopeFactory.Deserialize(json), payload);
        }
    }

    public sealed class ProtocolViolationException : Exception
    {
        public ProtocolViolationException(string message)
            : base(message)
        {
        }
    }
}

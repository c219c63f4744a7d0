namespace Scry.Services;

/// <summary>
/// Receiver-side RTP sequence accounting for the packet-loss counter: every received video RTP
/// packet records its sequence, and a poll snapshot gives the
/// count of received packets and the contiguous sequence span they cover. A gap in the run is a
/// lost packet until it arrives, so <c>Lost = Expected - Received</c>, which is exactly what
/// <see cref="ConnectionStats.PacketLoss"/> reads. 16-bit sequences wrap, so extension is
/// wrap-aware (TCP-style: a jump of more than half the range is a wrap, not a reorder).
/// Single-lock, so a poll can read while the receive task records.
/// </summary>
public sealed class RtpLossCounter
{
    private readonly object _lock = new();
    /// <summary>
    /// Minus one means no sequence has been recorded yet; the real values are never negative, since
    /// sequences extend from a ushort.
    /// </summary>
    private long _base = -1;
    private long _highest = -1;
    /// <summary>
    /// Counts every received packet, including duplicates and reordered ones. A duplicate raises
    /// Received without widening the span, so Expected minus Received can fall.
    /// </summary>
    private long _received;

    /// <summary>
    /// Record a received video packet's sequence.
    /// </summary>
    public void Record(ushort sequence)
    {
        lock (_lock)
        {
            _received++;
            // The first packet after construction or Reset sets both ends of the span to its
            // sequence, so the span starts at one.
            if (_highest < 0)
            {
                _base = sequence;
                _highest = sequence;
                return;
            }
            // The incoming 16-bit sequence is placed in the same 65,536 block as the highest seen
            // so far. The checks below then move it one block down or up when it is more than half
            // the range away.
            var extended = (_highest & ~(long)ushort.MaxValue) | sequence;
            // Example: with the highest at 65,530, an incoming 3 first extends to 3. That is
            // 65,527 below, which is past half the range, so it becomes 65,539.
            if (extended - _highest > 0x8000)
                extended -= 0x10000; // old packet across a wrap
            else if (_highest - extended > 0x8000)
                extended += 0x10000; // new packet across a wrap
            if (extended > _highest)
                _highest = extended;
            // A late packet from before the first one recorded widens the span downward, so
            // Expected grows to cover it.
            if (extended < _base)
                _base = extended;
        }
    }

    /// <summary>
    /// Point-in-time <c>(packetsReceived, packetsExpected)</c> for
    /// <c>ConnectionStats.Sample</c>: the span's received packet count and the sequence
    /// span it covers. <c>(0, 0)</c> before any packet this session.
    /// </summary>
    public (long Received, long Expected) Snapshot()
    {
        lock (_lock)
        {
            // The span counts both ends: a base of 100 and a highest of 109 make Expected 10.
            return _highest < 0
                ? (0, 0)
                : (_received, _highest - _base + 1);
        }
    }

    /// <summary>
    /// Zero the counter: a fresh connection / new stream session (resolution switch)
    /// restarts sequencing at the publisher, so the span resets with it.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            // All three fields reset under the same lock, so a concurrent Snapshot never sees a
            // half-cleared span.
            _base = -1;
            _highest = -1;
            _received = 0;
        }
    }
}

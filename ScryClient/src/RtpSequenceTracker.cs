namespace Scry.Client;

/// <summary>
/// The pure integer arithmetic behind a media link's own packet loss: the Client counts what
/// actually ARRIVED, per RFC&nbsp;3550 appendix A.3.
/// </summary>
public sealed class RtpSequenceTracker
{
    private bool _started;
    private uint _ssrc;
    private long _firstExtended;
    private long _maxExtended;
    private ushort _maxSeq;
    private long _cycles;

    /// <summary>Packets received since <see cref="Reset"/> (or the stream's start).</summary>
    public long Received { get; private set; }

    /// <summary>Payload bytes received since the last <see cref="Reset"/>.</summary>
    public long Bytes { get; private set; }

    /// <summary>
    /// Packets expected between the first and highest sequence heard, minus those received —
    /// floored at zero, since duplicates and late arrivals can run the count the other way and a
    /// NEGATIVE loss figure would read as a healthier-than-clean link.
    /// </summary>
    public long Lost => _started
        ? Math.Max(0, _maxExtended - _firstExtended + 1 - Received)
        : 0;

    public void Reset()
    {
        // Only _started is cleared, so the next Add re-seeds SSRC, sequence and first/max from
        // that packet.
        _started = false;
        _cycles = 0;
        Received = 0;
        Bytes = 0;
    }

    /// <summary>
    /// Records one packet. A new SSRC restarts the sequence space — carrying the old cycle into
    /// it would invent thousands of lost packets.
    ///
    /// Wrap handling follows A.3: the NEXT sequence after 65535 is 0, so the cycle counter
    /// advances exactly when the 16-bit gap says the sequence stepped FORWARD across the
    /// boundary. Comparing the raw 16-bit values instead would count an old 65535 arriving late
    /// as a fresh wrap.
    /// </summary>
    public void Add(uint ssrc, ushort seq, int payloadBytes)
    {
        if (!_started || ssrc != _ssrc)
        {
            _started = true;
            _ssrc = ssrc;
            _cycles = 0;
            _maxSeq = seq;
            _maxExtended = seq;
            // Backdating the first sequence by packets already counted keeps
            // expected-minus-received continuous across an SSRC change; after Reset, Received is
            // zero so this is just seq.
            _firstExtended = seq - Received;
        }
        else
        {
            // The 16-bit subtraction wraps, so 65535 then 2 gives a delta of 3: a small forward
            // step, not a huge backward one.
            var delta = (ushort)(seq - _maxSeq);
            if (delta is not 0 and < 32768)
            {
                // A forward step to a smaller raw value means the sequence passed 65535, e.g.
                // 65534 then 1 adds one 65536 cycle.
                if (seq < _maxSeq) _cycles += 65536; // a forward step that crossed the wrap
                _maxSeq = seq;
                _maxExtended = _cycles + seq;
            }
            // Anything else is a duplicate or an out-of-order arrival already counted below.
        }

        Received++;
        // Negative payload sizes are not allowed to count the byte total down.
        Bytes += Math.Max(0, payloadBytes);
    }
}

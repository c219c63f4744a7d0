using System;

namespace Scry.HostAgent.Capture;

/// <summary>
/// H.264 encoder backend.
/// </summary>
internal interface IH264Backend : IDisposable
{
    /// <summary>Encode one full BGRA frame to an Annex-B access unit.</summary>
    byte[] Encode(int width, int height, byte[] bgra);

    /// <summary>Request an immediate IDR keyframe.</summary>
    void ForceKeyFrame();

    /// <summary>Update CBR rate control. All values are in bit/s.</summary>
    void SetBitrate(long avgBitrate, long minBitrate, long maxBitrate);
}

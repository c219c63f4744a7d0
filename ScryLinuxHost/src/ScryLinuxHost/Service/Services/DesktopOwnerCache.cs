using System.Threading;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// The uid of whichever user holds the desktop (User) login posture, published by
/// the claim edge; -1 when nobody holds one.
/// </summary>
internal sealed class DesktopOwnerCache
{
    /// <summary>
    /// A long sentinel leaves the full uint range usable as real uids; -1 cannot collide with any
    /// of them.
    /// </summary>
    private const long Nobody = -1;
    private long _uid = Nobody;

    /// <summary>The claim owner's uid, or null when no posture claimant is bound.</summary>
    public uint? Current
    {
        get
        {
            // Volatile read and write give readers on other threads the most recent published
            // value without a lock.
            var v = Volatile.Read(ref _uid);
            return v == Nobody ? null : (uint)v;
        }
    }

    /// <summary>Publish the claim result: only the User posture claims, keyed by uid
    /// (last arrival wins).</summary>
    public void Publish(WorkerPosture? posture, uint uid)
        => Volatile.Write(ref _uid, posture == WorkerPosture.User ? uid : Nobody);
}

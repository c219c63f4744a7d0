using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ScryLinuxHost.Service.Ipc;

/// <summary>
/// The peer credential obtained from the kernel for a Unix-domain socket connection, via
/// <c>getsockopt(SO_PEERCRED)</c>. Specific to Linux.
/// </summary>
public readonly record struct PeerCredential(int Pid, uint Uid, uint Gid);

/// <summary>
/// Reads the peer credential (pid, uid, gid) of the process on the other end of a connected
/// Unix-domain <see cref="Socket"/>, via libc <c>getsockopt</c> + <c>SO_PEERCRED</c>.
/// Specific to Linux.
/// </summary>
public static class PeerCredentials
{
    /// <summary>
    /// SOL_SOCKET and SO_PEERCRED values as Linux defines them; other platforms number these
    /// differently, which is why TryGet returns early off Linux.
    /// </summary>
    private const int SOL_SOCKET = 1;
    private const int SO_PEERCRED = 17;

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int sockfd, int level, int optname, ref Ucred optval, ref int optlen);

    /// <summary>
    /// Reads the peer credential of a connected Unix-domain socket. Returns <c>false</c> on any failure.
    /// </summary>
    public static bool TryGet(Socket socket, out PeerCredential credential)
    {
        credential = default;
        if (!OperatingSystem.IsLinux()) return false;
        var cred = new Ucred();
        var size = Marshal.SizeOf<Ucred>();
        // The raw descriptor is only valid while the socket is open; the caller must keep it alive
        // for the call.
        int sockfd = (int)socket.Handle;
        // size is in/out: the kernel writes back how many bytes it filled. Any nonzero return
        // (e.g. not a Unix socket) yields false with credential left default.
        if (getsockopt(sockfd, SOL_SOCKET, SO_PEERCRED, ref cred, ref size) != 0) return false;
        credential = new PeerCredential(cred.Pid, cred.Uid, cred.Gid);
        return true;
    }

    /// <summary>
    /// Field order and widths must match the kernel's struct ucred (pid, uid, gid, 4 bytes each, 12
    /// bytes total) or the values land in the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Ucred
    {
        public int Pid;
        public uint Uid;
        public uint Gid;
    }
}

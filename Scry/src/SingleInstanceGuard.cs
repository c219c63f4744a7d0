/*
 * Keeps one running process per socket path: the first launch binds a Unix domain socket and
 * serves it from a background thread, while later launches connect, send their arguments and get
 * null back. TryAcquire tries to bind, then to forward, then deletes the path and binds again. A
 * guard is returned only when this process holds the listener. Received arguments reach the onArgs
 * callback on the accept thread, not the caller's thread. Dispose ends the loop by closing the
 * listener and removes the socket file so a later launch can bind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Scry;

/// <summary>
/// Unix domain socket that grants process-level single instance.
/// First instance binds the socket; subsequent user launches connect to it,
/// forward their argv as a single newline-terminated payload, then exit.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private readonly Socket _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly string _socketPath;
    private readonly Action<IReadOnlyList<string>>? _onArgs;
    private bool _disposed;

    private SingleInstanceGuard(
        Socket listener,
        string socketPath,
        Action<IReadOnlyList<string>>? onArgs)
    {
        _listener = listener;
        _socketPath = socketPath;
        _onArgs = onArgs;
    }

    internal static string DefaultSocketPath() => SocketPath();

    static string SocketPath()
    {
        // XDG_RUNTIME_DIR is used only when it is non-blank and names an existing directory;
        // otherwise the system temp directory is used.
        var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            dir = Path.GetTempPath();
        return Path.Combine(dir, "scry.lock");
    }

    public static SingleInstanceGuard? TryAcquire(
        IReadOnlyList<string> forwardArgs,
        Action<IReadOnlyList<string>>? onArgs)
        => TryAcquire(forwardArgs, onArgs, SocketPath());

    /// <summary>
    /// Taking the path as a parameter lets callers use a socket path other than the default.
    /// </summary>
    internal static SingleInstanceGuard? TryAcquire(
        IReadOnlyList<string> forwardArgs,
        Action<IReadOnlyList<string>>? onArgs,
        string path)
    {
        var endpoint = new UnixDomainSocketEndPoint(path);

        // 1. Try to bind listener (we are the first instance).
        try
        {
            var listener = BindListener(path, endpoint);
            var guard = new SingleInstanceGuard(listener, path, onArgs);
            guard.BeginAccept();
            return guard;
        }
        catch (SocketException)
        {
            // SocketException covers AddrInUse. Defer to the forwarder path.
        }
        catch (IOException)
        {
        }

        // 2. Try to forward to the existing instance.
        if (TryForward(endpoint, forwardArgs))
            return null;

        // 3. Stale socket — unlink and rebind.
        try { File.Delete(path); } catch { }
        // Reached when binding failed and no listener accepted a connection, so the file at the
        // path is treated as stale.
        try
        {
            var listener = BindListener(path, endpoint);
            var guard = new SingleInstanceGuard(listener, path, onArgs);
            guard.BeginAccept();
            return guard;
        }
        catch
        {
            // Last-ditch: forward and exit.
            TryForward(endpoint, forwardArgs);
            // Null means this process should not act as the instance, even if this last forward
            // also failed.
            return null;
        }
    }

    static Socket BindListener(string path, UnixDomainSocketEndPoint endpoint)
    {
        // Refuse to bind when a file already exists at the path; the caller
        // decides whether it belongs to a live instance or is stale.
        if (File.Exists(path))
            throw new IOException($"Socket path already exists: {path}");

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        socket.Bind(endpoint);
        // The backlog lets connections from launches that arrive before the accept thread calls
        // Accept wait in a queue.
        socket.Listen(8);
        return socket;
    }

    static bool TryForward(UnixDomainSocketEndPoint endpoint, IReadOnlyList<string> args)
    {
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            client.Connect(endpoint);
            // Arguments are joined with tabs and end with one newline, so ["a.txt", "b"] becomes
            // "a.txt\tb\n"; the receiver reads up to that newline.
            var payload = string.Join("\t", args) + "\n";
            client.Send(Encoding.UTF8.GetBytes(payload));
            // True means the bytes were sent, not that the other process handled them.
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private void BeginAccept()
    {
        new Thread(AcceptLoop)
        {
            // A background thread does not keep the process alive while it is blocked in Accept.
            IsBackground = true,
            Name = "scry-single-instance"
        }.Start();
    }

    private void AcceptLoop()
    {
        var buffer = new byte[8192];
        while (!_cts.IsCancellationRequested)
        {
            Socket conn;
            try
            {
                // Accept blocks until a client connects; it throws once Dispose closes the
                // listener, and that ends the loop.
                conn = _listener.Accept();
            }
            catch
            {
                break;
            }

            try
            {
                var sb = new StringBuilder();
                int read;
                while ((read = conn.Receive(buffer)) > 0)
                {
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    // Stops once a chunk ends in a newline, so the loop need not wait for the
                    // sender to close. A sender that closes without a newline ends it through
                    // Receive returning 0.
                    if (sb.Length > 0 && sb[^1] == '\n')
                        break;
                }

                var raw = sb.ToString().TrimEnd('\n', '\r');
                var args = raw.Length == 0
                    ? Array.Empty<string>()
                    : raw.Split('\t', StringSplitOptions.RemoveEmptyEntries);

                // A throwing callback is swallowed below, and the loop still serves the next
                // connection.
                _onArgs?.Invoke(args);
            }
            catch
            {
                // Best-effort; subsequent connections keep coming.
            }
            finally
            {
                try { conn.Dispose(); } catch { }
            }
        }
    }

    public void Dispose()
    {
        // Repeat calls return here, so _cts is disposed only once.
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        try { _listener.Dispose(); } catch { }
        try
        {
            // Deleting the file is needed because BindListener refuses to bind while a file exists
            // at the path.
            if (File.Exists(_socketPath))
                File.Delete(_socketPath);
        }
        catch { }
        _cts.Dispose();
    }
}

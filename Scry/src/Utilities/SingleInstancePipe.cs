using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Scry.Services.InstallTokens;

namespace Scry.Utilities;

/// <summary>
/// Single-pipe IPC between Scry instances, so that a second launch hands its
/// arguments to the live tray instead of starting a parallel one.
///
/// Shape: a single named pipe (<c>Scry_DeepLinkPipe</c>). A live tray runs
/// a background loop that accepts connections, reads each forwarded arg as
/// a line, and fires the supplied handler. New launches connect to the pipe;
/// on success they send their args and return true. On
/// <see cref="ClientConnectTimeout"/> or I/O failure the caller treats no
/// live tray as Authoritative and starts a fresh one.
///
/// Lifetime: the dispatch path is fire-and-forget by design — the sender
/// is done as soon as the writes return. We don't wait for a reply.
///
/// <see cref="ForwardableArgs"/> strips the app-consumed
/// <c>--token=</c> / <c>--shortcode=</c> / <c>--device-id=</c> install-code
/// arguments before forwarding to a live tray, so every forward caller is
/// covered at this single chokepoint.
/// </summary>
internal static class SingleInstancePipe
{
    private const string PipeName = "Scry_DeepLinkPipe";
    private static readonly TimeSpan ClientConnectTimeout = TimeSpan.FromMilliseconds(750);
    private static CancellationTokenSource? _serverCts;

    /// <summary>
    /// Start the background listener the first time a tray becomes
    /// authoritative. Subsequent calls in the same process return without
    /// spinning a second listener.
    /// </summary>
    public static void StartServer(Action<string[]> onArgs, ILogger? logger = null)
    {
        if (onArgs is null) throw new ArgumentNullException(nameof(onArgs));

        if (_serverCts is not null) return; // already running in this process
        var cts = new CancellationTokenSource();
        _serverCts = cts;

        // The listener runs on a pool thread, so onArgs is called off the UI thread and must
        // marshal any UI work itself.
        _ = Task.Run(() => RunServerLoop(onArgs, logger, cts.Token));
        logger?.LogInformation("SingleInstancePipe server started on {Pipe}", PipeName);
    }

    public static void StopServer()
    {
        // Exchange clears the field before cancelling, so a second StopServer call gets null and
        // does nothing, and a later StartServer can start a new listener.
        var cts = Interlocked.Exchange(ref _serverCts, null);
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>
    /// Forward args to a live tray. Returns true when a tray was reached
    /// AND the send succeeded; false otherwise (caller is then
    /// Authoritative and should start a fresh tray with these args still
    /// applied). Connection is best-effort and bounded by
    /// <see cref="ClientConnectTimeout"/>.
    ///
    /// Every forwarded arg set has <c>--token=</c> / <c>--shortcode=</c> /
    /// <c>--device-id=</c> stripped; see <see cref="ForwardableArgs"/>.
    /// </summary>
    public static bool TryForwardArgs(string[] args, ILogger? logger = null)
    {
        // Returning false for no args makes the caller start its own tray; an argument-less launch
        // is never forwarded.
        if (args is null || args.Length == 0) return false;

        args = ForwardableArgs(args);
        // If every argument was an install code, nothing is left to forward and the caller keeps
        // the codes for its own fresh start.
        if (args.Length == 0) return false;

        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out,
                PipeOptions.None);

            // Connect throws TimeoutException after 750 ms when no server instance is listening;
            // that maps to returning false below.
            pipe.Connect((int)ClientConnectTimeout.TotalMilliseconds);

            using var writer = new StreamWriter(pipe)
            {
                AutoFlush = true,
            };

            // One argument per line, matching the server's ReadLineAsync; an argument containing a
            // newline would arrive as two.
            foreach (var a in args) writer.WriteLine(a);

            logger?.LogInformation(
                "SingleInstancePipe forwarded {Count} args to live tray",
                args.Length);
            return true;
        }
        catch (TimeoutException ex)
        {
            // Pipe didn't open within window — no live tray (or paused
            // boot). Caller takes over as Authoritative.
            logger?.LogWarning(ex, "SingleInstancePipe forward timed out (live tray unreachable)");
            return false;
        }
        catch (IOException ex)
        {
            logger?.LogWarning(ex, "SingleInstancePipe forward I/O error");
            return false;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "SingleInstancePipe forward unexpected error");
            return false;
        }
    }

    /// <summary>
    /// Returns <paramref name="args"/> with install-code arguments
    /// (<c>--token=</c> / <c>--shortcode=</c> / <c>--device-id=</c>) stripped.
    /// Exposed <c>internal</c> for testability —
    /// <see cref="TryForwardArgs"/> uses this at its single chokepoint.
    /// Delegates to the canonical <see cref="InstallTokenArgs.Strip"/> helper.
    /// </summary>
    internal static string[] ForwardableArgs(IEnumerable<string>? args) =>
        InstallTokenArgs.Strip(args);

    private static async Task RunServerLoop(
        Action<string[]> onArgs,
        ILogger? logger,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // With one server instance allowed, a second client waits in Connect until this
                // loop disposes the pipe and creates the next one, or times out.
                pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Cancelling the token through StopServer ends this wait with
                // OperationCanceledException, which exits the loop.
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

                var args = await ReadArgsAsync(pipe, ct).ConfigureAwait(false);
                // An empty read, such as a client connecting and closing without writing, is
                // dropped without calling the handler.
                if (args.Length > 0)
                {
                    // A throwing handler is only logged, so one bad forward does not stop the
                    // listener.
                    try
                    {
                        onArgs(args);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "SingleInstancePipe onArgs callback threw");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "SingleInstancePipe server iteration failed; retrying");
                try
                {
                    // The 200 ms pause keeps a repeatedly failing pipe creation or read from
                    // spinning the CPU.
                    await Task.Delay(TimeSpan.FromMilliseconds(200), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            finally
            {
                // Disposing each iteration releases the pipe name so the next iteration's server
                // can be created.
                pipe?.Dispose();
            }
        }
    }

    private static async Task<string[]> ReadArgsAsync(
        NamedPipeServerStream pipe,
        CancellationToken ct)
    {
        using var reader = new StreamReader(pipe);
        var lines = new List<string>();
        while (!ct.IsCancellationRequested)
        {
            // Reads until the client closes its end; a null line marks that end of stream.
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) break;
            lines.Add(line);
        }
        return lines.ToArray();
    }
}

using System.Diagnostics;
using ScryLinuxHost.Services;

namespace Scry.Client;

/// <summary>
/// Plays received system audio ON THE HOST's speakers so a remote viewer hears
/// what the host plays. A terminal host has no player of its own, so the PCM is
/// piped into a system player process's stdin (pacat, else pw-play).
///
/// Two pacat arguments matter:
///  - <c>--latency-msec</c> pins the playback buffer instead of leaving it to
///    pacat's default;
///  - <c>-d @DEFAULT_SINK@</c> pins the host's OWN speakers: an unpinned pacat
///    could follow a virtual sink the audio capture owns, and the host would
///    pipe its own capture right back into itself.
/// And while the player runs its stderr is drained (discarded): a full stderr
/// pipe blocks the very process whose stdin we feed.
/// </summary>
public sealed class AudioPlaybackSink : IDisposable
{
    private readonly Process process;
    private readonly Stream stdin;
    private readonly object writeGate = new();
    private bool dead;
    private bool disposed;

    internal sealed record Candidate(string FileName, string Arguments);

    /// <summary>
    /// Tried in order; pacat is preferred and pw-play is the fallback. Both read raw little-endian
    /// 16-bit PCM from stdin.
    /// </summary>
    internal static IReadOnlyList<Candidate> BuildDefaultCandidates(int sampleRate, int channels) =>
    [
        // Latency pinned to 60 ms so short stalls don't underrun playback.
        new("pacat", $"--playback --format=s16le --rate={sampleRate} --channels={channels} --latency-msec=60 -d @DEFAULT_SINK@"),
        new("pw-play", $"--format=s16 --rate={sampleRate} --channels={channels} -"),
    ];

    private AudioPlaybackSink(Process process)
    {
        this.process = process;
        stdin = process.StandardInput.BaseStream;
    }

    public static AudioPlaybackSink? TryCreate(int sampleRate, int channels) =>
        TryCreate(BuildDefaultCandidates(sampleRate, channels));

    internal static AudioPlaybackSink? TryCreate(IReadOnlyList<Candidate> candidates)
    {
        foreach (var candidate in candidates)
        {
            Process? proc = null;
            try
            {
                proc = Process.Start(new ProcessStartInfo
                {
                    FileName = candidate.FileName,
                    Arguments = candidate.Arguments,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                });
                if (proc is null) continue;
                // The 100 ms probe only catches players that fail at startup. A player that dies
                // later is caught by Write failing.
                if (proc.WaitForExit(100))
                {
                    // A player that exits immediately (no sink to bind, bad args)
                    // must not be mistaken for a live playback sink.
                    TryKill(proc);
                    DiagnosticLogBuffer.Shared.Add("info", "audio", $"Audio playback helper exited immediately: {candidate.FileName}; trying next.");
                    continue;
                }
                // Drain stderr for the life of the process: an error line must
                // not be able to fill the pipe and wedge playback.
                _ = Task.Run(() => DrainStandardErrorAsync(proc));
                DiagnosticLogBuffer.Shared.Add("info", "audio", $"Audio playback started via {candidate.FileName}.");
                return new AudioPlaybackSink(proc);
            }
            catch
            {
                if (proc is not null) TryKill(proc);
                DiagnosticLogBuffer.Shared.Add("info", "audio", $"Audio playback helper unavailable: {candidate.FileName}; trying next.");
            }
        }
        return null;
    }

    public bool IsDead
    {
        get { lock (writeGate) return dead || disposed; }
    }

    /// <summary>Feeds one stretch of 16-bit PCM; false once the player can take no more.</summary>
    public bool Write(byte[] pcm)
    {
        // An empty buffer reports success without touching the pipe, even when the sink is already
        // dead.
        if (pcm.Length == 0) return true;
        lock (writeGate)
        {
            if (dead || disposed) return false;
            try
            {
                stdin.Write(pcm, 0, pcm.Length);
                // Flush after each write so PCM reaches the player right away instead of waiting
                // in the stream's buffer.
                stdin.Flush();
                return true;
            }
            catch
            {
                // Playback stopped but the session is alive: the session
                // shouldn't fall.
                dead = true;
                DiagnosticLogBuffer.Shared.Add("warn", "audio", "Audio playback helper stopped accepting data; session continues without audio.");
                return false;
            }
        }
    }

    public void Dispose()
    {
        lock (writeGate)
        {
            if (disposed) return;
            // The flag is set under the lock, so a concurrent Write either finishes first or sees
            // disposed. Teardown then runs outside the lock.
            disposed = true;
        }
        // Stdin is closed before the kill, so the player sees end-of-input, but the kill follows
        // at once without waiting for it to drain.
        try { stdin.Dispose(); } catch { /* Best effort. */ }
        // Killing the player cuts the stream (its buffered tail is dropped).
        TryKill(process);
    }

    private static void TryKill(Process proc)
    {
        // Kill takes the whole process tree, so any child the player spawned goes too.
        try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { /* Best effort. */ }
        try { proc.Dispose(); } catch { /* Best effort. */ }
    }

    private static async Task DrainStandardErrorAsync(Process proc)
    {
        try
        {
            var buffer = new char[1024];
            while (await proc.StandardError.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) > 0)
            {
                // Discarded.
            }
        }
        catch { /* Reader dies with the process. */ }
    }
}

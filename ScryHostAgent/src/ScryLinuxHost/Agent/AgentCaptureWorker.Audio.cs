using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Agent;

/// <summary>
/// Audio for AUDIO_START / AUDIO_STOP: an <c>ffmpeg -f pulse</c> child records the PulseAudio default sink's
/// monitor (the system sound) and encodes it as the Service's audio track carries it, 20 ms Opus frames at
/// 48 kHz stereo, in an Ogg stream cut here into one AUDIO_FRAME per Opus packet.
/// </summary>
public sealed partial class AgentCaptureWorker
{
    private Process? _audio;
    private Task _audioPump = Task.CompletedTask;

    /// <summary>
    /// (Re)starts the audio child. AUDIO_STARTED and AUDIO_SOURCE follow once its stream opens;
    /// AUDIO_CAPTURE_FAILED when it cannot start or ends unasked.
    /// </summary>
    private async Task StartAudioAsync()
    {
        await StopAudioAsync();
        var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in (string[])["-hide_banner", "-loglevel", "error", "-nostdin", "-f", "pulse", "-i", "@DEFAULT_MONITOR@",
                     "-ac", "2", "-ar", "48000", "-c:a", "libopus", "-b:a", "64k", "-frame_duration", "20", "-application", "audio",
                     "-f", "ogg", "-page_duration", "20000", "-flush_packets", "1", "-"])
            psi.ArgumentList.Add(arg);
        Process child;
        try { child = Process.Start(psi)!; }
        catch (Exception ex)
        {
            _log.LogError(ex, "worker: cannot start ffmpeg for audio session={Session}", _sessionId);
            await SendAsync(MessageTypes.AudioCaptureFailed, new AudioCaptureFailedBody("ffmpeg: " + ex.Message));
            return;
        }
        string error = "ffmpeg exited";
        child.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log.LogWarning("worker: audio ffmpeg: {Line}", error = e.Data); };
        child.BeginErrorReadLine();
        _audio = child;
        _audioPump = PumpAudioAsync(child, () => error);
        _log.LogInformation("worker: audio pulse @DEFAULT_MONITOR@ -> Opus 48kHz stereo 20ms session={Session}", _sessionId);
    }

    /// <summary>Ends the audio child, if one runs; its end is then not a failure.</summary>
    private async Task StopAudioAsync()
    {
        if (Interlocked.Exchange(ref _audio, null) is { } child) await StopProcessAsync(child, _audioPump);
    }

    /// <summary>
    /// Reads the child's Ogg pages and sends each Opus packet (a run of segments ended by one shorter than
    /// 255 bytes) as an AUDIO_FRAME; the first two packets are the OpusHead and OpusTags headers.
    /// </summary>
    private async Task PumpAudioAsync(Process child, Func<string> error)
    {
        Stream stdout = child.StandardOutput.BaseStream;
        byte[] header = new byte[27], table = new byte[255];
        var packet = new MemoryStream();
        long packets = 0;
        try
        {
            while (true)
            {
                await stdout.ReadExactlyAsync(header);
                await stdout.ReadExactlyAsync(table.AsMemory(0, header[26]));
                byte[] body = new byte[table.Take(header[26]).Sum(b => b)];
                await stdout.ReadExactlyAsync(body);
                int at = 0;
                foreach (byte lacing in table.Take(header[26]))
                {
                    packet.Write(body, at, lacing);
                    at += lacing;
                    if (lacing == 255) continue;
                    if (++packets == 1)
                    {
                        await SendAsync(MessageTypes.AudioStarted, new AudioStartedBody("ffmpeg-pulse"));
                        await SendAsync(MessageTypes.AudioSource, new AudioSourceBody(AudioSourceValues.System));
                    }
                    else if (packets > 2) await SendAsync(MessageTypes.AudioFrame, new AudioFrameBody(), packet.ToArray());
                    packet.SetLength(0);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { /* stdout closed, or the worker ends */ }
        if (Interlocked.CompareExchange(ref _audio, null, child) != child) return;
        await child.WaitForExitAsync();
        _log.LogWarning("worker: audio capture ended: {Error} session={Session}", error(), _sessionId);
        await SendAsync(MessageTypes.AudioCaptureFailed, new AudioCaptureFailedBody(error()));
        child.Dispose();
    }
}

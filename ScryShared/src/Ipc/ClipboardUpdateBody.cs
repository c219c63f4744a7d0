using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Clipboard text changed on some node of the cluster. Broadcast fan-out,
/// no response expected. Each subscriber (agent-win tray's overlay IPC,
/// agent-mac NSPasteboard poller, &lt;Overlay&gt; Copy button) decides whether
/// to also write it to its own OS clipboard.
///
/// Why send on every change rather than on demand:
///   - Copy-on-webapp-click needs zero round-trip - the renderer already
///     has the text and just POSTs ClipboardUpdate.
///   - ClipboardRead-on-clipboard-event would dead-read on Wayland
///     (no clipboard change signal without a portal).
///   - This shape works identically across Windows / macOS / Linux
///     agents because the only platform-specific bit is the local
///     "we just wrote, skip the next poll tick" debounce.
///
/// Payload size is bounded by <c>maxByteLength</c> at the bus level
/// (decodeEnvelope rejects oversized envelopes), so a hostile pasteboard
/// cannot OOM the cluster.
/// </summary>
public sealed record ClipboardUpdateBody
{
    /// <summary>
    /// The record carries one text field, so the serialized form is always {"text": ...}; a null
    /// Text is written as JSON null.
    /// </summary>
    public ClipboardUpdateBody(string Text)
    {
        this.Text = Text;
    }

    public void Deconstruct(out string Text)
    {
        Text = this.Text;
    }

    /// <summary>
    /// Keep this field name identical across agents, because every platform subscriber decodes the
    /// same key.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; init; }
}

/*
 * Holds the JSON body of an IPC message reporting a started capture, with a backend, a posture and
 * optional clipboard and feature details.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// The JsonPropertyName attributes fix the wire names, and callers who leave the clipboard or
/// features arguments out get null for them.
/// </summary>
public sealed record CaptureStartedBody(
    [property: JsonPropertyName("backend")] string Backend,
    [property: JsonPropertyName("posture")] string Posture,
    [property: JsonPropertyName("clipboardAvailable")] bool? ClipboardAvailable = null,
    [property: JsonPropertyName("features")] IReadOnlyList<string>? Features = null);

using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;

using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;

namespace Scry.Host;

/// <summary>
/// Raised when the pipe link for one session ends, carrying the reason text.
/// </summary>
public sealed record LinkDiedEventArgs(int SessionId, string Reason);

/// <summary>
/// One inbound IPC frame. <see cref="Envelope"/> is the parsed
/// header; <see cref="Payload"/> is the body.
/// </summary>
public readonly record struct ReceivedEnvelope(IpcEnvelope Envelope, byte[] Payload);

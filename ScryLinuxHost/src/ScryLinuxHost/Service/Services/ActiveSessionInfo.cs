using Microsoft.Extensions.Logging;
using Tmds.DBus;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// Minimal record for one logind session.
/// </summary>
/// <param name="SessionId">logind session id (e.g. <c>"42"</c>).</param>
/// <param name="Uid">Numeric uid as a string.</param>
/// <param name="SessionClass">logind Class property — <c>"user"</c> for desktop sessions.</param>
/// <param name="Type">logind Type property — <c>"x11"</c>, <c>"wayland"</c>, <c>"tty"</c>, etc.</param>
/// <param name="Display">logind Display property (typically <c>":0"</c>).</param>
/// <param name="XauthPath">
/// Absolute path to the X authority cookie file, or null when it
/// couldn't be resolved.
/// </param>
/// <param name="Active">Whether this session is the foreground one for its seat.</param>
/// <param name="Vtnr">Virtual terminal number for the seat (0 for non-VT sessions, e.g. SSH).</param>
/// <param name="LockedHint">logind's screen-lock hint.</param>
public sealed record ActiveSessionInfo(
    string SessionId,
    string Uid,
    string SessionClass,
    string Type,
    string Display,
    string? XauthPath,
    bool Active,
    uint Vtnr,
    bool LockedHint);

namespace Scry.Shared.Displays;
/// <summary>
/// The client's drawable area, in its own layout units, with the DPI it is drawn at. These three numbers
/// arrive separately and are only meaningful together, which is why they are one value.
/// </summary>
/// <param name="Width">Width of the client's drawable area.</param>
/// <param name="Height">Height of the client's drawable area.</param>
/// <param name="Scale">The client's DPI scale, so pixels can be tried as layout units too.</param>
public readonly record struct HostDisplayClientScreen(int Width, int Height, double Scale);

/// <summary>Which display mode a host-display request asks for.</summary>
public enum HostDisplayRequestMode { Host, Client, Fill }

/// <summary>
/// What a host-display request amounts to once its wire shape has been read. <see cref="Refusal"/> set
/// means the request named nothing workable and the client should be told that, by an exact code from
/// <see cref="HostDisplayDetail"/>, rather than being ignored.
/// </summary>
/// <param name="Mode">Which mode was asked for.</param>
/// <param name="Client">The client's screen for a client request that carried one intact, otherwise null.</param>
/// <param name="Refusal">The wire detail code to send back when the request could not be acted on.</param>
public sealed record HostDisplayRequest(
    HostDisplayRequestMode Mode, HostDisplayClientScreen? Client, string? Refusal);

/// <summary>
/// The wire shape of the host-display event. The client never names a mode it enumerated: it sends only
/// its own screen, in its own layout units, and the service picks from what the server really has.
///
/// Wire: requestMode <c>{ event:"host_display_request", mode:"host"|"client"|"fill", client?:{ width, height, scale } }</c>
/// and state <c>{ event:"host_display_state", off:bool, mode, width, height, pixelWidth, pixelHeight,
/// ok, detail? }</c>. <c>width</c>/<c>height</c> are in the client's layout units; the
/// <c>pixel*</c> pair is the mode Windows actually has, which differs from them when the client's
/// scale isn't 1.
///
/// <c>fill</c> is not built: such a request is refused as unsupported. It stays on the wire so the
/// capability can be added without changing the event vocabulary.
/// </summary>
public static class HostDisplayWire
{
    /// <summary>Inbound event name, client to service.</summary>
    public const string RequestEvent = "host_display_request";

    /// <summary>Outbound event name, service to client.</summary>
    public const string StateEvent = "host_display_state";

    /// <summary>Give back the display the server started with.</summary>
    public const string ModeHost = "host";

    /// <summary>Follow the client's screen.</summary>
    public const string ModeClient = "client";

    /// <summary>Reserved: fill the client's screen; refused as unsupported for now.</summary>
    public const string ModeFill = "fill";

    /// <summary>Largest plausible width or height, in whichever units the side arrived in.</summary>
    public const int MaxSide = 16384;

    /// <summary>Largest plausible client DPI scale.</summary>
    public const double MaxScale = 4d;

    /// <summary>
    /// Reads a host-display payload's shape. Returns null when the payload isn't this event kind, so a
    /// handler can fall through to the next one. A non-finite or out-of-range number is refused with
    /// <see cref="HostDisplayDetail.InvalidClientScreen"/> rather than clamped, because silently
    /// coercing it would resize the desktop to a screen nobody actually has.
    /// </summary>
    public static HostDisplayRequest? ParseRequest(System.Text.Json.JsonElement payload)
    {
        // Anything that isn't a JSON object is some other message, so null lets the caller try the
        // next handler instead of replying.
        if (payload.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }
        // The event name must be a string equal to RequestEvent; a missing or differently typed
        // name means the payload belongs to another handler.
        if (!payload.TryGetProperty("event", out System.Text.Json.JsonElement eventProperty)
            || eventProperty.ValueKind != System.Text.Json.JsonValueKind.String
            || eventProperty.GetString() != RequestEvent)
        {
            return null;
        }
        // A missing or non-string mode is treated like an unknown mode: no reply is owed, so null
        // rather than a refusal.
        if (!payload.TryGetProperty("mode", out System.Text.Json.JsonElement modeProperty)
            || modeProperty.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        switch (modeProperty.GetString())
        {
            case ModeHost:
                return new HostDisplayRequest(HostDisplayRequestMode.Host, null, null);
            case ModeFill:
                // Fill is recognised so that it gets a refusal with the Unsupported code, rather
                // than falling through as an unknown mode that gets silence.
                return new HostDisplayRequest(HostDisplayRequestMode.Fill, null, HostDisplayDetail.Unsupported);
            case ModeClient:
                break;
            default:
                // An unrecognised mode is not this event's business, so no reply is owed to it.
                return null;
        }

        // The client object is looked up under the same name as the mode constant, "client", so
        // the two wire strings have to stay equal.
        if (!payload.TryGetProperty(ModeClient, out System.Text.Json.JsonElement clientProperty)
            || clientProperty.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            // A client request with no screen object still deserves an answer, so it returns a
            // refusal instead of null.
            return new HostDisplayRequest(HostDisplayRequestMode.Client, null, HostDisplayDetail.NoClientScreen);
        }

        // Both sides go through the same validation; if either fails, the whole screen is refused,
        // with no partial value.
        if (!TryReadSide(clientProperty, "width", out int width)
            || !TryReadSide(clientProperty, "height", out int height))
        {
            return new HostDisplayRequest(HostDisplayRequestMode.Client, null, HostDisplayDetail.InvalidClientScreen);
        }

        // Scale is optional: 1.0 is what every client reports away from a hi-DPI display, and a client
        // that never learns its own scale (a headless viewer) should still be able to ask. Present but
        // non-numeric, or present and unreadable, is a broken promise either way, so both are refused.
        double scale = 1d;
        // An explicit JSON null is treated the same as an absent scale and falls back to 1.0.
        if (clientProperty.TryGetProperty("scale", out System.Text.Json.JsonElement scaleProperty)
            && scaleProperty.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            // TryGetDouble writes into scale even when it fails, but every failing path returns,
            // so a bad value is never used.
            if (scaleProperty.ValueKind != System.Text.Json.JsonValueKind.Number
                || !scaleProperty.TryGetDouble(out scale)
                || !double.IsFinite(scale)
                || scale <= 0d || scale > MaxScale)
            {
                return new HostDisplayRequest(HostDisplayRequestMode.Client, null, HostDisplayDetail.InvalidClientScreen);
            }
        }

        // Reaching here means both sides are in 1..MaxSide and scale is in (0, MaxScale], so
        // BestMode gets nothing it has to reject.
        return new HostDisplayRequest(HostDisplayRequestMode.Client, new HostDisplayClientScreen(width, height, scale), null);
    }

    /// <summary>
    /// Finds the service's reason to refuse a request: a support session, a refusal found while parsing,
    /// a client request with no user desktop or no changeable mode, or no agent to run it. Returns the
    /// wire detail code to send back, or null when the request can go ahead.
    /// </summary>
    public static string? ServiceRefusal(
        HostDisplayRequest request, bool ownDevice, bool onUserDesktop, bool modeChangeable, bool agentConnected)
    {
        // The order of the checks decides which single code the client sees when several reasons
        // apply at once.
        if (!ownDevice)
        {
            // Checked first, so a support session reads as such even when no agent is connected.
            return HostDisplayDetail.Support;
        }

        // A parse-time refusal already names its reason; check it before anything the service could
        // add to it, so a request that carried nothing workable answers with its own detail code.
        if (request.Refusal != null)
        {
            return request.Refusal;
        }

        if (request.Mode == HostDisplayRequestMode.Client)
        {
            // Following the client needs a user desktop and a display with another mode to offer.
            if (!onUserDesktop || !modeChangeable)
            {
                // Host mode skips this check, so a request to give the host its own display back
                // is never refused for lack of a user desktop.
                return HostDisplayDetail.Unsupported;
            }
        }

        if (!agentConnected)
        {
            // With no agent to apply the change, the request gets a reply now.
            return HostDisplayDetail.ChangeMode;
        }

        // Null is the only result that lets the request through to the agent.
        return null;
    }

    // A positive whole number no larger than MaxSide, in whichever units the side arrived in; anything
    // else is refused.
    private static bool TryReadSide(System.Text.Json.JsonElement client, string name, out int side)
    {
        side = 0;
        // A numeric string such as "1920" is refused, because only JSON numbers are accepted.
        if (!client.TryGetProperty(name, out System.Text.Json.JsonElement property)
            || property.ValueKind != System.Text.Json.JsonValueKind.Number)
        {
            return false;
        }
        if (!property.TryGetDouble(out double value) || !double.IsFinite(value))
        {
            return false;
        }

        // Whole units only, so a client asking for 1920.4 wide gets the same decision as one
        // asking for 1920.
        double rounded = System.Math.Round(value, System.MidpointRounding.AwayFromZero);
        // Rounding happens before the range check, so for example 0.4 rounds to 0 and is refused,
        // while 16384.4 rounds to 16384 and is accepted.
        if (rounded <= 0 || rounded > MaxSide)
        {
            return false;
        }

        // The cast cannot overflow, because rounded lies between 1 and MaxSide here.
        side = (int)rounded;
        return true;
    }

    /// <summary>Builds the outbound state event.</summary>
    /// <param name="ok">Whether the change applied.</param>
    /// <param name="detailCode">The exact code behind the visible sentence when <paramref name="ok"/> is false.</param>
    /// <param name="mode">The mode actually in effect — <see cref="ModeHost"/> or <see cref="ModeClient"/>.</param>
    /// <param name="width">The size in effect, in the client's layout units (equal to the pixel pair on the own-display path).</param>
    /// <param name="height">The size in effect, in the client's layout units.</param>
    /// <param name="pixelWidth">The server's real mode, which is what the client renders at.</param>
    /// <param name="pixelHeight">The server's real mode.</param>
    public static System.Collections.Generic.Dictionary<string, object> BuildState(
        bool ok, string detailCode, string mode, int width, int height, int pixelWidth, int pixelHeight)
    {
        // An unknown mode string is reported as host, so the outbound mode field only ever holds
        // one of two values.
        var payload = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.Ordinal)
        {
            ["off"] = false,
            ["mode"] = mode == ModeClient ? ModeClient : ModeHost,
            ["width"] = width,
            ["height"] = height,
            ["pixelWidth"] = pixelWidth,
            ["pixelHeight"] = pixelHeight,
            ["ok"] = ok
        };
        // On success there is no detail key at all, so detailCode is ignored and can be anything.
        if (!ok)
        {
            // Always the exact sentence, so the viewer can show the real reason rather than guessing
            // from a boolean.
            payload["detail"] = HostDisplayDetail.Text(detailCode);
        }
        return payload;
    }

    /// <summary>
    /// The mode log line, one shape on every device: the sizes and the mode are joined here as a single
    /// string value.
    /// </summary>
    /// <param name="mode">The mode in effect or just finished — <see cref="ModeHost"/> or <see cref="ModeClient"/>.</param>
    /// <param name="width">The size that's on screen, in the client's layout units.</param>
    /// <param name="height">The size that's on screen, in the client's layout units.</param>
    /// <param name="pixelWidth">The server's real mode.</param>
    /// <param name="pixelHeight">The server's real mode.</param>
    /// <param name="reason">Why the session ended, or why the mode changed.</param>
    public static string LogLine(string mode, int width, int height, int pixelWidth, int pixelHeight, string reason) =>
        $"host-display: mode={mode} applied={width}x{height} px={pixelWidth}x{pixelHeight} reason={reason}";
}

/// <summary>
/// The exact words behind a host-display outcome, by stable code.
/// </summary>
public static class HostDisplayDetail
{
    public const string Support = "support";
    public const string Unsupported = "unsupported";
    public const string NoClientScreen = "noClientScreen";
    public const string InvalidClientScreen = "invalidClientScreen";
    public const string ReadMode = "readMode";
    public const string NoMatch = "noMatch";
    public const string ChangeMode = "changeMode";
    public const string RestoreMode = "restoreMode";

    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Sentences =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            [Support] = "Not available in a support session.",
            [Unsupported] = "The other PC can't change its resolution.",
            [NoClientScreen] = "Your screen's size didn't reach the other PC.",
            [InvalidClientScreen] = "Your screen's size wasn't valid.",
            [ReadMode] = "Couldn't read the other PC's resolution.",
            [NoMatch] = "Couldn't find a resolution close to that on the other PC.",
            [ChangeMode] = "Couldn't switch the other PC to that resolution.",
            [RestoreMode] = "Couldn't put the other PC's resolution back."
        };

    /// <summary>
    /// A null or unknown code falls back to the ChangeMode sentence, so Text always returns some
    /// sentence and never throws.
    /// </summary>
    public static string Text(string? code) =>
        code != null && Sentences.TryGetValue(code, out string? sentence) ? sentence : Sentences[ChangeMode];
}

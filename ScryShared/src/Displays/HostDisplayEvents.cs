using System.Globalization;
using System.Text.Json;

namespace Scry.Shared.Displays;

/// <summary>Translates between Windows display device names and numeric display ids.</summary>
public static class PreferredDisplay
{
    private const string DeviceNamePrefix = @"\\.\DISPLAY";

    /// <summary>Canonicalize a device name: trim, or null if empty/whitespace.</summary>
    public static string? Normalize(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return null;
        }
        // Only surrounding whitespace is trimmed; the name's case is kept.
        return deviceName.Trim();
    }

    /// <summary>
    /// Extract the trailing number from a device name such as "\\.\DISPLAY&lt;n&gt;"; null when the
    /// name has no trailing digits or they don't parse as a positive integer.
    /// </summary>
    public static int? DisplayIdFromDeviceName(string? deviceName)
    {
        string? normalized = Normalize(deviceName);
        if (normalized is null)
        {
            return null;
        }

        // Find the last run of ASCII digits in the string by walking backward from the end
        int digitEnd = normalized.Length;
        int digitStart = digitEnd;
        // Only the digits at the very end count, so "\\.\DISPLAY2a" yields null. The prefix itself
        // is never checked.
        while (digitStart > 0 && char.IsAsciiDigit(normalized[digitStart - 1]))
        {
            digitStart--;
        }

        // If no digits found at the end, return null
        if (digitStart == digitEnd)
        {
            return null;
        }

        // Parse the numeric suffix; only accept positive integers
        if (!int.TryParse(normalized.AsSpan(digitStart, digitEnd - digitStart), out int value) || value <= 0)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Reconstruct the canonical device name for a display id: "\\.\DISPLAY&lt;n&gt;" for n > 0, null
    /// otherwise.
    /// </summary>
    public static string? DeviceNameFromDisplayId(int displayId) => displayId > 0
        ? $"{DeviceNamePrefix}{displayId.ToString(CultureInfo.InvariantCulture)}"
        : null;
}

/// <summary>
/// A user's request to switch the host display they're watching, translated by the service
/// into the active display agent's own enumeration.
///
/// The sentences below are fallbacks for the service's own failure results (such as a query
/// timeout); the app otherwise localises the stable <see cref="EventName"/>.
/// </summary>
public static class DisplaySwitchFailure
{
    public const string EventName = "display_switch_failed";

    public const string InvalidRequest = "Invalid display request.";
    public const string NoLongerAvailable = "That display is no longer available.";
    public const string CouldNotSwitch = "Couldn't switch displays right now.";

    /// <summary>
    /// How long the service waits for the active agent to confirm a display switch.
    /// </summary>
    public static readonly System.TimeSpan ConfirmTimeout = System.TimeSpan.FromSeconds(5);

    /// <summary>
    /// Extract and validate the requested display id from a select or switch command payload.
    /// Accepts only positive whole numbers; anything else returns false.
    /// </summary>
    public static bool TryReadRequestedDisplayId(JsonElement payload, out int displayId)
    {
        displayId = 0;

        // Verify payload is an object
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Verify displayID property exists
        if (!payload.TryGetProperty("displayID", out JsonElement idElement))
        {
            return false;
        }

        // Verify displayID is a number
        if (idElement.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        // Try to get as int32; if that fails (floating-point), check it's a whole number in
        // int32 range. Non-integer doubles fail both checks and return false.
        if (!idElement.TryGetInt32(out int id))
        {
            // Fall back to double check: only whole numbers within int32 range qualify
            if (!idElement.TryGetDouble(out double doubleValue))
            {
                return false;
            }

            // Reject non-whole numbers or out-of-int32-range values
            if (doubleValue != System.Math.Floor(doubleValue) || doubleValue > int.MaxValue)
            {
                return false;
            }

            id = (int)doubleValue;
        }

        // Only positive integers are valid
        if (id <= 0)
        {
            return false;
        }

        displayId = id;
        return true;
    }

    /// <summary>
    /// Verify a request id is known about, before the service asks the agent to resolve it.
    /// An unknown id is answered immediately rather than waited on: no switch will ever happen
    /// for it.
    /// </summary>
    /// <param name="requestedId">Display id requested by the user.</param>
    /// <param name="knownDisplayIds">Collection of known active display ids.</param>
    /// <returns>Sentence if refused, null if approved.</returns>
    public static string? RefuseBeforeAsking(int requestedId, System.Collections.Generic.IReadOnlyCollection<int>? knownDisplayIds)
    {
        // A null list means the known ids couldn't be determined, so the request goes on to the
        // agent rather than being refused.
        if (knownDisplayIds is null)
        {
            return null;
        }
        if (!System.Linq.Enumerable.Contains(knownDisplayIds, requestedId))
        {
            return NoLongerAvailable;
        }
        return null;
    }

    /// <summary>
    /// Judge the spawned agent's confirmation reply.
    /// </summary>
    /// <param name="requestedId">Display id that was requested.</param>
    /// <param name="confirmedActiveId">The agent's reply: null means the switch did not happen.</param>
    /// <returns>Sentence if switch failed, null if confirmed.</returns>
    public static string? JudgeReply(int requestedId, int? confirmedActiveId) =>
        confirmedActiveId != requestedId ? CouldNotSwitch : null;
}

/// <summary>
/// A viewer's request to move its active window to the host's second display, translated by
/// the service into the active agent's enumeration vocabulary.
///
/// The sentences below are fallbacks for the service's own failure results (such as a query
/// timeout); the app otherwise localises the stable <see cref="EventName"/>.
/// </summary>
public static class MoveWindowFailure
{
    public const string EventName = "move_active_window_failed";

    // The sentences for a `false` result and for a timeout
    public const string NothingToMove = "No second display detected, or no focused window.";
    public const string CouldNotMove = "Couldn't move the active window right now.";

    /// <summary>
    /// How long the service waits for the active agent to report the result of a window move.
    /// </summary>
    public static readonly System.TimeSpan ResultTimeout = System.TimeSpan.FromSeconds(3);

    /// <summary>
    /// Judge the spawned agent's confirmation reply.
    /// </summary>
    /// <param name="ok">The agent's reply: null or false means the move didn't happen (an absent <c>ok</c> stands for false).</param>
    /// <returns>Sentence if move failed, null if confirmed.</returns>
    public static string? JudgeResult(bool? ok) => ok != true ? NothingToMove : null;
}

/// <summary>
/// Policy for the second display's encode slot.
///
/// While two streams are encoded, <see cref="BitrateFor"/> halves the configured bitrate, but not
/// below <see cref="MinBitrateBps"/> (or the configured rate when that is lower). On top of that, the
/// second slot's fps drops to <see cref="ReducedFps"/> when its health intervals show lag (any dropped
/// frame, or encode time per frame above the target frame interval) and returns to the configured
/// target once it is clean again. Hysteresis: <see cref="LagSecondsToReduce"/> consecutive laggy
/// intervals before reducing, <see cref="CleanSecondsToRestore"/> consecutive clean ones before
/// restoring, so a single slow frame doesn't flap the rate back and forth.
/// </summary>
public sealed class SecondDisplayEncodeBudget
{
    /// <summary>The fps the second slot runs at while it is laggy.</summary>
    public const int ReducedFps = 15;

    /// <summary>
    /// The bitrate to encode at: halved while two streams are encoded, but not below
    /// <see cref="MinBitrateBps"/> or the configured rate, whichever is lower.
    /// </summary>
    public static int BitrateFor(int configuredBps, bool twoStreams) => twoStreams && configuredBps > 0
        ? System.Math.Max(System.Math.Min(MinBitrateBps, configuredBps), configuredBps / 2)
        : configuredBps;

    /// <summary>The lowest bitrate <see cref="BitrateFor"/> halves down to.</summary>
    public const int MinBitrateBps = 600_000;

    /// <summary>Consecutive laggy intervals before the second slot drops to <see cref="ReducedFps"/>.</summary>
    public const int LagSecondsToReduce = 3;

    /// <summary>Consecutive clean intervals before the second slot snaps back to its configured target fps.</summary>
    public const int CleanSecondsToRestore = 10;

    private int _lagStreak;
    private int _cleanStreak;

    /// <summary>True when the second slot is currently running at <see cref="ReducedFps"/> rather than its configured target.</summary>
    public bool Reduced { get; private set; }

    /// <summary>The second slot's current target fps: <see cref="ReducedFps"/> while reduced, else <paramref name="configuredFps"/> unchanged.</summary>
    public int SecondSlotFps(int configuredFps) => Reduced ? System.Math.Min(configuredFps, ReducedFps) : configuredFps;

    /// <summary>
    /// True when the second display's health interval reports overload: any dropped frame at all,
    /// or encoder busy time exceeding the target frame interval (encodeMs/framesEncoded at 30fps
    /// means a busy interval encodes longer than 33ms per frame). An interval that encoded no
    /// frames and dropped none carries no signal — not laggy, and so clean for hysteresis's sake,
    /// which is what lets the reduction heal once frames actually stop arriving.
    /// </summary>
    public static bool IsLagging(int framesEncoded, double encodeMilliseconds, int framesDropped, int targetFps)
    {
        // Even a single dropped frame counts as lag, regardless of the encode timing.
        if (framesDropped > 0)
        {
            return true;
        }
        if (framesEncoded <= 0 || targetFps <= 0)
        {
            return false;
        }
        // At 30 fps the budget is 33.3 ms per frame, so 1100 ms over 30 frames (36.7 ms each)
        // counts as lagging.
        return encodeMilliseconds / framesEncoded > 1000.0 / targetFps;
    }

    /// <summary>
    /// Feed one health interval's verdict in. Returns true exactly once per state change — the
    /// caller applies the slot's new fps (and logs it) only on a true return; false while the
    /// state holds either way.
    /// </summary>
    public bool Record(bool lagging)
    {
        if (lagging)
        {
            // Each verdict resets the opposite streak, so the counts only grow across consecutive
            // intervals.
            _cleanStreak = 0;
            _lagStreak++;
            // The !Reduced test makes only the crossing interval return true; further lag keeps
            // the streak growing but returns false.
            if (!Reduced && _lagStreak >= LagSecondsToReduce)
            {
                Reduced = true;
                return true;
            }
            return false;
        }

        _lagStreak = 0;
        _cleanStreak++;
        // With a restore threshold of 10 against 3 to reduce, coming back takes more than three
        // times as long as backing off.
        if (Reduced && _cleanStreak >= CleanSecondsToRestore)
        {
            Reduced = false;
            return true;
        }
        return false;
    }

    /// <summary>Back to a fresh, unreduced state: call when the second display's control pipe closes, so a display that reconnects starts from a known fps rather than a stale reduction.</summary>
    public void Reset()
    {
        _lagStreak = 0;
        _cleanStreak = 0;
        Reduced = false;
    }
}

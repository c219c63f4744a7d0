using System;
using System.Collections.Generic;

namespace Scry.Shared.Displays;

/// <summary>
/// The host's view of what the second window is showing, or the shape of a message about it.
/// </summary>
/// <param name="Virtual">
/// Whether the display is the host's virtual one.
/// </param>
public sealed record SecondDisplayState(
    bool On,
    bool Ok,
    int? DisplayId = null,
    string? Mid = null,
    int Width = 0,
    int Height = 0,
    int PixelWidth = 0,
    int PixelHeight = 0,
    string? DetailCode = null,
    bool Virtual = false)
{
    /// <summary>
    /// Closing is a success: off and ok.
    /// </summary>
    public static readonly SecondDisplayState Closed = new(false, true);

    /// <summary>
    /// A failure always reports the window as off.
    /// </summary>
    public static SecondDisplayState Failed(string detailCode) =>
        new(On: false, Ok: false, DetailCode: detailCode);

    /// <summary>
    /// Width and height fill both the logical and pixel sizes, so an open state built here always
    /// has pixel size equal to size.
    /// </summary>
    public static SecondDisplayState Open(int displayId, string mid, int width, int height, bool isVirtual = false) =>
        new(true, true, displayId, mid, width, height, width, height, Virtual: isVirtual);
}

/// <param name="Screen">
/// The size for the virtual display an open request without a named display asks for, or <c>null</c>
/// when none was given.
/// </param>
/// <param name="DetailCode">
/// Set on an invalid request; the detail rides the failed answer.
/// </param>
public sealed record SecondDisplayRequest(
    SecondDisplayRequestKind Kind,
    int? DisplayId,
    HostDisplayClientScreen? Screen,
    string? DetailCode)
{
    /// <summary>
    /// A single shared instance serves every close request; records are immutable so sharing is
    /// harmless.
    /// </summary>
    public static readonly SecondDisplayRequest Close = new(SecondDisplayRequestKind.Close, null, null, null);

    public static SecondDisplayRequest Open(int? displayId, HostDisplayClientScreen? screen) =>
        new(SecondDisplayRequestKind.Open, displayId, screen, null);

    /// <summary>
    /// An invalid request never carries a display id or screen, only its detail code.
    /// </summary>
    public static SecondDisplayRequest Invalid(string detailCode) =>
        new(SecondDisplayRequestKind.Invalid, null, null, detailCode);
}

/// <summary>
/// The detail codes a second-display answer can carry, and the sentences shown for them.
/// </summary>
public static class SecondDisplayDetail
{
    public const string Support = "support";
    public const string SameDisplay = "sameDisplay";
    public const string NoDisplay = "noDisplay";
    public const string VirtualFailed = "virtualFailed";
    public const string Capture = "capture";
    public const string Renegotiate = "renegotiate";
    public const string InvalidScreen = "invalidScreen";

    /// <summary>
    /// The display asked for is already shown in the other window.
    /// </summary>
    public const string OtherWindow = "That display is already open in the other window.";

    /// <summary>
    /// A switch that did not take.
    /// </summary>
    public const string SwitchFailed = "Couldn't switch displays right now.";

    /// <summary>
    /// A switch naming a display that is no longer on the host's list.
    /// </summary>
    public const string NoLongerAvailable = "That display is no longer available.";

    /// <summary>
    /// Maps <see cref="SecondDisplayState.DetailCode"/> and an Invalid failure's detail to its sentence,
    /// falling back to "Couldn't show that display right now."
    /// </summary>
    public static string Text(string? code) =>
        code is not null && Sentences.TryGetValue(code, out var sentence) ? sentence : Sentences[Capture];

    /// <summary>
    /// Keys compare ordinally, so a detail code must match its casing exactly to find its sentence.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Support] = "Not available in a support session.",
            [SameDisplay] = "That display is already open in the main window.",
            [NoDisplay] = "The other PC has no second display to show.",
            [VirtualFailed] = "Couldn't add a display to the other PC.",
            [Capture] = "Couldn't show that display right now.",
            [Renegotiate] = "The second window couldn't connect.",
            [InvalidScreen] = "Your screen's size wasn't valid."
        };
}

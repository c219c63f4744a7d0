using System;
using System.Collections.Generic;

// One place for what the customer is told when the display arrangement is
// refused, done setting up or has made the settings app open to finish.
// The codes cross two processes - the page reads what the service sends - so a
// renamed code here gets an explained failure in the browser instead of a toast
// it cannot turn into words: BuildState keeps exactly these codes on the wire.
namespace Scry.Shared.Displays;

/// <summary>
/// Codes are ordinal, case-sensitive strings; Known and Text accept null.
/// </summary>
public static class DisplayArrangeDetail
{
    public const string Support = "support";
    public const string Stale = "stale";
    public const string Overlap = "overlap";
    public const string Apart = "apart";
    public const string Busy = "busy";
    public const string Failed = "failed";

    // The inventory's refusals stay where they are: a failed arrange is about
    // the arrangement, so it has its own sentences and the wire's code also
    // names the Scry_Display boundaries the same event carries (and keeps for
    // its own wire) without saying the spare screen came undone.
    public static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Support] = "Not available in a support session.",
            [Stale] = "The displays changed. Try again.",
            [Overlap] = "Two displays can't overlap.",
            [Apart] = "Each display needs to touch another one.",
            [Busy] = "Turn off Fill My Screen first.",
            [Failed] = "Couldn't arrange the displays on the other PC.",
        };

    public static bool Known(string? code) => code != null && Sentences.ContainsKey(code);

    /// <summary>
    /// Any unknown or null code falls back to the Failed sentence, so a message is always produced.
    /// </summary>
    public static string Text(string? code) => code != null && Sentences.TryGetValue(code, out var s) ? s : Sentences[Failed];
}

using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Scry.Services;

/// <summary>
/// Decides how one committed text string is sent to the host: as literal text, or as one or more
/// key taps.
/// </summary>
/// <remarks>
/// <para>A host that accepts text gets the string in chunks split on text-element boundaries, so a
/// cluster such as an accented letter, a flag or an emoji with a skin tone is never cut in half.</para>
///
/// <para>A host that does not, or a commit made while a non-Shift modifier is held, gets one key tap
/// per single-character element the key table knows; every other element is counted as dropped.</para>
/// </remarks>
public static class TextInputRouter
{
    /// <summary>The unit the encoder splits on: what a person sees as one character.</summary>
    private static IEnumerable<string> TextElements(string text)
    {
        // Text elements keep grapheme clusters whole, so a base letter and its combining mark are
        // never separated.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            yield return (string)enumerator.Current;
        }
    }

    /// <summary>The largest chunk a text message may carry, in Unicode scalars.</summary>
    public const int MaxScalarsPerMessage = 256;

    /// <summary>Packs whole text elements into chunks of at most this many scalars.</summary>
    /// <remarks>
    /// An element that is already larger than the limit stays whole in a chunk of its own.
    /// </remarks>
    public static IReadOnlyList<string> Chunk(string text)
    {
        var chunks = new List<string>();
        var current = new StringBuilder();
        var scalars = 0;

        foreach (var cluster in TextElements(text))
        {
            var scalarCount = ScalarCount(cluster);
            // The scalars > 0 test means an empty chunk always takes the next element, so a single
            // element over 256 scalars still goes out whole instead of looping.
            if (scalars > 0 && scalars + scalarCount > MaxScalarsPerMessage)
            {
                chunks.Add(current.ToString());
                current.Clear();
                scalars = 0;
            }

            current.Append(cluster);
            scalars += scalarCount;
        }

        // Empty input yields no chunks at all rather than one empty string.
        if (current.Length > 0)
        {
            chunks.Add(current.ToString());
        }

        return chunks;
    }

    /// <summary>What the user is told when a character would have had no key and none is routed.</summary>
    public const string UpdateNotice =
        "This computer's Scry can't type that character yet. Update Scry on it.";

    /// <summary>
    /// Whether every character of <paramref name="text"/> has a key in the key table.
    /// </summary>
    public static bool IsAsciiKeyable(string text)
    {
        foreach (var ch in text)
        {
            // This checks single UTF-16 chars, so a surrogate pair always fails here.
            if (!KeyTable.ForAsciiChar(ch).HasValue)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>How many Unicode scalars <paramref name="s"/> is.</summary>
    /// <remarks>
    /// An invalid UTF-16 sequence, such as a lone surrogate, counts as one scalar.
    /// </remarks>
    public static int ScalarCount(string s)
    {
        var count = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            // Only the count matters; an invalid sequence yields a replacement rune and is still
            // counted once.
            _ = rune;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Folds line endings to <c>\n</c> and drops control characters other than newline and tab.
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // CRLF is folded first so it becomes one newline; folding lone CR first would turn it into
        // two.
        var unified = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var builder = new StringBuilder(unified.Length);
        foreach (var ch in unified)
        {
            // Keeps newline, tab and everything from space up except DEL, which drops the other C0
            // controls; chars above DEL, including C1 controls, are kept.
            if (ch == '\n' || ch == '\t' || (ch >= ' ' && ch != '\u007f'))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// One ordered step of sending a routed string.
    /// </summary>
    public abstract record Action;

    /// <summary>Literal text.</summary>
    public sealed record SendText(string Text) : Action;

    /// <summary>A key, with shift when the character is printed with it.</summary>
    public sealed record TapKey(string Code, bool Shift) : Action;

    /// <summary>What the caller should do with one committed string.</summary>
    public sealed record Result(IReadOnlyList<Action> Actions, int Dropped);

    /// <summary>
    /// Routes one committed string.
    /// </summary>
    public static Result Route(string commit, bool hostTextInput, bool nonShiftModifierHeld)
    {
        var text = Normalize(commit);
        var actions = new List<Action>();
        // Input that normalizes to nothing, such as only control characters, produces no actions
        // and no drops.
        if (text.Length == 0)
        {
            return new Result(actions, 0);
        }

        // When the string path is usable and no non-Shift modifier is held, send whole chunks as text.
        if (hostTextInput && !nonShiftModifierHeld)
        {
            foreach (var chunk in Chunk(text))
            {
                actions.Add(new SendText(chunk));
            }

            return new Result(actions, 0);
        }

        // Either the host cannot take a string, or a non-Shift modifier is held and the tap path must
        // carry it.
        var dropped = 0;
        foreach (var cluster in TextElements(text))
        {
            // Single characters with a key use the tap path; everything else is dropped.
            if (cluster.Length == 1 && KeyTable.ForAsciiChar(cluster[0]) is { } keyTap)
            {
                actions.Add(new TapKey(keyTap.Item1, keyTap.Item2));
                continue;
            }

            dropped++;
        }

        return new Result(actions, dropped);
    }
}

using System;

namespace Scry.Services;

/// <summary>
/// Host session bar copy and the small text rules shared by the titlebar and the tray item.
/// Statics, so every surface reads one definition.
/// </summary>
public static class HostBar
{
  public const string SupportText = "You're sharing your screen";
  public const string SomeoneText = "Someone is controlling this computer";
  public const string EndLabel = "End";
  public const string EndAccessibleName = "End session";
  public const string TrayEndLabel = "End session";
  public const string TrayTitleControlled = "Scry: session active";
  public const string TrayTitle = "Scry";

  /// <summary>Character cap before middle-ellipsis shortening. Shared so the bar and tray stay in
  /// step.</summary>
  public const int MaxEmailChars = 32;

  /// <summary>Titlebar and tray text. A support session says the screen is shared; a viewer with no
  /// email gets the plain fact instead.</summary>
  public static string TextFor(bool supportSession, string? viewerEmail) => supportSession
      ? SupportText
      : (string.IsNullOrWhiteSpace(viewerEmail)
          ? SomeoneText
          : $"{ShortenMiddle(viewerEmail.Trim(), MaxEmailChars)} is controlling this computer");

  /// <summary>'alice@very-long-…nization.user' instead of clipping one end: keeps both the username and the
  /// domain identifiable. Unchanged at or under <paramref name="max"/> and under a 3-char floor.</summary>
  public static string ShortenMiddle(string text, int max)
  {
    // Below 3 there is no room for head, ellipsis and tail, so the text is returned unshortened
    // even if too long.
    if (text.Length <= max || max < 3)
    {
      return text;
    }

    // Example: max 32 gives keep 31, head 16, tail 15, so the result is exactly 32 chars including
    // the ellipsis.
    int keep = max - 1; // one char spent on the ellipsis
    // Rounds up, so an odd split gives the extra character to the head.
    int head = (keep + 1) / 2;
    int tail = keep - head;
    return string.Concat(text.AsSpan(0, head), "…", text.AsSpan(text.Length - tail));
  }
}

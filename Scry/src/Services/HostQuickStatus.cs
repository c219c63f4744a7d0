using ScryLinuxHost.Shared.Ipc;

namespace Scry.Services;

/// <summary>Host status snapshot reused by the Linux tray and window. <see cref="Detail"/> is the
/// presence message, if any; <see cref="PairingCode"/> is the join code.</summary>
public sealed record HostQuickStatus(
  string StatusLine,
  string? Detail,
  bool Sharing,
  string PairingCode,
  string? ConnectedLine)
{
  /// <summary>
  /// Set outside the positional constructor, so From fills it via an initializer.
  /// </summary>
  public bool Controlled { get; init; }

  public const string SharingLabel = "Share this machine";

  public const string PairingCodeLabel = "Pairing code";

  public const string CopyPairingCodeTooltip = "Copy pairing code";

  /// <summary>Connected: email for an identified account; generic wording for a guest; none
  /// otherwise.</summary>
  public static string? ConnectedLineFor(string? clientEmail, bool guestConnected = false)
  {
    if (!string.IsNullOrWhiteSpace(clientEmail))
    {
      // The email is used untrimmed; only whitespace-only values fall through.
      return "Connected: " + clientEmail;
    }

    return !guestConnected ? null : "Someone is connected";
  }

  public static HostQuickStatus From(
    string? presenceState,
    string? presenceMessage,
    bool sharing,
    string? pairingCode,
    string? clientEmail,
    bool guestConnected = false,
    bool controlled = false)
  {
    // A blank presence state falls back to wording derived from the sharing flag.
    return new HostQuickStatus(
      string.IsNullOrWhiteSpace(presenceState) ? (sharing ? "Sharing this machine" : "Not sharing") : presenceState,
      string.IsNullOrWhiteSpace(presenceMessage) ? null : presenceMessage,
      sharing,
      pairingCode?.Trim() ?? string.Empty,
      ConnectedLineFor(clientEmail, guestConnected))
    {
      Controlled = controlled || guestConnected,
    };
  }

  public static HostQuickStatus FromService(HostStatusBody? service, string? pairingCode)
  {
    if (service != null)
    {
      // ViewerConnected goes into the controlled argument; guestConnected is always false here, so
      // only an email produces a connected line.
      return From(service.StatusLabel, service.PresenceMessage, service.Advertising, pairingCode, service.ConnectedClientEmail, false, service.ViewerConnected);
    }

    return From("Not sharing", null, false, pairingCode, null, false, false);
  }

  /// <summary>Copyable code line for the host window footer; empty when there is no code.</summary>
  public string PairingCodeMenuLabel => PairingCode.Length == 0
      ? string.Empty
      : PairingCodeLabel + ": " + PairingCode;

  /// <summary>Whether the in-window status display should render.</summary>
  public static bool ShouldShowInWindow(
    bool statusAreaAvailable,
    bool viewerSessionActive,
    bool fullscreen,
    bool sharing,
    string? detail)
  {
    // An active viewer session or fullscreen hides the status display regardless of the other
    // inputs.
    if (viewerSessionActive || fullscreen)
    {
      return false;
    }

    // Without a separate status area it always shows; otherwise only a presence message while not
    // sharing.
    return !statusAreaAvailable || (!sharing && !string.IsNullOrWhiteSpace(detail));
  }
}

using System.Text.Json;

namespace Scry.Shared.Session;

/// <summary>
/// The Windows host overlay pill ("in a session" strip) — the one surface every supported host tells
/// the remote user a controller is live. Its copy, the host's "End session" message, the viewer that
/// the host ended the session, and the site's address builder are HOST contracts — desync reads as
/// a broken app. The native overlay reads this text from the snapshot.
/// </summary>
public static class HostBar
{
    public const string SessionKindOwn = "own";
    public const string SessionKindSupport = "support";

    /// <summary>Copy for an owner viewer taking control, or a technician's own support session —
    /// the remote user is watching, so capture/recording is the truthful status.</summary>
    public const string SharingText = "You're sharing your screen";

    /// <summary>Owner-viewer wording when no email resolved for the viewer. The Windows agent's
    /// long standing pill copy, kept verbatim.</summary>
    public const string ControlledFallbackText = "Someone is controlling this computer";

    /// <summary>Pill copy suffix the macOS host uses: every status word the human reads aligns
    /// across OSes.</summary>
    public const string ControlledSuffix = " is controlling this computer";

    public const string EndLabel = "End";

    public const string EndAccessibleName = "End session";
    public const string EndSessionMenuLabel = "End session";

    /// <summary>Maximum length of the viewer email interpolated into the pill copy.</summary>
    public const int MaxEmailChars = 32;

    public const string ByeType = "bye";
    public const string HostEndedReason = "host_ended";
    public static readonly TimeSpan ByeSendTimeout = TimeSpan.FromSeconds(1);

    /// <summary>True while any party (owner viewer or support guest) is in the live data channel.</summary>
    public static bool IsControlled(Ipc.HostStatusBody? status)
    {
        // A null status counts as not controlled, so callers may pass whatever status they hold.
        return status is not null && (status.ViewerConnected || status.SupportGuestConnected);
    }

    /// <summary>The banner copy, or null when only the panel-open hint should show. A connected
    /// viewer's reported session kind wins; otherwise a connected support guest counts as support.</summary>
    public static string? Text(Ipc.HostStatusBody? status)
    {
        if (!IsControlled(status))
        {
            return null;
        }

        // A connected viewer's own session kind decides, so a support guest alongside an owner
        // viewer does not switch the copy to the sharing text.
        var support = status!.ViewerConnected
            ? string.Equals(status.SessionKind, SessionKindSupport, StringComparison.Ordinal)
            : status.SupportGuestConnected;
        if (support)
        {
            return SharingText;
        }

        return ControlledText(status.ConnectedClientEmail);
    }

    /// <summary>Owner-device viewer copy — email-aware, else the fallback. Bounded by the email cap.</summary>
    public static string ControlledText(string? viewerEmail)
    {
        // Whitespace-only emails count as absent and fall back to the generic wording rather than
        // printing a blank name.
        var trimmed = viewerEmail?.Trim();
        return string.IsNullOrEmpty(trimmed)
            ? ControlledFallbackText
            : TruncateMiddle(trimmed, MaxEmailChars) + ControlledSuffix;
    }

    /// <summary>Char-budget bound keeping head and tail (email locals are user-chosen and arbitrary).</summary>
    public static string TruncateMiddle(string text, int maxChars)
    {
        // Below three chars there is no room for a head, the ellipsis and a tail, so short budgets
        // and strings already within budget come back unchanged.
        if (maxChars < 3 || text.Length <= maxChars)
        {
            return text;
        }

        // One char of the budget goes to the ellipsis and the head takes the odd char: with 32,
        // keep is 31, head 16 and tail 15, so the result is exactly 32 chars.
        var keep = maxChars - 1;
        var head = (keep + 1) / 2;
        var tail = keep - head;
        return text[..head] + "…" + text[^tail..];
    }

    /// <summary>The message type "End" sends host-side: a session held only by a support guest is
    /// stopped via its typed verb; every other session ends as the active session.</summary>
    public static string EndMessageType(Ipc.HostStatusBody? status)
    {
        // Only a session held by a support guest alone uses the support verb; a null status, or
        // any connected viewer, ends the active session.
        return status is not null && !status.ViewerConnected && status.SupportGuestConnected
            ? "StopSupportSession"
            : "EndActiveSession";
    }

    public static Dictionary<string, object?> ByePayload()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["type"] = ByeType,
            ["reason"] = HostEndedReason,
        };
    }

    /// <summary>Emit the host-ended bye over the live data channel, wait at most
    /// <paramref name="timeout"/> for the flush, then tear down regardless: the pill's "End" must end
    /// the session the host machine SEES, not wait on the viewer to notice a dead connection. Send
    /// failures and a stuck send never block the teardown.</summary>
    public static async Task EndFromHostAsync(
        Func<CancellationToken, Task> sendBye, Func<Task> teardown, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(sendBye);
        ArgumentNullException.ThrowIfNull(teardown);

        // The token source cancels the send at the same deadline the Delay enforces, so a
        // cooperative send stops instead of lingering after teardown.
        using (var cts = new CancellationTokenSource(timeout))
        {
            try
            {
                var send = sendBye(cts.Token);
                // The Delay is the bound; a send still stuck at expiry is abandoned and the teardown
                // runs anyway — the viewer learns the machine ended via the dropped transport.
                if (await Task.WhenAny(send, Task.Delay(timeout)).ConfigureAwait(false) == send)
                {
                    // Awaiting the finished send surfaces its fault into the catch below instead
                    // of leaving it unobserved.
                    await send.ConfigureAwait(false);
                }
            }
            catch
            {
                // A broken channel at the moment of ending is the expected failure — teardown continues.
            }
        }

        // Outside the try, so teardown always runs after the send attempt, and only a teardown
        // fault reaches the caller.
        await teardown().ConfigureAwait(false);
    }
}

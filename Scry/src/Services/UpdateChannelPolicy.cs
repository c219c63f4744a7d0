using System.Text.Json;
using System.Text.Json.Nodes;

namespace Scry.Services;

/// <summary>
/// Keeps the update channel between an installed prerelease and the installer that follows it.
/// </summary>
/// <remarks>
/// Velopack's IsPrerelease is a substring test on the whole installed version, where the
/// server's own rule splits the pre-release label at the first dot, so the two can disagree.
///
/// The record after the first fresh launch fixes the channel. Once it has converged it holds:
/// Velopack reads the release feed itself and ignores every pre-release when stable is asked,
/// so a stable installer can never arrive on a channel that connected to a prerelease server.
///
/// No downgrade is shown. The strings have to parse before they can be compared, so "newer" means
/// measurably so.
///
/// Doubt is refused rather than coerced either way, because either way is wrong unless the
/// force is what the operator typed.
/// </remarks>
public static class UpdateChannelPolicy
{
    /// <summary>Updates never move to an older version.</summary>
    public const bool AllowVersionDowngrade = false;

    /// <summary>
    /// The recorded choice chooses the channel even where the label says the opposite. Where
    /// there is no choice, Velopack's rule stands.
    /// </summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease)
        => recordedChoice ?? installedIsPrerelease;

    /// <summary>
    /// Assigns the channel to a feed once, then leaves it. The bool is the resolved channel; what
    /// the saved settings should now say; whether the saved settings changed; and whether the
    /// resolution was assumed from the installed label rather than taken from the saved choice.
    /// </summary>
    /// <remarks>
    /// Pure, so it is also where the rule a decided channel holds by falls out.
    /// </remarks>
    public static (bool Channel, bool PersistedChoice, bool ChoiceChanged, bool Assumed) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // An unchecked flag that was never decided is passed as null, which lets the installed
        // label decide. A checked flag counts as a choice even when it is undecided.
        var resolved = Resolve(decided || enabled ? enabled : (bool?)null, installedIsPrerelease);
        if (resolved is not { } channel)
        {
            // When neither a choice nor the installed label is known, the channel falls back to
            // stable and the saved settings are left as they were.
            return (false, enabled, decided, false);
        }

        // A decided choice is a decision, not an observation: Velopack's label answered at the
        // moment of pressing it and has learned nothing since.
        if (decided)
        {
            return (channel, enabled, decided, false);
        }

        // Without a decision, the channel taken from the label is written back and marked decided,
        // so later launches read the saved choice instead of the label.
        return (channel, channel, true, true);
    }

    /// <summary>
    /// What the saved settings should read back as once a fresh install exists, or null where
    /// there is nothing to change or the settings cannot be read.
    /// </summary>
    /// <remarks>
    /// Drops the recorded decision and turns the beta flag off, so the channel falls back to
    /// whatever Velopack reads out of the installed label.
    /// </remarks>
    public static string? ForgetChannelOnFreshInstall(string settingsJson)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(settingsJson);
        }
        catch (JsonException)
        {
            return null;
        }

        if (node is not JsonObject record)
        {
            return null;
        }

        // Removing the decision marker alone is enough to count as a change, even when the beta
        // flag is already off.
        var changed = record.Remove("betaUpdatesDecided");
        // Only a real JSON true is turned off. A missing flag, a non-boolean value or false is
        // left as it is.
        if (record["betaUpdatesEnabled"] is JsonValue flag &&
            flag.TryGetValue<bool>(out var written) && written)
        {
            record["betaUpdatesEnabled"] = false;
            changed = true;
        }

        if (!changed)
        {
            return null;
        }

        return record.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Whether a version says it is a prerelease: build metadata after '+' is ignored, and a
    /// non-empty label after the first '-' marks a prerelease. Null for an empty version.
    /// </summary>
    public static bool? IsPrerelease(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var core = version.Trim();
        var build = core.IndexOf('+');
        if (build >= 0)
        {
            core = core[..build];
        }

        var label = core.IndexOf('-');
        // The dash must have text on both sides. For example, "1.0-beta" is a prerelease, while
        // "-beta" and "1.0-" are not, and "1.0+x-y" is not either, because the build part is
        // removed first.
        return label > 0 && label < core.Length - 1;
    }
}

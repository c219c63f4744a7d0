using System.Text.Json;
using Scry.Utilities;

namespace Scry.PayFirst;

/// <summary>
/// The onboarding state kept on this computer across accounts: per account (normalized id), the marker of its first
/// delivered connection. One JSON file in the app's data folder; <see cref="Load"/> reads it afresh, <see cref="Save"/>
/// writes it back whole.
/// </summary>
internal sealed class PayFirstOnboardingState
{
    private static string FilePath => AppPaths.ResolvePathUnderRoot(AppPaths.AppDataDirectory, "payfirst-onboarding.json");

    /// <summary>Account id → stored first-connection marker.</summary>
    public Dictionary<string, string> FirstConnectionAt { get; set; } = new(StringComparer.Ordinal);

    /// <summary>When a checkout was started that has not been confirmed yet (null: none pending).</summary>
    public DateTimeOffset? PendingPurchaseAt { get; set; }

    /// <summary>The pay-first claim token of the pending checkout, when it gave one.</summary>
    public string? PendingClaimToken { get; set; }

    public bool HasPendingPurchase => PendingPurchaseAt is not null;

    /// <summary>The purchase is settled: forgets it and saves.</summary>
    public void ClearPendingPurchase()
    {
        PendingPurchaseAt = null;
        PendingClaimToken = null;
        Save();
    }

    /// <summary>The stored state; an empty one when the file is missing or unreadable.</summary>
    public static PayFirstOnboardingState Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<PayFirstOnboardingState>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "PayFirstOnboardingState unreadable; starting empty", ex);
        }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

// Stand-in for the maker's account and billing library (account data, config, errors), written from this project's calls.
using System.Security.Cryptography;
using System.Text;

namespace BravelyAccount;

/// <summary>A signed-in Bravely account. Ids carry the <c>ba_</c> prefix the callers check for.</summary>
public sealed record BravelyAccount(string BravelyAccountId, string? Email)
{
    /// <summary>The local stand-in derives one stable id per email address (case-insensitive).</summary>
    public static BravelyAccount ForEmail(string email)
    {
        var normalized = email.Trim().ToLowerInvariant();
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return new BravelyAccount("ba_" + hash[..20], normalized);
    }
}

/// <summary>The ids of the settings panes, as links and the command line name them.</summary>
public static class SettingsPaneId
{
    private static readonly string[] Known = ["account", "permissions", "device", "display", "quality", "updates", "about"];

    /// <summary>The known pane id <paramref name="paneId"/> names (case-insensitive), else null.</summary>
    public static string? Normalize(string? paneId)
        => Known.FirstOrDefault(k => string.Equals(k, paneId?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The pane of <c>--show-settings:&lt;pane&gt;</c>; null for a bare or unknown one.</summary>
    public static string? ParseFromCliArg(string arg)
    {
        var colon = arg.IndexOf(':');
        return colon < 0 ? null : Normalize(arg[(colon + 1)..]);
    }

    /// <summary>The explicit pane, else the stored one, else <c>account</c>.</summary>
    public static string Resolve(string? requested, string? stored) => Normalize(requested) ?? Normalize(stored) ?? "account";
}

/// <summary>Which app and library version talks to the account service.</summary>
public sealed record BravelyConfig(string AppSlug, string AppVersion, string LibVersion)
{
    public static BravelyConfig Production(string appSlug, string appVersion, string libVersion)
        => new(appSlug, appVersion, libVersion);
}

/// <summary>One active entitlement of the signed-in account.</summary>
public sealed record BravelyEntitlement(string? LookupKey, DateTimeOffset? ExpiresAt);

/// <summary>Entitlements across every app of the account.</summary>
public sealed record BravelyAccountEntitlements(string[]? ActiveEntitlements);

/// <summary>Deprecation notice for the library version in use.</summary>
public sealed record LibVersionPolicy(string LibVersion, string? Message);

public enum StorageReadStatus
{
    Readable,
    Unreadable,
}

public enum RestoreOutcome
{
    NoSession,
    Restored,
    SignedOut,
    StorageUnreadable,
}

/// <summary>What the boot restore found.</summary>
public sealed record RestoreResult(RestoreOutcome Outcome, bool StorageUnreadable, bool AccessResolved);

/// <summary>An error answer of the account service.</summary>
public class BravelyApiException(int statusCode, string? serverError, string message, TimeSpan? retryAfter = null)
    : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string? ServerError { get; } = serverError;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}

public class BravelyNotSignedInException() : Exception("No Bravely account is signed in.");

/// <summary>The install token is unknown, revoked, expired or used up.</summary>
public class BravelyInstallTokenRejectedException() : Exception("The install token was rejected.");

public static class BravelyInstallMetrics
{
    internal const string InstallIdKey = "install_id.v1";
    private const string FirstOpenKey = "first_open.v1";

    /// <summary>Records the install's first open; true only the first time (per store).</summary>
    public static async Task<bool> TryMarkFirstOpenAsync(IBravelyStorage storage, CancellationToken ct = default)
    {
        if (await storage.GetSecretAsync(FirstOpenKey, ct).ConfigureAwait(false) is not null)
            return false;
        await storage.SetSecretAsync(FirstOpenKey, Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("o")), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>The install id kept in <paramref name="storage"/>, created on first use.</summary>
    public static async Task<string> GetOrCreateInstallIdAsync(IBravelyStorage storage, CancellationToken ct = default)
    {
        var existing = await storage.GetSecretAsync(InstallIdKey, ct).ConfigureAwait(false);
        if (existing is { Length: > 0 })
            return Encoding.UTF8.GetString(existing);
        var id = "inst_" + Guid.NewGuid().ToString("N");
        await storage.SetSecretAsync(InstallIdKey, Encoding.UTF8.GetBytes(id), ct).ConfigureAwait(false);
        return id;
    }
}

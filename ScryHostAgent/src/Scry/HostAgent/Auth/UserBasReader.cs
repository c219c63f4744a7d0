using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Scry.Shared.IO;
using Scry.Shared.Logging;

namespace Scry.HostAgent.Auth;

/// <summary>Reads the signed-in account from the user's local Bravely credential store.</summary>
[SupportedOSPlatform("windows")]
public static class UserBasReader
{
    private const string AppSlug = "scry";
    private const string EntropyScope = "BravelyAccount.scry";
    /// <summary>
    /// Ordinal comparison, so a key that differs only in case is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedSecretKeys = new(StringComparer.Ordinal)
    {
        "bas.v1",
        "refresh.v1",
        "account.v1",
        "signed_out.v1",
    };

    /// <summary>Tombstone blob name written on sign-out.</summary>
    internal const string SignOutTombstoneKey = "signed_out.v1";

    /// <summary>Read the current signed-in account from this user's local app storage.</summary>
    public static BasSnapshot Read(ILogger? logger = null)
    {
        try
        {
            var root = ScryKnownPaths.UserSecrets(AppSlug);
            if (!root.Exists())
            {
                logger?.LogDebug("UserBasReader: secrets dir missing; host signed-out");
                return BasSnapshot.SignedOut;
            }

            // Bravely signs out by clearing its credential store and writing one DPAPI-protected marker.
            if (ReadProtectedBlob(root, SignOutTombstoneKey) is not null)
            {
                logger?.LogDebug("UserBasReader: sign-out marker present; host signed-out");
                return BasSnapshot.SignedOut;
            }

            var basToken = ReadSecret(root, "bas.v1");
            var refreshToken = ReadSecret(root, "refresh.v1");
            var account = ReadAccountRecord(root);

            // Each part is independent: a missing token file leaves only that field null, and
            // Known stays true.
            return new BasSnapshot(account?.BravelyAccountId, basToken, refreshToken, account?.Email);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "UserBasReader",
                "The credential store did not answer; the credential is unknown, not signed out",
                ex);
            // Any throw from the store lands here, including a failing bas.v1 or refresh.v1
            // decrypt, so one bad token makes the whole snapshot Unknown rather than partly
            // filled.
            return BasSnapshot.Unknown;
        }
    }

    private static string? ReadSecret(TrustedDirectory root, string key)
    {
        var blob = ReadProtectedBlob(root, key);
        if (blob is null)
        {
            return null;
        }

        // The same entropy must be passed on unprotect as was used when protecting, or Unprotect
        // throws for the current user.
        var entropy = Encoding.UTF8.GetBytes(EntropyScope);
        var plain = System.Security.Cryptography.ProtectedData.Unprotect(
            blob,
            entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Decrypts the DPAPI-protected `account.v1` blob and lifts it into the typed `AccountRecord`
    /// shape. A missing blob returns null. Any decrypt or parse failure is logged as a warning
    /// and treated as "no `account.v1`", not rethrown.
    /// </summary>
    private static AccountRecord? ReadAccountRecord(TrustedDirectory root)
    {
        try
        {
            var blob = ReadProtectedBlob(root, "account.v1");
            if (blob is null)
            {
                return null;
            }

            var entropy = Encoding.UTF8.GetBytes(EntropyScope);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                blob,
                entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(plain));
            var root_ = document.RootElement;
            // Both PascalCase and camelCase property names are accepted, with PascalCase checked
            // first. A present property that is not a JSON string makes GetString throw and drops
            // the whole record.
            var bravelyAccountId = root_.TryGetProperty("BravelyAccountId", out var baEl)
                ? baEl.GetString()
                : root_.TryGetProperty("bravelyAccountId", out var baElAlt)
                    ? baElAlt.GetString()
                    : null;
            var email = root_.TryGetProperty("Email", out var emailEl)
                ? emailEl.GetString()
                : root_.TryGetProperty("email", out var emailElAlt)
                    ? emailElAlt.GetString()
                    : null;

            return new AccountRecord(bravelyAccountId, email);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "UserBasReader",
                "ReadAccountRecord: DPAPI unprotect or JSON parse threw; identity (ba_id, email) will be null this session",
                ex);
            // Identity failures are swallowed here so that a corrupt account.v1 still lets the
            // tokens through, unlike token failures, which escape to Read.
            return null;
        }
    }

    /// <summary>
    /// Validate the key against the allow-list and the file name component before reading,
    /// so caller-supplied identifiers cannot turn the read into an arbitrary-file read.
    /// </summary>
    private static byte[]? ReadProtectedBlob(TrustedDirectory root, string key)
    {
        if (!AllowedSecretKeys.Contains(key))
        {
            // The throw escapes to Read's catch and turns the snapshot into Unknown, so a key
            // missing from the allow-list shows up as unreadable storage, not as signed out.
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        var fileName = TrustedPaths.ValidateFileNameComponent(key, nameof(key)) + ".bin";
        var file = root.File(fileName);
        // Only absence maps to null; an I/O failure while reading throws to the caller.
        return !file.Exists() ? null : file.ReadAllBytes();
    }

    /// <summary>Host-local account data snapshot.</summary>
    public sealed record BasSnapshot(
        string? BaId,
        string? IdToken,
        string? RefreshToken,
        string? Email)
    {
        /// <summary>
        /// False when the blob could not be read (I/O error, DPAPI failure) — the credential is
        /// unknown, not absent. Tokens stay null in that case.
        /// </summary>
        public bool Known { get; init; } = true;

        /// <summary>The blob store was absent or signed out: a confirmed sign-out state.</summary>
        public static BasSnapshot SignedOut => new(null, null, null, null);

        /// <summary>The blob store could not be read: the credential is unknown, not absent.</summary>
        public static BasSnapshot Unknown => new(null, null, null, null) { Known = false };
    }

    /// <summary>Account identity stored in the `account.v1` blob.</summary>
    private sealed record AccountRecord(string? BravelyAccountId, string? Email);
}

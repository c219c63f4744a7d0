// Stand-in for the maker's account library (install tokens), written from this project's calls.
// Tokens live in the local store (IBravelyStorage) of the account that issued them; only a hash is kept.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BravelyAccount;

/// <summary>A freshly issued install token; <see cref="Token"/> is shown once.</summary>
public sealed record BravelyCreatedInstallToken(string Id, string Token, DateTimeOffset ExpiresAt, int MaxUses, string? Label);

/// <summary>An issued install token as listed (without the secret).</summary>
public sealed record BravelyInstallTokenSummary(
    string Id,
    string? Label,
    string? Hint,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? LastUsedAt,
    string? LastUsedPlatform,
    int MaxUses,
    int UseCount);

/// <summary>
/// Install-token commands for the account signed in on this machine (the command-line path,
/// without a running account manager).
/// </summary>
public sealed class BravelyInstallTokenCommandClient(IBravelyStorage storage) : IDisposable
{
    private readonly InstallTokenStore _tokens = new(storage);

    public BravelyInstallTokenCommandClient(string appSlug) : this(BravelyStorageFactory.CreateDefault(appSlug)) { }

    public async Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(int? expiresInMinutes, int? maxUses, string? label,
        CancellationToken ct = default)
        => await _tokens.CreateAsync(await SignedInAsync(ct).ConfigureAwait(false), expiresInMinutes, maxUses, label, ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(CancellationToken ct = default)
        => await _tokens.ListAsync(await SignedInAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public async Task RevokeInstallTokenAsync(string id, CancellationToken ct = default)
        => await _tokens.RevokeAsync(await SignedInAsync(ct).ConfigureAwait(false), id, ct).ConfigureAwait(false);

    public async Task<int> RevokeAllInstallTokensAsync(CancellationToken ct = default)
        => await _tokens.RevokeAllAsync(await SignedInAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public void Dispose() { }

    private async Task<BravelyAccount> SignedInAsync(CancellationToken ct)
        => (await SessionStore.ReadAsync(storage, ct).ConfigureAwait(false)).Account
           ?? throw new BravelyNotSignedInException();
}

/// <summary>The issued tokens of every account signed in with this store, kept under one key.</summary>
internal sealed class InstallTokenStore(IBravelyStorage storage)
{
    private const string Key = "install_tokens.v1";
    private const int DefaultMinutes = 24 * 60;
    private const int MaxActive = 20;

    internal sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Hash { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string? Email { get; set; }
        public string? Label { get; set; }
        public string? Hint { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public DateTimeOffset? LastUsedAt { get; set; }
        public string? LastUsedPlatform { get; set; }
        public int MaxUses { get; set; }
        public int UseCount { get; set; }
        public bool Revoked { get; set; }

        public string Status(DateTimeOffset now)
            => Revoked ? "revoked" : UseCount >= MaxUses ? "used_up" : ExpiresAt <= now ? "expired" : "active";
    }

    public async Task<BravelyCreatedInstallToken> CreateAsync(BravelyAccount account, int? expiresInMinutes, int? maxUses,
        string? label, CancellationToken ct)
    {
        var minutes = expiresInMinutes ?? DefaultMinutes;
        if (minutes is < 10 or > 7 * 24 * 60)
            throw new BravelyApiException(400, "invalid_expires_in_minutes", "expires_in_minutes must be between 10 and 10080.");
        var uses = maxUses ?? 1;
        if (uses is < 1 or > 100)
            throw new BravelyApiException(400, "invalid_max_uses", "max_uses must be between 1 and 100.");
        if (label is { Length: > 64 })
            throw new BravelyApiException(400, "invalid_label", "label must be at most 64 characters.");

        var entries = await LoadAsync(ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        if (entries.Count(e => e.AccountId == account.BravelyAccountId && e.Status(now) == "active") >= MaxActive)
            throw new BravelyApiException(409, "too_many_install_tokens", "Too many active install tokens.");

        // The client's shapes: "bit_" + 32 base32 characters (its log redaction), ids "itk_…" (its revoke check).
        var token = "bit_" + string.Concat(RandomNumberGenerator.GetBytes(32).Select(b => "abcdefghijklmnopqrstuvwxyz234567"[b & 31]));
        var entry = new Entry
        {
            Id = "itk_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            Hash = Hash(token),
            AccountId = account.BravelyAccountId,
            Email = account.Email,
            Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
            Hint = token[^4..],
            CreatedAt = now,
            ExpiresAt = now.AddMinutes(minutes),
            MaxUses = uses,
        };
        entries.Add(entry);
        await SaveAsync(entries, ct).ConfigureAwait(false);
        return new BravelyCreatedInstallToken(entry.Id, token, entry.ExpiresAt, entry.MaxUses, entry.Label);
    }

    public async Task<IReadOnlyList<BravelyInstallTokenSummary>> ListAsync(BravelyAccount account, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        return (await LoadAsync(ct).ConfigureAwait(false))
            .Where(e => e.AccountId == account.BravelyAccountId)
            .Select(e => new BravelyInstallTokenSummary(e.Id, e.Label, e.Hint, e.Status(now), e.CreatedAt, e.ExpiresAt,
                e.LastUsedAt, e.LastUsedPlatform, e.MaxUses, e.UseCount))
            .ToList();
    }

    public async Task RevokeAsync(BravelyAccount account, string id, CancellationToken ct)
    {
        var entries = await LoadAsync(ct).ConfigureAwait(false);
        var entry = entries.FirstOrDefault(e => e.Id == id && e.AccountId == account.BravelyAccountId)
                    ?? throw new BravelyApiException(404, "install_token_not_found", "No such install token.");
        entry.Revoked = true;
        await SaveAsync(entries, ct).ConfigureAwait(false);
    }

    /// <summary>Revokes every active token of the account; answers how many were revoked.</summary>
    public async Task<int> RevokeAllAsync(BravelyAccount account, CancellationToken ct)
    {
        var entries = await LoadAsync(ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var active = entries.Where(e => e.AccountId == account.BravelyAccountId && e.Status(now) == "active").ToList();
        active.ForEach(e => e.Revoked = true);
        await SaveAsync(entries, ct).ConfigureAwait(false);
        return active.Count;
    }

    /// <summary>Spends one use of <paramref name="token"/> and answers the account that issued it.</summary>
    public async Task<BravelyAccount> RedeemAsync(string token, CancellationToken ct)
    {
        var entries = await LoadAsync(ct).ConfigureAwait(false);
        var hash = Hash(token.Trim());
        var entry = entries.FirstOrDefault(e => e.Hash == hash);
        var now = DateTimeOffset.UtcNow;
        if (entry is null || entry.Status(now) != "active")
            throw new BravelyInstallTokenRejectedException();
        entry.UseCount++;
        entry.LastUsedAt = now;
        entry.LastUsedPlatform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        await SaveAsync(entries, ct).ConfigureAwait(false);
        return new BravelyAccount(entry.AccountId, entry.Email);
    }

    private static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private async Task<List<Entry>> LoadAsync(CancellationToken ct)
    {
        var raw = await storage.GetSecretAsync(Key, ct).ConfigureAwait(false);
        return raw is { Length: > 0 } ? JsonSerializer.Deserialize<List<Entry>>(raw) ?? [] : [];
    }

    private Task SaveAsync(List<Entry> entries, CancellationToken ct)
        => storage.SetSecretAsync(Key, JsonSerializer.SerializeToUtf8Bytes(entries), ct);
}

// Stand-in for the maker's RevenueCat client library, written from this project's calls.
// Nothing can be bought through this stand-in: every customer it reports has no active entitlement.
using Bravely.RevenueCat.Models;

namespace Bravely.RevenueCat.Models
{
    /// <summary>One active entitlement of a RevenueCat customer.</summary>
    public sealed record EntitlementInfo(string? LookupKey, DateTimeOffset? ExpiresAt);
}

namespace Bravely.RevenueCat
{
    /// <summary>A RevenueCat customer as the client last read it.</summary>
    public sealed class CustomerInfo(string? originalAppUserId, IReadOnlyList<EntitlementInfo> activeEntitlements)
    {
        public string? OriginalAppUserId { get; } = originalAppUserId;

        public IReadOnlyList<EntitlementInfo> ActiveEntitlements { get; } = activeEntitlements;

        public bool HasActiveEntitlement(string? lookupKey)
            => !string.IsNullOrEmpty(lookupKey)
               && ActiveEntitlements.Any(e => string.Equals(e.LookupKey, lookupKey, StringComparison.Ordinal));
    }

    /// <summary>An error answer of RevenueCat.</summary>
    public class RevenueCatApiException(int statusCode, string message) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    /// <summary>
    /// RevenueCat customer client. This stand-in has no store behind it: every log-in and restore
    /// reports the customer with no active entitlements (unpaid).
    /// </summary>
    public sealed class RevenueCatClient(string publicKey, string appSlug) : IDisposable
    {
        private readonly object _gate = new();
        private bool _disposed;

        public string PublicKey { get; } = publicKey;

        public string AppSlug { get; } = appSlug;

        /// <summary>The logged-in app user id, or null while anonymous.</summary>
        public string? CurrentAppUserId { get; private set; }

        /// <summary>Raised after each log-in or restore with the customer's current state.</summary>
        public event EventHandler<CustomerInfo>? CustomerInfoUpdated;

        public Task LogInAsync(string appUserId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_gate) { CurrentAppUserId = appUserId; }
            Publish();
            return Task.CompletedTask;
        }

        public Task LogOutAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            lock (_gate) { CurrentAppUserId = null; }
            return Task.CompletedTask;
        }

        public Task RestorePurchasesAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            Publish();
            return Task.CompletedTask;
        }

        public void Dispose() => _disposed = true;

        private void Publish()
        {
            CustomerInfo info;
            lock (_gate) { info = new CustomerInfo(CurrentAppUserId, []); }
            CustomerInfoUpdated?.Invoke(this, info);
        }
    }
}

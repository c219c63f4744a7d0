using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using Microsoft.Extensions.Logging;

namespace Scry.Services
{
    public sealed class BravelyAccountObserver : IAsyncDisposable
    {
        public const string AppSlug = "scry";
        public const string BravelyAccountLibVersion = "0.11.0";

        private readonly BravelyAccountManager _manager;

        public IReadOnlyList<string> Entitlements { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<string> AccountEntitlements { get; private set; } = Array.Empty<string>();

        private BravelyAccountObserver(BravelyAccountManager manager, IBravelyStorage storage)
        {
            _manager = manager;
            Storage = storage;
            _manager.PropertyChanged += OnManagerPropertyChanged;
            _manager.DeprecationNoticeReceived += OnDeprecationNoticeReceived;
        }

        public BravelyAccountManager Manager => _manager;
        public IBravelyStorage Storage { get; }
        public RestoreResult BootRestore { get; private set; }

        public static async Task<BravelyAccountObserver> CreateAsync(
            string? installId = null,
            CancellationToken ct = default)
        {
            var config = BravelyConfig.Production(AppSlug, AppVersionString(), BravelyAccountLibVersion);
            var storage = BravelyStorageFactory.CreateDefault(AppSlug);

            // Seed the facade's install id from the host's already-registered installId
            // so the account-metrics tier shares one install id with this process.
            string? resolvedInstallId = null;
            try
            {
                var existing = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
                if ((existing == null || existing.Length == 0) && !string.IsNullOrWhiteSpace(installId))
                {
                    await storage.SetSecretAsync(
                        "install_id.v1",
                        System.Text.Encoding.UTF8.GetBytes(installId),
                        ct).ConfigureAwait(false);
                }

                resolvedInstallId = await BravelyInstallMetrics
                    .GetOrCreateInstallIdAsync(storage, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Non-fatal: the facade resolves/creates its own install id below.
                App.LoggerFactory?.CreateLogger<BravelyAccountObserver>()
                    ?.LogWarning(ex, "Install id seed/read failed (non-fatal); the facade resolves its own");
            }

            var manager = await BravelyAccountManager.CreateAsync(
                config: config,
                storage: storage,
                httpClient: null,
                ct: ct).ConfigureAwait(false);

            try
            {
                if (!string.IsNullOrWhiteSpace(resolvedInstallId))
                {
                    manager.InstallId = resolvedInstallId;
                }

                manager.OfferSetup.Enabled = true;

                var observer = new BravelyAccountObserver(manager, storage);

                // Restore the facade's session at boot before the UI routes.
                try
                {
                    observer.BootRestore = await manager.RestoreWithResultAsync(ct).ConfigureAwait(false);
                    App.LoggerFactory?.CreateLogger<BravelyAccountObserver>()
                        ?.LogInformation(
                            "Bravely Account boot restore: {Outcome} (unreadable={Unreadable}, resolved={Resolved})",
                            observer.BootRestore.Outcome,
                            observer.BootRestore.StorageUnreadable,
                            observer.BootRestore.AccessResolved);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    App.LoggerFactory?.CreateLogger<BravelyAccountObserver>()
                        ?.LogError(ex, "Bravely Account session restore failed (non-fatal); routing on the facade's own state");
                }

                return observer;
            }
            catch
            {
                await manager.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        private void OnManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not BravelyAccountManager m)
            {
                return;
            }

            if (e.PropertyName == nameof(BravelyAccountManager.CurrentState))
            {
                if (m.CurrentState == BravelyAccountManager.State.SignedOut)
                {
                    Entitlements = Array.Empty<string>();
                    AccountEntitlements = Array.Empty<string>();
                }
            }
        }

        public void ClearAccountEntitlements()
        {
            Entitlements = Array.Empty<string>();
            AccountEntitlements = Array.Empty<string>();
        }

        /// <summary>
        /// Fetches account-wide entitlements and populates AccountEntitlements for the
        /// cross-app entitlements card. Best-effort and non-fatal.
        /// </summary>
        public async Task RefreshAccountEntitlementsAsync(
            bool confirmation = false,
            CancellationToken ct = default)
        {
            try
            {
                // confirmation: pass true only on an explicit Settings→Refresh tap so the
                // facade can revalidate through the user-authorized confirmation path.
                var result = await _manager
                    .GetAccountEntitlementsAsync(ct, confirmation)
                    .ConfigureAwait(false);
                AccountEntitlements = result?.ActiveEntitlements ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                App.LoggerFactory?.CreateLogger<BravelyAccountObserver>()
                    ?.LogWarning(ex, "Account-wide entitlement refresh failed; cross-app awareness card will show stale snapshot");
            }
        }

        /// <summary>
        /// Returns account entitlement keys for other apps in the suite,
        /// excluding the current app's pro entitlement and the premium bundle.
        /// </summary>
        public IReadOnlyList<string> CrossAppEntitlements()
        {
            return AccountEntitlements
                .Where(k =>
                    !string.Equals(k, "scry_pro", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(k, "bravely_premium", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static void OnDeprecationNoticeReceived(object? sender, LibVersionPolicy policy)
        {
#if DEBUG
            System.Diagnostics.Trace.TraceWarning(
                $"[BravelyAccount] Deprecation notice for {BravelyAccountLibVersion}: {policy.LibVersion}");
#endif
        }

        private static string AppVersionString()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        public async ValueTask DisposeAsync()
        {
            _manager.PropertyChanged -= OnManagerPropertyChanged;
            _manager.DeprecationNoticeReceived -= OnDeprecationNoticeReceived;
            await _manager.DisposeAsync().ConfigureAwait(false);
        }
    }
}

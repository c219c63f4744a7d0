using System.Runtime.InteropServices;
using Scry.Core.Diagnostics;
using Scry.Core.Relay;
using ScryLinuxHost.Utilities;

namespace ScryLinuxHost.Services;

/// <summary>
/// The host service's <see cref="DiagnosticUploader"/>: the shared log ring buffer as the blob,
/// the active session's capture stats, a throttle file beside the host's state, and the upload
/// endpoint under <paramref name="identityBaseUrl"/> (the configured relay).
/// </summary>
public static class HostDiagnostics
{
    public static DiagnosticUploader CreateUploader(Func<Task<string?>> bearer, Func<DiagnosticHostStats?> stats,
        Func<bool> enabled, Action<string, object?>? analyticsTrack, string identityBaseUrl)
    {
        var env = new Environment();
        return new DiagnosticUploader(new Auth(bearer), new Stats(stats), env, new Blob(), enabled,
            new DiagnosticThrottle(() => env.ThrottleFilePath, env.WriteSecure, env.Read),
            analyticsTrack: analyticsTrack, identityBaseUrl: identityBaseUrl);
    }

    private sealed class Auth(Func<Task<string?>> bearer) : IDiagnosticAuth
    {
        public Task<string?> GetBearerAsync() => bearer();
    }

    private sealed class Stats(Func<DiagnosticHostStats?> stats) : IDiagnosticStatsProvider
    {
        public DiagnosticHostStats Capture() => stats() ?? new DiagnosticHostStats("none", "none", 0, null, 0, 0, "none", "none", "none", 0, 0, 0, 0, 0);
        public string ResolveClientRole() => "host";
    }

    private sealed class Blob : IDiagnosticBlobSource
    {
        public Task<byte[]> BuildBlobAsync(string sessionId, DiagnosticHostStats stats, long maxZipBytes, CancellationToken ct) =>
            Task.FromResult(DiagnosticBlobBuilder.BuildRingBufferBlob(DiagnosticLogBuffer.Shared.Snapshot(), "linux-host",
                Constants.Version, sessionId, stats, DateTimeOffset.UtcNow, maxZipBytes));
    }

    private sealed class Environment : IDiagnosticEnvironment
    {
        public string ClientKind => "linux-host";
        public string ClientVersion => Constants.Version;
        public string ResolveOsVersion() => RuntimeInformation.OSDescription;

        public string ThrottleFilePath { get; } = Path.Combine(
            Directory.Exists("/var/lib/scry") ? "/var/lib/scry" : Path.GetTempPath(), "diagnostics-throttle.json");

        public void WriteSecure(string path, string contents)
        {
            File.WriteAllText(path, contents);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        public string? Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (IOException) { return null; }
        }
    }
}

/// <summary>Static relay-client members the host service uses beyond 008's RelayClient.</summary>
public static class RelayClientHostExtensions
{
    extension(RelayClient)
    {
        /// <summary>
        /// Drops <paramref name="cache"/>'s device when it is <paramref name="deviceId"/>, so the next
        /// registration makes a fresh device. The host service keeps no relay device cache of its own
        /// (its device credential lives in MachineCredentialStore), so with a null cache there is
        /// nothing to drop.
        /// </summary>
        public static void ClearCachedDeviceIf(string deviceId, IRelayDeviceCache? cache)
        {
            if (cache?.TryLoad() is { } cached && string.Equals(cached.DeviceId, deviceId, StringComparison.Ordinal))
                cache.Clear();
        }
    }
}

#if WINDOWS
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Scry.Core.Diagnostics;
using Scry.Utilities;

namespace Scry.Services;

/// <summary>
/// The WPF client's diagnostic uploader: the shared <see cref="DiagnosticUploader"/> over the
/// signed-in account's token, the process's crumb buffer and the diagnostics switch in Settings.
/// </summary>
public static class WpfDiagnostics
{
    public static DiagnosticUploader CreateUploader(BravelyAuthService auth, Func<SessionController?> activeSessionController, ILogger? logger)
    {
        var env = new Environment();
        logger?.LogDebug("Diagnostic uploader ready ({Kind} {Version})", env.ClientKind, env.ClientVersion);
        var uploader = new DiagnosticUploader(new Auth(auth), new Stats(activeSessionController), env, new Blob(), () => HostSettingsStore.DiagnosticsEnabled,
            new DiagnosticThrottle(() => env.ThrottleFilePath, env.WriteSecure, env.Read),
            identityBaseUrl: ConfigLoader.Load().RelayBaseUrl);
        // The money screens' "Report a problem" link sends the same manual report as Settings.
        BravelyAccount.Diagnostics.WpfManualReport.Sender = async ct => { await uploader.UploadManualAsync(ct).ConfigureAwait(true); return true; };
        return uploader;
    }

    private sealed class Auth(BravelyAuthService auth) : IDiagnosticAuth
    {
        public Task<string?> GetBearerAsync() => auth.GetIdTokenAsync();
    }

    /// <summary>A viewer has no host stats; its role says whether a session is live.</summary>
    private sealed class Stats(Func<SessionController?> session) : IDiagnosticStatsProvider
    {
        public DiagnosticHostStats Capture() => new("none", "none", 0, null, 0, 0, "none", "none", "none", 0, 0, 0, 0, 0);
        public string ResolveClientRole() => session()?.IsConnected == true ? "client-in-session" : "client";
    }

    private sealed class Blob : IDiagnosticBlobSource
    {
        public Task<byte[]> BuildBlobAsync(string sessionId, DiagnosticHostStats stats, long maxZipBytes, CancellationToken ct) =>
            Task.FromResult(DiagnosticBlobBuilder.BuildRingBufferBlob(Scry.Core.Diagnostics.DiagnosticLogBuffer.Shared.Snapshot(),
                "windows-client", AppVersion.Current, sessionId, stats, DateTimeOffset.UtcNow, maxZipBytes));
    }

    private sealed class Environment : IDiagnosticEnvironment
    {
        public string ClientKind => "windows-client";
        public string ClientVersion => AppVersion.Current;
        public string ResolveOsVersion() => RuntimeInformation.OSDescription;
        public string ThrottleFilePath { get; } = Path.Combine(AppPaths.AppDataDirectory, "diagnostics-throttle.json");

        public void WriteSecure(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, contents);
        }

        public string? Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (IOException) { return null; }
        }
    }
}
#endif

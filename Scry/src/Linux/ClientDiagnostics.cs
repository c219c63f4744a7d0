using System.Runtime.InteropServices;
using Scry.Core.Diagnostics;
using ScryLinuxHost.Utilities;

namespace ScryLinuxHost.Services;

/// <summary>
/// The GTK client's <see cref="DiagnosticUploader"/>: the process log ring buffer as the blob, no session stats of its
/// own, a throttle file in the client's config folder, and the upload endpoint of the configured relay.
/// </summary>
public static class ClientDiagnostics
{
    public static DiagnosticUploader CreateUploader(Func<Task<string?>> bearer, Func<bool> enabled, Action<string, object?>? analyticsTrack)
    {
        var env = new Environment();
        return new DiagnosticUploader(new Auth(bearer), new Stats(), env, new Blob(), enabled,
            new DiagnosticThrottle(() => env.ThrottleFilePath, env.WriteSecure, env.Read),
            analyticsTrack: analyticsTrack, identityBaseUrl: ConfigLoader.Load().RelayBaseUrl);
    }

    private sealed class Auth(Func<Task<string?>> bearer) : IDiagnosticAuth
    {
        public Task<string?> GetBearerAsync() => bearer();
    }

    private sealed class Stats : IDiagnosticStatsProvider
    {
        public DiagnosticHostStats Capture() => new("none", "none", 0, null, 0, 0, "none", "none", "none", 0, 0, 0, 0, 0);
        public string ResolveClientRole() => "client";
    }

    private sealed class Blob : IDiagnosticBlobSource
    {
        public Task<byte[]> BuildBlobAsync(string sessionId, DiagnosticHostStats stats, long maxZipBytes, CancellationToken ct) =>
            Task.FromResult(DiagnosticBlobBuilder.BuildRingBufferBlob(Scry.Core.Diagnostics.DiagnosticLogBuffer.Shared.Snapshot(),
                "linux-client", Constants.Version, sessionId, stats, DateTimeOffset.UtcNow, maxZipBytes));
    }

    private sealed class Environment : IDiagnosticEnvironment
    {
        public string ClientKind => "linux-client";
        public string ClientVersion => Constants.Version;
        public string ResolveOsVersion() => RuntimeInformation.OSDescription;

        public string ThrottleFilePath { get; } = Path.Combine(Path.GetDirectoryName(GuiSettingsStore.DefaultPath())!, "diagnostics-throttle.json");

        public void WriteSecure(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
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

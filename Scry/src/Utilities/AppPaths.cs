/*
 * Resolves Scry's fixed storage locations once, when the type is first used, and keeps file paths
 * inside a given root directory. The directory values come from ScryKnownPaths, and each file path
 * is built by ResolvePathUnderRoot. That method normalizes the root, joins the segments to it,
 * fully resolves the result and throws if the result lands outside the root. Static initializers
 * run in textual order, so the string and file properties must stay below the trusted directory
 * they read from.
 */
using System;
using System.IO;
using Scry.Shared.IO;

namespace Scry.Utilities;

internal static class AppPaths
{
    public static TrustedDirectory AppDataDirectoryTrusted { get; } = ScryKnownPaths.UserAppData();

    /// <summary>Path string for <see cref="ScryKnownPaths.UserAppData"/>, resolved once.</summary>
    public static string AppDataDirectory { get; } = AppDataDirectoryTrusted.FullPath;

    public static TrustedDirectory LogsDirectoryTrusted { get; } = ScryKnownPaths.UserLogs();

    /// <summary>Path string for <see cref="ScryKnownPaths.UserLogs"/>, resolved once (callers that need
    /// subpaths use <see cref="LogsDirectoryTrusted"/> / <see cref="ResolvePathUnderRoot"/>).</summary>
    public static string LogsDirectory { get; } = LogsDirectoryTrusted.FullPath;

    /// <summary>
    /// Expression-bodied, so ScryKnownPaths.AuthFailuresLog runs on every access instead of being
    /// cached like the members around it.
    /// </summary>
    public static TrustedFile AuthFailuresLogFile => ScryKnownPaths.AuthFailuresLog();

    public static string DeviceFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "device.json");

    public static string LicenseFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "license.json");

    public static string SettingsFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "settings.json");

    public static string ClientDeviceFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "client-device.json");

    public static string RelayCacheFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "relay.json");

    /// <summary>
    /// With root C:\Data and segment "device.json" this returns C:\Data\device.json. With the
    /// segments "..", "x" it resolves to C:\x, which fails the prefix test and throws. A rooted
    /// segment makes Path.Combine drop the parts before it, and the same check catches that case.
    /// Passing no segments returns the normalized root itself.
    /// </summary>
    public static string ResolvePathUnderRoot(string root, params string[] segments)
    {
        var normalizedRoot = NormalizeRoot(root, nameof(root));
        var combinedSegments = new string[segments.Length + 1];
        combinedSegments[0] = normalizedRoot;
        Array.Copy(segments, 0, combinedSegments, 1, segments.Length);
        var candidate = Path.GetFullPath(Path.Combine(combinedSegments));
        // The trailing separator stops a sibling such as C:\Data2 from passing as a path under
        // C:\Data.
        var rootWithSeparator = normalizedRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;
        if (candidate != normalizedRoot &&
            !candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Refusing to access a path outside the Scry app data directory.");
        }

        return candidate;
    }

    /// <summary>
    /// A null, empty or whitespace path throws, with the parameter name in the message. Any other
    /// path is made absolute.
    /// </summary>
    private static string NormalizeRoot(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException($"Scry requires a valid {name} path.");
        }

        return Path.GetFullPath(path);
    }
}

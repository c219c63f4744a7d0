using System;
using System.IO;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.FFmpeg;

namespace Scry.Services;

/// <summary>
/// Ensures ffmpeg's native libraries are loaded exactly once, through SIPSorceryMedia.FFmpeg's FFmpegInit.Initialise().
/// Must be called BEFORE the first codec is instantiated.
/// </summary>
internal static class FFmpegLibInitializer
{
    private static bool _initialized;
    private static readonly object _gate = new();

    public static void EnsureInitialized()
    {
        // Unlocked fast path; after initialisation succeeds, callers skip the lock.
        if (_initialized) return;

        lock (_gate)
        {
            // Checked again under the lock, because another thread may have finished loading while
            // this one waited.
            if (_initialized) return;

            try
            {
                var loadEntryFolder = ResolveLibPath();
                SIPSorceryMedia.FFmpeg.FFmpegInit.Initialise(
                    null,
                    loadEntryFolder,
                    (Microsoft.Extensions.Logging.ILogger?)null);
                // Set only after Initialise returns, so a throw leaves the flag false and the next
                // call tries the load again.
                _initialized = true;
            }
            catch
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Resolve where the bundled ffmpeg shared libraries live: runtimes/win-x64/native/ under the app folder
    /// when it exists, otherwise the app folder itself.
    /// </summary>
    private static string? ResolveLibPath()
    {
        var baseDir = AppContext.BaseDirectory;
        var nativeDir = Path.Combine(baseDir, "runtimes", "win-x64", "native");
        if (Directory.Exists(nativeDir))
        {
            return nativeDir;
        }
        // Falls back to the app folder when the runtimes/win-x64/native folder is absent.
        return baseDir;
    }
}

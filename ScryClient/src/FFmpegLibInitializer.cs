/*
 * Loads the FFmpeg native libraries at most once per process. A lock guards the shared flags, and
 * the first outcome is kept, whether it succeeded or failed. ResolveLibPath picks the folder in a
 * fixed order: the bundled runtime folder for the process architecture, then the app folder, then
 * APPDIR's usr/lib, then common system folders. EnsureInitialized is the throwing form of
 * TryEnsureInitialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SIPSorceryMedia.FFmpeg;

namespace Scry.Client;

/// <summary>
/// Loads the FFmpeg native libraries once per process, from the first place that has them.
/// </summary>
internal static class FFmpegLibInitializer
{
    private static readonly object Gate = new();
    private static bool _initialized;
    private static Exception? _initFailure;

    public static void EnsureInitialized()
    {
        if (TryEnsureInitialized())
        {
            return;
        }

        // _initFailure is set here because TryEnsureInitialized returns false only after recording
        // an exception; Capture/Throw rethrows it with its original stack trace.
        ExceptionDispatchInfo.Capture(_initFailure!).Throw();
    }

    public static bool TryEnsureInitialized()
    {
        lock (Gate)
        {
            if (_initialized)
            {
                return true;
            }

            // A failed load is cached, so later calls return false at once and never retry within
            // the process.
            if (_initFailure is not null)
            {
                return false;
            }

            try
            {
                var libPath = ResolveLibPath();
                // libPath may be null when no folder matched; it is passed on unchanged.
                FFmpegInit.Initialise(null, libPath, null);
                _initialized = true;
                return true;
            }
            catch (Exception ex)
            {
                _initFailure = ex;
                return false;
            }
        }
    }

    private static string? ResolveLibPath()
    {
        var baseDir = AppContext.BaseDirectory;

        // Bundled runtime folders come first, the one matching the process architecture, then the app folder, then APPDIR,
        // then system folders.
        var x64 = Path.Combine(baseDir, "runtimes", "linux-x64", "native");
        // A folder is tried only when it matches the running process architecture, so an x64
        // bundle is skipped on Arm64 and the other way round.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64 && Directory.Exists(x64) && HasAvcodec(x64))
        {
            return x64;
        }

        var arm64 = Path.Combine(baseDir, "runtimes", "linux-arm64", "native");
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 && Directory.Exists(arm64) && HasAvcodec(arm64))
        {
            return arm64;
        }

        if (HasAvcodec(baseDir))
        {
            return baseDir;
        }

        var appDir = Environment.GetEnvironmentVariable("APPDIR");
        if (!string.IsNullOrEmpty(appDir))
        {
            var bundled = Path.Combine(appDir, "usr", "lib");
            if (Directory.Exists(bundled) && HasAvcodec(bundled))
            {
                return bundled;
            }
        }

        // The first existing folder that holds a libavcodec match wins, so the order of
        // SystemLibDirs decides ties.
        foreach (var dir in SystemLibDirs())
        {
            if (Directory.Exists(dir) && HasAvcodec(dir))
            {
                return dir;
            }
        }

        return null;
    }

    private static IEnumerable<string> SystemLibDirs()
    {
        yield return "/usr/lib/x86_64-linux-gnu";
        yield return "/usr/lib/aarch64-linux-gnu";
        yield return "/usr/lib64";
        yield return "/usr/lib";
        yield return "/usr/local/lib";
    }

    private static bool HasAvcodec(string dir)
    {
        try
        {
            // The wildcard also matches names with a version suffix after .so; any enumeration
            // error counts as no library found.
            return Directory.EnumerateFiles(dir, "libavcodec.so*").Any();
        }
        catch
        {
            return false;
        }
    }
}

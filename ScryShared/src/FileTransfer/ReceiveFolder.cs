using System.Runtime.InteropServices;

namespace Scry.Shared.FileTransfer;

/// <summary>
/// Picks where an accepted host-to-host file save offers to save to. It starts from the
/// user's Downloads folder because that is where an operator expects a received file.
///
/// Where Downloads is not available, it falls back to the Desktop folder and after that
/// the USERPROFILE folder.
///
/// After a save in the current process, the folder the user actually chose is remembered
/// and reused as the starting location for subsequent saves.
/// </summary>
public static class ReceiveFolder
{
    private static readonly object Gate = new();

    private static string? _lastChosen;

    // FOLDERID_Downloads, {374DE290-123F-4565-9164-39C4925E467B}.
    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    /// <summary>The folder to start a save from: the folder the last save chose, or Downloads.</summary>
    public static string Initial()
    {
        lock (Gate)
        {
            // A remembered folder that has since been deleted falls through to the default.
            if (_lastChosen is not null && Exists(_lastChosen))
            {
                return _lastChosen;
            }
        }

        return Default();
    }

    /// <summary>
    /// Records the folder of a completed save, so the next save opens where you saved last
    /// rather than back at Downloads. Given the path you saved to — the folder is taken from
    /// it. Does nothing for a path with no folder in it.
    /// </summary>
    public static void Remember(string chosenPath)
    {
        if (string.IsNullOrWhiteSpace(chosenPath))
        {
            return;
        }

        try
        {
            // Only the folder is kept, so "C:\\x\\a.txt" remembers "C:\\x". A bare file name has
            // no folder and changes nothing.
            var folder = Path.GetDirectoryName(chosenPath);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }

            lock (Gate)
            {
                _lastChosen = folder;
            }
        }
        catch (ArgumentException) { }
        catch (PathTooLongException) { }
    }

    /// <summary>
    /// Where to save with nothing chosen yet: the Downloads known folder, falling back to
    /// the user profile Downloads folder and then the Desktop, and finally to the user
    /// profile itself.
    /// </summary>
    public static string Default() =>
        Default(KnownDownloadsFolder, Exists);

    /// <summary>The resolution order, with the lookups injectable so it can be tested.</summary>
    public static string Default(Func<string?> knownDownloads, Func<string, bool> exists)
    {
        // Any failure in a lookup ends the search with an empty string instead of throwing to the
        // caller.
        try
        {
            var known = knownDownloads();
            if (!string.IsNullOrEmpty(known) && exists(known))
            {
                return known;
            }

            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                // Covers a Downloads folder that exists when the known-folder lookup is
                // unavailable or failed.
                var downloads = Path.Combine(profile, "Downloads");
                if (exists(downloads))
                {
                    return downloads;
                }
            }

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrEmpty(desktop) && exists(desktop))
            {
                return desktop;
            }

            // The profile is returned even when it was never checked to exist; it can be empty.
            return profile ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Forgets the remembered folder, so a test sees the default again.</summary>
    public static void ResetForTests()
    {
        lock (Gate)
        {
            _lastChosen = null;
        }
    }

    private static bool Exists(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static string? KnownDownloadsFolder()
    {
        // A Windows folder ID, so off Windows there is no Downloads known folder to ask for.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var pointer = IntPtr.Zero;
        try
        {
            // A zero result means success; any other result is treated as no folder.
            return SHGetKnownFolderPath(FolderIdDownloads, 0, IntPtr.Zero, out pointer) == 0
                ? Marshal.PtrToStringUni(pointer)
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The shell allocates the string, so it is freed here on every path, including a
            // failed call that still set the pointer.
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pointer);
            }
        }
    }
}

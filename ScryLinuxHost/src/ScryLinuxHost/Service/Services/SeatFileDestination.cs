/*
 * Finds where a file pulled onto the seat should be saved and makes sure the session user ends up
 * owning it. Resolve looks up the uid in passwd lines, which are either passed in or read from
 * /etc/passwd. It requires the user's home directory to exist, picks the downloads folder inside
 * it and creates that folder. It then cleans the incoming name and chooses a path that is not yet
 * taken. Once the caller has written the file, GiveTo chowns it to the uid/gid that Resolve
 * returned.
 */
using System.Runtime.InteropServices;

namespace ScryLinuxHost.Service.Services;

/// <summary>Destination path plus the uid/gid that should own the file.</summary>
public readonly record struct SeatFileTarget(string Path, uint Uid, uint Gid);

/// <summary>
/// Where a pulled file lands on the SEAT: the downloads dir of the session's user
/// (<c>~/.config/user-dirs.dirs</c> → XDG fallback), chowned to that user.
/// </summary>
public static class SeatFileDestination
{
    public static SeatFileTarget? Resolve(uint uid, string fileName,
        IEnumerable<string>? passwdLines = null)
    {
        // If the uid has no passwd entry, or /etc/passwd cannot be read and so yields no lines,
        // there is nowhere to put the file and the result is null.
        if (AgentLaunchSpec.FindPasswd(passwdLines ?? SafeReadPasswd(), uid) is not { } u)
            return null;
        if (string.IsNullOrWhiteSpace(u.Home) || !Directory.Exists(u.Home))
            return null;
        var dir = ResolveDownloadsDir(u.Home);
        // Any failure while creating the directory returns null instead of throwing to the caller.
        try { Directory.CreateDirectory(dir); } catch { return null; }
        return new SeatFileTarget(UniquePath(dir, SanitizeFileName(fileName)), u.Uid, u.Gid);
    }

    /// <summary>
    /// chown the file to the session user; false off Linux or when chown fails.
    /// </summary>
    public static bool GiveTo(string path, uint uid, uint gid)
    {
        if (!OperatingSystem.IsLinux()) return false;
        // chown returns 0 on success. A failure to load or bind libc is also caught and reported
        // as false.
        try { return Libc.chown(path, uid, gid) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// XDG_DOWNLOAD_DIR from user-dirs.dirs if set and absolute, else ~/Downloads
    /// if it exists, else $HOME.
    /// </summary>
    public static string ResolveDownloadsDir(string home)
    {
        try
        {
            var config = Path.Combine(home, ".config", "user-dirs.dirs");
            if (File.Exists(config))
                foreach (var raw in File.ReadLines(config))
                {
                    var line = raw.Trim();
                    if (!line.StartsWith("XDG_DOWNLOAD_DIR=", StringComparison.Ordinal)) continue;
                    // For example, XDG_DOWNLOAD_DIR="$HOME/Dl" becomes $HOME/Dl after trimming and
                    // removing the quotes, and then /home/u/Dl once $HOME is replaced.
                    var value = line["XDG_DOWNLOAD_DIR=".Length..].Trim().Trim('"');
                    value = value.Replace("$HOME", home).Replace("${HOME}", home);
                    // Values that are relative or point outside home are skipped, and scanning
                    // continues with any later XDG_DOWNLOAD_DIR line.
                    if (!string.IsNullOrWhiteSpace(value) && Path.IsPathRooted(value)
                        && IsUnderHome(home, value))
                        return Path.GetFullPath(value);
                }
        }
        catch { /* fall through to the XDG default */ }
        var downloads = Path.Combine(home, "Downloads");
        return Directory.Exists(downloads) ? downloads : home;
    }

    public static string SanitizeFileName(string name)
    {
        // GetFileName drops any directory parts, so "../../x.txt" becomes "x.txt".
        var n = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(n) || n == "." || n == "..") return "received-file";
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        // Leading dots are stripped so the file is not hidden. A name like "..." is reduced to an
        // empty string here and falls back to "received-file".
        n = n.TrimStart('.');
        return string.IsNullOrWhiteSpace(n) ? "received-file" : n;
    }

    public static string UniquePath(string dir, string fileName,
        Func<string, bool>? exists = null)
    {
        // The default check also treats a name as taken when a ".part" file with that name exists.
        exists ??= p => File.Exists(p) || Directory.Exists(p) || File.Exists(p + ".part");
        var candidate = Path.Combine(dir, fileName);
        if (!exists(candidate)) return candidate;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // For example, if "a.txt" is taken, the code tries "a (2).txt" through "a (999).txt".
        // After that it uses a 32-hex-digit GUID suffix, which is not checked against existing
        // files.
        for (var i = 2; i < 1000; i++)
        {
            candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{stem} ({Guid.NewGuid():N}){ext}");
    }

    private static bool IsUnderHome(string home, string path)
    {
        // The trailing separator is trimmed and then appended again for the prefix test. This
        // makes "/home/u/" match its own root, while "/home/u2" does not count as being under
        // "/home/u".
        var root = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(path);
        return full == root
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private static IEnumerable<string> SafeReadPasswd()
    {
        // ToArray reads the whole file inside the try, so a read error becomes an empty set of
        // lines.
        try { return File.ReadLines("/etc/passwd").ToArray(); }
        catch { return Array.Empty<string>(); }
    }

    private static class Libc
    {
        [DllImport("libc", SetLastError = true)]
        public static extern int chown(string path, uint owner, uint group);
    }
}
